/*
 * Measures link quality to remote endpoints. Each requested probe asks the peer to take part, then
 * sends a numbered echo about every 33 ms and times the matching responses to get round trip,
 * jitter, loss and reordering. QoSProbeManager drives its probes from the suite update through
 * UpdateProbes and handles incoming QoS datagrams in Transport_OnDatagram. Both share the
 * per-endpoint contexts in mProbes under one lock. A probe ends when its grace or expiry time
 * passes: its results move to mCompleteProbes, the peer is sent QoSProbeComplete and the
 * completion callback runs. RetrieveProbeResults then hands the results out once.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	/// <summary>
	/// Sent to the peer when a probe ends, with guaranteed delivery; the peer answers with
	/// QoSProbeCompleteAck.
	/// </summary>
	internal sealed class QoSProbeComplete : ConcreteDatagram<QoSProbeComplete>
	{
		public override DatagramDeliveryRequirement Requirement
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DatagramDeliveryRequirement.Guaranteed;
			}
		}

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DataChannel.QoS;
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
				return DatagramDeliveryRequirement.Guaranteed;
			}
		}

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DataChannel.QoS;
			}
		}
	}

	/// <summary>
	/// One echo of a series. Its two IDs are written after the base fields, and Read takes them
	/// back in the same order. Unlike the handshake datagrams, it does not override the delivery
	/// requirement.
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
				return DataChannel.QoS;
			}
		}

		public override DatagramTenancyAttribute TenancyAttribute
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DatagramTenancyAttribute.Standard;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			base.Write(writer);
			writer.WriteInt32(mTestSeriesID);
			writer.WriteInt32(mTestActionID);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);
			mTestSeriesID = reader.ReadInt32();
			mTestActionID = reader.ReadInt32();
		}
	}

	/// <summary>
	/// Returned with the IDs of the echo it answers, so the prober can match it to its pending
	/// record.
	/// </summary>
	internal sealed class QoSEchoResponse : ConcreteDatagram<QoSEchoResponse>
	{
		public int mTestSeriesID;

		public int mTestActionID;

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DataChannel.QoS;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			base.Write(writer);
			writer.WriteInt32(mTestSeriesID);
			writer.WriteInt32(mTestActionID);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);
			mTestSeriesID = reader.ReadInt32();
			mTestActionID = reader.ReadInt32();
		}
	}

	internal sealed class QoSProbeRequest : ConcreteDatagram<QoSProbeRequest>
	{
		public override DatagramDeliveryRequirement Requirement
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DatagramDeliveryRequirement.Guaranteed;
			}
		}

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DataChannel.QoS;
			}
		}
	}

	/// <summary>
	/// Answer to a probe request. mRequestAccepted is false when the answering side has no probe of
	/// its own queued toward the sender.
	/// </summary>
	internal sealed class QoSProbeRequestAck : ConcreteDatagram<QoSProbeRequestAck>
	{
		public bool mRequestAccepted;

		public override DatagramDeliveryRequirement Requirement
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DatagramDeliveryRequirement.Guaranteed;
			}
		}

		public override DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DataChannel.QoS;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			base.Write(writer);
			writer.WriteBoolean(mRequestAccepted);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);
			mRequestAccepted = reader.ReadBoolean();
		}
	}

	internal sealed class QoSProbeManager : ProtocolSuiteAspect, IQoSProbeManager
	{
		/// <summary>
		/// One sent echo. Times are in milliseconds from Clock.SystemTimestampMilliseconds, and a
		/// completion time of 0 means no response has come.
		/// </summary>
		private class QoSProbeActionRecord
		{
			public const double kEffectiveInfiniteRTTSeconds = 10.0;

			/// <summary>
			/// Written into the action ID of a record marked lost while the pending queue is
			/// walked.
			/// </summary>
			public const int kReceiptIDLost = int.MaxValue;

			public QoSProbeRequestDescriptor mTestSeries;

			public int mProbeActionID;

			public bool mLost;

			public bool mOutOfOrder;

			public int mTransferredBytes;

			public long mStartTime;

			public long mCompletionTime;
		}

		/// <summary>
		/// State of one probe to one endpoint. mRequested is set once the request is sent, mActive
		/// while the echo test runs, and mTestComplete once the last echo is answered. mGraceTime
		/// stays 0 until that point.
		/// </summary>
		private class QoSProbeContext
		{
			/// <summary>
			/// Time allowed for the peer to accept, which becomes a 2500 ms expiry when the request
			/// is sent.
			/// </summary>
			public const double kQoSRequestWaitTimeSeconds = 2.5;

			public QoSProbeRequestDescriptor mRequestedTests;

			public QoSProbeRequestDescriptor mActiveTests;

			public QoSProbeRequestDescriptor mPerformedTests;

			public QoSProbeCompletionDelegate mCallback;

			public long mExpiryTime;

			public long mGraceTime;

			public int mNextActionID;

			public long mNextActionTime;

			public int mNextExpectedResponseActionID;

			public bool mRequested;

			public bool mActive;

			public bool mTestComplete;

			/// <summary>
			/// Echoes still awaiting a response, kept in the order they were sent.
			/// </summary>
			public Queue<QoSProbeActionRecord> mPendingProbeActions;

			/// <summary>
			/// Every echo sent, keyed by its original action ID; ParseProbeResults reads these
			/// records.
			/// </summary>
			public SortedCollection<int, QoSProbeActionRecord> mLinkQualityActions;
		}

		/// <summary>
		/// MaxConcurrentProbes caps how many probes can have a request out at once. With 0, no
		/// probe ever starts.
		/// </summary>
		public struct Settings
		{
			public int MaxConcurrentProbes;
		}

		/// <summary>
		/// Highest echo action ID. IDs 0 through 150 are sent, so a full series is 151 echoes.
		/// </summary>
		private const int kLinkQualityEchoTestActions = 150;

		/// <summary>
		/// Echo spacing in seconds. It becomes 33 ms because the cast to long truncates 33.3.
		/// </summary>
		private const double kLinkQualityEchoTestInterval = 0.0333;

		/// <summary>
		/// Seconds to wait after the last echo is answered before the probe ends; it is also added
		/// to the expiry set on acceptance.
		/// </summary>
		private const double kTestActionCompletionGraceTime = 1.0;

		private readonly int mMaxConcurrentProbes;

		private ITransportManager mTransport;

		private DatagramFactory mFactory;

		private readonly object mLockObject;

		private Dictionary<IEndpoint, QoSProbeContext> mProbes;

		/// <summary>
		/// Finished results waiting for RetrieveProbeResults, one per endpoint.
		/// </summary>
		private Dictionary<IEndpoint, QosProbeResults> mCompleteProbes;

		/// <summary>
		/// Results returned when no measured ones exist: a 50 ms round trip, no jitter, loss or
		/// reordering, and 12,500,000 / 1024, about 12207 KiB, in each direction.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static QosProbeResults DefaultResults()
		{
			return new QosProbeResults
			{
				rttSeconds = 0.05,
				jitterSeconds = 0.0,
				lossProportion = 0.0,
				reorderingProportion = 0.0,
				bandwidthUpKiB = 12500000.0 / 1024.0,
				bandwidthDownKiB = 12500000.0 / 1024.0
			};
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public QoSProbeManager(Settings settings)
		{
			mLockObject = new object();
			mMaxConcurrentProbes = settings.MaxConcurrentProbes;
			mTransport = null;
			mFactory = null;
			mProbes = new Dictionary<IEndpoint, QoSProbeContext>();
			mCompleteProbes = new Dictionary<IEndpoint, QosProbeResults>();
		}

		/// <summary>
		/// Only queues the probe; the request goes out on a later UpdateProbes. Dictionary.Add
		/// throws ArgumentException if this endpoint already has a probe in mProbes.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RequestProbe(IEndpoint endpoint, QoSProbeRequestDescriptor descriptor, QoSProbeCompletionDelegate completionDelegate)
		{
			QoSProbeContext probe = new QoSProbeContext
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
				mProbes.Add(endpoint, probe);
			}
		}

		/// <summary>
		/// A stored result is handed out once and then removed. A second call for the same endpoint
		/// gets the defaults, as does a call made before the probe ends.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RetrieveProbeResults(IEndpoint endpoint, out QosProbeResults results)
		{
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

		/// <summary>
		/// Takes the suite's transport and factory, which BuildSuite sets before binding; mFactory
		/// taken here is the factory OnRegisterDatagramBuilders registers with.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnBindSuite(IProtocolSuiteAspectHooks hooks, INetworkStatusNotifier notifier)
		{
			mTransport = Suite.Transport;
			mFactory = Suite.Factory;
			// UpdateProbes runs on every update of the suite.
			hooks.OnUpdateSuite += UpdateProbes;
			mTransport.OnDatagramReceived += Transport_OnDatagram;
		}

		/// <summary>
		/// Registers a default builder for each of the six QoS datagram types with the suite's
		/// factory.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnRegisterDatagramBuilders()
		{
			QoSProbeRequest.RegisterBuilders(mFactory, DatagramFactory.DefaultBuilder<QoSProbeRequest>);
			QoSProbeRequestAck.RegisterBuilders(mFactory, DatagramFactory.DefaultBuilder<QoSProbeRequestAck>);
			QoSProbeComplete.RegisterBuilders(mFactory, DatagramFactory.DefaultBuilder<QoSProbeComplete>);
			QoSProbeCompleteAck.RegisterBuilders(mFactory, DatagramFactory.DefaultBuilder<QoSProbeCompleteAck>);
			QoSEcho.RegisterBuilders(mFactory, DatagramFactory.DefaultBuilder<QoSEcho>);
			QoSEchoResponse.RegisterBuilders(mFactory, DatagramFactory.DefaultBuilder<QoSEchoResponse>);
		}

		/// <summary>
		/// Runs on each suite update, under the lock. A new context sends QoSProbeRequest if the
		/// cap allows. An active context ends at its grace time once its series is complete,
		/// otherwise at its expiry, and otherwise sends the next echo when it is due. Ended
		/// endpoints are collected first and removed after the loop, because a Dictionary cannot be
		/// changed while it is enumerated.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void UpdateProbes()
		{
			lock (mLockObject)
			{
				List<IEndpoint> finishedEndpoints = new List<IEndpoint>();
				long now = Clock.SystemTimestampMilliseconds;
				// Probes past the first MaxConcurrentProbes requested ones wait for a free place.
				int inFlight = 0;
				// Counts contexts whose request is already out, active or not, since they stay
				// requested until removed. With MaxConcurrentProbes at 2 and three new probes, the
				// first pass requests two, and the third waits until one of them is removed.
				foreach (QoSProbeContext probe in mProbes.Values)
				{
					if (probe.mRequested)
					{
						inFlight++;
					}
				}
				foreach (KeyValuePair<IEndpoint, QoSProbeContext> entry in mProbes)
				{
					IEndpoint key = entry.Key;
					QoSProbeContext value = entry.Value;
					if (!value.mRequested)
					{
						if (inFlight >= mMaxConcurrentProbes)
						{
							continue;
						}
						inFlight++;
						value.mRequested = true;
						value.mExpiryTime = now + (long)(QoSProbeContext.kQoSRequestWaitTimeSeconds * 1000.0);
						mTransport.SendTo(key, new QoSProbeRequest());
					}
					else if (value.mActive)
					{
						// The grace branch applies only to link-quality probes whose series is
						// complete. A probe without that test bit never sends echoes and ends at
						// its expiry.
						if ((value.mRequestedTests & QoSProbeRequestDescriptor.LinkQualityTests) != 0 && value.mTestComplete && value.mGraceTime != 0L)
						{
							if (now >= value.mGraceTime)
							{
								value.mActive = false;
								finishedEndpoints.Add(key);
							}
						}
						else if (now >= value.mExpiryTime)
						{
							value.mActive = false;
							finishedEndpoints.Add(key);
						}
						else if ((value.mRequestedTests & QoSProbeRequestDescriptor.LinkQualityTests) != 0 && value.mNextActionID <= kLinkQualityEchoTestActions && now >= value.mNextActionTime)
						{
							// Sends the next link-quality echo and records it as pending.
							QoSProbeActionRecord record = new QoSProbeActionRecord
							{
								mTestSeries = QoSProbeRequestDescriptor.LinkQualityTests,
								mProbeActionID = value.mNextActionID,
								mStartTime = now
							};
							// Keyed by action ID for the results and queued in send order for
							// matching responses; the next echo is due 33 ms later.
							value.mLinkQualityActions[record.mProbeActionID] = record;
							value.mPendingProbeActions.Enqueue(record);
							value.mNextActionID++;
							value.mNextActionTime = now + (long)(kLinkQualityEchoTestInterval * 1000.0);
							mTransport.SendTo(key, new QoSEcho { mTestSeriesID = (int)record.mTestSeries, mTestActionID = record.mProbeActionID });
						}
					}
					else if (now >= value.mExpiryTime)
					{
						// A request that was refused or never answered ends at its expiry.
						finishedEndpoints.Add(key);
					}
				}
				int i = 0;
				for (int count = finishedEndpoints.Count; i < count; i++)
				{
					IEndpoint endpoint = finishedEndpoints[i];
					mProbes.TryGetValue(endpoint, out var probe);
					QosProbeResults results = ParseProbeResults(endpoint, probe);
					// TryAdd keeps an earlier unretrieved result for this endpoint rather than
					// overwriting it.
					mCompleteProbes.TryAdd(endpoint, results);
					mProbes.Remove(endpoint);
					mTransport.SendTo(endpoint, new QoSProbeComplete());
					// The callback runs while the lock is held. C# locks are reentrant, so the
					// callback may call RetrieveProbeResults on the same thread.
					probe.mCallback(endpoint);
				}
			}
		}

		/// <summary>
		/// A null context gives the defaults, and only the link-quality series adds to the sums.
		/// For loss, 151 echoes with 3 lost gives 3 / 151, about 0.0199.
		/// </summary>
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
			int answeredCount = 0;
			if ((probe.mRequestedTests & QoSProbeRequestDescriptor.LinkQualityTests) != 0)
			{
				Carbon.Core.Collections.Enumerator<SortedCollection<int, QoSProbeActionRecord>.Entry> enumerator = probe.mLinkQualityActions.GetEnumerator();
				while (enumerator.MoveNext())
				{
					SortedCollection<int, QoSProbeActionRecord>.Entry entry = enumerator.Current;
					// An echo never answered (completion time 0) counts as lost and stays out of
					// the round-trip average. The sums are in milliseconds.
					entry.Value.mLost |= entry.Value.mCompletionTime == 0L;
					if (!entry.Value.mLost)
					{
						averageRoundTrip += (double)entry.Value.mCompletionTime - (double)entry.Value.mStartTime;
						answeredCount++;
					}
					if (entry.Value.mLost)
					{
						effectiveRoundTrip += QoSProbeActionRecord.kEffectiveInfiniteRTTSeconds;
					}
					else
					{
						effectiveRoundTrip += entry.Value.mCompletionTime - entry.Value.mStartTime;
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
				// With no answered echo, the round trip and jitter stay 0, so a fully lost series
				// reports a round trip of 0 and a loss of 1.
				if (answeredCount > 0)
				{
					averageRoundTrip /= answeredCount;
					effectiveRoundTrip /= actionCount;
					// Throughput is total bytes divided by the average round trip. For example,
					// 3000 bytes over an average of 200 ms gives 15 per ms. It stays 0 when no
					// action was answered.
					throughput = transferredBytes / averageRoundTrip;
				}
				// The second pass sums the squared deviations of answered round trips from the
				// average, plus the squared transfer ratio when it exceeds 1e-6. With answered
				// round trips of 40 and 60 ms and no transfer term added, the average is 50 and
				// the squares sum to 200. Dividing by 1 leaves 200, so the jitter is √200 / 1000,
				// about 0.0141 s.
				enumerator = probe.mLinkQualityActions.GetEnumerator();
				while (enumerator.MoveNext())
				{
					SortedCollection<int, QoSProbeActionRecord>.Entry entry2 = enumerator.Current;
					if (entry2.Value.mLost)
					{
						continue;
					}
					double deviation = (entry2.Value.mCompletionTime - entry2.Value.mStartTime) - averageRoundTrip;
					double transferRatio = entry2.Value.mTransferredBytes / throughput;
					variance += deviation * deviation;
					if (transferRatio > 1E-06)
					{
						variance += transferRatio * transferRatio;
					}
				}
				if (answeredCount > 1)
				{
					// Divides by n−1 to get a sample variance; with one answered action the raw
					// sum is kept.
					variance /= answeredCount - 1;
				}
			}
			// Times are in milliseconds; the jitter is the round trip's standard deviation. A probe
			// that performed no echo reports a round trip of 0.
			return new QosProbeResults
			{
				rttSeconds = averageRoundTrip / 1000.0,
				jitterSeconds = System.Math.Sqrt(variance) / 1000.0,
				lossProportion = ((actionCount > 0) ? ((double)lostCount / actionCount) : 0.0),
				reorderingProportion = ((actionCount > 0) ? ((double)outOfOrderCount / actionCount) : 0.0)
			};
		}

		/// <summary>
		/// Dispatches on the datagram's runtime type to one local handler and ignores any other
		/// type. The handlers that send do so after leaving the lock.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Transport_OnDatagram(IEndpoint endpoint, Datagram datagram)
		{
			// Answering side of the handshake. It accepts only if this manager has its own probe
			// queued for the sender. It then marks that probe active with its requested tests and
			// leaves its expiry as it was.
			void handleProbeRequest()
			{
				Datagram p = null;
				lock (mLockObject)
				{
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
				mTransport.SendTo(endpoint, p);
			}
			// Prober side. Acceptance gives an expiry of (150 × 0.0333 + 1.0) s, about 5995 ms
			// from now. Refusal leaves the probe requested but inactive, so it ends at its 2500 ms
			// request expiry. An ack from an endpoint with no probe is dropped.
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
						// The expiry is set to the longest the echo test can take: every echo at
						// its interval, then the grace time.
						value.mActive = true;
						value.mExpiryTime = Clock.SystemTimestampMilliseconds + (long)((kLinkQualityEchoTestActions * kLinkQualityEchoTestInterval + kTestActionCompletionGraceTime) * 1000.0);
					}
					else
					{
						value.mActive = false;
					}
				}
			}
			// Marks any local probe toward the sender inactive and always acknowledges, so a
			// repeated QoSProbeComplete is acknowledged again.
			void handleProbeComplete()
			{
				lock (mLockObject)
				{
					if (mProbes.TryGetValue(endpoint, out var value))
					{
						value.mActive = false;
					}
				}
				mTransport.SendTo(endpoint, new QoSProbeCompleteAck());
			}
			// Answers any echo at once, copying both IDs back, without touching probe state or
			// taking the lock.
			void handleProbeEchoRequest(QoSEcho msg)
			{
				QoSEchoResponse response = new QoSEchoResponse();
				response.mTestSeriesID = msg.mTestSeriesID;
				response.mTestActionID = msg.mTestActionID;
				mTransport.SendTo(endpoint, response);
			}
			// A response whose action ID is not in the series is ignored. It counts as out of
			// order when nothing is pending or its ID is not the one after the last matched. For
			// example, with 3, 4 and 5 pending and 3 expected, a response for 5 is out of order; 3
			// and 4 leave the queue as lost, 5 is completed, and 6 is expected next.
			void handleProbeEchoResponse(QoSEchoResponse msg)
			{
				lock (mLockObject)
				{
					if (mProbes.TryGetValue(endpoint, out var value) && value.mLinkQualityActions.ContainsKey(msg.mTestActionID))
					{
						int count = value.mPendingProbeActions.Count;
						int processed = 0;
						if (count == 0 || msg.mTestActionID != value.mNextExpectedResponseActionID)
						{
							value.mLinkQualityActions[msg.mTestActionID].mOutOfOrder = true;
						}
						// Walks the queue at most once. Records ahead of the matching ID are
						// marked lost, given the lost receipt ID so they never match again, and
						// leave the queue.
						while (processed++ < count)
						{
							QoSProbeActionRecord record = value.mPendingProbeActions.Dequeue();
							if (record.mProbeActionID == msg.mTestActionID)
							{
								record.mCompletionTime = Clock.SystemTimestampMilliseconds;
								value.mNextExpectedResponseActionID = msg.mTestActionID + 1;
								break;
							}
							record.mLost = true;
							record.mProbeActionID = QoSProbeActionRecord.kReceiptIDLost;
							record.mTransferredBytes = 0;
						}
						// The series is complete once all 151 echoes have been sent and none is
						// pending; the grace period then ends 1000 ms from now.
						if (value.mPendingProbeActions.Count == 0 && value.mNextActionID > kLinkQualityEchoTestActions)
						{
							value.mTestComplete = true;
							value.mGraceTime = Clock.SystemTimestampMilliseconds + (long)(kTestActionCompletionGraceTime * 1000.0);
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
				handleProbeEchoResponse(echoResponseDatagram);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Transport_OnConnectionLost(bool isAvailable)
		{
			if (isAvailable)
			{
				lock (mLockObject)
				{
					foreach (IEndpoint endpoint in mProbes.Keys)
					{
						mTransport.SendTo(endpoint, new QoSProbeRequest());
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
					mTransport.SendTo(endpoint, new QoSProbeRequest());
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
					mTransport.SendTo(endpoint, new QoSProbeRequest());
				}
			}
		}
	}
}
