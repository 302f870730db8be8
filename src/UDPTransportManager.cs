using System;
using System.Collections.Generic;
using System.Threading;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.CryptoServices.Utilities;
using Carbon.Core.Exceptions;
using Carbon.Core.Extensions;
using Carbon.Core.IO.Streams;
using Carbon.Network.STUN;
using System.IO;
using System.Diagnostics;

using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
namespace Carbon.Network
{
	public sealed class UDPTransportManager : ProtocolSuiteAspect, ITransportManager
	{
		public delegate void STUNServerQueryCompleteDelegate(CarbonEndpoint stunServer, bool success);

		public event DatagramReceivedDelegate OnDatagramReceived;
		public event LocalPeerDescriptorUpdateDelegate OnLocalPeerDescriptorUpdated;

		public struct UDPTransportSettings
		{
			public IOSIModelSimulation      Simulator;
			public IWireProtocol            WireProtocol;
			public UInt16                   ListenPort;
			public UInt16                   MaxPeers;
			public UInt32                   PerSocketSendBuffer;
			public UInt32                   PerSocketRecvBuffer;
			public UInt32                   PerPhaseSendBudget;
			public UInt32                   SendPhaseFrequencyHz;
			public Int32                    EndpointShutdownGracePeriodMS;
			public Int32                    EndpointIdleGracePeriodMS;
			public Int32                    SegmentReassemblyGraceTimeMS;
			public bool                     LocalNetworkOnly;
			public bool                     CaptureNetworkTraffic;
			public string 	                CaptureFilename;
		};

		private readonly UDPTransportSettings                           mSettings;

		private const Int32                                             kInitialLocalMTU					 = 1472;
		private const Int32												kMaxUnsegmentedPayloadSize			 =  400;
		/// <summary>
		/// Segments are half the unsegmented limit: 400 / 2 = 200 bytes.
		/// </summary>
		private const Int32 											kSegmentSize						 = kMaxUnsegmentedPayloadSize / 2;

		private const Int32												kEstimatedSegmentedPayloadsInFlight	 = 16;

		private readonly Double                                         kSendIntervalMS;

		public const int                                                kMaxRecvBufferSize                   = 65535;

		private DatagramFactory											mFactory;
		private IOSIModelSimulation                                     mSimulator;
		private IWireProtocol                                           mWireProtocol;
		private IWireProtocol                                           mSTUNProtocol;
		private SegmentationManager                                     mSegmentationManager;
		private NATSTUNQueryManager                                     mNATQueryManager;

		private UInt16                                                  mListenPort;
		private List<IPAddress>                                         mLocalIPAddresses;
		private List<PhysicalAddress>                                   mMACAddresses;
		private IPEndPoint                                              mPublicIPv4Endpoint;
		private IPEndPoint                                              mPublicIPv6Endpoint;
		private NatType                                                 mNATType;

		private Socket                                                  mHostSocket;
		private IPEndPoint                                              mHostEndpoint;
		private Socket                                                  mAltSocket;

		private byte[]                                                  mScratchBuffer;
		private MemoryStream                                            mStream;
		private BinaryStreamWriter                                      mStreamWriter;
		private Collection<Datagram>                                    mDataGramScratchpad;
		private MemoryStream                                            mReadStream;
		private BinaryStreamReader                                      mStreamReader;

		private readonly Pcap 											mPcap;
		private ulong						 							mPcapHost;
		private ulong 													mPcapAlt;

		private bool													mActive;
		private Dictionary<IEndpoint, TransportManagementContext>       mAddrLookup;
		private Dictionary<IPEndPoint, TransportManagementContext>      mRecvLookup;
		private Queue<TransportManagementContext>                       mShutdownList;

        DatagramReceivedDelegate OnBroadcastDatagramReceived;

		private class TransportManagementContext
		{
			public CarbonEndpoint   CommAddress;
			public Socket           CommSocket;
			public IWireProtocol    WireProtocol;
			public bool 		  	CanPropagatePackets;
			public Int16            MTU;
			public Int64            DatagramsSent;
			public Int64            DatagramsReceived;
			public Int64            NextSendPhaseWindow;
			public Int64            FinalizationTime;
			public Int64            LastActivity;
			public Int16 			RefCount;
		};

		public UDPTransportManager( UDPTransportSettings settings )
		{
			Log.Write("[Transport] ADD REF UDP TRANSPORT\n");
			mSettings = settings;

			mActive     				 = false;

			mDataGramScratchpad 		 = new Collection<Datagram>(16);
			mAddrLookup                  = new Dictionary<IEndpoint, TransportManagementContext>();
			mRecvLookup                  = new Dictionary<IPEndPoint, TransportManagementContext>();
			mShutdownList                = new Queue<TransportManagementContext>();

			mSimulator                   = settings.Simulator;
			mWireProtocol                = settings.WireProtocol;
			mListenPort                  = settings.ListenPort;
			// With SendPhaseFrequencyHz of zero this division gives positive infinity rather than
			// throwing, because it is done in Double.
			kSendIntervalMS				 = 1000.0d / mSettings.SendPhaseFrequencyHz;

			// Capture is set up only when requested; everywhere else checks mPcap for null before
			// logging.
			mPcap                        = settings.CaptureNetworkTraffic ? new Pcap()
																		  : null;

			// These two values are kept apart from each other and sit at the top of the ulong
			// range.
			mPcapHost                    = ulong.MaxValue;
			mPcapAlt                     = ulong.MaxValue-1;
		}

		public void AddRef( IEndpoint endpoint )
		{
			var ep=endpoint as CarbonEndpoint;

			if( ep == null )
				throw new ArgumentException( $"[{GetType().Name}] only CarbonEndpoints are supported" );

			// An endpoint seen for the first time gets a new context with a count of one and goes
			// through the host socket.
			if( mAddrLookup.TryGetValue( endpoint , out var context ) == false )
			{
				ReferenceEndpoint( ep , mWireProtocol , mHostSocket );
				return;
			}

			context.RefCount++;
			var uptime = Aspect<PerfHelper>().Counter2HostMS(Aspect<PerfHelper>().Ticks);

			// Only the step from zero back to one rebuilds the context, and only when the endpoint
			// is not on the host socket; the new context replaces the entry that was found.
			if( context.RefCount == 1 && context.CommSocket != mHostSocket )
			{
				Log.Write("[ENDPOINT] (restored) {0}@{1}ms",endpoint,uptime);
				mAddrLookup[ ep ] = CreateEndpointContext( ep , mWireProtocol , mHostSocket );
			}
		}

		public void DelRef( IEndpoint endpoint )
		{
			var ep=endpoint as CarbonEndpoint;

			if( ep==null )
				throw new ArgumentException( $"[{GetType().Name}] only CarbonEndpoints are supported" );

			DereferenceEndpoint( ep );
		}

		public void Flush( IEndpoint endpoint )
		{
			var hasValue = mAddrLookup.TryGetValue( endpoint , out TransportManagementContext context );

			if( hasValue != true )
				throw new KeyNotFoundException( $"[{GetType().Name}] attempt to flush non-existent endpoint NOT OKAY {endpoint}" );

			// A null, zero-length send pushes whatever the wire protocol has queued for this
			// endpoint.
			ProcessSend( endpoint , null , 0 );
		}

		public void FlushAll()
		{
			foreach( var kvp in mAddrLookup )
				ProcessSend( kvp.Key , null , 0 );
		}

		public void QueryStatus( IEndpoint endpoint , out bool isKnown , out Int32 mtu , out Int32 nPacketsSent , out Int32 nPacketsRecd )
		{
			var hasValue = mAddrLookup.TryGetValue( endpoint , out TransportManagementContext context );

			isKnown      = hasValue;
			// Every output is -1 for an unknown endpoint. The counters are cut down to Int32, so
			// very large totals wrap.
			mtu          = hasValue ? context.MTU : -1;
			nPacketsSent = hasValue ? (Int32)context.DatagramsSent : -1;
			nPacketsRecd = hasValue ? (Int32)context.DatagramsReceived : -1;
		}

		public bool SendTo( IEndpoint endpoint , Datagram msg )
		{
			// Once the transport is stopped, a send is refused and never throws, even for an
			// unknown endpoint.
			if( mActive == false )
				return false;

			var hasValue = mAddrLookup.TryGetValue( endpoint , out TransportManagementContext context );

			if( hasValue == false )
				throw new KeyNotFoundException( $"[{GetType().Name}] attempt to send message to unknown endpoint {endpoint}!!!" );

			byte[] bufferedData;

			int bufferedSize;

			using( var datagramBuilder = context.WireProtocol.CreateDatagramBuilder() )
			{
				datagramBuilder.EmplaceDatagram( msg , context.CommAddress.GUID );
				datagramBuilder.Build( out bufferedData , out bufferedSize );
			}

			// A datagram goes out in bursts only if it is secure and its built size is over 400
			// bytes; everything else is flushed at once.
			bool usingBursts   =  msg.Secure && bufferedSize > kMaxUnsegmentedPayloadSize;

			if( usingBursts )
			{
				long time = Aspect<PerfHelper>().Counter2HostMS( Aspect<PerfHelper>().Ticks );

				// If the window has fallen a full send interval or more behind, it is pulled up to
				// now so a long idle spell does not bank send credit.
				if( time - context.NextSendPhaseWindow >= kSendIntervalMS )
					context.NextSendPhaseWindow = time;

				// While the window is no more than two intervals ahead of now, the datagram is
				// flushed immediately and the window moves on by one interval. At 50 Hz the
				// interval is 20 ms, so about three large secure datagrams go out at once before
				// later ones wait for the regular send phase.
				if( context.NextSendPhaseWindow+kSendIntervalMS*2 >= time )
				{
					context.NextSendPhaseWindow += (long)kSendIntervalMS;
					usingBursts = false;
				}
			}

			context.WireProtocol.ScheduleTransmit( endpoint,bufferedData,bufferedSize );

			// A null, zero-length transmit is scheduled after the payload; it is queued only when
			// the datagram is not left for burst sending.
			if( usingBursts == false )
				context.WireProtocol.ScheduleTransmit( endpoint , null , 0 );

			ProcessSend( endpoint , null , 0 );
			return true;
		}

		protected override void OnBindSuite( IProtocolSuiteAspectHooks hooks , INetworkStatusNotifier notifier )
		{
			hooks.OnActivate         = Start;
			hooks.OnDeactivate       = Stop;
			hooks.OnPreUpdate        = PreUpdatePhase;
			hooks.OnUpdate           = UpdatePhase;
			hooks.OnBroadcastReceive = HandleOutOfBandDatagram;

            notifier.OnChanged       = HandleNetworkInformationChanged;

			OnDatagramReceived       = HandleOutOfBandDatagram;
            OnLocalPeerDescriptorUpdated=(u)=>{ Log.Write($"WHO CARES ABOUT THIS UPDATE!!! {u.Nickname}"); };
		}

		protected override void OnRegisterDatagramBuilders()
		{
			mFactory.Register<ISegmentedDatagram>(
				new SegmentedDatagramBuilder()
			);
			mFactory.Register<ISegmentedDatagramParity>(
				new SegmentedDatagramParityBuilder()
			);
		}

		private void Start()
		{
			// Both the write stream and the read stream wrap this single 1472-byte buffer, which
			// matches kInitialLocalMTU, so received data and written data share the same storage.
			mScratchBuffer = new byte[1472];
			mStream = new MemoryStream(mScratchBuffer);
			mStreamWriter = new BinaryStreamWriter(mStream);
			mReadStream = new MemoryStream(mScratchBuffer);
			mStreamReader = new BinaryStreamReader(mReadStream);

			EvaluateLocalIPAddresses();

			mNATQueryManager = new NATSTUNQueryManager(5 * 1000);

			mActive = true;

			Thread.Sleep(Time.kSubframeDuration);

			// GUID -1 marks the STUN pseudo-endpoint. CreateEndpointContext neither sets its count
			// nor lets it propagate packets, and ReferenceEndpoint sets its count to one.
			ReferenceEndpoint( new CarbonEndpoint() { GUID = -1 } , Aspect<STUNWireProtocol>() , mHostSocket );
			Log.Write("[PCAP] enabled");
		}

		private void Stop()
		{
			mActive = false;

			// The contexts are copied out first because FinalizeContext can process receives while
			// the dictionary is being enumerated.
			var tempArray = new TransportManagementContext[mAddrLookup.Count];

			mAddrLookup.Values.CopyTo( tempArray,0 );

			foreach( TransportManagementContext context in tempArray )
				FinalizeContext( context );

			StopHostSocket();

			mNATQueryManager = null;
			mDataGramScratchpad= null;

			if(mPcap!=null)
			{
				mPcap.StopCapture();
			}
		}

		private void HandleNetworkInformationChanged()
		{
			// WARNING! Execution context may be another thread
		}

		private void HandleNetworkAvailabilityChanged( bool isAvailable )
		{
			// WARNING! Execution context may be another thread
		}

		private void PreUpdatePhase()
		{
			EvaluateLocalIPAddresses();

			if( mActive )
			{
				// WARNING!
				// We are not necessarily running on the main thread!
				//

				mDataGramScratchpad.Clear();

				long   currentTime = Aspect<PerfHelper>().Counter2HostMS( Aspect<PerfHelper>().Ticks );

				// Obsolescence comes before finalization so that contexts retired in this phase
				// join the queue before it is drained. Receives come last, after sends.
				ProcessObsolescence( currentTime );
				ProcessFinalizations( currentTime );
				ProcessSends( currentTime );
				ProcessRecvs();
			}
		}

		private void UpdatePhase()
		{
			// WARNING!
			// We are probably running on the main thread!
			//

			mNATQueryManager?.Update();
		}

		private void PostUpdatePhase()
		{

		}

		private void EvaluateLocalIPAddresses()
		{
			var netInfo     =  Aspect<INetworkStatusNotifier>();

			// The previous state is read before the address list is replaced, so a change in
			// connectivity is logged only once.
			var hadNetwork  = mLocalIPAddresses!=null && mLocalIPAddresses.Count>0;
			var hasNetwork  = netInfo.Quality != NetworkQuality.None;

			mLocalIPAddresses = netInfo.GetIPAddresses();

			if(hasNetwork!=hadNetwork)
				Log.Write("[UDPTransportManager] {0} local network","connected to ".When(hasNetwork, "disconnected from "));
		}

		public void EvaluateRemoteIPAddress( CarbonEndpoint stunServer , bool runAllTests , STUNServerQueryCompleteDelegate onComplete = null )
		{
			mNATQueryManager.EvaluateRemoteIPAddress( stunServer , runAllTests , ( returnedStunServer , natType , publicIPv4 , publicIPv6 ) =>
			{
				mNATType            = natType;
				mPublicIPv4Endpoint = publicIPv4;
				mPublicIPv6Endpoint = publicIPv6;

				// The query counts as a success if either a public IPv4 or a public IPv6 address
				// came back.
				onComplete?.Invoke( stunServer , publicIPv4 != null || publicIPv6 != null );
			} );
		}

		private void UpdatePeerDescriptor()
		{
			OnLocalPeerDescriptorUpdated( null );
		}

		private void StartHostSocket()
		{
		}

		private void StopHostSocket()
		{
		}

		private void ReferenceEndpoint( CarbonEndpoint endpoint , IWireProtocol wireProtocol , Socket commSocket )
		{
			bool isNewEntry = mAddrLookup.TryGetValue( endpoint , out var context ) == false;

			if( isNewEntry )
			{
				context                   = CreateEndpointContext( endpoint , wireProtocol , commSocket );
				context.RefCount          = 1;

				mAddrLookup[endpoint]     = context;

				var uptime = Aspect<PerfHelper>().Counter2HostMS(Aspect<PerfHelper>().Ticks);

				Log.Write("[ENDPOINT] (created) {0}@{1}ms",endpoint,uptime);
			}
		}

		private void DereferenceEndpoint( CarbonEndpoint endpoint )
		{
			bool isRealEntry = mAddrLookup.TryGetValue( endpoint , out var context );

			if( isRealEntry )
			{
				context.RefCount--;

				// Contexts on the host socket are never discarded here, even when their count
				// reaches zero.
				if( context.RefCount == 0 && context.CommSocket != mHostSocket )
				{
					var uptime = Aspect<PerfHelper>().Counter2HostMS(Aspect<PerfHelper>().Ticks);

					Log.Write("[ENDPOINT] (obsolete) {0}@{1}ms",endpoint,uptime);

					DiscardContext( context );
				}
			}
		}

		private TransportManagementContext CreateEndpointContext( CarbonEndpoint endpoint , IWireProtocol wireProtocol , Socket commSocket )
		{
			TransportManagementContext context;

			context                    = new TransportManagementContext();
			context.CommAddress        = endpoint;
			context.WireProtocol       = wireProtocol;
			context.CommSocket         = commSocket;
			context.MTU                = (Int16)kInitialLocalMTU;
			context.LastActivity       = Aspect<PerfHelper>().Counter2HostMS(Aspect<PerfHelper>().Ticks);
			context.NextSendPhaseWindow = Aspect<PerfHelper>().Counter2HostMS(Aspect<PerfHelper>().Ticks);

			if(endpoint.GUID!=-1)
			{
				context.CanPropagatePackets = true;
				context.RefCount = 1;
			}

			return context;
		}

        private void DiscardContext(TransportManagementContext context)
        {
            // WARNING! This method must be thread-safe
            if (mShutdownList.Contains(context) == false)
            {
                mShutdownList.Enqueue(context);

                long time = Aspect<PerfHelper>().Ticks;

                // The deadline is in host milliseconds, the same unit as the timeNow that
                // ProcessFinalizations compares it with.
                long shutdownDelay = Aspect<PerfHelper>().Counter2HostMS(time) + mSettings.EndpointShutdownGracePeriodMS;

                context.FinalizationTime = shutdownDelay;
            }
        }

        private void ProcessObsolescence( long timeNow )
        {
            IEndpoint[] tempArray = new IEndpoint[mAddrLookup.Count];

            mAddrLookup.Keys.CopyTo(tempArray,0);

            for(int i=0; i<tempArray.Length; ++i)
            {
                var endpoint = (CarbonEndpoint)tempArray[i];

                var hasContext = mAddrLookup.TryGetValue(endpoint,out TransportManagementContext context);

                // An endpoint counts as live only when its protocol is not STUN and it was active
                // within the idle grace period.
                bool isConnected = context.WireProtocol!=null && context.WireProtocol.GetType() != typeof(STUNWireProtocol);
                bool isActivity = timeNow - context.LastActivity <= mSettings.EndpointIdleGracePeriodMS;

                if (isConnected && isActivity)
                    continue;

                if( context.RefCount == 0 && context.CommSocket != mHostSocket )
                {
                    // The entry is taken out of the lookup right away, and its count is set to one
                    // before it is queued for shutdown.
                    mAddrLookup.Remove( context.CommAddress );
                    context.RefCount = 1;

                    DiscardContext( context );
                }
            }
        }

        private void ProcessFinalizations( long timeNow )
        {
            bool isRetired    = mShutdownList.Count > 0;
            TransportManagementContext context = isRetired ? mShutdownList.Peek() : null;

            bool noMoreWindow = false;
            bool noMoreSpace  = false;

            // Only the head of the queue is checked, so one context whose grace period has not
            // ended holds back all the others behind it.
            while( mActive && isRetired )
            {
                bool isGracePeriodOver = timeNow >= context.FinalizationTime;

                noMoreWindow = isGracePeriodOver == false;
                // Contexts are finalized only while more than 16 are waiting, so up to 16 retired
                // contexts stay queued for any segmented data still in flight.
                noMoreSpace  = mShutdownList.Count <= kEstimatedSegmentedPayloadsInFlight;

                if( noMoreWindow==false && noMoreSpace==false )
                    FinalizeContext(context);
                else
                    break;

                isRetired = mShutdownList.Count > 0;
                context   = isRetired ? mShutdownList.Peek() : null;
            }
        }

        private void FinalizeContext( TransportManagementContext context )
        {
            // Receives are drained until this context has taken in as many datagrams as it sent,
            // stopping early when the host socket has nothing more to read.
            while( context.DatagramsReceived < context.DatagramsSent )
            {
                ProcessRecvs();

                if( false == mActive || mHostSocket.Available == 0 )
                    break;
            }

            if( context.CommSocket != null && context.CommSocket != mHostSocket )
            {
                context.CommSocket.Close();
                context.CommSocket = null;
            }

            // The queue is popped only when this context is at its head; contexts finalized from
            // Stop stay in place.
            if( mShutdownList.Count > 0 && mShutdownList.Peek() == context )
                mShutdownList.Dequeue();
        }

		private void ProcessSends( long timeNow )
		{
			long numSent = 0;

			foreach( var kvp in mAddrLookup )
			{
				var endpoint = kvp.Key;
				var context  = kvp.Value;

				// The send budget is shared by all endpoints in one phase, so endpoints that come
				// later in the dictionary can be starved.
				while( numSent < mSettings.PerPhaseSendBudget )
				{
					// context.WireProtocol is transient
					if( context.RefCount > 0 && context.WireProtocol != null )
					{
						var txCount = context.DatagramsSent;

						// context.WireProtocol is transient !!
						context.WireProtocol?.Transmit( endpoint , ProcessSend );

						numSent += context.DatagramsSent - txCount;

						// When a transmit sends nothing, this endpoint's queue is empty and the
						// loop moves on to the next one.
						if( context.DatagramsSent == txCount )
							break;
					}
					else
						break;
				}
			}
		}

		private void ProcessRecvs()
		{
			ProcessSocketRecv( mHostSocket );

			if( mAltSocket != null && mAltSocket.Available > 0 )
				ProcessSocketRecv( mAltSocket );
		}

		private void ProcessSocketRecv( Socket socket )
		{
			SocketError socketStatus;

			try
			{
				while( mActive && socket.Available > 0 )
				{
					EndPoint remoteEP = new IPEndPoint( IPAddress.Any , 0 );

					int recvSize = socket.ReceiveFromGuarded( mScratchBuffer , SocketFlags.None , ref remoteEP , out socketStatus );

					// The error is logged and the loop continues, which relies on Available to end
					// it.
					if( recvSize == -1 && socketStatus != SocketError.WouldBlock )
					{
						Log.Write("[TRANSPORT] RECV rc {0}",socketStatus);
						continue;
					}

					IEndpoint endpoint;

					if( socket == mHostSocket )
					{
						IPEndPoint ipep = (IPEndPoint)remoteEP;

						if (mRecvLookup.ContainsKey(ipep))
						{
							endpoint = mRecvLookup[ipep].CommAddress;
						}
						else
						{
							endpoint = ipep.AsEndpoint();
						}
					}
					else
						endpoint = remoteEP.AsEndpoint();

					var hasContext = mAddrLookup.TryGetValue( endpoint , out var context );

					// Datagrams from addresses with no context are dropped.
					if( hasContext == false )
					{
					    Log.Write("[RECV] killl");
						continue;
					}

					if(mPcap!=null && mPcap.IsCapturing )
					{
						mPcap.LogUDP(context.CommAddress.As<IPEndPoint>(),mHostEndpoint,mScratchBuffer,recvSize,true);
					}

					// When the simulator returns true, the datagram is dropped before it is
					// counted or decoded.
					if( mSimulator?.Evaluate( EndpointRef.InboundTraffic , recvSize , null , (r,n,ep,p) => mScratchBuffer ) == true )
						continue;

					context.DatagramsReceived++;

					ProcessRecv( context.CommAddress , mScratchBuffer , recvSize );
				}
			}
			catch( Exception e )
			{
				Log.Write( "Process recv\n{0}",e.Message );
				socket.Close();
			}
		}

		private void ProcessSend( IEndpoint dst , byte[] msg , Int32 msgSize )
		{
			// This indexer throws if the destination is no longer in the lookup.
			var socket = mAddrLookup[dst].CommSocket;

			if( socket == null )
				return;

			Int32 commStatus = socket.SendToGuarded( msg , msgSize , (IPEndPoint)dst );

			if( commStatus == 0 )
			{
				mAddrLookup[dst].DatagramsSent++;

				if( mPcap!=null && mPcap.IsCapturing )
				{
					mPcap.LogUDP(mHostEndpoint.AsCarbonEndpoint(),dst,msg,msgSize,false);
				}
			}

			// When the host socket fails, a replacement socket bound to the same address and port
			// becomes mAltSocket, and this one datagram is sent again through it. Errors on the
			// alternate socket itself are ignored.
			if( commStatus != 0 && socket != mAltSocket )
			{
				if( socket == mHostSocket )
				{
					Log.Write( "[TRANSPORT #### ] Socket error {0} is not recoverable, allocating new", commStatus );

					var newSocket = new Socket( mHostEndpoint.Address.AddressFamily , SocketType.Dgram , ProtocolType.Udp )
					{
						Blocking      = false,
						SendBufferSize = (int)mSettings.PerSocketSendBuffer,
						ReceiveBufferSize = (int)mSettings.PerSocketRecvBuffer,
					};
					newSocket.Bind(new IPEndPoint(mHostEndpoint.Address, mListenPort));

					mAltSocket = newSocket;

					mAltSocket.SendToGuarded( msg , msgSize , (IPEndPoint)dst );
				}
				else
					Log.Write( "[TRANSPORT XXXX ] Socket error {0} is not recoverable", commStatus );
			}
		}

		private void ProcessRecv( IEndpoint src , byte[] msg , Int32 msgSize )
		{
			if( mActive == false )
				return;

			var wireProtocol = mAddrLookup[ src ].WireProtocol;

			// The read stream is trimmed to the received size so the reader cannot run into stale
			// bytes left in the shared buffer.
			mReadStream.Position = 0;
			mReadStream.SetLength( msgSize );

			BinaryStreamReader br          = mStreamReader;
			Datagram           dgram;
			Boolean 		   shouldAble  = false;

			while( mActive )
			{
				using( var reader = wireProtocol.CreateDatagramReader() )
				{
					reader.Consume( br,out	dgram );

					// A datagram is delivered only when it is not a DecodedDatagram and is one of
					// the Unknown, Encoded, Encrypted or segmented types.
					shouldAble = !( dgram is DecodedDatagram ||
								  !( dgram is UnknownDatagram ||
									 dgram is EncodedDatagram ||
									 dgram is EncryptedDatagram ||
									 dgram is ISegmentedDatagram ) );
				}

				if( shouldAble == true )
				{
					ISegmentedDatagram segdgram = dgram as ISegmentedDatagram;
					if( dgram is UnknownDatagram )
					{
						Console.WriteLine($"dgram {dgram.GetType().Name} : {dgram.Signature}");
					}

					bool isSegmented = segdgram != null;

					// Segmented datagrams are not passed on from here.
					if( isSegmented == false )
					{
						OnDatagramReceived(src, dgram);
					}
				}

				// One UDP payload can hold several datagrams, so reading goes on until the stream
				// is used up.
				if( br.Remaining < 1 )
					break;
			}
		}

		private IWireProtocol GetProtocol( byte[] rawMsg )
		{
			Debug.Assert( mWireProtocol != null );

			// The STUN protocol is completely independent from the normal datagram protocol, so
			// we must check it before parsing the message to avoid storing a new message signature,
			// which is the main source of discretion between different protocols in the same port.

			if( mSTUNProtocol.TestSample(new MemoryStream(rawMsg)) )
				return mSTUNProtocol;
			return mWireProtocol;
		}

		private void HandleOutOfBandDatagram( IEndpoint src , Datagram dgram )
		{
            // PROCESS CONTROL MESSAGE FUNCTION
            if (dgram.Timestamp> 0)
            {
                if (dgram is ProcessControlMessage pdgram)
                {
                    long localTimestamp = Aspect<PerfHelper>().Counter2HostMS(Aspect<PerfHelper>().Ticks);

                    // compTime is the local round trip since the probe left. For example, with
                    // origin 1000, remote 5050 and now 1100: compTime is 100 and travelTime is
                    // 5050 + 50 - 1100 = 4000.
                    long compTime = localTimestamp - pdgram.LocalOriginMS;
                    long travelTime = pdgram.RemoteTimestampMS + (compTime / 2) - localTimestamp;
                    // This works out to the sum of compTime and travelTime; in the example above
                    // it is 4100.
                    long rtt = (localTimestamp + travelTime) - pdgram.LocalOriginMS;

                    Log.Write("PING {1}ms FROM/TO {0}", pdgram.EndPointToPing, rtt);
                    Log.Write("TIME DIFF {0}ms, REMOTE -> LOCAL ({1} -> {2})", compTime, pdgram.RemoteTimestampMS, localTimestamp);
                    Log.Write("DEDUCED LATENCY {0}ms, TTL IF NO CONGESTION {1}ms\n", travelTime, (pdgram.RemoteTimestampMS + (compTime / 2) + travelTime) - localTimestamp);

                    return; // early out, not recorded
                }
            }
        }
    }
}
