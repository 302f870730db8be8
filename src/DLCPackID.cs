using System;
using Carbon.Core;

namespace Carbon.Network
{
    /// <summary>
    /// A unique value used to describe individual content pack IDs. Also decribes
    /// the CarbonAlwaysOnContentPackID which represents data that is inclused in
    /// build builds.
    /// </summary>
    public struct DLCPackID : IEquatable<DLCPackID>, IComparable<DLCPackID>
    {
        /// <summary>
        /// 0 marks content that is always present. Because CompareTo orders by unsigned value, it
        /// sorts before every other ID.
        /// </summary>
        public static readonly DLCPackID kAlwaysOn;
        /// <summary>
        /// Int32.MinValue is 0x80000000 unsigned, so it sorts after every non-negative ID.
        /// </summary>
        public static readonly DLCPackID kInvalidID;

        public int ID;

        /// <summary>
        /// Creates a new contentpack ID value. The value must be derivative of 2^n
        /// (max value 2^30).
        /// </summary>
        /// <value>The power of 2.</value>
        public DLCPackID(int id) {
            // The value is stored as given; nothing here enforces the power-of-two rule.
            this.ID = id;
        }

        /// <summary>
        /// Provides a human-readable the string representation of an ID value.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString() {
            return String.Format("DLCPackID(0x{0:X8})", this.ID);
        }

        /// <summary>
        /// Provides value equality.
        /// </summary>
        /// <param name="other">An existing ID.</param>
        /// <returns>True if the two are equal; otherwise false.</returns>
        public bool Equals(DLCPackID other) {
            return other.ID == this.ID;
        }

        public int CompareTo(DLCPackID other) {
            if (this.ID == other.ID)
                return 0;
            // Compares as unsigned, so negative IDs sort above positive ones. For example,
            // 0x80000000 is greater than 0x40000000.
            if ((uint)this.ID < (uint)other.ID)
                return -1;
            else
                return 1;
        }

        /// <summary>
        /// Provides value equality with non-ID object types.
        /// </summary>
        /// <param name="obj">Boxed content ID value.</param>
        /// <returns>True if hte values are equal; otherwis false.</returns>
        public override bool Equals(object obj) {
            return obj is DLCPackID && this.Equals((DLCPackID)obj);
        }

        /// <summary>
        /// Provides default hash value based on the internal ID value. This
        /// allows the ID to be used as keys in standard dictionaries.
        /// </summary>
        /// <returns>The internal ID value.</returns>
        public override int GetHashCode() {
            // The ID itself is the hash, so equal IDs always hash alike.
            return this.ID;
        }

        public static bool operator ==(DLCPackID lhs, DLCPackID rhs) {
            return lhs.ID == rhs.ID;
        }

        public static bool operator !=(DLCPackID lhs, DLCPackID rhs) {
            return lhs.ID != rhs.ID;
        }

        static DLCPackID() {
            DLCPackID.kAlwaysOn = new DLCPackID(0);
            DLCPackID.kInvalidID = new DLCPackID(Int32.MinValue);
        }
    }
}
