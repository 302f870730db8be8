using Carbon.Core;

namespace Carbon.Network
{
    /// <summary>
    /// Base class for all concrete datagram classes that automatically provides a unique
    /// type ID for the concrete datagram. To define a concrete datagram, inherit from
    /// ConcreteDatagram and then provide a static RegisterBuilders() for the type. The type
    /// id can be accessed using DatagramTypeID or the DatagramType property (in an existing
    /// instance). The RegisterBuilders() method should associate a builder delegate with this
    /// type ID in the provided factory (so that the a new datagram of the correct type is created
    /// when requested). It is recommended to use these APIs rather than setting the value one
    /// yourself (or assuming it will be consistent across runs).
    /// </summary>
    /// <typeparam name="TDatagram">The derivative type itself; it is used as the basis for the name.</typeparam>
    public abstract class ConcreteDatagram<TDatagram> : Datagram
    {
        /// <summary>
        /// Provides the datagram type id for the Type this class is derived from. Derived from the static
        /// ConcreteDatagramType<TDatagram, uint>.ID property.
        /// </summary>
        public static uint DatagramTypeID { get; private set; }

        /// <summary>
        /// Computed once per closed generic type, so every derived datagram type gets its own ID
        /// from ConcreteDatagramType keyed on that type. The value is not fixed across runs, so it
        /// must not be stored or hard-coded.
        /// </summary>
        static ConcreteDatagram() {
            DatagramTypeID = ConcreteDatagramType<TDatagram, uint>.ID;
        }
        /// <summary>
        /// Sets up all required bindings to allow this object to participate in serialized communication. In derived
        /// overrides should typically registered a builder/builder delegate in the support/factory that is provided.
        /// </summary>
        /// <param name="factory">The DatagramFactory that mantains pointers to all DatagramBuilder objects, indexed by dataframe ID.</param>
        /// <param name="builder">A function delegate that provides Datagrams per dataframe ID from a dataframe BinaryStreamReader.</param>
        public static void RegisterBuilders(DatagramFactory factory, DatagramFactory.DatagramBuilderDelegate builder) {
            // Registers the builder under this type's ID.
            factory.RegisterDatagramBuilder(DatagramTypeID, builder);
        }

        /// <summary>
        /// Removes bindings as a serializable object created by RegisterBuilders().
        /// </summary>
        /// <param name="factory">The associated factory into which the binding was registered.</param>
        public static void UnregisterBuilders(DatagramFactory factory) {
            // Removes by ID only, so the builder delegate need not be supplied again.
            factory.ClearDatagramBuilder(DatagramTypeID);
        }
        /// <summary>
        /// Provides the DatagramTypeID or constant value.
        /// </summary>
        public override uint DatagramType {
            // Instances report the static per-type ID, so all instances of one derived type share
            // a single value.
            get { return DatagramTypeID; }
        }
    }
}
