using Carbon.Core;
using Carbon.Core.Concurrency;
using Carbon.Core.IO;
using Carbon.Core.IO.Streams;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace Carbon.Network
{
    public sealed partial class NATSTUNQueryManager
    {
        #region Public Event Handlers
        public event NATServerDependencyAddedDelegate   OnNATServerDependencyAdded = delegate { };
        public event NATServerDependencyRemovedDelegate OnNATServerDependencyRemoved = delegate { };
        #endregion
        #region Private Types
        private class QueryContext
        {
            private const double kPhaseTimeoutMS = 15 * 1000;

            public readonly CarbonEndpoint Server;

            // Secondary addresses of the server, for multiple phases.
            public CarbonEndpoint ServerAlt;
            public CarbonEndpoint ServerAltAddrOnly;

            // State variables.
            public bool RunAllPhases;
            public QueryPhase Phase;
            public Guid PhaseTransactionID;
            public object PhaseContextKey;
            public bool PhaseStarted;
            public bool PhaseComplete;
            public long PhaseExpiryTime;
            public Dictionary<UDPSTUNWireProtocol.AttributeType, Object> PhaseAttributes;

            // Testing results.
            public IPEndPoint ConnectivityAddress;
            public IPEndPoint ConnectivityAltAddress;

            public NATBehaviour MappingBehaviour;
            public NATBehaviour FilteringBehaviour;

            // Internal.
            private List<NATQueryCompletionDelegate> mCallbacks;
            private object mLock;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetNextPhase(NATSTUNQueryManager.QueryPhase phase)
            {
                if(this.RunAllPhases == false)
                {
                    phase = QueryPhase.Complete;
                }

                this.Phase = phase;
                this.StartPhase();
                return;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void StartPhase()
            {
                lock(mLock)
                {
                    this.PhaseStarted   = true;
                    this.PhaseExpiryTime =
                        (long)(DateTime.UtcNow.GetElapsedMS() + kPhaseTimeoutMS);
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

        private enum NATBehaviour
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

        private IPAddress[] mLocalAddresses;
        #endregion
        #region Macros
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLocalAddresses(IPAddress[] addresses)
        {
            mLocalAddresses = addresses;
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueryNATInfo(CarbonEndpoint        stunServer
                               , bool                  runAllTests
                               , NATQueryCompletionDelegate completionCallback)
        {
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
                // Check to see if the query has aborted.
                if(context.PhaseExpiryTime <= DateTime.UtcNow.GetElapsedMS())
                {
                    // Query expired without response. Probably no UDP
                    // connectivity, or the server timed out/didn't get the
                    // response.
                    context.FilteringBehaviour = NATBehaviour.Unknown;
                    this.Context_Complete(context);
                    continue;
                }

                // Check to see if the request has been started.
                if(context.PhaseStarted == false)
                {
                    this.Context_Start(context);
                    continue;
                }

                // Check to see if the request has been completed.
                if(context.PhaseComplete == false)
                {
                    continue;
                }

                // Determine how to advance the query.
                switch(context.Phase)
                {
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
                        context.SetNextPhase(QueryPhase.NATFiltering1);
                        System.Diagnostics.Trace.WriteLine("NATMapping2 -> NATFiltering1");
                        break;
                    case QueryPhase.NATFiltering1:
                        context.SetNextPhase(QueryPhase.NATFiltering2);
                        System.Diagnostics.Trace.WriteLine("NATFiltering1 -> NATFiltering2");
                        break;
                    case QueryPhase.NATFiltering2:
                        context.SetNextPhase(QueryPhase.Complete);
                        System.Diagnostics.Trace.WriteLine("NATFiltering2 -> Complete");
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
                        this.Context_Complete(context);
                        System.Diagnostics.Trace.WriteLine("Query now done.");
                        break;
                    default:
                        // Not an expected case.
                        break;
                }
            } // foreach queries

            foreach(var serverEndpoint in mCompletedQueries)
            {
                var context = mQueries[serverEndpoint];
                mQueries.Remove(serverEndpoint);
                mActiveRequests.Remove(context.PhaseTransactionID);
            }
            mCompletedQueries.Clear();

            foreach(var transactionID in mCompletedRequests)
            {
                var context = mActiveRequests[transactionID];
                mActiveRequests.Remove(transactionID);
                mQueries.Remove(context.Server);
            }
            mCompletedRequests.Clear();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Context_Start(QueryContext context)
        {
            var address = mLocalAddresses.GetFirstAddressForFamily(
                            context.Server.Endpoint.Address.GetAddressFamily()
                          );

            // Register for the callback to obtain (if we haven't already).
            if(context.PhaseContextKey == null)
            {
                context.PhaseContextKey = new Object();

                mSTUNProtocol.OnReceivedBindingResponse += 
                (contextKey, transactionID) =>
                {
                    if((context.PhaseContextKey == contextKey) &&
                       (context.PhaseTransactionID == transactionID) &&
                       (context.Phase != QueryPhase.NATMapping2) &&
                       (context.Phase != QueryPhase.NATMapping3))
                    {
                        var protocol = mSTUNProtocol;
                        var attribs  = new Dictionary<UDPSTUNWireProtocol.AttributeType, Object>(10);
                        RetrieveAttributes(protocol
                                         , contextKey
                                         , transactionID
                                         , ref attribs);
                        context.PhaseAttributes = attribs;
                        HandleTransactionResponseReceived(contextKey
                                                        , transactionID);
                    }
                };
            }
            context.PhaseTransactionID = 
                                   mSTUNProtocol.SendBindingRequest(
                                       context.Server.Endpoint
                                     , address
                                     , 0
                                     , context.PhaseContextKey
                                     );
            mActiveRequests[context.PhaseTransactionID] = context;

            context.StartPhase();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Context_Complete(QueryContext context)
        {
            this.EndNATMappingTest(context);
            this.EndNATFilteringTest(context);

            this.EndBindingLifetimeTest(context);

            mCompletedQueries.Add(context.Server);

            context.RunCallbacks(NATSTUNQueryManager.MapToNATType(
                                        context.MappingBehaviour
                                      , context.FilteringBehaviour)
                               , context.ConnectivityAddress
                               , context.ConnectivityAltAddress);

            if(this.OnNATServerDependencyRemoved != null)
            {
                this.OnNATServerDependencyRemoved(context.Server);
            }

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
            // Check to see if this is the correct phase.
            if(context.Phase != QueryPhase.Connectivity)
            {
                return;
            }

            Object resultAddrObj, resultAddrAltObj;
            context.PhaseAttributes.TryGetValue(
                UDPSTUNWireProtocol.AttributeType.XorMappedAddress
                                   , out resultAddrObj);
            context.PhaseAttributes.TryGetValue(
                UDPSTUNWireProtocol.AttributeType.XorMappedAddressAlt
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
            }
            if(resultAddrAltObj != null)
            {
                context.ConnectivityAltAddress =
                    (IPEndPoint)resultAddrAltObj;
            }

            // Discard results.
            context.PhaseAttributes = null;
            context.EndPhase();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginNATMappingTest(QueryContext context)
        {
            // 2 phases here to test endpoint independent mapping.
            // This replicates the logic in
            // https://tools.ietf.org/html/rfc5780#section-4.3.1.
            if(context.Phase == QueryPhase.NATMapping2)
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
                    // Send a mapping request for the secondary IP and test.
                    var address = mLocalAddresses.GetFirstAddressForFamily(
                                      context.Server.Endpoint.Address.GetAddressFamily()
                                  );
                    context.PhaseComplete       = false;
                    context.PhaseTransactionID  = mSTUNProtocol.SendBindingRequest(
                                                      context.ServerAltAddrOnly.Endpoint
                                                    , address
                                                    , 0
                                                    , context.PhaseContextKey
                                                    );
                    mActiveRequests[context.PhaseTransactionID] = context;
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

                // Victory lap.
                context.MappingBehaviour = NATBehaviour.AddressPortDependent;
                context.EndPhase();
            }

            // Call this regardless to deal with the weird case where we don't
            // support primary connectivity in the first instance.
            mCompletedQueries.Add(context.Server);

            context.RunCallbacks(NATSTUNQueryManager.MapToNATType(
                                        context.MappingBehaviour
                                      , context.FilteringBehaviour)
                               , context.ConnectivityAddress
                               , context.ConnectivityAltAddress);

            if(this.OnNATServerDependencyRemoved != null)
            {
                this.OnNATServerDependencyRemoved(context.Server);
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EndNATMappingTest(QueryContext context)
        {
            if((context.Phase != QueryPhase.NATMapping2) &&
               (context.Phase != QueryPhase.NATMapping3))
            {
                return;
            }

            Object resultAddrAltObj;
            context.PhaseAttributes.TryGetValue(
                UDPSTUNWireProtocol.AttributeType.XorMappedAddressAlt
                                   , out resultAddrAltObj);

            // We should at least receive the primary address
            // value for a binding request.
            if(resultAddrAltObj != null)
            {
                // From https://tools.ietf.org/html/rfc4787#section-10
                // all NAT devices are expected to support a predictable
                // deterministic binding that preserves internal port offsets.
                context.ConnectivityAltAddress =
                    (IPEndPoint)resultAddrAltObj;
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
            if(context.Phase == QueryPhase.NATFiltering2)
            {
                // Only bother to test filtering if the server
                // supports an alternate address.
                if(context.ServerAlt != null)
                {
                    // Send a modified binding request from the alt., fail if
                    // we get a response.
                    context.PhaseTransactionID  = mSTUNProtocol.SendFilterChangeRequest(
                                                        context.ServerAlt.Endpoint
                                                      , context.Server.Endpoint
                                                      , true  // change both ports
                                                      , context.PhaseContextKey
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
                // Test to see if we get passed an AddressDependent
                // filter over from the alt. endpoint.
                context.PhaseTransactionID  = mSTUNProtocol.SendFilterChangeRequest(
                                                    context.Server.Endpoint
                                                  , context.ServerAlt.Endpoint
                                                  , false // change IP only
                                                  , context.PhaseContextKey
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
                // Report address and port dependent filtering.
                if(context.FilteringBehaviour != NATBehaviour.EndpointIndependent)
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
                // Discard results.
                context.PhaseAttributes = null;
                context.EndPhase();
            }
            else if(context.Phase == QueryPhase.NATFiltering3)
            {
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

            attribVal = protocol.RetrieveAttribute(
                            contextKey
                          , transactionID
                          , UDPSTUNWireProtocol.AttributeType.XorMappedAddress
                        );
            responseDict[UDPSTUNWireProtocol.AttributeType.XorMappedAddress] = attribVal;

            attribVal = protocol.RetrieveAttribute(
                            contextKey
                          , transactionID
                          , UDPSTUNWireProtocol.AttributeType.XorMappedAddressAlt
                        );
            responseDict[UDPSTUNWireProtocol.AttributeType.XorMappedAddressAlt] = attribVal;
            return;
        }
        #endregion
    } // NATSTUNQueryManager
} // Carbon.Network
