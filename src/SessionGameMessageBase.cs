/*
 * Gives every session message derived from it the Game delivery channel, passing the destination
 * group ID straight to the session base.
 */
namespace Carbon.Network
{
    using Carbon.Core.IO.Streams;
    using Carbon.Core;
    using System.Collections.Concurrent;
    using System.IO.Compression;
    using System.Runtime.CompilerServices;

    public abstract class SessionGameMessageBase : SessionMessageBase
    {
        protected SessionGameMessageBase(ulong destinationGroupID)
            : base(destinationGroupID)
        {
        }

        /// <summary>
        /// Not sealed, so a subclass can still override it again.
        /// </summary>
        public override DataChannel DeliveryChannel
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return DataChannel.Game;
            }
        }
    }
}
