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
        public Settings SimSettings { get; private set; }
        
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
        public event SimulatedNetworkPacketReleasedDelegate OnSimulatedRecv = (endpoint, msg, msgSize) => { };
        
        private System.Random mRandomizer;
        private HashSet<IEndpoint> mAddressExclusions;
        private Queue<SimulatedSendRecvRecord> mDelayedRecvRecords;
        private ObjectPool<SimulatedSendRecvRecord> mRecordPool;
        private long mEarliestRelease;
        private long mLastUpdate;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            mRandomizer = new System.Random();
            mDelayedRecvRecords = new Queue<SimulatedSendRecvRecord>();
            mRecordPool = new ObjectPool<SimulatedSendRecvRecord>(1, ()=> new SimulatedSendRecvRecord());
            mEarliestRelease = long.MaxValue;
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
            if (!Active)
            {
                return;
            }

            long currTime = Clock.SystemTimestampMilliseconds;
            if (mLastUpdate == -1)
            {
                mLastUpdate = currTime;
            }

            // Nothing is released before the earliest recorded release time; once reached, the
            // whole queue is drained, including records whose own release time is later.
            bool shouldSend = currTime >= mEarliestRelease;

            if (shouldSend)
            {
                // Reset so the next SimulateReceive sets a fresh earliest release time.
                mEarliestRelease = long.MaxValue;

                if (mDelayedRecvRecords.Count > 0)
                {
                    SimulatedSendRecvRecord record = mDelayedRecvRecords.Dequeue();
                    while (record != null)
                    {
                        OnSimulatedRecv.Invoke(record.From, record.Msg, record.MsgSize);
                        mRecordPool.Return(record);

                        if (mDelayedRecvRecords.Count <= 0)
                        {
                            break;
                        }

                        record = mDelayedRecvRecords.Dequeue();
                    }
                }
            }

            mLastUpdate = currTime;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SimulateReceive(IEndpoint src, byte[] msg, int msgSize)
        {
            if (!Active)
            {
                // When inactive, packets are delivered at once with no simulated effects.
                OnSimulatedRecv.Invoke(src, msg, msgSize);
                return true;
            }

            if (ShouldApplyLoss())
            {
                // A lost packet is reported as handled so the caller does not retry.
                return true;
            }

            if (ShouldApplyDuplication())
            {
                // A duplicated packet is delivered twice now, on top of the delayed copy queued
                // below.
                OnSimulatedRecv.Invoke(src, msg, msgSize);
                OnSimulatedRecv.Invoke(src, msg, msgSize);
            }

            if (ShouldApplyCorruption())
            {
                // Corruption changes the caller's buffer in place, and the queued record refers to
                // that buffer.
                CorruptPacketData(msg, msgSize);
            }

            double simLatency = SimSettings.BaselineLatency;
            // Random latency is used only when the variance exceeds the baseline; otherwise the
            // baseline alone applies.
            if (SimSettings.LatencyVariance > simLatency)
            {
                simLatency = CalculateLatency();
            }

            long currTime = Clock.SystemTimestampMilliseconds;
            long releaseTime = currTime + (long)simLatency;
            
            // Apply out of order processing during packet release queueing
            bool applyOOO = ShouldApplyOutOfOrder();
            if (applyOOO)
            {
                // Extra lag pushes this packet's release later than packets that arrive after it.
                double additionalLag = CalculateLatency();

                 releaseTime += (long)additionalLag;
            }

            var pooledRecord = mRecordPool.Get();
            pooledRecord.Prepare(src, msg, msgSize, currTime, releaseTime);
            mDelayedRecvRecords.Enqueue(pooledRecord);

            if (releaseTime < mEarliestRelease)
            {
                mEarliestRelease = releaseTime;
            }
            
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Flush()
        {
            while (mDelayedRecvRecords.Count > 0)
            {
                SimulatedSendRecvRecord record = mDelayedRecvRecords.Dequeue();
                OnSimulatedRecv.Invoke(record.From, record.Msg, record.MsgSize);
                mRecordPool.Return(record);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private double CalculateLatency()
        {
            double nextLatency;
            double variance = SimSettings.LatencyVariance;
            double baseline = SimSettings.BaselineLatency;
            do
            {
                // The random factor is Next() % sizeof(float), an integer 0 to 3, e.g. baseline 50
                // and variance 10 give 50, 60, 70 or 80.
                nextLatency = baseline + variance * (mRandomizer.Next() % sizeof(float));
            } while (nextLatency < 0);

            return nextLatency;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CorruptPacketData(byte[] msg, int msgSize)
        {
            if (msgSize <= 0)
            {
                return;
            }

            // Flips bits in one random byte within the first msgSize bytes; the length check above
            // prevents modulo by zero.
            int corruptStart = mRandomizer.Next() % msgSize;

            msg[corruptStart] ^= (byte)(0xff & mRandomizer.Next());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ShouldApplyLoss()
        {
            double lossProbability = SimSettings.BaselineLossProbability +
                SimSettings.LossVariance * (mRandomizer.Next() % sizeof(float));

            // The roll gives 0.00 to 0.99 in steps of 0.01, so a probability of 1.0 or more always
            // applies and 0 never does.
            int diceRoll = mRandomizer.Next() % 100;
            return (diceRoll / 100.0f) < System.Math.Min(lossProbability, 1.0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ShouldApplyDuplication()
        {
            double duplicateProbability = SimSettings.BaselineDuplicateProbability +
                SimSettings.DuplicateVariance * (mRandomizer.Next() % sizeof(float));

            int diceRoll = mRandomizer.Next() % 100;
            return (diceRoll / 100.0f) < System.Math.Min(duplicateProbability, 1.0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ShouldApplyCorruption()
        {
            double corruptProbability = SimSettings.BaselineCorruptionProbability +
                SimSettings.CorruptionVariance * (mRandomizer.Next() % sizeof(float));

            int diceRoll = mRandomizer.Next() % 100;
            return (diceRoll / 100.0f) < System.Math.Min(corruptProbability, 1.0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ShouldApplyOutOfOrder()
        {
            double oooProbability = SimSettings.BaselineOutOfOrderProbability +
                SimSettings.OutOfOrderVariance * (mRandomizer.Next() % sizeof(float));

            int diceRoll = mRandomizer.Next() % 100;
            return (diceRoll / 100.0f) < System.Math.Min(oooProbability, 1.0);
        }

        public struct Settings
        {
            /// <summary>
            /// Determines the baseline value for the synthetic latency window. Simulations will
            /// create laggy network channels by several factors of this value.
            /// </summary>
            public double BaselineLatency { get; set; }

            public double LatencyVariance { get; set; }
            
            /// <summary>
            /// Determines the baseline threshold of packet loss. This value is used by the simulator
            /// to determine if it should drop a packet during its flow through the networking stack.
            /// </summary>
            public double BaselineLossProbability { get; set; }
            
            public double LossVariance { get; set; }
            
            public double BaselineDuplicateProbability { get; set; }

            public double DuplicateVariance { get; set; }
            
            public double BaselineCorruptionProbability { get; set; }

            public double CorruptionVariance { get; set; }
            
            public double BaselineOutOfOrderProbability { get; set; }

            public double OutOfOrderVariance { get; set; }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static Settings Preset_Internet()
            {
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

        private class SimulatedSendRecvRecord
        {
            public IEndpoint From { get; private set; }
            public byte[] Msg { get; private set; }
            public int MsgSize { get; private set; }
            public long OriginalTimestamp { get; private set; }
            public long ReleaseTimestamp { get; private set; }
        }
    }
}
