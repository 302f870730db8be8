/*
 * Builds a protocol suite from four aspect objects (transport, QoS probing, endpoint store and
 * connection store) and then drives them through its events. BuildSuite copies the config into a
 * new suite and binds each aspect to it, handing the suite in as the hooks object. After that,
 * Start, Stop and Update raise those hooks, and Update runs pre-update, update and post-update in
 * that order. Endpoints are made by builders registered per basis type. Profiling scopes are
 * tagged with the phase the suite is in when the scope opens.
 */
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
	/// Each type parameter must be an aspect that also implements its role interface. BuildSuite
	/// casts the config's objects to these types, so a config holding an object of another type
	/// fails there with an InvalidCastException.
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

		/// <summary>
		/// One registration from AddEndpointBuilder. mBuilder holds the Func&lt;BasisType,
		/// BaseType&gt; as an object, and CreateEndpoint casts it back when the types match.
		/// </summary>
		private struct EndpointBuilder
		{
			public Type mBasisType;
			public Type mConcreteType;
			public Type mBaseType;
			public object mBuilder;
		}

		/// <summary>
		/// Each event starts with an empty handler, so raising it with no subscriber never throws.
		/// In Stop that handler is first in the invocation list, so it runs last.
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

		private ScopeBasedProfiler<ProfilingCategories> mAspectProfiler;

		/// <summary>
		/// The category stamped on newly opened scopes. Before Start, Stop or Update runs it holds
		/// the enum default, PreUpdate. It is Update after Start or Stop returns and OutOfBand
		/// after Update returns, until the next of these calls changes it.
		/// </summary>
		private ProfilingCategories mCurrentProfilerCategory;

		/// <summary>
		/// Scanned front to back by CreateEndpoint, so the earliest matching registration wins.
		/// </summary>
		private List<EndpointBuilder> mEndpointBuilders = new List<EndpointBuilder>();

		/// <summary>
		/// The returned suite is bound but raises no start event until Start is called.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static IProtocolSuite BuildSuite(ProtocolSuiteConfig suiteConfig)
		{
			ProtocolSuite<TransportImpl, QoSImpl, EndpointStoreImpl, ConnectionStoreImpl> protocolSuite = new ProtocolSuite<TransportImpl, QoSImpl, EndpointStoreImpl, ConnectionStoreImpl>();
			// The datagram factory is set first because every aspect reads it from the suite
			// when it is bound below.
			protocolSuite.mFactory = suiteConfig.Factory;
			protocolSuite.mTransport = (TransportImpl)suiteConfig.TransportManager;
			protocolSuite.mQoS = (QoSImpl)suiteConfig.QoSManager;
			protocolSuite.mEndpoints = (EndpointStoreImpl)suiteConfig.EndpointStore;
			protocolSuite.mConnections = (ConnectionStoreImpl)suiteConfig.ConnectionStore;
			protocolSuite.mAspectProfiler = new ScopeBasedProfiler<ProfilingCategories>();
			protocolSuite.mNotifier = suiteConfig.Notifier;
			// The aspects subscribe to the suite's hooks in this order, so they start, stop and
			// update in it, and register their datagram builders in it.
			protocolSuite.mTransport.BindSuite(protocolSuite, protocolSuite, protocolSuite.mNotifier);
			protocolSuite.mQoS.BindSuite(protocolSuite, protocolSuite, protocolSuite.mNotifier);
			protocolSuite.mEndpoints.BindSuite(protocolSuite, protocolSuite, protocolSuite.mNotifier);
			protocolSuite.mConnections.BindSuite(protocolSuite, protocolSuite, protocolSuite.mNotifier);
			return protocolSuite;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void BindSuite(uint endpointStoreId, uint endpointStoreMask)
		{
			mEndpoints.ConfigureEndpointRange(endpointStoreId, endpointStoreMask);
		}

		/// <summary>
		/// Appends without looking for an earlier builder with the same types. A duplicate stays in
		/// the list but is never reached while the earlier one matches.
		/// </summary>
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

		/// <summary>
		/// Picks the first builder whose basis type is exactly BasisType (a subtype does not match)
		/// and whose registered base type can be assigned to EndpointType. A builder registered
		/// with base type B answers a request for B, or for any class or interface that B derives
		/// from or implements, but never for a type narrower than B. If the full scan finds no
		/// match, BuilderMissingException is thrown.
		/// </summary>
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
						// The cast holds for the registered base type and, since Func is
						// covariant in its result, for any wider request type.
						Func<BasisType, EndpointType> func = (Func<BasisType, EndpointType>)endpointBuilder.mBuilder;
						return func(basis);
					}
					index++;
					continue;
				}
				throw new BuilderMissingException("Unsupported endpoint creation request. No endpoint builder has been registered for the requested configuration.");
			}
		}

		/// <summary>
		/// Scopes opened by start handlers are tagged OutOfBand; afterwards the tag is left at
		/// Update.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Start()
		{
			mCurrentProfilerCategory = ProfilingCategories.OutOfBand;
			// The aspects start from this event, in the order they subscribed: the transport first.
			OnStartSuite();
			mCurrentProfilerCategory = ProfilingCategories.Update;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Stop()
		{
			mCurrentProfilerCategory = ProfilingCategories.OutOfBand;
			// The aspects stop from this event in the reverse of the order they subscribed, so the
			// stores can still send through the transport while they stop.
			Delegate[] stopHandlers = OnStopSuite.GetInvocationList();
			for (int i = stopHandlers.Length - 1; i >= 0; --i)
			{
				((ProtocolSuiteStopDelegate)stopHandlers[i])();
			}
			mCurrentProfilerCategory = ProfilingCategories.Update;
		}

		/// <summary>
		/// Scopes opened by pre-update, update and post-update handlers are each tagged with their
		/// own phase. The tag returns to OutOfBand when the pass ends.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Update()
		{
			mCurrentProfilerCategory = ProfilingCategories.PreUpdate;
			OnPreUpdate();
			mCurrentProfilerCategory = ProfilingCategories.Update;
			OnUpdateSuite();
			mCurrentProfilerCategory = ProfilingCategories.PostUpdate;
			OnPostUpdate();
			mCurrentProfilerCategory = ProfilingCategories.OutOfBand;
		}

		/// <summary>
		/// The scope is given the category in force at this call. Open it in a using block so that
		/// it is disposed when the profiled work ends.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public IDisposable BeginProfilingScope(string scopeName)
		{
			return new ScopeBasedProfiler<ProfilingCategories>.Scope(mAspectProfiler, mCurrentProfilerCategory, scopeName);
		}

		/// <summary>
		/// Adds to any handlers already attached, so attaching the same delegates twice registers
		/// them twice.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AttachProfilingHooks(Action<string> onScopeEnter, Action<string> onScopeLeave)
		{
			mAspectProfiler.OnScopeEnter += onScopeEnter;
			mAspectProfiler.OnScopeLeave += onScopeLeave;
		}

		/// <summary>
		/// Clears every enter and leave handler at once, including ones attached by other callers;
		/// no single pair can be removed this way.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void DetachProfilingHooks()
		{
			mAspectProfiler.OnScopeEnter = null;
			mAspectProfiler.OnScopeLeave = null;
		}
	}
}
