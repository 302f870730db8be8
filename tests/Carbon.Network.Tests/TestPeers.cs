/*
 * Test helpers: a datagram that carries a string after its base fields, and a loop that pumps
 * several network managers in turn until a condition holds or a timeout passes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Carbon.Core.IO.Streams;

namespace Carbon.Network.Tests
{
    /// <summary>
    /// A datagram that carries a string.
    /// </summary>
    internal sealed class TextDatagram : ConcreteDatagram<TextDatagram>
    {
        public string Text;

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            // The string follows the base fields, matching Read, which reads the base first.
            writer.WriteString(Text);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            Text = reader.ReadString();
        }
    }

    internal static class Peers
    {
        /// <summary>
        /// Pumps the managers until done holds or the time is up.
        /// </summary>
        public static void Pump(Func<bool> done, int timeoutMS, params NetworkManager[] managers)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before each round, so one already true pumps nothing; the
            // timeout is only checked between rounds.
            while (!done() && clock.ElapsedMilliseconds < timeoutMS)
            {
                foreach (var manager in managers)
                    manager.PumpNetwork();
                Thread.Sleep(1);
            }
        }
    }
}
