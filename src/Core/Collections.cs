using System.Collections.Generic;

namespace Carbon.Core.Collections
{
    /// <summary>
    /// A growable list of items.
    /// </summary>
    public class Collection<T> : List<T>
    {
        public Collection() { }

        public Collection(int capacity) : base(capacity) { }
    }
}
