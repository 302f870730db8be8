/*
 * Defines an endpoint base whose identity is a numeric EndpointID, plus comparers that judge
 * endpoints by that ID alone. Subclasses supply the IP endpoint and the binary stream read and
 * write. Equals and both comparers ignore the address, so two endpoints with different addresses
 * but the same ID count as equal. Hashed collections built with either comparer therefore key on
 * the ID.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    public abstract class CarbonEndpoint : IEndpoint, IBinaryStreamSerializable, IEquatable<CarbonEndpoint>
    {
        private uint mEndpointID;
        public abstract IPEndPoint Endpoint { get; protected set; }
        public abstract void Write(BinaryStreamWriter writer);
        public abstract void Read(BinaryStreamReader reader);

        public uint EndpointID
        {
            get { return mEndpointID; }
            set { mEndpointID = value; }
        }

        /// <summary>
        /// Returns false for a null other; otherwise only the EndpointIDs are compared.
        /// </summary>
        public bool Equals(CarbonEndpoint other) => other != null && EndpointID == other.EndpointID;
    }

    public sealed class CarbonEndpointComparer : IEqualityComparer<CarbonEndpoint>, IEqualityComparer<IEndpoint>
    {
        public static readonly CarbonEndpointComparer Comparer = new CarbonEndpointComparer();

        /// <summary>
        /// Equality and the hash both use EndpointID, so a hashed collection using this comparer
        /// finds entries whose IDs match.
        /// </summary>
        bool IEqualityComparer<IEndpoint>.Equals(IEndpoint a, IEndpoint b) => a.EndpointID == b.EndpointID;
        int IEqualityComparer<IEndpoint>.GetHashCode(IEndpoint obj) => obj.EndpointID.GetHashCode();

        bool IEqualityComparer<CarbonEndpoint>.Equals(CarbonEndpoint a, CarbonEndpoint b) => a.EndpointID == b.EndpointID;
        int IEqualityComparer<CarbonEndpoint>.GetHashCode(CarbonEndpoint obj) => obj.EndpointID.GetHashCode();

    }

    /// <summary>
    /// Typed counterpart for collections of one endpoint subclass, with the same ID-only equality.
    /// </summary>
    public sealed class TypedCarbonEndpointComparer<TEndpoint> : System.Collections.Generic.EqualityComparer<TEndpoint> where TEndpoint : CarbonEndpoint
    {
        public static readonly TypedCarbonEndpointComparer<TEndpoint> Comparer = new TypedCarbonEndpointComparer<TEndpoint>();

        public override bool Equals(TEndpoint a, TEndpoint b) => a.EndpointID == b.EndpointID;
        /// <summary>
        /// Hashing the ID keeps the hash consistent with Equals: equal IDs always give equal
        /// hashes.
        /// </summary>
        public override int GetHashCode(TEndpoint obj) => obj.EndpointID.GetHashCode();
    }
}
