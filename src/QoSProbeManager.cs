using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.Environments;
using Carbon.Core.IO.Streams;
using Carbon.Core.Services;
using Carbon.Core.Services.Jobs;

namespace Carbon.Network
{
	/// <summary>
	/// Sent reliably on the QoS control channel; the peer answers with QoSProbeCompleteAck. It
	/// carries no payload.
	/// </summary>
	internal sealed class QoSProbeComplete : ConcreteDatagram<QoSProbeComplete>
	{
		public override DatagramDeliveryRequirement Requirement
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DatagramDeliveryRequirement.ReliableRequired;
			}
		}

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return STD_Channel.QoSControl;
			}
		}
	}

	internal sealed class QoSProbeCompleteAck : ConcreteDatagram<QoSProbeCompleteAck>
	{
		public override DatagramDeliveryRequirement Requirement
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DatagramDeliveryRequirement.ReliableRequired;
			}
		}

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return STD_Channel.QoSControl;
			}
		}
	}

	/// <summary>
	/// One link-quality echo; the peer sends back both IDs unchanged in a QoSEchoResponse. Uses
	/// shared tenancy, while the reliability setting is left at the base default.
	/// </summary>
	internal sealed class QoSEcho : ConcreteDatagram<QoSEcho>
	{
		public int mTestSeriesID;

		public int mTestActionID;

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return STD_Channel.QoSControl;
			}
		}

		public override DatagramTenancyAttribute TenancyAttribute
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DatagramTenancyAttribute.SharedTenancy;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			// Wire layout is two Int32 values, series then action, and must match QoSEchoResponse
			// and Read.
			writer.WriteInt32(mTestSeriesID);
			writer.WriteInt32(mTestActionID);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			mTestSeriesID = reader.ReadInt32();
			mTestActionID = reader.ReadInt32();
		}
	}

	internal sealed class QoSEchoResponse : ConcreteDatagram<QoSEchoResponse>
	{
		public int mTestSeriesID;

		public int mTestActionID;

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return STD_Channel.QoSControl;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			writer.WriteInt32(mTestSeriesID);
			writer.WriteInt32(mTestActionID);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			mTestSeriesID = reader.ReadInt32();
			mTestActionID = reader.ReadInt32();
		}
	}

	/// <summary>
	/// Opens a probe; the peer answers with QoSProbeRequestAck, accepted only if it also holds a
	/// probe context for this endpoint.
	/// </summary>
	internal sealed class QoSProbeRequest : ConcreteDatagram<QoSProbeRequest>
	{
		public override DatagramDeliveryRequirement Requirement
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DatagramDeliveryRequirement.ReliableRequired;
			}
		}

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return STD_Channel.QoSControl;
			}
		}
	}

	internal sealed class QoSProbeRequestAck : ConcreteDatagram<QoSProbeRequestAck>
	{
		public bool mRequestAccepted;

		public override DatagramDeliveryRequirement Requirement
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DatagramDeliveryRequirement.ReliableRequired;
			}
		}

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return STD_Channel.QoSControl;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			writer.WriteBoolean(mRequestAccepted);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			mRequestAccepted = reader.ReadBoolean();
		}
	}

	/// <summary>
	/// Runs QoS probes per endpoint. All probe state is guarded by mLockObject because datagram and
	/// connection callbacks can arrive while UpdateProbes is running.
	/// </summary>
	internal sealed class QoSProbeManager : ProtocolSuiteAspect, IQoSProbeManager
	{
		private class QoSProbeActionRecord
		{
			/// <summary>
			/// A lost echo counts as 10 seconds of round trip in the effective average.
			/// </summary>
			public const double kEffectiveInfiniteRTTSeconds = 10.0;

			public const int kReceiptIDLost = int.MaxValue;

			public QoSProbeRequestDescriptor mTestSeries;

			public int mProbeActionID;

			public bool mLost;

			public bool mOutOfOrder;

			public int mTransferredBytes;

			public long mStartTime;

			public long mCompletionTime;
		}

		private class QoSProbeContext
		{
			public const double kQoSRequestWaitTimeSeconds = 2.5;

			public QoSProbeRequestDescriptor mRequestedTests;

			public QoSProbeRequestDescriptor mActiveTests;

			public QoSProbeRequestDescriptor mPerformedTests;

			public QoSProbeCompletionDelegate mCallback;

			public long mExpiryTime;

			public long mGraceTime;

			public int mNextActionID;

			public int mNextExpectedResponseActionID;

			public bool mRequested;

			public bool mActive;

			public bool mTestComplete;

			public Queue<QoSProbeActionRecord> mPendingProbeActions;

			public SortedCollection<int, QoSProbeActionRecord> mLinkQualityActions;
		}

		public struct Settings
		{
			public int MaxConcurrentProbes;
		}

		/// <summary>
		/// A link-quality test counts as complete only after more than 150 actions have been issued
		/// and no action is pending.
		/// </summary>
		private const int kLinkQualityEchoTestActions = 150;

		private const double kLinkQualityEchoTestInterval = 0.0333;

		/// <summary>
		/// After the last echo there is a 1-second grace period before results are gathered.
		/// </summary>
		private const double kTestActionCompletionGraceTime = 1.0;

		private ITransportManager mTransport;

		private DatagramFactory mFactory;

		private readonly object mLockObject;

		private Dictionary<IEndpoint, QoSProbeContext> mProbes;

		private Dictionary<IEndpoint, QosProbeResults> mCompleteProbes;

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static QosProbeResults DefaultResults()
		{
			return new QosProbeResults
			{
				ProbeResult = QoSProbeResult.Success,
				Evaluation = QoSEvaluationResult.NetworkParametersMet,
				ThroughputEager = 12500000.0,
				ThroughputPersistent = 12500000.0,
				LinkQuality = new ConnectionQualityMetrics
				{
					AverageRoundTripTime = 0.05,
					AverageRoundTripTimeVariance = 0.0,
					LossRatio = 0.0,
					OutOfOrderRatio = 0.0,
					AverageThroughput = 12500000.0,
					AverageThroughputVariance = 0.0
				}
			};
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public QoSProbeManager(Settings settings)
		{
			mLockObject = new object();
			mTransport = null;
			mFactory = null;
			mProbes = new Dictionary<IEndpoint, QoSProbeContext>();
			mCompleteProbes = new Dictionary<IEndpoint, QosProbeResults>();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RequestProbe(IEndpoint endpoint, QoSProbeRequestDescriptor descriptor, QoSProbeCompletionDelegate completionDelegate)
		{
			// Every clock and ID starts at zero; UpdateProbes sends the request on its next pass.
			QoSProbeContext qoSProbeContext = new QoSProbeContext
			{
				mRequestedTests = descriptor,
				mActiveTests = default(QoSProbeRequestDescriptor),
				mPerformedTests = default(QoSProbeRequestDescriptor),
				mCallback = completionDelegate,
				mExpiryTime = 0L,
				mGraceTime = 0L,
				mNextActionID = 0,
				mNextExpectedResponseActionID = 0,
				mRequested = false,
				mActive = false,
				mTestComplete = false,
				mPendingProbeActions = new Queue<QoSProbeActionRecord>(),
				mLinkQualityActions = new SortedCollection<int, QoSProbeActionRecord>()
			};
			lock (mLockObject)
			{
				// Dictionary.Add throws ArgumentException if a probe for this endpoint is still
				// pending, so only one probe per endpoint can run at a time.
				mProbes.Add(endpoint, qoSProbeContext);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RetrieveProbeResults(IEndpoint endpoint, out QosProbeResults results)
		{
			// Results can be read only once: they are removed when retrieved, and later reads get
			// DefaultResults.
			lock (mLockObject)
			{
				if (mCompleteProbes.TryGetValue(endpoint, out var value))
				{
					results = value;
					mCompleteProbes.Remove(endpoint);
				}
				else
				{
					results = DefaultResults();
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnBindSuite(IProtocolSuiteAspectHooks hooks, INetworkStatusNotifier notifier)
		{
			mTransport = hooks.Transport;
			mFactory = hooks.Factory;
			// UpdateProbes is registered as a transport action under this key, so it runs whenever
			// the transport processes its actions.
			mTransport.SetActionProcessingFunc("qos_probe_manager", UpdateProbes);
			mTransport.OnDatagram += Transport_OnDatagram;
			mTransport.OnConnectionLost += Transport_OnConnectionLost;
			mTransport.OnConnectionAvailable += Transport_OnConnectionAvailable;
			mTransport.OnOnline += Transport_OnOnline;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnRegisterDatagramBuilders()
		{
			mFactory.AddBuilder(new ConcreteDatagramBuilder<QoSProbeRequest>(), "QoS client probe request");
			mFactory.AddBuilder(new ConcreteDatagramBuilder<QoSProbeRequestAck>(), "QoS service probe request ack");
			mFactory.AddBuilder(new ConcreteDatagramBuilder<QoSProbeComplete>(), "QoS probe complete");
			mFactory.AddBuilder(new ConcreteDatagramBuilder<QoSProbeCompleteAck>(), "QoS probe complete ack");
			mFactory.AddBuilder(new ConcreteDatagramBuilder<QoSEcho>(), "QoS link quality probe echo");
			mFactory.AddBuilder(new ConcreteDatagramBuilder<QoSEchoResponse>(), "QoS link quality probe echo response");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void UpdateProbes()
		{
			lock (mLockObject)
			{
				// Finished endpoints are collected first and removed after the loop, because a
				// Dictionary cannot be changed while it is being enumerated.
				List<IEndpoint> list = new List<IEndpoint>();
				foreach (KeyValuePair<IEndpoint, QoSProbeContext> mProbe in mProbes)
				{
					IEndpoint key = mProbe.Key;
					QoSProbeContext value = mProbe.Value;
					if (!value.mRequested)
					{
						value.mRequested = true;
						// The request waits 2.5 seconds, matching kQoSRequestWaitTimeSeconds. An
						// accepted ack replaces this expiry with the test duration.
						value.mExpiryTime = JobTimestamp.Now.OffsetSeconds(2.5);
						QoSProbeRequest p = new QoSProbeRequest();
						key.QueueDatagramSend(p);
					}
					else if (value.mActive)
					{
						// A finished link-quality test ends when its grace time passes; any other
						// active probe ends when it expires.
						if (value.mRequestedTests.mLinkQualityProbe && value.mTestComplete && value.mGraceTime != 0L)
						{
							if (JobTimestamp.Now >= value.mGraceTime)
							{
								value.mActive = false;
								list.Add(key);
							}
						}
						else if (JobTimestamp.Now >= value.mExpiryTime)
						{
							value.mActive = false;
							list.Add(key);
						}
					}
				}
				int i = 0;
				for (int count = list.Count; i < count; i++)
				{
					IEndpoint key2 = list[i];
					mProbes.GetValue(key2, out var value2);
					QosProbeResults value3 = ParseProbeResults(key2, value2);
					// The callback runs while the lock is held, so it must not call back into this
					// manager from another thread.
					value2.mCallback(value3);
					// If results for this endpoint are already stored and not yet retrieved, the
					// older results are kept.
					mCompleteProbes.GetValueOrPut(out var _, key2, () => value3);
					mProbes.Remove(key2);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private QosProbeResults ParseProbeResults(IEndpoint endpoint, QoSProbeContext probe)
		{
			if (probe == null)
			{
				return DefaultResults();
			}
			int actionCount = 0;
			int lostCount = 0;
			int outOfOrderCount = 0;
			double averageRoundTrip = 0.0;
			double effectiveRoundTrip = 0.0;
			long transferredBytes = 0L;
			double variance = 0.0;
			double throughput = 0.0;
			if (probe.mRequestedTests.mLinkQualityProbe)
			{
				Carbon.Core.Collections.Enumerator<SortedCollection<int, QoSProbeActionRecord>.Entry> enumerator = probe.mLinkQualityActions.GetEnumerator();
				while (enumerator.MoveNext())
				{
					SortedCollection<int, QoSProbeActionRecord>.Entry entry = enumerator.Current;
					// The sums are in JobTimestamp ticks, while lost actions add 10.0 as seconds,
					// so the two units are mixed in effectiveRoundTrip.
					averageRoundTrip += (double)entry.Value.mCompletionTime - (double)entry.Value.mStartTime;
					if (entry.Value.mLost)
					{
						effectiveRoundTrip += 10.0;
					}
					else
					{
						effectiveRoundTrip += (double)(entry.Value.mCompletionTime - entry.Value.mStartTime);
					}
					transferredBytes += entry.Value.mTransferredBytes;
					actionCount++;
					if (entry.Value.mLost)
					{
						lostCount++;
					}
					if (entry.Value.mOutOfOrder)
					{
						outOfOrderCount++;
					}
				}
				if (actionCount > 0)
				{
					averageRoundTrip /= (double)actionCount;
					effectiveRoundTrip /= (double)actionCount;
					// Throughput is total bytes divided by the average round trip. For example,
					// 3000 bytes over an average of 200 ticks gives 15 per tick. It stays 0 when
					// there are no actions.
					throughput = (double)transferredBytes / averageRoundTrip;
				}
				enumerator = probe.mLinkQualityActions.GetEnumerator();
				while (enumerator.MoveNext())
				{
					SortedCollection<int, QoSProbeActionRecord>.Entry entry2 = enumerator.Current;
					double deviation = (double)(entry2.Value.mCompletionTime - entry2.Value.mStartTime) - averageRoundTrip;
					// When throughput is 0, this division gives infinity or NaN.
					double transferRatio = (double)entry2.Value.mTransferredBytes / throughput;
					variance += deviation * deviation;
					if (transferRatio > 1E-06)
					{
						variance += transferRatio * transferRatio;
					}
				}
				if (actionCount > 1)
				{
					// Divides by n−1 to get a sample variance; with one action the raw sum is
					// kept.
					variance /= (double)(actionCount - 1);
				}
			}
			// Only LinkQuality reflects the measurements. The outcome and the eager and persistent
			// throughput are fixed values, and the same variance fills both variance fields.
			return new QosProbeResults
			{
				ProbeResult = QoSProbeResult.Success,
				Evaluation = QoSEvaluationResult.NetworkParametersMet,
				ThroughputEager = 12500000.0,
				ThroughputPersistent = 12500000.0,
				LinkQuality = new ConnectionQualityMetrics
				{
					AverageRoundTripTime = averageRoundTrip,
					AverageRoundTripTimeVariance = variance,
					LossRatio = ((actionCount > 0) ? ((double)lostCount / (double)actionCount) : 0.0),
					OutOfOrderRatio = ((actionCount > 0) ? ((double)outOfOrderCount / (double)actionCount) : 0.0),
					AverageThroughput = throughput,
					AverageThroughputVariance = variance
				}
			};
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Transport_OnDatagram(IEndpoint endpoint, Datagram datagram)
		{
			void handleProbeRequest()
			{
				Datagram p = null;
				lock (mLockObject)
				{
					// The request is accepted only when this side also has a probe queued for the
					// sender.
					if (mProbes.TryGetValue(endpoint, out var value))
					{
						value.mActive = true;
						value.mActiveTests = value.mRequestedTests;
						value.mPerformedTests = value.mRequestedTests;
						QoSProbeRequestAck acceptedAck = new QoSProbeRequestAck();
						acceptedAck.mRequestAccepted = true;
						p = acceptedAck;
					}
					else
					{
						QoSProbeRequestAck rejectedAck = new QoSProbeRequestAck();
						rejectedAck.mRequestAccepted = false;
						p = rejectedAck;
					}
				}
				endpoint.QueueDatagramSend(p);
			}
			void handleProbeRequestAck(QoSProbeRequestAck reply)
			{
				lock (mLockObject)
				{
					if (!mProbes.TryGetValue(endpoint, out var value))
					{
						return;
					}
					if (reply.mRequestAccepted)
					{
						// The expiry is set to the maximum test duration, scaled by the transport
						// time-dilation factor. For example, 5 with a factor of 2 gives 10
						// seconds.
						value.mExpiryTime = JobTimestamp.Now.OffsetSeconds((double)value.mRequestedTests.mMaxTestDuration * EnvironmentContext.Instance.CoreConfiguration.NetworkTransportSettings.TimeDilationFactor);
					}
					else
					{
						// When the peer rejects the request, the probe is marked inactive here.
						value.mActive = false;
					}
				}
			}
			void handleProbeComplete()
			{
				lock (mLockObject)
				{
					if (mProbes.TryGetValue(endpoint, out var value))
					{
						value.mActive = false;
					}
				}
				// The ack is sent even when no local probe exists, so the peer's probe-complete
				// exchange still finishes.
				Datagram p = new QoSProbeCompleteAck();
				endpoint.QueueDatagramSend(p);
			}
			void handleProbeEchoRequest(QoSEcho msg)
			{
				QoSEchoResponse response = new QoSEchoResponse();
				response.mTestSeriesID = msg.mTestSeriesID;
				response.mTestActionID = msg.mTestActionID;
				QoSEchoResponse p = response;
				endpoint.QueueDatagramSend(p);
			}
			void handleProbeEcho(QoSEchoResponse msg)
			{
				lock (mLockObject)
				{
					// Responses whose action ID is not recorded for this endpoint are ignored.
					if (mProbes.TryGetValue(endpoint, out var value) && value.mLinkQualityActions.ContainsKey(msg.mTestActionID))
					{
						int count = value.mPendingProbeActions.Count;
						int processed = 0;
						// The response is out of order if nothing was pending or if it is not the
						// ID expected next.
						if (count == 0 || msg.mTestActionID != value.mNextExpectedResponseActionID)
						{
							value.mLinkQualityActions[msg.mTestActionID].mOutOfOrder = true;
						}
						// Walks the queue at most once. Records ahead of the matching ID are
						// marked lost, given the lost receipt ID so they never match again, and
						// put back at the end of the queue.
						while (processed++ < count)
						{
							QoSProbeActionRecord qoSProbeActionRecord = value.mPendingProbeActions.Dequeue();
							if (qoSProbeActionRecord.mProbeActionID == msg.mTestActionID)
							{
								qoSProbeActionRecord.mCompletionTime = JobTimestamp.Now;
								int nextExpectedResponseActionID = msg.mTestActionID + 1;
								value.mNextExpectedResponseActionID = nextExpectedResponseActionID;
								break;
							}
							qoSProbeActionRecord.mLost = true;
							qoSProbeActionRecord.mProbeActionID = int.MaxValue;
							qoSProbeActionRecord.mTransferredBytes = 0;
							value.mPendingProbeActions.Enqueue(qoSProbeActionRecord);
						}
						// The test is complete only when more than 150 actions have been issued
						// and none is left pending; this starts the 1-second grace period.
						if (value.mPendingProbeActions.Count == 0 && value.mNextActionID > 150)
						{
							value.mTestComplete = true;
							value.mGraceTime = JobTimestamp.Now.OffsetSeconds(1.0);
						}
					}
				}
			}
			if (datagram is QoSProbeRequest)
			{
				handleProbeRequest();
			}
			else if (datagram is QoSProbeRequestAck requestAckDatagram)
			{
				handleProbeRequestAck(requestAckDatagram);
			}
			else if (datagram is QoSProbeComplete)
			{
				handleProbeComplete();
			}
			else if (datagram is QoSEcho echoDatagram)
			{
				handleProbeEchoRequest(echoDatagram);
			}
			else if (datagram is QoSEchoResponse echoResponseDatagram)
			{
				handleProbeEcho(echoResponseDatagram);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Transport_OnConnectionLost(bool isAvailable)
		{
			// Probe requests are resent to every pending endpoint only when the connection is
			// reported as still available.
			if (isAvailable)
			{
				lock (mLockObject)
				{
					foreach (IEndpoint endpoint in mProbes.Keys)
					{
						QoSProbeRequest p = new QoSProbeRequest();
						endpoint.QueueDatagramSend(p);
					}
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Transport_OnConnectionAvailable()
		{
			lock (mLockObject)
			{
				foreach (IEndpoint endpoint in mProbes.Keys)
				{
					QoSProbeRequest p = new QoSProbeRequest();
					endpoint.QueueDatagramSend(p);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Transport_OnOnline()
		{
			lock (mLockObject)
			{
				foreach (IEndpoint endpoint in mProbes.Keys)
				{
					QoSProbeRequest p = new QoSProbeRequest();
					endpoint.QueueDatagramSend(p);
				}
			}
		}
	}
}
