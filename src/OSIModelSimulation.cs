/*
 * Simulates network faults on packets in both directions. SimulateSend and SimulateReceive pass a
 * packet straight to OnSimulatedSend or OnSimulatedRecv when inactive; otherwise they roll loss,
 * duplication, latency, reordering and corruption per packet and queue a pooled copy with a
 * release time. Send and Receive must then be called repeatedly to release due copies through the
 * same events. Each direction has its own queue and earliest release time, while the random source
 * and record pool are shared. Initialize must run before any other call, since it creates the
 * queues, pool and random source.
 */
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.Pooling;

namespace Carbon.Network
{
    /// <summary>
    /// Manages simulations for Lag, Loss, Duplication, Corruption, Reordering conditions
    /// within the stack.
    /// </summary>
    public sealed class OSIModelSimulation : IOSIModelSimulation
    {
        /// <summary>
        /// Settings used for simulating network conditions within the stack.
        /// </summary>
        public Settings SimSettings { get; set; }
        
        /// <summary>
        /// Read by both Release and Simulate: while false, queued records stay put and new packets
        /// pass straight through.
        /// </summary>
        private bool mActive;

        public bool Active
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return mActive; }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { mActive = value; }
        }
        
        /// <summary>
        /// Raised when the simulation releases a packet.
        /// </summary>
        public event SimulatedNetworkPacketReleasedDelegate OnSimulatedSend = (endpoint, msg, msgSize) => { };
        /// <summary>
        /// Both events start with an empty handler so Invoke needs no null check; they are the only
        /// way packets leave the simulation.
        /// </summary>
        public event SimulatedNetworkPacketReleasedDelegate OnSimulatedRecv = (endpoint, msg, msgSize) => { };
        
        /// <summary>
        /// One generator serves every roll in both directions, so draws made for sends shift the
        /// sequence seen by receives.
        /// </summary>
        private System.Random mRandomizer;
        private HashSet<IEndpoint> mAddressExclusions;
        /// <summary>
        /// Records keep arrival order, not release order, so Release must scan the whole queue.
        /// </summary>
        private Queue<SimulatedSendRecvRecord> mDelayedRecvRecords;
        private Queue<SimulatedSendRecvRecord> mDelayedSendRecords;
        private ObjectPool<SimulatedSendRecvRecord> mRecordPool;
        /// <summary>
        /// Earliest release time among queued records, or long.MaxValue when none are queued;
        /// Release skips the scan until this time is reached.
        /// </summary>
        private long mEarliestRecvRelease;
        private long mEarliestSendRelease;
        private long mLastUpdate;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            mRandomizer = new System.Random();
            mDelayedRecvRecords = new Queue<SimulatedSendRecvRecord>();
            mDelayedSendRecords = new Queue<SimulatedSendRecvRecord>();
            mRecordPool = new ObjectPool<SimulatedSendRecvRecord>(1, ()=> new SimulatedSendRecvRecord());
            mEarliestRecvRelease = long.MaxValue;
            mEarliestSendRelease = long.MaxValue;
            mLastUpdate = -1;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Terminate()
        {
        }

        /// <summary>
        /// Placehold to signal the simulation to process any new inbound network data
        /// queued up since the last frames update.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Receive()
        {
            Release(mDelayedRecvRecords, ref mEarliestRecvRelease, OnSimulatedRecv);
        }

        /// <summary>
        /// Releases the outbound network data whose simulated delay has passed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Send()
        {
            Release(mDelayedSendRecords, ref mEarliestSendRelease, OnSimulatedSend);
        }

        /// <summary>
        /// Runs only when Active. Example: the queue holds records due at 100, 130 and 110 and the
        /// time is 120; the records due at 100 and 110 are released in queue order, and the one due
        /// at 130 is re-queued and becomes earliestRelease.
        /// </summary>
        private void Release(Queue<SimulatedSendRecvRecord> records, ref long earliestRelease, SimulatedNetworkPacketReleasedDelegate release)
        {
            if (!Active)
            {
                return;
            }

            long currTime = Clock.SystemTimestampMilliseconds;
            if (mLastUpdate == -1)
            {
                mLastUpdate = currTime;
            }

            // Nothing is released before the earliest recorded release time; once reached, every
            // record that is due is released and the others keep their places in the queue.
            bool shouldSend = currTime >= earliestRelease;

            if (shouldSend)
            {
                // Recomputed from the records that stay queued.
                earliestRelease = long.MaxValue;

                // The count is taken first, so records re-queued during this pass are not visited
                // twice.
                int count = records.Count;
                for (int i = 0; i < count; ++i)
                {
                    SimulatedSendRecvRecord record = records.Dequeue();
                    if (record.ReleaseTimestamp > currTime)
                    {
                        records.Enqueue(record);
                        earliestRelease = System.Math.Min(earliestRelease, record.ReleaseTimestamp);
                        continue;
                    }

                    // The record goes back to the pool right after the handler returns and its
                    // buffer may be reused by a later Prepare, so a handler that keeps the bytes
                    // should copy them and read only MsgSize of them.
                    release.Invoke(record.From, record.Msg, record.MsgSize);
                    mRecordPool.Release(record);
                }
            }

            mLastUpdate = currTime;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SimulateReceive(IEndpoint src, byte[] msg, int msgSize)
        {
            return Simulate(mDelayedRecvRecords, ref mEarliestRecvRelease, OnSimulatedRecv, src, msg, msgSize);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SimulateSend(IEndpoint dst, byte[] msg, int msgSize)
        {
            return Simulate(mDelayedSendRecords, ref mEarliestSendRelease, OnSimulatedSend, dst, msg, msgSize);
        }

        /// <summary>
        /// Returns true on every path, including a dropped packet, so the result does not say
        /// whether the data was delivered.
        /// </summary>
        private bool Simulate(Queue<SimulatedSendRecvRecord> records, ref long earliestRelease, SimulatedNetworkPacketReleasedDelegate release, IEndpoint src, byte[] msg, int msgSize)
        {
            if (!Active)
            {
                release.Invoke(src, msg, msgSize);
                return true;
            }

            // A lost packet is neither released nor queued.
            if (ShouldApplyLoss())
            {
                return true;
            }

            if (ShouldApplyDuplication())
            {
                // A duplicated packet is delivered once now, on top of the delayed copy queued
                // below.
                release.Invoke(src, msg, msgSize);
            }

            // With a variance of zero the delay is exactly the baseline, in milliseconds, since it
            // is added to a millisecond timestamp.
            double simLatency = SimSettings.BaselineLatency;
            // A latency variance spreads the latency around the baseline.
            if (SimSettings.LatencyVariance > 0)
            {
                simLatency = CalculateLatency();
            }

            long currTime = Clock.SystemTimestampMilliseconds;
            long releaseTime = currTime + (long)simLatency;
            
            // Apply out of order processing during packet release queueing
            bool applyOOO = ShouldApplyOutOfOrder();
            // Example: baseline 50 and variance 0 make the extra draw 50 as well, so this packet
            // is due 100 ms from now and packets sent within the next 50 ms at the normal delay
            // are released first.
            if (applyOOO)
            {
                double additionalLag = CalculateLatency();

                 releaseTime += (long)additionalLag;
            }

            var pooledRecord = mRecordPool.Checkout();
            pooledRecord.Prepare(src, msg, msgSize, currTime, releaseTime);
            records.Enqueue(pooledRecord);

            if (ShouldApplyCorruption())
            {
                // Corruption changes the record's own copy, never the caller's buffer.
                CorruptPacketData(pooledRecord.Msg, msgSize);
            }

            // Lowering earliestRelease lets the next Release call notice this record when it comes
            // due.
            if (releaseTime < earliestRelease)
            {
                earliestRelease = releaseTime;
            }
            
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Flush()
        {
            // Drains only the receive queue, delivering every record at once without regard to
            // release times or Active.
            while (mDelayedRecvRecords.Count > 0)
            {
                SimulatedSendRecvRecord record = mDelayedRecvRecords.Dequeue();
                OnSimulatedRecv.Invoke(record.From, record.Msg, record.MsgSize);
                mRecordPool.Release(record);
            }
        }

        /// <summary>
        /// Negative draws are redrawn, so baseline 5 with variance 10 yields values from 0 to 15.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private double CalculateLatency()
        {
            double nextLatency;
            double variance = SimSettings.LatencyVariance;
            double baseline = SimSettings.BaselineLatency;
            do
            {
                // The random factor is between -1 and 1, e.g. baseline 50 and variance 10 give 40
                // to 60.
                nextLatency = baseline + variance * RandomFactor();
            } while (nextLatency < 0);

            return nextLatency;
        }

        private double RandomFactor()
        {
            // NextDouble is in [0, 1), so the factor is in [-1, 1).
            return mRandomizer.NextDouble() * 2.0 - 1.0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CorruptPacketData(byte[] msg, int msgSize)
        {
            if (msgSize <= 0)
            {
                return;
            }

            // Next never returns a negative value, so the index lies in [0, msgSize).
            int corruptStart = mRandomizer.Next() % msgSize;

            // The mask is a random value from 0 to 255; a mask of 0 leaves the byte unchanged, so
            // a packet chosen for corruption can still arrive intact.
            msg[corruptStart] ^= (byte)(0xff & mRandomizer.Next());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ShouldApplyLoss()
        {
            double lossProbability = SimSettings.BaselineLossProbability +
                SimSettings.LossVariance * RandomFactor();

            // Rolls 0 to 99 map to 0.00 to 0.99. With probability 0.25, rolls 0 to 24 drop the
            // packet (25 of 100); a variance of 0.1 moves the probability per packet between 0.15
            // and 0.35. A value of 1 or more always drops, and 0 or less never does.
            int diceRoll = mRandomizer.Next() % 100;
            return (diceRoll / 100.0f) < System.Math.Min(lossProbability, 1.0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ShouldApplyDuplication()
        {
            double duplicateProbability = SimSettings.BaselineDuplicateProbability +
                SimSettings.DuplicateVariance * RandomFactor();

            // Same rolling scheme as loss.
            int diceRoll = mRandomizer.Next() % 100;
            return (diceRoll / 100.0f) < System.Math.Min(duplicateProbability, 1.0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ShouldApplyCorruption()
        {
            double corruptProbability = SimSettings.BaselineCorruptionProbability +
                SimSettings.CorruptionVariance * RandomFactor();

            // Same rolling scheme as loss.
            int diceRoll = mRandomizer.Next() % 100;
            return (diceRoll / 100.0f) < System.Math.Min(corruptProbability, 1.0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ShouldApplyOutOfOrder()
        {
            double oooProbability = SimSettings.BaselineOutOfOrderProbability +
                SimSettings.OutOfOrderVariance * RandomFactor();

            // Same rolling scheme as loss.
            int diceRoll = mRandomizer.Next() % 100;
            return (diceRoll / 100.0f) < System.Math.Min(oooProbability, 1.0);
        }

        /// <summary>
        /// Probabilities are fractions from 0 to 1 and latencies are milliseconds. SimSettings
        /// returns a copy of this struct, so change values by assigning a whole Settings.
        /// </summary>
        public struct Settings
        {
            /// <summary>
            /// Determines the baseline value for the synthetic latency window. Simulations will
            /// create laggy network channels by several factors of this value.
            /// </summary>
            public double BaselineLatency { get; set; }

            /// <summary>
            /// Half-width of the latency spread around the baseline; used only when it is greater
            /// than zero.
            /// </summary>
            public double LatencyVariance { get; set; }
            
            /// <summary>
            /// Determines the baseline threshold of packet loss. This value is used by the simulator
            /// to determine if it should drop a packet during its flow through the networking stack.
            /// </summary>
            public double BaselineLossProbability { get; set; }
            
            /// <summary>
            /// Half-width of the per-packet spread around the loss probability.
            /// </summary>
            public double LossVariance { get; set; }
            
            /// <summary>
            /// Chance of an extra immediate delivery on top of the delayed copy.
            /// </summary>
            public double BaselineDuplicateProbability { get; set; }

            public double DuplicateVariance { get; set; }
            
            /// <summary>
            /// Chance that one byte of the queued copy is XORed with a random mask.
            /// </summary>
            public double BaselineCorruptionProbability { get; set; }

            public double CorruptionVariance { get; set; }
            
            /// <summary>
            /// Chance that a packet gets one more latency draw added to its delay.
            /// </summary>
            public double BaselineOutOfOrderProbability { get; set; }

            public double OutOfOrderVariance { get; set; }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static Settings Preset_Internet()
            {
                // Every baseline and variance is zero, so packets get no delay and are never lost,
                // duplicated, corrupted or reordered.
                return default(Settings);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static Settings Preset_LAN()
            {
                return default(Settings);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static Settings Preset_Disabled()
            {
                return default(Settings);
            }
        }

        /// <summary>
        /// Pooled holder for one delayed packet and its timing.
        /// </summary>
        private class SimulatedSendRecvRecord
        {
            public IEndpoint From { get; private set; }
            public byte[] Msg { get; private set; }
            public int MsgSize { get; private set; }
            public long OriginalTimestamp { get; private set; }
            public long ReleaseTimestamp { get; private set; }

            /// <summary>
            /// Msg is reallocated only when it is too small, so it can be longer than MsgSize.
            /// </summary>
            public void Prepare(IEndpoint from, byte[] msg, int msgSize, long originalTimestamp, long releaseTimestamp)
            {
                // The bytes are copied, since callers reuse their buffers.
                if (Msg == null || Msg.Length < msgSize)
                {
                    Msg = new byte[msgSize];
                }
                System.Buffer.BlockCopy(msg, 0, Msg, 0, msgSize);

                From = from;
                MsgSize = msgSize;
                OriginalTimestamp = originalTimestamp;
                ReleaseTimestamp = releaseTimestamp;
            }
        }
    }
}
