/*
 * Describes a peer's network setup in three parts: a global part (NAT type, MTU, public IPv4 and
 * IPv6 endpoints), a local part (MTU, MAC addresses, IPv4 and link-local IPv6 lists), and player
 * identity plus tags. Its canonical form is an indented JSON text, which ExtractPrototype builds
 * on demand and caches in mPrototype; each Set* method, AddTag and Copy clears that cache. Write
 * emits a type ID, a pattern name and that JSON text. Read checks the first two, then Copy parses
 * the JSON back into the fields. ToString and both Equals overloads work on the JSON text, and an
 * MTU of -1 marks the global or local part as absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Carbon.Core.IO.Streams;
using System.Net.NetworkInformation;
using Carbon.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Carbon.Core.Net;

namespace Carbon.Network
{
    /// <summary>
    /// Provides a method to represent a protocol-unique description of an
    /// active Unicast/Multicast transport manager. The CarbonPeerDescriptor
    /// implements IPeerDescriptor and has several unique properties that
    /// can be used to describe an underlying network environment. This
    /// class also provides methods to set/access the values described through
    /// its implementation, clone the descriptor without its contents, seriailze
    /// to JSON or Stream, and conversion between the class type and string
    /// representation.
    /// </summary>
    public sealed partial class CarbonPeerDescriptor : IPeerDescriptor, IEquatable<IPeerDescriptorPrototype>, IEquatable<IPeerDescriptor>, IBinaryStreamSerializable
    {
        /// <summary>
        /// Shape of the JSON text; each public field name becomes a JSON key, and Copy reads the
        /// same keys back, so renaming a field changes the wire format.
        /// </summary>
        private class JsonSerializedData
        {
            public class GlobalInterfaces
            {
                /// <summary>
                /// Holds the NatType value cast to int; Copy casts it back.
                /// </summary>
                public int NAT;
                /// <summary>
                /// -1 means no global part, matching the marker used by CreateEmptyDescriptor and
                /// the Global getter.
                /// </summary>
                public int MTU;
                public string IPv4;
                public string IPv6;
            }

            public class LocalInterfaces
            {
                public int MTU;
                public string[] MAC;
                public string[] IPv4;
                public string[] IPv6;
            }

            /// <summary>
            /// Written from kProtocol; Copy never reads it back, and the Protocol property always
            /// returns the constant.
            /// </summary>
            public string Protocol;
            public string ProtocolVersion;
            public string[] Tags;
            public UInt64 PlayerID;
            public string PlayerName;
            public GlobalInterfaces Global;
            public LocalInterfaces Local;
        }

        private partial class CarbonPeerDescriptorPrototype : IPeerDescriptorPrototype
        {
            /// <summary>
            /// The JSON text itself; Equals and GetHashCode work only on this string.
            /// </summary>
            private string mDescriptor;

            public CarbonPeerDescriptorPrototype(string descriptor) {
                this.Descriptor = descriptor;
            }

            /// <summary>
            /// Prototypes are equal when their JSON text is.
            /// </summary>
            public override bool Equals(object obj) {
                // Equality is plain string comparison, so any difference in whitespace, key order
                // or tag order makes two prototypes unequal even if they carry the same data.
                return obj is IPeerDescriptorPrototype other && other.Descriptor == this.Descriptor;
            }

            public override int GetHashCode() {
                return this.Descriptor.GetHashCode();
            }

            public string Descriptor {
                get {
                    return this.mDescriptor;
                }
                private set {
                    this.mDescriptor = value;
                }
            }
        }

        /// <summary>
        /// Set once any details have been given, by a Set*Details call or by Copy.
        /// </summary>
        public bool PeerDescriptorValid { get; private set; }

        public string Protocol {
            get {
                return CarbonPeerDescriptor.kProtocol;
            }
        }
        /// <summary>
        /// Stays unset until SetGlobalDetails, SetLocalDetails or Copy runs; SetPlayerDetails alone
        /// does not set it.
        /// </summary>
        public string ProtocolVersion {
            get {
                return this.mProtocolVersion;
            }
        }

        public bool IPv4Support {
            get {
                // Global is evaluated first, so on an unset descriptor it logs an error and
                // returns false, and the && then skips the list. The local MTU is not checked
                // here; only the list count matters.
                return this.Global || (this.PeerDescriptorValid && this.mLocalIPv4Endpoints.Count > 0);
            }
        }
        public bool IPv6Support {
            get {
                return this.Global || (this.PeerDescriptorValid && this.mLinkLocalIPv6Endpoints.Count > 0);
            }
        }

        public bool Global {
            get {
                if (!this.PeerDescriptorValid) {
                    // Formatting this runs ToString, which builds and caches the JSON prototype
                    // even while the descriptor is unset.
                    CarbonDebug.Error("Checking Global features of an unset descriptor: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return false;
                }
                // 0 - 1 is -1. An MTU of -1 (as set by CreateEmptyDescriptor) gives false; any
                // other value, including 0, counts as present. For example, SetGlobalDetails(1400,
                // ...) makes this true.
                return this.mGlobalMTUSize != 0 - 1;
            }
        }
        public bool Local {
            get {
                if (!this.PeerDescriptorValid) {
                    CarbonDebug.Error("Checking Local features of an unset descriptor: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return false;
                }
                return this.mLocalMTUSize != 0 - 1;
            }
        }

        public NetworkPlayerID PlayerID {
            get {
                if (!this.PeerDescriptorValid) {
                    CarbonDebug.Error("Checking PlayerID of an unset descriptor: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    // An unset descriptor yields kInvalidID rather than whatever is in mPlayerID.
                    return NetworkPlayerID.kInvalidID;
                }
                return this.mPlayerID;
            }
        }

        public string PlayerName {
            get {
                if (!this.PeerDescriptorValid) {
                    CarbonDebug.Error("Checking PlayerName of an unset descriptor: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return string.Empty;
                }
                return this.mPlayerName;
            }
        }

        public IPv4Endpoint GlobalIPv4Endpoint {
            get {
                if (!this.PeerDescriptorValid) {
                    CarbonDebug.Error("Checking Global features of an unset descriptor: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return IPv4Endpoint.None;
                }
                // Two gates apply: the descriptor must be set, and the global part must be
                // present. Either failure logs an error and returns None.
                if (this.mGlobalMTUSize == 0 - 1) {
                    CarbonDebug.Error("Cannot request global IP endpoint without global MTU set: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return IPv4Endpoint.None;
                }
                return this.mGlobalIPv4Endpoint;
            }
        }

        public NatType NATType {
            get {
                if (!this.PeerDescriptorValid) {
                    CarbonDebug.Error("Checking Global features of an unset descriptor: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return NatType.Unknown;
                }
                if (this.mGlobalMTUSize == 0 - 1) {
                    CarbonDebug.Error("Cannot request global NAT type without global MTU set: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return NatType.Unknown;
                }
                return this.mNATType;
            }
        }

        public IPv6Endpoint GlobalIPv6Endpoint {
            get {
                if (!this.PeerDescriptorValid) {
                    CarbonDebug.Error("Checking Global features of an unset descriptor: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return IPv6Endpoint.None;
                }
                if (this.mGlobalMTUSize == 0 - 1) {
                    CarbonDebug.Error("Cannot request global IPv6 endpoint without global MTU set: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return IPv6Endpoint.None;
                }
                return this.mGlobalUnicastIPv6Endpoint;
            }
        }

        public IList<IPv4Endpoint> LocalIPv4Endpoints {
            get {
                if (!this.PeerDescriptorValid) {
                    CarbonDebug.Error("Checking Local features of an unset descriptor: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    // Null, not an empty list, is returned on failure, so callers must check for
                    // it.
                    return null;
                }
                if (this.mLocalMTUSize == 0 - 1) {
                    CarbonDebug.Error("Cannot request local IPv4 endpoints without local MTU set: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return null;
                }
                // Returns a read-only view over the current list, not a snapshot. SetLocalDetails
                // and Copy replace the list, so a view taken earlier keeps showing the old
                // contents.
                return this.mLocalIPv4Endpoints.AsReadOnly();
            }
        }

        public IList<IPv6Endpoint> LinkLocalIPv6Endpoints {
            get {
                if (!this.PeerDescriptorValid) {
                    CarbonDebug.Error("Checking Local features of an unset descriptor: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return null;
                }
                if (this.mLocalMTUSize == 0 - 1) {
                    CarbonDebug.Error("Cannot request local IPv6 endpoints without local MTU set: {0} ({1} v{2})", this, this.Protocol, this.ProtocolVersion);
                    return null;
                }
                return this.mLinkLocalIPv6Endpoints.AsReadOnly();
            }
        }

        /// <summary>
        /// Assigned once in the static constructor at the end of the class.
        /// </summary>
        private static readonly int kTypeID;
        private static readonly string kProtocol;
        private static readonly string kProtocolVersion;
        private static readonly string kPrototypePattern;

        private string mProtocolVersion;
        /// <summary>
        /// Cached JSON prototype; null means it must be rebuilt on the next ExtractPrototype.
        /// </summary>
        private IPeerDescriptorPrototype mPrototype;

        /// <summary>
        /// These fields are public. Writing them directly does not clear mPrototype, so
        /// ExtractPrototype, Write, ToString and Equals keep using the cached text until a Set*
        /// method, AddTag or Copy runs.
        /// </summary>
        public int mGlobalMTUSize;
        public NatType mNATType;
        public IPv4Endpoint mGlobalIPv4Endpoint;
        public IPv6Endpoint mGlobalUnicastIPv6Endpoint;
        public int mLocalMTUSize;
        public List<IPv4Endpoint> mLocalIPv4Endpoints;
        public List<PhysicalAddress> mMACAddresses;
        public HashSet<string> mTags;
        public List<IPv6Endpoint> mLinkLocalIPv6Endpoints; 
       
        public NetworkPlayerID mPlayerID;
        public string mPlayerName;

        /// <summary>
        /// Creates a new CarbonPeerDescription with no local or global contents.
        /// </summary>
        /// <returns>A new CarbonPeerDescription with no local/global contents.</returns>
        public static CarbonPeerDescriptor CreateEmptyDescriptor() {
            // PeerDescriptorValid stays false here, so every guarded getter logs an error until a
            // Set* method or Copy is called.
            CarbonPeerDescriptor result = new CarbonPeerDescriptor();
            // An MTU of -1 on both parts marks the global and local parts as absent; the endpoints
            // use their None values and the lists start empty.
            result.mGlobalMTUSize = -1;
            result.mLocalMTUSize = -1;
            result.mGlobalIPv4Endpoint = IPv4Endpoint.None;
            result.mGlobalUnicastIPv6Endpoint = IPv6Endpoint.None;
            result.mLocalIPv4Endpoints = new List<IPv4Endpoint>();
            result.mMACAddresses = new List<PhysicalAddress>();
            result.mLinkLocalIPv6Endpoints = new List<IPv6Endpoint>();
            result.mTags = new HashSet<string>();
            result.mPlayerID = NetworkPlayerID.kInvalidID;
            result.mPlayerName = string.Empty;
            return result;
        }

        /// <summary>
        /// Creates a new IPeerDescriptorPrototype from a JSON string representation.
        /// The prototype can be used to create a valid descriptor by passing it to
        /// CreateDescriptorFromPrototype().
        /// </summary>
        /// <param name="descriptorString">A JSON string representation of a descriptor.</param>
        /// <returns>The prototype derived from the provided string.</returns>
        public static IPeerDescriptorPrototype CreateDescriptorPrototype(string descriptorString) {
            // The text is only stored here. It is parsed later by Copy, through
            // CreateDescriptorFromPrototype or Read, so malformed JSON fails at that point.
            return new CarbonPeerDescriptorPrototype(descriptorString);
        }

        /// <summary>
        /// Creates a new CarbonPeerDescriptor from a protocol-compatible prototype object. The protocol for this object is described here.
        /// </summary>
        /// <param name="prototype">An existing protocol-compatible IPeerDescriptorPrototype.</param>
        /// <returns>A new CarbonPeerDescriptor derived from the provided prototype.</returns>
        public static CarbonPeerDescriptor CreateDescriptorFromPrototype(IPeerDescriptorPrototype prototype) {
            // A null prototype logs an error and returns null. Otherwise Copy expects every key
            // that ExtractPrototype writes; a missing array or object ends in an exception rather
            // than a null result.
            if (prototype == null) {
                CarbonDebug.Error("Cannot create CarbonPeerDescriptor from null prototype.");
                return null;
            }
            CarbonPeerDescriptor descriptor = new CarbonPeerDescriptor();
            descriptor.Copy(prototype);
            return descriptor;
        }

        public IPeerDescriptorPrototype ExtractPrototype() {
            // Builds the JSON only when no cached prototype exists. The version written is always
            // kProtocolVersion, not mProtocolVersion, so a descriptor read with another version is
            // re-serialized as kProtocolVersion.
            if (this.mPrototype == null) {
                JsonSerializedData jsonData = new JsonSerializedData {

                    Protocol = CarbonPeerDescriptor.kProtocol,
                    ProtocolVersion = CarbonPeerDescriptor.kProtocolVersion,

                    Tags = this.mTags.ToArray(),

                    PlayerID = this.mPlayerID.ID,
                    PlayerName = this.mPlayerName,

                    Global = new JsonSerializedData.GlobalInterfaces {
                        NAT = (int)this.mNATType,
                        MTU = this.mGlobalMTUSize,
                        IPv4 = this.mGlobalIPv4Endpoint.ToString(),
                        IPv6 = this.mGlobalUnicastIPv6Endpoint.ToString()
                    },
                    Local = new JsonSerializedData.LocalInterfaces {
                        MTU = this.mLocalMTUSize,
                        MAC = this.mMACAddresses.ConvertAll<string>(new Converter<PhysicalAddress, string>(x => x.ToString())).ToArray(),
                        IPv4 = this.mLocalIPv4Endpoints.ConvertAll<string>(new Converter<IPv4Endpoint, string>(x => x.ToString())).ToArray(),
                        IPv6 = this.mLinkLocalIPv6Endpoints.ConvertAll<string>(new Converter<IPv6Endpoint, string>(x => x.ToString())).ToArray(),
                    }

                };
                // Trims the text and turns CRLF into LF, so the stored text, which equality and
                // hashing compare, does not depend on the line endings the serializer emits.
                this.mPrototype = new CarbonPeerDescriptorPrototype(JsonConvert.SerializeObject(jsonData, Formatting.Indented).Trim().Replace("\r\n", "\n"));
            }
            return this.mPrototype;
        }

        /// <summary>
        /// Replaces the whole global part and marks the descriptor valid. Passing mtu -1 still
        /// leaves Global false, while the descriptor counts as valid.
        /// </summary>
        public void SetGlobalDetails(int mtu, NatType publicNatType, IPv4Endpoint publicIPv4Endpoint, IPv6Endpoint globalUnicastEndpoint) {
            this.mGlobalMTUSize = mtu;
            this.mNATType = publicNatType;
            this.mGlobalIPv4Endpoint = publicIPv4Endpoint;
            this.mGlobalUnicastIPv6Endpoint = globalUnicastEndpoint;
            this.mProtocolVersion = CarbonPeerDescriptor.kProtocolVersion;
            this.mPrototype = null;
            this.PeerDescriptorValid = true;
        }

        /// <summary>
        /// Marks the descriptor valid without touching either MTU, so Global and Local keep
        /// whatever the MTUs held before.
        /// </summary>
        public void SetPlayerDetails(NetworkPlayerID playerID, string playerName) {
            this.mPlayerID = playerID;
            this.mPlayerName = playerName;
            this.mPrototype = null;
            this.PeerDescriptorValid = true;
        }

        /// <summary>
        /// Copies each collection into a new list, so later changes to the caller's collections do
        /// not reach the descriptor. A null collection makes the List constructor throw.
        /// </summary>
        public void SetLocalDetails(int mtu, ICollection<IPv4Endpoint> localIPv4Endpoints, ICollection<PhysicalAddress> macAddrs, ICollection<IPv6Endpoint> localIPv6Endpoints) {
            this.mLocalMTUSize = mtu;
            this.mLocalIPv4Endpoints = new List<IPv4Endpoint>(localIPv4Endpoints);
            this.mMACAddresses = new List<PhysicalAddress>(macAddrs);
            this.mLinkLocalIPv6Endpoints = new List<IPv6Endpoint>(localIPv6Endpoints);
            this.mProtocolVersion = CarbonPeerDescriptor.kProtocolVersion;
            this.mPrototype = null;
            this.PeerDescriptorValid = true;
        }

        /// <summary>
        /// Duplicate tags are ignored by the set. This does not mark the descriptor valid.
        /// </summary>
        public void AddTag(string tag) {
            this.mTags.Add(tag);
            this.mPrototype = null;
        }

        /// <summary>
        /// Read expects this exact order: the Int32 type ID, then the prefixed pattern string, then
        /// the prefixed JSON text.
        /// </summary>
        public void Write(BinaryStreamWriter writer) {
            IPeerDescriptorPrototype prototype = this.ExtractPrototype();
            writer.WriteInt32(CarbonPeerDescriptor.kTypeID);
            writer.WritePrefixedArray((byte[] data) => writer.WriteUTF8(CarbonPeerDescriptor.kPrototypePattern), Encoding.UTF8.GetBytes(CarbonPeerDescriptor.kPrototypePattern));
            writer.WritePrefixedArray((byte[] data) => writer.WriteUTF8(prototype.Descriptor), Encoding.UTF8.GetBytes(prototype.Descriptor));
        }

        public void Read(BinaryStreamReader reader) {
            int id = reader.ReadInt32();
            // Both checks throw before any field is changed, so a rejected stream leaves the
            // descriptor as it was.
            if (id != CarbonPeerDescriptor.kTypeID) {
                throw new Exception("Attempting to read type " + id + " as a CarbonPeerDescriptor.");
            }
            string prototypePattern = reader.ReadPrefixedObject((byte[] data) => Encoding.UTF8.GetString(data));
            if (prototypePattern != CarbonPeerDescriptor.kPrototypePattern) {
                throw new Exception("Attempting to read a CarbonPeerDescriptor with an unsuported prototype pattern.");
            }
            string descriptorJson = reader.ReadPrefixedObject((byte[] data) => Encoding.UTF8.GetString(data));
            // Copy replaces every field from the JSON, including the tags and lists.
            this.Copy(CarbonPeerDescriptor.CreateDescriptorPrototype(descriptorJson));
        }

        /// <summary>
        /// Fills every field from the JSON of a prototype written by ExtractPrototype.
        /// </summary>
        private void Copy(IPeerDescriptorPrototype prototype) {
            // Overwrites all fields and sets PeerDescriptorValid to true, even when both MTUs in
            // the text are -1.
            JsonSerializedData data = JsonConvert.DeserializeObject<JsonSerializedData>(prototype.Descriptor);
            this.mProtocolVersion = data.ProtocolVersion;
            this.mTags = new HashSet<string>(data.Tags);
            this.mPlayerID = new NetworkPlayerID(data.PlayerID);
            this.mPlayerName = data.PlayerName;
            this.mNATType = (NatType)data.Global.NAT;
            this.mGlobalMTUSize = data.Global.MTU;
            this.mGlobalIPv4Endpoint = new IPv4Endpoint(ParseIPEndPoint(data.Global.IPv4));
            // The IPv6Endpoint constructor maps the parsed address to IPv6, so an IPv4 address
            // here is stored in mapped form.
            this.mGlobalUnicastIPv6Endpoint = new IPv6Endpoint(ParseIPEndPoint(data.Global.IPv6));
            this.mLocalMTUSize = data.Local.MTU;
            // Parses each MAC from the text that PhysicalAddress.ToString produced in
            // ExtractPrototype.
            this.mMACAddresses = data.Local.MAC.Select(PhysicalAddress.Parse).ToList();
            this.mLocalIPv4Endpoints = data.Local.IPv4.Select(x => new IPv4Endpoint(ParseIPEndPoint(x))).ToList();
            this.mLinkLocalIPv6Endpoints = data.Local.IPv6.Select(x => new IPv6Endpoint(ParseIPEndPoint(x))).ToList();
            this.mPrototype = null;
            this.PeerDescriptorValid = true;
        }

        /// <summary>
        /// Parses the "address:port" text that the endpoints' ToString gives; the port follows
        /// the last colon.
        /// </summary>
        private static System.Net.IPEndPoint ParseIPEndPoint(string text) {
            int colon = text.LastIndexOf(':');
            return new System.Net.IPEndPoint(System.Net.IPAddress.Parse(text.Substring(0, colon)), int.Parse(text.Substring(colon + 1)));
        }

        public bool Equals(IPeerDescriptorPrototype prototype) {
            // Builds this descriptor's prototype if needed, then compares JSON texts.
            return this.ExtractPrototype().Equals(prototype);
        }

        /// <summary>
        /// Provides a direct comparison with another descriptor.
        /// </summary>
        /// <param name="other">The descriptor with which to compare this instance.</param>
        /// <returns>True if the two are equal, otherwise false.</returns>
        public bool Equals(IPeerDescriptor other) {
            // Builds both prototypes lazily, so each side ends up with a cached JSON text.
            return this.Equals(other.ExtractPrototype());
        }

        public override string ToString() {
            // Returns the JSON text and caches the prototype as a side effect.
            return this.ExtractPrototype().Descriptor;
        }

        static CarbonPeerDescriptor() {
            // Write puts these values on the wire and Read checks them, so changing kTypeID or
            // kPrototypePattern makes earlier streams unreadable.
            CarbonPeerDescriptor.kTypeID = 21;
            CarbonPeerDescriptor.kProtocol = "CRBN_UP";
            CarbonPeerDescriptor.kProtocolVersion = "1.0";
            CarbonPeerDescriptor.kPrototypePattern = "SIMPLE_JSON";
        }
    }
}
