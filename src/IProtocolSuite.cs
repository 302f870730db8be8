using System;

namespace Carbon.Network
{
	///
	///	Delegates
	///
	public delegate void ProtocolSuiteStartDelegate();
	public delegate void ProtocolSuiteStopDelegate();
	public delegate void ProtocolSuiteUpdateDelegate();
	public delegate void ProtocolSuitePreUpdateDelegate();
	public delegate void ProtocolSuitePostUpdateDelegate();

	public delegate void LocalPeerDescriptorUpdateDelegate(IPeerDescriptor descriptor);
	/// <summary>
	/// Raised for datagrams from endpoints the suite does not yet know.
	/// </summary>
	public delegate void UnknownUnsolicitedContactDelegate(IEndpoint from, Datagram pkt);

	///
	///	Interfaces
	///
	public interface IProtocolSuiteAspectHooks
	{
		event ProtocolSuiteStartDelegate						OnStartSuite;
		event ProtocolSuiteStopDelegate							OnStopSuite;

		event ProtocolSuiteUpdateDelegate						OnUpdateSuite;
		event ProtocolSuitePreUpdateDelegate					OnPreUpdate;
		event ProtocolSuitePostUpdateDelegate					OnPostUpdate;
	}

	public interface ITransportManager
	{
		event LocalPeerDescriptorUpdateDelegate					OnLocalPeerDescriptorUpdated;

		event DatagramReceivedDelegate							OnDatagramReceived;

		/// <summary>
		/// AddRef and DelRef must be paired per endpoint.
		/// </summary>
		void							AddRef					( IEndpoint endpoint );
		void							DelRef					( IEndpoint endpoint );

		/// <summary>
		/// The datagram may sit in a buffer until Flush or FlushAll sends it.
		/// </summary>
		bool							SendTo					( IEndpoint endpoint, Datagram	datagram );

		void							Flush					( IEndpoint endpoint );
		void							FlushAll				();

		/// <summary>
		/// Reports through out parameters; isKnown says whether the other values refer to a tracked
		/// endpoint.
		/// </summary>
		void							QueryStatus				( IEndpoint endpoint, out bool isKnown
													  							, out int mtu
													  							, out int nSentDgrams
													  							, out int nReceivedDgrams);
	}

	/// <summary>
	/// Bit flags, so several probes combine with |.
	/// </summary>
	[Flags]
	public enum QoSProbeRequestDescriptor : int
	{
		MaximumTransmissibleUnit	= 1 << 0,
		RoundTripTime				= 1 << 1,
		Jitter						= 1 << 2,
		Loss						= 1 << 3,
		Reordering					= 1 << 4,
		BandwidthUp					= 1 << 5,
		BandwidthDown				= 1 << 6,

		/// <summary>
		/// Presets: route test is MTU only, link quality is RTT, jitter, loss and reordering,
		/// bandwidth is up plus down.
		/// </summary>
		RouteAvailableTests			= MaximumTransmissibleUnit,
		LinkQualityTests			= RoundTripTime |
									  Jitter |
									  Loss |
									  Reordering,

		BandwidthTests				= BandwidthUp |
									  BandwidthDown,
	}

	public struct QosProbeResults
	{
		public double rttSeconds;
		public double jitterSeconds;
		/// <summary>
		/// Proportions lie in 0..1, e.g. 3 lost of 100 probes gives 0.03.
		/// </summary>
		public double lossProportion;
		public double reorderingProportion;
		public double bandwidthUpKiB;
		public double bandwidthDownKiB;
		public int mtuBytes;
	}

	/// <summary>
	/// Only the endpoint is passed; call RetrieveProbeResults to read the results.
	/// </summary>
	public delegate void QoSProbeCompletionDelegate(IEndpoint endpoint);

	public interface IQoSProbeManager
	{
		void RequestProbe(IEndpoint endpoint, QoSProbeRequestDescriptor descriptor, QoSProbeCompletionDelegate completionDelegate);
		void RetrieveProbeResults(IEndpoint endpoint, out QosProbeResults outResults);
	}

	/// <summary>
	/// Bundles the services a suite is built from; fields left unset stay null.
	/// </summary>
	public struct ProtocolSuiteConfig
	{
		public INetworkStatusNotifier		Notifier;

		public DatagramFactory				Factory;
		public ITransportManager			TransportManager;
		public IQoSProbeManager				QoSManager;

		public IEndpointStore				EndpointStore;
		public IConnectionStore				ConnectionStore;
	};

	public interface IProtocolSuite
	{
		DatagramFactory						Factory			{ get; }

		ITransportManager					Transport		{ get; }
		IQoSProbeManager					QoS				{ get; }

		IEndpointStore						EndpointStore	{ get; }
		IConnectionStore					ConnectionStore	{ get; }

		/// <summary>
		/// The mask selects which bits of an endpoint ID belong to this store's ID.
		/// </summary>
		void					BindSuite(uint endpointStoreId, uint endpointStoreMask);

		/// <summary>
		///		Binds an <see cref="IEndpoint"/> factory to the internal <see cref="EndpointRegistry"/>
		/// </summary>
		void					AddEndpointBuilder<BasisType, ConcreteType, BaseType>( Func<BasisType, BaseType> builderFn )
																					where ConcreteType : BaseType
																					where BaseType : class, IEndpoint;

		/// <summary>
		/// Builds an endpoint with a builder previously registered via AddEndpointBuilder for the
		/// same basis type.
		/// </summary>
		EndpointType			CreateEndpoint<BasisType, EndpointType>( BasisType basis )
																	where EndpointType : class, IEndpoint;


		/// <summary>
		/// Starts the protocol suite running, enabling it to send and receive traffic, including contacting unknown remotes.
		/// </summary>
		void					Start();

		/// <summary>
		/// Stops the protocol suite running, after allowing the suite to close all connections in a sequence
		/// that attempts to minimize (most effectively eliminate) and forgotten remote connections.
		/// 
		/// NOTE: <see cref="Update"/> not only processes internal state but also triggers and handles the
		/// suite's packet pumping. If you completely stop querying/updating the suite then connections may
		/// never close but will no longer send or receive data.
		/// </summary>
		void					Stop();

		/// <summary>
		/// Must be called regularly to pump traffic.
		/// </summary>
		void					Update();


		/// <summary>
		/// Disposing the returned object ends the scope.
		/// </summary>
		IDisposable				BeginProfilingScope(string scopeName);
		void					AttachProfilingHooks(Action<String> onScopeEnter, Action<String> onScopeLeave);
		void					DetachProfilingHooks();
	}
}
