using Carbon.Core;
using Carbon.Core.Concurrency;
using Carbon.Core.IO;
using Carbon.Core.IO.Streams;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Carbon.Network
{
    public sealed partial class NATSTUNQueryManager
    {
        #region Public Event Handlers
        /// <summary>
        /// Both events start with an empty handler, so raising them never needs a null check.
        /// </summary>
        public event NATServerDependencyAddedDelegate   OnNATServerDependencyAdded = delegate { };
        public event NATServerDependencyRemovedDelegate OnNATServerDependencyRemoved = delegate { };
        #endregion
        #region Private Types
        /// <summary>
        /// State of one query against one STUN server, shared by every caller that asked about that
        /// server. PhaseStarted false means the first binding request is still to be sent.
        /// PhaseComplete true tells Update the current phase may advance.
        /// </summary>
        private class QueryContext
        {
            public double PhaseTimeoutMS;

            public readonly CarbonEndpoint Server;

            // Secondary addresses of the server, for multiple phases.
            public CarbonEndpoint ServerAlt;
            /// <summary>
            /// The other IP with the primary port. Both alt endpoints stay null when the server
            /// gives no OTHER-ADDRESS or not all phases run, and the mapping and filtering tests
            /// are then skipped.
            /// </summary>
            public CarbonEndpoint ServerAltAddrOnly;

            // State variables.
            public bool RunAllPhases;
            public QueryPhase Phase;
            /// <summary>
            /// Only the answer to this transaction counts. A late answer to an earlier phase's
            /// request is ignored by the response handler.
            /// </summary>
            public Guid PhaseTransactionID;
            public object PhaseContextKey;
            public bool PhaseStarted;
            public bool PhaseComplete;
            public long PhaseExpiryTime;
            /// <summary>
            /// Non-null means an answer arrived for the current phase, even one without attributes.
            /// Each End test sets it back to null.
            /// </summary>
            public Dictionary<UDPSTUNWireProtocol.AttributeType, Object> PhaseAttributes;
            public UDPSTUNWireProtocol.TransactionResponseReceivedDelegate ResponseHandler;

            // Testing results.
            public IPEndPoint ConnectivityAddress;
            /// <summary>
            /// Mapped address seen through the other IP and primary port in mapping test 1. It is
            /// compared with ConnectivityAddress in test 2 and with the test 3 answer.
            /// </summary>
            public IPEndPoint ConnectivityAltAddress;

            public NATBehaviour MappingBehaviour;
            public NATBehaviour FilteringBehaviour;

            // Internal.
            private List<NATQueryCompletionDelegate> mCallbacks;
            private object mLock;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public QueryContext(CarbonEndpoint server)
            {
                this.Server     = server;
                this.Phase      = QueryPhase.Start;
                this.mCallbacks = new List<NATQueryCompletionDelegate>();
                this.mLock      = new object();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetNextPhase(NATSTUNQueryManager.QueryPhase phase)
            {
                // Without RunAllPhases every transition lands on Complete, so only the start
                // phase's binding request is sent.
                if(this.RunAllPhases == false)
                {
                    phase = QueryPhase.Complete;
                }

                this.Phase = phase;
                // Restarts the timer and clears PhaseComplete even for phases that send nothing.
                // Context_BeginPhase marks those complete right after.
                this.StartPhase();
                return;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void StartPhase()
            {
                lock(mLock)
                {
                    this.PhaseStarted   = true;
                    this.PhaseComplete  = false;
                    // Example: a 500 ms timeout started at clock value 10000 expires at 10500.
                    // Update compares against the same clock.
                    this.PhaseExpiryTime =
                        (long)(DateTime.UtcNow.GetElapsedMS() + this.PhaseTimeoutMS);
                }
                return;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void EndPhase()
            {
                lock(mLock)
                {
                    this.PhaseComplete = true;
                }
                return;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void AddCallback(NATQueryCompletionDelegate callback)
            {
                lock(mLock)
                {
                    mCallbacks.Add(callback);
                }
                return;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void RunCallbacks(NatType natType
                                   , IPEndPoint publicIPv4Endpoint
                                   , IPEndPoint publicIPv6Endpoint)
            {
                // Callbacks run under the context lock, each with the server and the final
                // verdict. They are never removed; the whole context is dropped instead.
                lock(mLock)
                {
                    foreach(var callback in mCallbacks)
                    {
                        callback(this.Server
                               , natType
                               , publicIPv4Endpoint
                               , publicIPv6Endpoint);
                    }
                }
                return;
            }
        }
        #endregion
        #region Private Enums
        private enum QueryPhase
        {
            Start,
            Connectivity,
            NATMapping1,
            NATMapping2,
            NATMapping3,
            NATFiltering1,
            NATFiltering2,
            NATFiltering3,
            BindingLifetime,
            Complete,
        }

        /// <summary>
        /// Unknown stands both for not measured yet and for not measurable. None means no NAT at
        /// all.
        /// </summary>
        internal enum NATBehaviour
        {
            Unknown,
            None,
            EndpointIndependent,
            AddressDependent,
            AddressPortDependent,
        }
        #endregion
        #region Instance Variables
        private readonly UDPSTUNWireProtocol mSTUNProtocol;

        // Outbound query requests.
        private Dictionary<CarbonEndpoint, QueryContext> mQueries;
        // Outbound request lookup-by-txid.
        private Dictionary<Guid, QueryContext> mActiveRequests;
        // List of endpoints which have completed their queries.
        private List<CarbonEndpoint> mCompletedQueries;
        // List of transactions which have completed.
        private List<Guid> mCompletedRequests;

        /// <summary>
        /// Starts empty, so mapping is never reported as None until SetLocalAddresses supplies the
        /// host's addresses.
        /// </summary>
        private IPAddress[] mLocalAddresses;

        private readonly int mPhaseTimeoutMS;
        #endregion
        #region Construction
        /// <summary>
        /// phaseTimeoutMS bounds the wait for each STUN answer; a query whose binding request
        /// goes unanswered that long ends without public endpoints.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NATSTUNQueryManager(int phaseTimeoutMS)
        {
            // Copied into each context only when it is created.
            mPhaseTimeoutMS    = phaseTimeoutMS;
            mSTUNProtocol      = new UDPSTUNWireProtocol();
            mQueries           = new Dictionary<CarbonEndpoint, QueryContext>();
            mActiveRequests    = new Dictionary<Guid, QueryContext>();
            mCompletedQueries  = new List<CarbonEndpoint>();
            mCompletedRequests = new List<Guid>();
            mLocalAddresses    = new IPAddress[0];
        }

        /// <summary>
        /// The protocol whose packets the transport sends to, and receives from, the servers
        /// announced by OnNATServerDependencyAdded.
        /// </summary>
        public UDPSTUNWireProtocol STUNProtocol
        {
            get { return mSTUNProtocol; }
        }
        #endregion
        #region Macros
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLocalAddresses(IPAddress[] addresses)
        {
            // Matched by IPAddress equality against the start phase's mapped address. It only
            // counts when set before that answer is read.
            mLocalAddresses = addresses;
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EvaluateRemoteIPAddress(CarbonEndpoint        stunServer
                                          , bool                  runAllTests
                                          , NATQueryCompletionDelegate completionCallback)
        {
            // A second call for a server already under query only adds its callback to the running
            // query. The dependency is announced once.
            if(mQueries.ContainsKey(stunServer) == false)
            {
                mQueries[stunServer] = new QueryContext(stunServer) { PhaseTimeoutMS = mPhaseTimeoutMS };
                this.AddServerDependency(stunServer);
            }
            this.QueryNATInfo(stunServer, runAllTests, completionCallback);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueryNATInfo(CarbonEndpoint        stunServer
                               , bool                  runAllTests
                               , NATQueryCompletionDelegate completionCallback)
        {
            // The context must already exist; EvaluateRemoteIPAddress creates it. RunAllPhases is
            // overwritten by every call, so the latest caller decides for all callbacks on that
            // server.
            var context = mQueries.GetDefault(stunServer);
            context.AddCallback(completionCallback);
            context.RunAllPhases = runAllTests;

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            // Bail out if there's nothing to do.
            if(mQueries.Keys.Count == 0)
            {
                return;
            }

            // Loop over the phase tasks, and querying on each in a sequence.
            foreach(var context in mQueries.Values)
            {
                // Check to see if the request has been started.
                if(context.PhaseStarted == false)
                {
                    this.Context_Start(context);
                    continue;
                }

                // Check to see if the query has aborted.
                if(context.PhaseComplete == false &&
                   context.PhaseExpiryTime <= DateTime.UtcNow.GetElapsedMS())
                {
                    // A filtering NAT drops the answers of filtering tests 2
                    // and 3: their silence is a result.
                    if(context.Phase == QueryPhase.NATFiltering2 ||
                       context.Phase == QueryPhase.NATFiltering3)
                    {
                        // Ending without attributes leaves FilteringBehaviour as it was. If both
                        // tests stay silent, the Complete phase reports AddressPortDependent.
                        context.EndPhase();
                    }
                    else
                    {
                    // Query expired without response. Probably no UDP
                    // connectivity, or the server timed out/didn't get the
                    // response.
                    context.FilteringBehaviour = NATBehaviour.Unknown;
                    // Any other silent phase ends the whole query. A silent start phase leaves no
                    // public endpoint for the callbacks.
                    this.Context_Complete(context);
                    continue;
                    }
                }

                // Check to see if the request has been completed.
                if(context.PhaseComplete == false)
                {
                    // After a filtering timeout PhaseComplete is now true, so that phase advances
                    // like an answered one.
                    continue;
                }

                // Take the results of the phase's test.
                this.Context_EndPhase(context);

                // Determine how to advance the query.
                switch(context.Phase)
                {
                    // The phase here is still the one just finished. The End tests above read its
                    // results before SetNextPhase moves on.
                    case QueryPhase.Start:
                        if(context.RunAllPhases == false)
                        {
                            context.SetNextPhase(QueryPhase.Complete);
                            System.Diagnostics.Trace.WriteLine("Complete ");
                        }
                        else
                        {
                            context.SetNextPhase(QueryPhase.Connectivity);
                            System.Diagnostics.Trace.WriteLine("Start -> Connectivity");
                        }
                        break;
                    case QueryPhase.Connectivity:
                        context.SetNextPhase(QueryPhase.NATMapping1);
                        System.Diagnostics.Trace.WriteLine("Connectivity -> NATMapping1");
                        break;
                    case QueryPhase.NATMapping1:
                        context.SetNextPhase(QueryPhase.NATMapping2);
                        System.Diagnostics.Trace.WriteLine("NATMapping1 -> NATMapping2");
                        break;
                    case QueryPhase.NATMapping2:
                        context.SetNextPhase(QueryPhase.NATMapping3);
                        System.Diagnostics.Trace.WriteLine("NATMapping2 -> NATMapping3");
                        break;
                    case QueryPhase.NATMapping3:
                        context.SetNextPhase(QueryPhase.NATFiltering1);
                        System.Diagnostics.Trace.WriteLine("NATMapping3 -> NATFiltering1");
                        break;
                    case QueryPhase.NATFiltering1:
                        context.SetNextPhase(QueryPhase.NATFiltering2);
                        System.Diagnostics.Trace.WriteLine("NATFiltering1 -> NATFiltering2");
                        break;
                    case QueryPhase.NATFiltering2:
                        context.SetNextPhase(QueryPhase.NATFiltering3);
                        System.Diagnostics.Trace.WriteLine("NATFiltering2 -> NATFiltering3");
                        break;
                    case QueryPhase.NATFiltering3:
                        context.SetNextPhase(QueryPhase.Complete);
                        System.Diagnostics.Trace.WriteLine("NATFiltering3 -> Complete");
                        break;
                    case QueryPhase.BindingLifetime:
                        context.SetNextPhase(QueryPhase.Complete);
                        System.Diagnostics.Trace.WriteLine("BindingLifetime -> Complete");
                        break;
                    case QueryPhase.Complete:
                        // Complete was entered on an earlier Update and marked done by
                        // Context_BeginPhase. Continue skips starting another phase.
                        this.Context_Complete(context);
                        System.Diagnostics.Trace.WriteLine("Query now done.");
                        continue;
                    default:
                        // Not an expected case.
                        break;
                }

                // Start the test of the new phase.
                this.Context_BeginPhase(context);
            } // foreach queries

            // Only the last transaction of each finished query is dropped here. Answered ones go
            // through mCompletedRequests.
            foreach(var serverEndpoint in mCompletedQueries)
            {
                var context = mQueries[serverEndpoint];
                mQueries.Remove(serverEndpoint);
                mActiveRequests.Remove(context.PhaseTransactionID);
            }
            mCompletedQueries.Clear();

            // Every transaction answered this round is dropped, so mActiveRequests does not keep
            // answered requests.
            foreach(var transactionID in mCompletedRequests)
            {
                mActiveRequests.Remove(transactionID);
            }
            mCompletedRequests.Clear();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Context_Start(QueryContext context)
        {
            // Register for the callback to obtain (if we haven't already).
            if(context.PhaseContextKey == null)
            {
                // Registered once per context. The key and transaction checks make every other
                // context's handler ignore this server's answers.
                context.PhaseContextKey = context.Server;

                context.ResponseHandler = 
                (contextKey, transactionID) =>
                {
                    // PhaseContextKey is typed object, so == compares references. The protocol
                    // must report the same endpoint instance the request was sent to.
                    if((context.PhaseContextKey == contextKey) &&
                       (context.PhaseTransactionID == transactionID))
                    {
                        var attribs  = new Dictionary<UDPSTUNWireProtocol.AttributeType, Object>(10);
                        RetrieveAttributes(mSTUNProtocol
                                         , contextKey
                                         , transactionID
                                         , ref attribs);
                        // Attributes are stored before the phase is marked complete, so Update
                        // never sees a completed phase without its answer.
                        context.PhaseAttributes = attribs;
                        HandleTransactionResponseReceived(contextKey
                                                        , transactionID);
                    }
                };
                mSTUNProtocol.OnTransactionResponseReceived += context.ResponseHandler;
            }
            // This start-phase request serves as both the connectivity test and filtering test 1.
            context.PhaseTransactionID = 
                                   this.SendBindingRequest(
                                       context
                                     , context.Server
                                     , false
                                     , false
                                     );
            mActiveRequests[context.PhaseTransactionID] = context;

            // The timer starts after sending, so PhaseTimeoutMS bounds the wait for this answer.
            context.StartPhase();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Context_Complete(QueryContext context)
        {
            // Each End test checks the phase itself, so only results still held for the current
            // phase are taken before the verdict.
            this.EndNATMappingTest(context);
            this.EndNATFilteringTest(context);

            this.EndBindingLifetimeTest(context);

            mCompletedQueries.Add(context.Server);
            // Unsubscribed before the callbacks run, so no further answers reach this context.
            mSTUNProtocol.OnTransactionResponseReceived -= context.ResponseHandler;

            // The mapped address goes to the IPv4 or the IPv6 argument by its family. With no
            // answer both are null.
            var publicAddress = context.ConnectivityAddress;
            context.RunCallbacks(NATSTUNQueryManager.MapToNATType(
                                        context.MappingBehaviour
                                      , context.FilteringBehaviour)
                               , publicAddress?.AddressFamily == AddressFamily.InterNetwork   ? publicAddress : null
                               , publicAddress?.AddressFamily == AddressFamily.InterNetworkV6 ? publicAddress : null);

            this.RemoveServerDependency(context.Server);
            // These are null when no other address was learned, and RemoveServerDependency skips
            // null.
            this.RemoveServerDependency(context.ServerAlt);
            this.RemoveServerDependency(context.ServerAltAddrOnly);

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Context_BeginPhase(QueryContext context)
        {
            // Each Begin test returns at once outside its own phase, so at most one of them acts.
            this.BeginConnectivityTest(context);
            this.BeginNATMappingTest(context);
            this.BeginNATFilteringTest(context);
            this.BeginBindingLifetimeTest(context);

            // Filtering test 1 is the binding request of the start phase,
            // and the summary of the complete phase sends nothing.
            if(context.Phase == QueryPhase.NATFiltering1 ||
               context.Phase == QueryPhase.Complete)
            {
                context.EndPhase();
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Context_EndPhase(QueryContext context)
        {
            this.EndConnectivityTest(context);
            this.EndNATMappingTest(context);
            this.EndNATFilteringTest(context);
            this.EndBindingLifetimeTest(context);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Guid SendBindingRequest(QueryContext context
                                      , CarbonEndpoint server
                                      , bool changeIP
                                      , bool changePort)
        {
            UDPSTUNWireProtocol.TransactionRequestWriteToken token;
            UDPSTUNWireProtocol.CreateBindingRequest(out token);
            if(changeIP || changePort)
            {
                UDPSTUNWireProtocol.WriteChangeRequestAttribute(ref token, changeIP, changePort);
            }
            // The response handler matches answers against this key, so it always names the
            // endpoint of the latest request.
            context.PhaseContextKey = server;
            return mSTUNProtocol.SendRequest(server, token);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddServerDependency(CarbonEndpoint server)
        {
            // The transport sends this server's packets from the host socket.
            this.OnNATServerDependencyAdded(server, true);
            // The serialization context is created only once per endpoint, even when several
            // queries announce it.
            if(mSTUNProtocol.IsContextActive(server) == false)
            {
                mSTUNProtocol.CreateSerializationContext(server);
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveServerDependency(CarbonEndpoint server)
        {
            if(server == null)
            {
                return;
            }
            mSTUNProtocol.DestroySerializationContext(server);
            this.OnNATServerDependencyRemoved(server);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginConnectivityTest(QueryContext context)
        {
            // Do nothing if we're not doing a connectivity query.
            if(context.Phase != QueryPhase.Connectivity)
            {
                return;
            }

            // This is handled in the primary packet exchange.
            context.PhaseComplete = true;
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EndConnectivityTest(QueryContext context)
        {
            // Check to see if this is the correct phase: the primary
            // packet exchange is the start phase's binding request.
            if(context.Phase != QueryPhase.Start || context.PhaseAttributes == null)
            {
                return;
            }

            Object resultAddrObj, resultAddrAltObj;
            context.PhaseAttributes.TryGetValue(
                UDPSTUNWireProtocol.AttributeType.XorMappedAddress
                                   , out resultAddrObj);
            context.PhaseAttributes.TryGetValue(
                UDPSTUNWireProtocol.AttributeType.OtherAddress
                                   , out resultAddrAltObj);

            // We should at least receive the primary address
            // value for a binding request.
            if(resultAddrObj != null)
            {
                // From https://tools.ietf.org/html/rfc4787#section-10
                // all NAT devices are expected to support a predictable
                // deterministic binding that preserves internal port offsets.
                context.ConnectivityAddress =
                    (IPEndPoint)resultAddrObj;

                // The mapping of a local address: no NAT (RFC 5780 4.3).
                if(Array.IndexOf(mLocalAddresses, context.ConnectivityAddress.Address) >= 0)
                {
                    // A mapped address that is one of the host's own addresses means no
                    // translation. The mapping tests then end at once.
                    context.MappingBehaviour = NATBehaviour.None;
                }
            }
            // Without OTHER-ADDRESS, or without RunAllPhases, the alt endpoints stay null and the
            // mapping and filtering results stay Unknown.
            if(resultAddrAltObj != null && context.RunAllPhases)
            {
                // The server's other address (RFC 5780 OTHER-ADDRESS), and
                // its other IP on the primary port.
                var serverAlt = (IPEndPoint)resultAddrAltObj;
                context.ServerAlt = new IPv4Endpoint(serverAlt);
                // Example: primary A:3478 with other address B:3479 gives B:3478.
                context.ServerAltAddrOnly = new IPv4Endpoint(serverAlt.Address, (ushort)context.Server.Endpoint.Port);
                // Announced so the transport also routes these endpoints. Context_Complete removes
                // them again.
                this.AddServerDependency(context.ServerAlt);
                this.AddServerDependency(context.ServerAltAddrOnly);
            }

            // Discard results.
            context.PhaseAttributes = null;
            context.EndPhase();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginNATMappingTest(QueryContext context)
        {
            // Check to see if this is the correct phase, and if the mapping
            // is still to find (no NAT, or stable at phase 2, ends it) with
            // the server's other address.
            if((context.Phase != QueryPhase.NATMapping1) &&
               (context.Phase != QueryPhase.NATMapping2) &&
               (context.Phase != QueryPhase.NATMapping3))
            {
                return;
            }
            if(context.MappingBehaviour != NATBehaviour.Unknown || context.ServerAlt == null)
            {
                context.EndPhase();
                return;
            }

            // 3 phases here to test endpoint independent mapping.
            // This replicates the logic in
            // https://tools.ietf.org/html/rfc5780#section-4.3.
            if(context.Phase == QueryPhase.NATMapping1)
            {
                // Send a mapping request for the secondary IP, primary port.
                context.PhaseTransactionID  = this.SendBindingRequest(
                                                  context
                                                , context.ServerAltAddrOnly
                                                , false
                                                , false
                                                );
                mActiveRequests[context.PhaseTransactionID] = context;
                // Each request replaces PhaseTransactionID, so only its answer counts for this
                // phase.
                context.StartPhase();
            }
            else if(context.Phase == QueryPhase.NATMapping2)
            {
                // If our mapping is stable, keep running transactions.
                if(object.Equals(context.ConnectivityAddress, context.ConnectivityAltAddress))
                {
                    // Skip to complete (no advanced filtering, both addrs are bound).
                    context.MappingBehaviour = NATBehaviour.EndpointIndependent;
                    context.EndPhase();
                    return;
                }
                else
                {
                    // Send a mapping request for the secondary IP and port and test.
                    context.PhaseTransactionID  = this.SendBindingRequest(
                                                      context
                                                    , context.ServerAlt
                                                    , false
                                                    , false
                                                    );
                    mActiveRequests[context.PhaseTransactionID] = context;
                    // Each request replaces PhaseTransactionID, so only its answer counts for this
                    // phase.
                    context.StartPhase();
                }
            }
            else
            {
                // Sanity check for debugging.
                if(context.Phase != QueryPhase.NATMapping3)
                {
                    System.Diagnostics.Trace.WriteLine(
                            String.Format("ERROR: NAT Query Context is in phase {0}, but expected NATMapping3._ ", context.Phase));
                    System.Diagnostics.Trace.Assert((context.Phase == QueryPhase.NATMapping3), "Incorrect query manager context phase.");
                }

                // Victory lap: phase 3 mapped apart from phase 2.
                context.MappingBehaviour = NATBehaviour.AddressPortDependent;
                context.EndPhase();
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EndNATMappingTest(QueryContext context)
        {
            // Mapping phase 3 sends nothing, so only the answers of phases 1 and 2 are read.
            if(((context.Phase != QueryPhase.NATMapping1) &&
                (context.Phase != QueryPhase.NATMapping2)) ||
               (context.PhaseAttributes == null))
            {
                return;
            }

            Object resultAddrAltObj;
            context.PhaseAttributes.TryGetValue(
                UDPSTUNWireProtocol.AttributeType.XorMappedAddress
                                   , out resultAddrAltObj);

            // We should at least receive the primary address
            // value for a binding request.
            if(resultAddrAltObj != null && context.Phase == QueryPhase.NATMapping1)
            {
                // From https://tools.ietf.org/html/rfc4787#section-10
                // all NAT devices are expected to support a predictable
                // deterministic binding that preserves internal port offsets.
                context.ConnectivityAltAddress =
                    (IPEndPoint)resultAddrAltObj;
            }
            else if(object.Equals(resultAddrAltObj, context.ConnectivityAltAddress))
            {
                // Phase 3 mapped like phase 2: the mapping follows the address.
                context.MappingBehaviour = NATBehaviour.AddressDependent;
            }

            // Discard results.
            context.PhaseAttributes = null;
            context.EndPhase();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginNATFilteringTest(QueryContext context)
        {
            // Do nothing if we're not doing a filtering test.
            // ***two stage*** to determine presence of an ALG.
            if((context.Phase != QueryPhase.NATFiltering2) &&
               (context.Phase != QueryPhase.NATFiltering3) &&
               (context.Phase != QueryPhase.Complete))
            {
                return;
            }
            if(context.Phase == QueryPhase.NATFiltering2)
            {
                // Only bother to test filtering if the server
                // supports an alternate address.
                if(context.ServerAlt != null)
                {
                    // Send a modified binding request from the alt., fail if
                    // we get a response.
                    context.PhaseTransactionID  = this.SendBindingRequest(
                                                        context
                                                      , context.Server
                                                      , true  // change both ports
                                                      , true
                                                      );
                    mActiveRequests[context.PhaseTransactionID] = context;
                    context.StartPhase();
                    
                }
                else
                {
                    // Report an unknown filtering behaviour.
                    context.FilteringBehaviour = NATBehaviour.Unknown;
                    context.EndPhase();
                }
            }
            else if(context.Phase == QueryPhase.NATFiltering3)
            {
                // Skip when phase 2 passed the filter or had no alt. endpoint.
                if(context.FilteringBehaviour != NATBehaviour.Unknown || context.ServerAlt == null)
                {
                    context.EndPhase();
                    return;
                }
                // Test to see if we get passed an AddressDependent
                // filter over from the alt. endpoint: the answer comes from
                // the primary IP on the alt. port.
                context.PhaseTransactionID  = this.SendBindingRequest(
                                                    context
                                                  , context.ServerAlt
                                                  , true  // change IP only
                                                  , false
                                                  );
                mActiveRequests[context.PhaseTransactionID] = context;
                context.StartPhase();
            }
            else
            {
                // Summary time.
                if(context.Phase != QueryPhase.Complete)
                {
                    System.Diagnostics.Trace.WriteLine(
                            String.Format("ERROR: NAT Query Context is in phase {0}, but expected Complete.", context.Phase));
                    System.Diagnostics.Trace.Assert((context.Phase == QueryPhase.Complete), "Incorrect query manager context phase.");
                }

                // Call this regardless in case we skip stage 3.
                // Report address and port dependent filtering when both
                // stages ran unanswered.
                if(context.RunAllPhases &&
                   context.ServerAlt != null &&
                   context.FilteringBehaviour == NATBehaviour.Unknown)
                {
                    context.FilteringBehaviour = NATBehaviour.AddressPortDependent;
                }
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EndNATFilteringTest(QueryContext context)
        {
            // Check to see if this is the correct phase.
            if((context.Phase != QueryPhase.NATFiltering2)
            && (context.Phase != QueryPhase.NATFiltering3))
            {
                return;
            }

            if(context.Phase == QueryPhase.NATFiltering2)
            {
                // An answer from the alt. address passed the filter.
                if(context.PhaseAttributes != null)
                {
                    // The answer came from the other IP and port, so the NAT passes traffic from
                    // any endpoint once a mapping exists.
                    context.FilteringBehaviour = NATBehaviour.EndpointIndependent;
                }
                // Discard results.
                context.PhaseAttributes = null;
                context.EndPhase();
            }
            else if(context.Phase == QueryPhase.NATFiltering3)
            {
                // An answer from the primary IP, alt. port passed the filter.
                if(context.PhaseAttributes != null)
                {
                    context.FilteringBehaviour = NATBehaviour.AddressDependent;
                }
                // Discard results.
                context.PhaseAttributes = null;
                context.EndPhase();
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginBindingLifetimeTest(QueryContext context)
        {
            // Check to see if this is the correct phase.
            if(context.Phase != QueryPhase.BindingLifetime)
            {
                return;
            }

            System.Diagnostics.Trace.Assert(
                (context.Phase == QueryPhase.BindingLifetime), "Incorrect query manager context phase.");

            // BindingLifetime runs no test and is marked done at once.
            context.PhaseComplete = true;
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EndBindingLifetimeTest(QueryContext context)
        {
            // Check to see if this is the correct phase.
            if(context.Phase != QueryPhase.BindingLifetime)
            {
                return;
            }

            // Discard results.
            context.PhaseAttributes = null;

            // We're done.
            context.EndPhase();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleTransactionResponseReceived(object contextKey
                                                     , Guid   transactionID)
        {
            // Look up the context.
            var context = mActiveRequests.GetDefault(transactionID,
                                                     null);

            // Bail out if there's nothing to do.
            if(context == null)
            {
                System.Diagnostics.Trace.WriteLine(
                       "WARNING: Received STUN response "
                      +"but there is no corresponding active context. "
                      +transactionID);
                System.Diagnostics.Trace.Assert(false);
                return;
            }
            // Mark as complete.
            context.PhaseComplete = true;
            // Removed from mActiveRequests at the end of the next Update, not here.
            this.mCompletedRequests.Add(transactionID);
            return;
        }
        #endregion
        #region Private Static Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RetrieveAttributes(UDPSTUNWireProtocol protocol
                                             , object contextKey
                                             , Guid   transactionID
                                             , ref Dictionary<UDPSTUNWireProtocol.AttributeType, Object> responseDict)
        {
            // Optimised query out for known values. May not catch all of the
            // STUN messages that carry these fields at the moment.
            //
            // NOTE: IP addresses are generally stored in XOR format in UDP
            //       STUN.
            //
            Object attribVal;
            UDPSTUNWireProtocol.TransactionResponseReadToken response, token;
            IPEndPoint address;
            // When the response cannot be read, the dictionary stays empty but is still stored, so
            // the filtering tests count it as an answer.
            if(protocol.ReadResponseBegin(contextKey, transactionID, out response) == false)
            {
                return;
            }

            // Each read starts from the first attribute.
            token = response;
            attribVal = UDPSTUNWireProtocol.ReadAddressTypeAttribute(
                            ref token
                          , out address
                          , UDPSTUNWireProtocol.AttributeType.XorMappedAddress
                        ) ? address : null;
            // A missing attribute is stored as null, so TryGetValue yields null for it either way.
            responseDict[UDPSTUNWireProtocol.AttributeType.XorMappedAddress] = attribVal;

            token = response;
            attribVal = UDPSTUNWireProtocol.ReadAddressTypeAttribute(
                            ref token
                          , out address
                          , UDPSTUNWireProtocol.AttributeType.OtherAddress
                        ) ? address : null;
            responseDict[UDPSTUNWireProtocol.AttributeType.OtherAddress] = attribVal;

            // Reached only after a successful ReadResponseBegin.
            protocol.ReadResponseEnd(contextKey, transactionID);
            return;
        }

        /// <summary>
        /// The NAT type of RFC 5780's mapping and filtering behaviours
        /// (RFC 4787 terms; cones are the endpoint independent mappings).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static NatType MapToNATType(NATBehaviour mapping
                                          , NATBehaviour filtering)
        {
            // No NAT outranks any filtering result. An Unknown mapping or filtering gives
            // NatType.Unknown. Example: EndpointIndependent mapping with AddressDependent
            // filtering gives RestrictedCone.
            switch(mapping)
            {
                case NATBehaviour.None:
                    return NatType.None;
                case NATBehaviour.EndpointIndependent:
                    switch(filtering)
                    {
                        case NATBehaviour.EndpointIndependent:  return NatType.FullCone;
                        case NATBehaviour.AddressDependent:     return NatType.RestrictedCone;
                        case NATBehaviour.AddressPortDependent: return NatType.PortRestrictedCone;
                    }
                    break;
                case NATBehaviour.AddressDependent:
                    switch(filtering)
                    {
                        case NATBehaviour.EndpointIndependent:  return NatType.Type4_ADM_EIF;
                        case NATBehaviour.AddressDependent:     return NatType.Type5_ADM_ADF;
                        case NATBehaviour.AddressPortDependent: return NatType.Type6_ADM_APDF;
                    }
                    break;
                case NATBehaviour.AddressPortDependent:
                    switch(filtering)
                    {
                        case NATBehaviour.EndpointIndependent:  return NatType.Type7_APDM_EIF;
                        case NATBehaviour.AddressDependent:     return NatType.Type8_ADPM_ADF;
                        case NATBehaviour.AddressPortDependent: return NatType.Symmetric;
                    }
                    break;
            }
            return NatType.Unknown;
        }
        #endregion
    } // NATSTUNQueryManager
} // Carbon.Network
