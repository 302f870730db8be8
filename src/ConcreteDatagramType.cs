using System;
using System.Threading;

namespace Carbon.Network
{
    /// <summary>
    /// Hands each closed type its own ID, in the order the types first ask for one. IDs start at
    /// 8, like the ones DatagramFactory hands out.
    /// </summary>
    public static class ConcreteDatagramType<TDatagram, TId>
    {
        public static TId ID { get; } = (TId)Convert.ChangeType(ConcreteDatagramTypeCounter.Next(), typeof(TId));
    }

    internal static class ConcreteDatagramTypeCounter
    {
        private static int sNextID = 8;

        public static uint Next() => (uint)(Interlocked.Increment(ref sNextID) - 1);
    }
}
