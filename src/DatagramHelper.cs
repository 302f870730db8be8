namespace Carbon.Network
{
    using System;

    /// <summary>
    /// The type ID of a concrete datagram type.
    /// </summary>
    public static class DatagramHelper<TDatagram> where TDatagram : ConcreteDatagram<TDatagram>
    {
        public static uint DatagramType => ConcreteDatagram<TDatagram>.DatagramTypeID;
    }

    /// <summary>
    /// Names of datagram types, for log text.
    /// </summary>
    public static class DatagramHelper
    {
        public static string DatagramTypeName(Type datagramType) => datagramType.Name;

        public static string DatagramTypeName<TDatagram>() => typeof(TDatagram).Name;
    }
}
