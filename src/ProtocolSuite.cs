using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Carbon.Core;
using Carbon.Core.Environments;
using Carbon.Core.Extensibility;
using Carbon.Core.Utility.Profiler;
using Carbon.Network.Profiling;
using Carbon.Network.Profiling.Concrete;

namespace Carbon.Network
{
	/// <summary>
	/// Generic protocol stack that wires one transport, one QoS prober, one endpoint store and one
	/// connection store together and drives their start, stop and per-frame update in a fixed
	/// order.
	/// </summary>
	public sealed class ProtocolSuite<TransportImpl, QoSImpl, EndpointStoreImpl, ConnectionStoreImpl> : IProtocolSuite, IProtocolSuiteAspectHooks
		where TransportImpl : ProtocolSuiteAspect, ITransportManager
		where QoSImpl : ProtocolSuiteAspect, IQoSProbeManager
		where EndpointStoreImpl : ProtocolSuiteAspect, IEndpointStore
		where ConnectionStoreImpl : ProtocolSuiteAspect, IConnectionStore
	{
		private enum ProfilingCategories
		{
			PreUpdate,
			PostUpdate,
			Update,
			OutOfBand
		}

		private struct EndpointBuilder
		{
			public Type mBasisType;
			public Type mConcreteType;
			public Type mBaseType;
			public object mBuilder;
		}

		/// <summary>
		/// Events start with an empty delegate so they can be raised without a null check even when
		/// nobody has subscribed.
		/// </summary>
		public event ProtocolSuiteStartDelegate OnStartSuite = delegate { };

		public event ProtocolSuiteStopDelegate OnStopSuite = delegate { };

		public event ProtocolSuiteUpdateDelegate OnUpdateSuite = delegate { };

		public event ProtocolSuitePreUpdateDelegate OnPreUpdate = delegate { };

		public event ProtocolSuitePostUpdateDelegate OnPostUpdate = delegate { };

		public DatagramFactory Factory
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mFactory;
			}
		}

		public ITransportManager Transport
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mTransport;
			}
		}

		public IQoSProbeManager QoS
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mQoS;
			}
		}

		public IEndpointStore EndpointStore
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mEndpoints;
			}
		}

		public IConnectionStore ConnectionStore
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mConnections;
			}
		}

		private INetworkStatusNotifier mNotifier;

		private DatagramFactory mFactory;

		private TransportImpl mTransport;

		private QoSImpl mQoS;

		private EndpointStoreImpl mEndpoints;

		private ConnectionStoreImpl mConnections;

		private List<ProtocolSuiteAspect> mAspects = new List<ProtocolSuiteAspect>();

		private ScopeBasedProfiler<ProfilingCategories> mAspectProfiler;

		private ProfilingCategories mCurrentProfilerCategory;

		private List<EndpointBuilder> mEndpointBuilders = new List<EndpointBuilder>();

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static IProtocolSuite BuildSuite(ProtocolSuiteConfig suiteConfig)
		{
			ProtocolSuite<TransportImpl, QoSImpl, EndpointStoreImpl, ConnectionStoreImpl> protocolSuite = new ProtocolSuite<TransportImpl, QoSImpl, EndpointStoreImpl, ConnectionStoreImpl>();
			EnvironmentContext.Instance.CorePerformanceProfiler.Start(typeof(TransportImpl).Name);
			// The datagram factory is built first because every aspect reads it from the suite
			// when it is bound below.
			protocolSuite.mFactory = DatagramFactoryBuilder.BuildStrandedFactory(DatagramFactoryBuilder.defaultBuilders, suiteConfig.MaxDatagramSize);
			protocolSuite.mTransport = DynamicInterfaceRegistry.Instance.Construct<TransportImpl>(suiteConfig.HALDomain);
			protocolSuite.mQoS = DynamicInterfaceRegistry.Instance.Construct<QoSImpl>(suiteConfig.QoSConfig);
			protocolSuite.mEndpoints = DynamicInterfaceRegistry.Instance.Construct<EndpointStoreImpl>(suiteConfig.ConnectionConfig);
			protocolSuite.mConnections = DynamicInterfaceRegistry.Instance.Construct<ConnectionStoreImpl>(suiteConfig.ConnectionConfig);
			EnvironmentContext.Instance.CorePerformanceProfiler.Stop();
			EnvironmentContext.Instance.CorePerformanceProfiler.Start(typeof(ProtocolManagerBase));
			// The notifier handed to every aspect is a second, separate suite instance, not this
			// one.
			protocolSuite.mNotifier = new ProtocolSuite<TransportImpl, QoSImpl, EndpointStoreImpl, ConnectionStoreImpl>();
			protocolSuite.mTransport.BindSuite(protocolSuite, protocolSuite.mNotifier);
			protocolSuite.mQoS.BindSuite(protocolSuite, protocolSuite.mNotifier);
			protocolSuite.mEndpoints.BindSuite(protocolSuite, protocolSuite.mNotifier);
			protocolSuite.mConnections.BindSuite(protocolSuite, protocolSuite.mNotifier);
			// The QoS prober is attached as a branch under the transport, so stopping the
			// transport's top-level owner in Stop reaches it through that chain.
			protocolSuite.mTransport.BindBranch(protocolSuite.mQoS);
			EnvironmentContext.Instance.CorePerformanceProfiler.Stop();
			// Statistics are switched on only after binding, because they are enabled through the
			// already-bound transport.
			if (suiteConfig.HALConfig.RecordStatistics)
			{
				EnvironmentContext.Instance.CorePerformanceProfiler.Start(typeof(TransportStatisticsModule).Name);
				protocolSuite.mTransport.EnableHALStatistics();
				EnvironmentContext.Instance.CorePerformanceProfiler.Stop();
			}
			// Closes the profiler scope opened with the transport type name at the start of the
			// build; the Start and Stop calls must stay paired.
			EnvironmentContext.Instance.CorePerformanceProfiler.Stop();
			return protocolSuite;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void BindSuite(uint endpointStoreId, uint endpointStoreMask)
		{
			mTransport.BindEndpointStore(endpointStoreId, endpointStoreMask, mEndpoints);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddEndpointBuilder<BasisType, ConcreteType, BaseType>(Func<BasisType, BaseType> builderFn) where ConcreteType : BaseType where BaseType : class, IEndpoint
		{
			mEndpointBuilders.Add(new EndpointBuilder
			{
				mBasisType = typeof(BasisType),
				mConcreteType = typeof(ConcreteType),
				mBaseType = typeof(BaseType),
				mBuilder = builderFn
			});
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public EndpointType CreateEndpoint<BasisType, EndpointType>(BasisType basis) where EndpointType : class, IEndpoint
		{
			Type basisType = typeof(BasisType);
			Type endpointType = typeof(EndpointType);
			int index = 0;
			int count = mEndpointBuilders.Count;
			while (true)
			{
				if (index < count)
				{
					EndpointBuilder endpointBuilder = mEndpointBuilders[index];
					if (endpointBuilder.mBasisType == basisType && endpointType.IsAssignableFrom(endpointBuilder.mBaseType))
					{
						// The cast holds only when the requested endpoint type equals the
						// registered base type; a wider request type makes this cast throw
						// InvalidCastException.
						Func<BasisType, EndpointType> func = (Func<BasisType, EndpointType>)endpointBuilder.mBuilder;
						return func(basis);
					}
					index++;
					continue;
				}
				throw new BuilderMissingException("Unsupported endpoint creation request. No endpoint builder has been registered for the requested configuration.");
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Start()
		{
			// Work done while starting is profiled as out-of-band; the category only switches to
			// Update once every aspect has started.
			mCurrentProfilerCategory = ProfilingCategories.OutOfBand;
			// Subscribers are notified before any aspect starts, so they cannot rely on the
			// transport already running.
			OnStartSuite(this);
			mTransport.Start();
			mQoS.Start();
			mEndpoints.Start();
			mConnections.Start();
			mAspects.ForEach(delegate(ProtocolSuiteAspect aspect)
			{
				aspect.Start();
			});
			mCurrentProfilerCategory = ProfilingCategories.Update;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Stop()
		{
			mCurrentProfilerCategory = ProfilingCategories.OutOfBand;
			// The transport is stopped through its top-level owner, and when there is no owner it
			// is not stopped here at all.
			ProtocolSuiteAspect topLevelOwner = mTransport.TopLevelOwner;
			if (topLevelOwner != null)
			{
				topLevelOwner.Stop();
			}
			mQoS.Stop();
			mEndpoints.Stop();
			mConnections.Stop();
			mAspects.ForEach(delegate(ProtocolSuiteAspect aspect)
			{
				aspect.Stop();
			});
			// Subscribers hear about the stop only after every aspect has stopped, the reverse of
			// the start order.
			OnStopSuite(this);
			mCurrentProfilerCategory = ProfilingCategories.Update;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Update()
		{
			// Each phase sets the profiler category before raising its event, so scopes opened
			// from handlers are filed under that phase.
			mCurrentProfilerCategory = ProfilingCategories.PreUpdate;
			OnPreUpdate(this);
			// Queued actions are applied before OnUpdateSuite runs, so update handlers see the
			// state those actions produced.
			mTransport.ApplyActions();
			mEndpoints.ApplyActions();
			mConnections.ApplyActions();
			mCurrentProfilerCategory = ProfilingCategories.Update;
			OnUpdateSuite(this);
			mCurrentProfilerCategory = ProfilingCategories.PostUpdate;
			OnPostUpdate(this);
			// Between frames the category stays OutOfBand, so scopes opened outside Update are not
			// counted as frame work.
			mCurrentProfilerCategory = ProfilingCategories.OutOfBand;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IDisposable BeginProfilingScope(string scopeName)
		{
			return new ScopeBasedProfiler<ProfilingCategories>.Scope(mAspectProfiler, mCurrentProfilerCategory, scopeName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AttachProfilingHooks(Action<string> onScopeEnter, Action<string> onScopeLeave)
		{
			mAspectProfiler.OnScopeEnter += onScopeEnter;
			mAspectProfiler.OnScopeLeave += onScopeLeave;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void DetachProfilingHooks()
		{
			// Clears every hook, including hooks attached by other callers, not just the last pair
			// added.
			mAspectProfiler.OnScopeEnter = null;
			mAspectProfiler.OnScopeLeave = null;
		}
	}
}
