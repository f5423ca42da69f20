/*
 * Runs one node of a failover group over WCF: it hosts this node's service, sends a heartbeat to
 * every peer each second, and lets a node become the single active one by getting lock approval
 * from its peers and deactivating them first. Incoming calls arrive as events on the shared
 * FailoverServiceMediator and are handled here, each one merging the sender's vector clock into
 * the local clock. Outgoing messages tick the local clock and carry a snapshot of it along with
 * this node's state. Start must run before the activation, deactivation, heartbeat and Dispose
 * methods, because it creates the client cache, the host and the heartbeat cancellation source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace FailoverTester
{
    public class FailoverServiceActivity : IDisposable
    {
        #region          {ConstantsAndFields}
        private const int HostCloseTimeInSeconds = 30;
        private const int DelayBeforeHeartbeatInMilliseconds = 1000;
        private readonly SystemState _currentSystem;
        /// <summary>
        /// Peer state keyed by Uri.ToString(), filled once in the constructor; heartbeat rounds and
        /// system updates look peers up by the same key.
        /// </summary>
        private readonly ConcurrentDictionary<string, SystemState> _otherNodes;

        private ChannelFactory<IFailoverService> _clientsFactory;
        /// <summary>
        /// Cached channel per peer, keyed like _otherNodes; an entry can be null after a channel
        /// that failed to open, and only peers reached by a heartbeat round have an entry.
        /// </summary>
        private ConcurrentDictionary<string, IFailoverService> _failoverServiceClientByClientId;
        private CancellationTokenSource _heartBeatCancellationTokenSource;
        private ServiceHost _host;
        /// <summary>
        /// Held for a whole activation attempt, so only one activation runs at a time.
        /// </summary>
        private readonly object _syncObject;
        /// <summary>
        /// Serializes heartbeat rounds between the background loop and the direct calls made on
        /// activation and deactivation.
        /// </summary>
        private readonly object _heartBeatLock;
        private readonly LogicalVectorClock _currentClock;
        /// <summary>
        /// True while this node is running its own activation; OnAcquireLock turns down peers' lock
        /// requests while it is set.
        /// </summary>
        private bool _isLockBusy;

        #region events

        public EventHandler<FailoverServiceEventArgs> SystemUpdated;
        public EventHandler<FailoverServiceEventArgs> Activated;
        public EventHandler<FailoverServiceEventArgs> DeActivated;

        public EventHandler<FailoverServiceActivityLogEventArgs> LogEntryAdded;

        #endregion

        #region log

        private readonly ILog _log;

        #endregion

        #endregion

        #region          {Constructors}

        public FailoverServiceActivity(Uri currentUri, IEnumerable<Uri> otherUris)
        {
            // Each node logs under a logger named after its own Uri.
            _log = LogManager.GetLogger(currentUri.ToString());

            // The Uris are read more than once below, so a non-array sequence is materialized
            // once.
            var otherUrisArray = otherUris as Uri[] ?? otherUris.ToArray();

            _syncObject = new object();
            _heartBeatLock = new object();

            _currentSystem = new SystemState
            {
                Uri = currentUri
            };

            // The clock has one entry per node including this one; Union drops a duplicate of the
            // current Uri.
            _currentClock = new LogicalVectorClock(otherUrisArray.Union(new[] {currentUri}));

            _otherNodes = new ConcurrentDictionary<string, SystemState>();
            foreach (var uri in otherUrisArray)
            {
                var systemState = new SystemState
                {
                    Uri = uri
                };
                // TryAdd keeps the first entry when a peer Uri is listed twice.
                _otherNodes.TryAdd(uri.ToString(), systemState);
            }
        }

        #endregion

        #region          {Methods}

        #region          {Public}

        public void Start()
        {
            var clientsBinding = new BasicHttpBinding
            {
                OpenTimeout = TimeSpan.FromSeconds(10),
                CloseTimeout = TimeSpan.FromSeconds(10)
            };
            _clientsFactory = new ChannelFactory<IFailoverService>(clientsBinding);
            _failoverServiceClientByClientId = new ConcurrentDictionary<string, IFailoverService>();

            // A node always starts deactivated and only becomes active through
            // ActivateCurrentSystem or an incoming Activate.
            _currentSystem.State = State.Deactivated;

            CreateHost();

            _heartBeatCancellationTokenSource = new CancellationTokenSource();

            // From here on, calls that reach the mediator are handled by this instance; Dispose
            // removes the same handlers.
            FailoverServiceMediator.Instance.HeartBeatArrived += OnHeartBeatArrived;
            FailoverServiceMediator.Instance.AcquireLock += OnAcquireLock;
            FailoverServiceMediator.Instance.ReleaseLock += OnReleaseLock;
            FailoverServiceMediator.Instance.Activate += OnActivate;
            FailoverServiceMediator.Instance.Deactivate += OnDeactivate;

            // The token source is passed as the task's state object, and the loop checks it
            // between rounds.
            Task.Factory.StartNew(SendHeartBeatToAllBackgroundJob, _heartBeatCancellationTokenSource);
        }
        #endregion

        #region properties

        #region  {FailoverServiceMediatorEvenHandling}
        private void CreateHost()
        {
            WriteLog("Creating host");

            _host = new ServiceHost(typeof(FailoverService), _currentSystem.Uri);
            _host.AddServiceEndpoint(typeof(IFailoverService), new BasicHttpBinding(), string.Empty);
            // Open blocks until the host listens or the timeout passes, so Start fails if the
            // address can't be bound.
            _host.Open(TimeSpan.FromSeconds(HostCloseTimeInSeconds));
        }

        private void OnDeactivate(object sender, FailoverServiceAproovalEventArgs e)
        {
            UpdateClock(e.TimeStamp);
            e.IsAprooved = true;
            _currentSystem.State = State.Deactivated;
            // Invoke runs the DeActivated handlers on the calling thread before returning, unlike
            // the asynchronous BeginInvoke used for Activated.
            DeActivated.Invoke(this, e);
        }

        private void OnActivate(object sender, FailoverServiceAproovalEventArgs e)
        {
            UpdateClock(e.TimeStamp);
            e.IsAprooved = true;
            _currentSystem.State = State.Activated;
            Activated.BeginInvoke(this, e, null, null);
        }

        private void OnReleaseLock(object sender, FailoverServiceEventArgs e)
        {
            UpdateClock(e.TimeStamp);
            _log.InfoFormat("Lock was released by {0}", e.SourceUri);
        }

        private void OnAcquireLock(object sender, FailoverServiceAproovalEventArgs e)
        {
            UpdateClock(e.TimeStamp);
            // Approves unless this node is itself in the middle of ActivateCurrentSystem.
            e.IsAprooved = !_isLockBusy;
            _log.InfoFormat("Lock was acquired by {0}, {1}",e.SourceUri, e.IsAprooved ? "Aprooved":"Rejected");
        }

        private void OnHeartBeatArrived(object sender, FailoverServiceEventArgs e)
        {
            UpdateClock(e.TimeStamp);

            _log.DebugFormat("On heart beat arrived from {0},", e.SourceUri);

            InvokeOnSystemUpdate(e);
        }

        private void InvokeOnSystemUpdate(FailoverServiceEventArgs failoverServiceEventArgs)
        {
            // The indexer throws KeyNotFoundException when the source Uri is not one of the peers
            // given to the constructor.
            var systemState = _otherNodes[failoverServiceEventArgs.SourceUri.ToString()];
            // Also runs for a failed send from SendHeartbeat, so this timestamp is set to now in
            // that case as well.
            systemState.LastTimeRecievedHeartBeat = DateTimeOffset.Now;

            if (SystemUpdated != null)
            {
                SystemUpdated.BeginInvoke(this, failoverServiceEventArgs, null, null);
            }
        }
        #endregion
        #endregion

        private void SendHeartBeatToAllBackgroundJob(object obj)
        {
            var cancellationTokenSource = (CancellationTokenSource) obj;
            // Cancellation is only seen between rounds, so after Cancel the loop ends once the
            // current send and sleep finish.
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                _log.Debug("Call sendhearbeat by endless job");
                SendHeartbeat();
                Thread.Sleep(DelayBeforeHeartbeatInMilliseconds);
            }
        }

        private void SendHeartbeat()
        {
            _log.DebugFormat("Sending Heartbeat");

            // If a round is still running after 60 seconds, this round is skipped without sending
            // anything.
            if (Monitor.TryEnter(_heartBeatLock, TimeSpan.FromSeconds(60)))
            {
                // Peers are contacted in parallel, and each peer's channel is looked up, opened,
                // used and cached on its own.
                Parallel.ForEach(_otherNodes.Values, state =>
                {
                    IFailoverService client = null;
                    if (_failoverServiceClientByClientId.ContainsKey(state.Uri.ToString()))
                    {
                        client = _failoverServiceClientByClientId[state.Uri.ToString()];
                    }

                    if (client == null)
                    {
                        // A channel of its own factory: aborting a failed channel may dispose its factory.
                        client = new ChannelFactory<IFailoverService>(_clientsFactory.Endpoint.Binding).CreateChannel(new EndpointAddress(state.Uri), state.Uri);
                    }

                    var communicationObject = (ICommunicationObject) client;

                    try
                    {
                        // Only a fresh channel is opened; a cached one that is already open is
                        // reused as it is.
                        if (communicationObject.State == CommunicationState.Created)
                        {
                            communicationObject.Open(TimeSpan.FromSeconds(30000));
                        }

                        if (communicationObject.State == CommunicationState.Opened)
                        {
                            _log.DebugFormat("Sending heartbeat to {0}", state.Uri);
                            client.HeartBeat(CreateCurrentMessageArgs());
                        }
                        else
                        {
                            //try to reopen connection
                            communicationObject.Abort();
                            // Caching null makes the next round build a new channel for this peer.
                            client = null;
                        }

                        _failoverServiceClientByClientId[state.Uri.ToString()] = client;
                    }
                    catch (Exception exception)
                    {
                        _log.Error("Error while Sending Heartbeat", exception);
                        communicationObject.Abort();
                        communicationObject.Close();

                        // A failed send is still reported to SystemUpdated listeners for that
                        // peer.
                        InvokeOnSystemUpdate(new FailoverServiceEventArgs(state.Uri, DateTime.MinValue, false));
                    }
                });

                Monitor.Exit(_heartBeatLock);
            }
        }

        public void ActivateCurrentSystem()
        {
            var lockTaken = false;
            try
            {
                WriteLog("Activating System");
                // Waits up to 30 seconds for another activation on this node to finish, and gives
                // up otherwise.
                Monitor.TryEnter(_syncObject, 30000, ref lockTaken);
                if (!lockTaken)
                {
                    WriteLog("Lock was not received");
                    return;
                }
                _isLockBusy = true;

                // All stops at the first refusal, and a call that throws, including one on a null
                // cached entry, counts as a refusal; with no cached clients All returns true, so
                // the node goes on without asking anyone.
                var result = _failoverServiceClientByClientId.AsParallel().All(pair => TryAcquireLock(pair.Key, pair.Value));

                if (result)
                {
                    WriteLog("Lock Aprooved by all nodes");

                    // Reached only when every asked peer approved the lock; each of them is now
                    // told to deactivate.
                    var deactivateResult =
                        _failoverServiceClientByClientId.AsParallel()
                            .All(pair => TryDeactivate(pair.Key, pair.Value));

                    if (deactivateResult)
                    {
                        WriteLog("All nodes were deactivated");

                        _currentSystem.State = State.Activated;
                        // Sends a heartbeat at once so peers receive the new Activated state
                        // without waiting for the background loop.
                        SendHeartbeat();
                        Activated.BeginInvoke(this, FailoverServiceEventArgs.Empty, null, null);
                    }
                    else
                    {
                        WriteLog("Not all nodes were deactivated");
                    }
                }
                else
                {
                    WriteLog("Lock was not received");
                }
            }
            catch (Exception error)
            {
               _log.Error("Error ActivateCurrentSystem", error);
            }
            finally
            {
                // Lock release is broadcast only when this node held _syncObject, whichever way
                // the attempt ended, including after an exception.
                if (lockTaken)
                {
                    Monitor.Exit(_syncObject);
                    _isLockBusy = false;
                    Parallel.ForEach(_failoverServiceClientByClientId,
                                        pair =>
                                        TryReleaseLock(pair.Key, pair.Value));
                }
            }
        }

        #region busyResourceLock
        /// <summary>
        /// Asks one peer for the lock; a failed call returns false, so an unreachable peer blocks
        /// activation.
        /// </summary>
        private bool TryAcquireLock(string uri, IFailoverService failoverService)
        {
            try
            {
                _log.DebugFormat("Acquire Lock {0} ", uri);

                return failoverService.AcquireLock(CreateCurrentMessageArgs());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the peer's answer, or false when the call throws, which makes the activation
        /// stop.
        /// </summary>
        private bool TryDeactivate(string uri, IFailoverService failoverService)
        {
            try
            {
                _log.DebugFormat("Dectivate {0} ", uri);

                return failoverService.Deactivate(CreateCurrentMessageArgs());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Failures are ignored, so one unreachable peer does not stop the release going to the
        /// others.
        /// </summary>
        private void TryReleaseLock(string uri, IFailoverService failoverService)
        {
            try
            {
                _log.DebugFormat("Release lock {0} ", uri);
                failoverService.ReleaseLock(CreateCurrentMessageArgs());
            }
            catch (Exception)
            {
            }
        }
        #endregion

        /// <summary>
        /// Formats the entry with args and sends it both to log4net and, asynchronously, to
        /// LogEntryAdded listeners.
        /// </summary>
        private void WriteLog(string logEntry, params object[] args)
        {
            var failoverServiceLogEventArgs = new FailoverServiceActivityLogEventArgs
            {
                TimeStamp = DateTime.Now,
                Log = string.Format(logEntry, args)
            };
            _log.InfoFormat(failoverServiceLogEventArgs.Log);
            LogEntryAdded.BeginInvoke(this, failoverServiceLogEventArgs, null, null);
        }

        /// <summary>
        /// Builds the outgoing message: this node's Uri and state, plus a clock snapshot taken
        /// after ticking this node's own entry.
        /// </summary>
        private FailoverMessageArgs CreateCurrentMessageArgs()
        {
            var failoverMessageArgs = new FailoverMessageArgs
            {
                SourceUri = _currentSystem.Uri,
                State = _currentSystem.State
            };
            lock (_currentClock)
            {
                // Every outgoing message advances this node's own entry by one, under the same
                // lock that UpdateClock takes.
                _currentClock[_currentSystem.Uri]++;
                // Each message carries its own copy, so later ticks don't change one not yet sent.
                var timeStamp = new LogicalVectorClock(_currentClock.GetKeys());
                foreach (var uri in _currentClock.GetKeys())
                {
                    timeStamp[uri] = _currentClock[uri];
                }
                failoverMessageArgs.TimeStamp = timeStamp;
            }
            return failoverMessageArgs;
        }

        /// <summary>
        ///     http://en.wikipedia.org/wiki/Lamport_timestamps#Logical_clock_algorithm
        /// </summary>
        private void UpdateClock(LogicalVectorClock clock)
        {
            lock (_currentClock)
            {
                // This node's own entry is never taken from an incoming clock; only peers' entries
                // are merged.
                var otherUris = clock.GetKeys().Where(uri => uri != _currentSystem.Uri).ToList();

                // Both branches that change the clock end with each peer entry at the larger of
                // the two values. With a local {B:1, C:2} and an incoming {B:4, C:1}, neither All
                // holds, so the Math.Max branch gives {B:4, C:2}; with an incoming {B:4, C:3} the
                // first branch copies both.
                var shouldUpdateTimestamp = otherUris.All(uri => clock[uri] > _currentClock[uri]);
                var concurrentTimestamps = otherUris.All(uri => clock[uri] <= _currentClock[uri]);

                _log.DebugFormat("Current Clock before update {0}", _currentClock);
                _log.DebugFormat("Other Clock  {0}", clock);

                if (shouldUpdateTimestamp)
                {
                    _log.Debug("Timestamp should be updated ");
                    foreach (var uri in otherUris)
                    {
                        if (uri != _currentSystem.Uri)
                        {
                            _currentClock[uri] = clock[uri];
                        }
                    }
                    _log.DebugFormat("Clock after update {0}", _currentClock);
                }
                else if (!concurrentTimestamps)
                {
                    _log.WarnFormat("Concurrent timestamp");
                    foreach (var uri in otherUris)
                    {
                        _currentClock[uri] = Math.Max(_currentClock[uri], clock[uri]);
                    }
                }
                else
                {
                    // Reached when no incoming peer entry is ahead of the local one, so there is
                    // nothing to merge.
                    _log.Debug("No need to update timestamp ");
                }
            }
        }

        public void DeActivateCurrentSystem()
        {
            WriteLog("Deactivating");
            // The state changes before the heartbeat so that the heartbeat carries Deactivated to
            // the peers.
            _currentSystem.State = State.Deactivated;
            DeActivated.BeginInvoke(this, FailoverServiceEventArgs.Empty, null, null);
            SendHeartbeat();
        }

        public void Dispose()
        {
            _log.Info("Disposing system");
            // Closes the host first so no new incoming calls arrive while the rest is torn down.
            _host.Close(TimeSpan.FromSeconds(HostCloseTimeInSeconds));
            // The loop stops after its current round rather than at once.
            _heartBeatCancellationTokenSource.Cancel(false);
            FailoverServiceMediator.Instance.HeartBeatArrived -= OnHeartBeatArrived;
            FailoverServiceMediator.Instance.AcquireLock -= OnAcquireLock;
            FailoverServiceMediator.Instance.ReleaseLock -= OnReleaseLock;
            FailoverServiceMediator.Instance.Activate -= OnActivate;
            FailoverServiceMediator.Instance.Deactivate -= OnDeactivate;
            // Each cached channel is closed on its own, and an error on one is logged without
            // stopping the rest.
            foreach (var failoverService in _failoverServiceClientByClientId.Values)
            {
                try
                {
                    var communicationObject = (ICommunicationObject) failoverService;
                    communicationObject.Close();
                }
                catch (Exception error)
                {
                    _log.Error("Unexpected error while disponsing", error);
                }
            }
        }

        #endregion
    }
}
