/*
 * Forwards service calls to local subscribers through five events, one per service operation,
 * using a lazily created singleton as the meeting point between the hosting service and the code
 * that decides on failover. Subscribers attach handlers to Instance. The service then calls the
 * matching On method, which raises the event synchronously on the calling thread, so an approval
 * handler must set IsAprooved before it returns.
 */
using System;

namespace FailoverTester
{
    /// <summary>
    /// Mediator to define events and cascade messages to service
    /// </summary>
    public class FailoverServiceMediator
    {
        public event EventHandler<FailoverServiceEventArgs> HeartBeatArrived;
        public event EventHandler<FailoverServiceAproovalEventArgs> AcquireLock;
        public event EventHandler<FailoverServiceAproovalEventArgs> Deactivate;
        public event EventHandler<FailoverServiceAproovalEventArgs> Activate;
        public event EventHandler<FailoverServiceEventArgs> ReleaseLock;

        /// <summary>
        /// Single instance initialization of failoverService
        /// </summary>
        private static FailoverServiceMediator _instance;

        /// <summary>
        /// private constructor for the singleton object
        /// </summary>
        private FailoverServiceMediator()
        {}

        public static FailoverServiceMediator Instance
        {
            get
            {
                return _instance ?? (_instance = new FailoverServiceMediator());
            }
        }
        public virtual void OnHeartBeatArrived(FailoverServiceEventArgs e)
        {
            // Copying the delegate before the null check means that a handler removed on another
            // thread in between cannot cause a null invocation.
            var handler = HeartBeatArrived;
            if (handler != null) handler(this, e);
        }

        public virtual void OnAcquireLock(FailoverServiceAproovalEventArgs e)
        {
            var handler = AcquireLock;
            if (handler != null) handler(this, e);
        }

        public void OnDeactivate(FailoverServiceAproovalEventArgs e)
        {
            var handler = Deactivate;
            if (handler != null) handler(this, e);
        }

        public void OnActivate(FailoverServiceAproovalEventArgs e)
        {
            var handler = Activate;
            if (handler != null) handler(this, e);
        }

        public void OnReleaseLock(FailoverServiceEventArgs e)
        {
            var handler = ReleaseLock;
            if (handler != null) handler(this, e);
        }

    }
}
