/*
 * Receives heartbeat, lock and activation calls through a single shared service instance that may
 * run calls concurrently. Each message is wrapped in event args stamped with the local receive
 * time and marked connected, then handed to the mediator singleton. The approval operations return
 * whatever IsAprooved value the mediator's subscribers leave on the args, so they answer false
 * when nobody subscribes or no handler sets it.
 */
using System;
using log4net;
using System.ServiceModel;

namespace FailoverTester
{
    /// <summary>
    /// FailureService class to accept HeartBeat 
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single ,ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FailoverService : IFailoverService
    {
        public void HeartBeat(FailoverMessageArgs args)
        {
            var eventArgs = new FailoverServiceEventArgs(args, DateTime.Now, true);
            FailoverServiceMediator.Instance.OnHeartBeatArrived(eventArgs);
        }

        public bool AcquireLock(FailoverMessageArgs args)
        {
            var eventArgs = new FailoverServiceAproovalEventArgs(args, DateTime.Now, true);
            FailoverServiceMediator.Instance.OnAcquireLock(eventArgs);
            // This is read after the synchronous raise has returned, so every handler has run;
            // when several handlers set the flag, the last one to run decides.
            return eventArgs.IsAprooved;
        }

        public bool Deactivate(FailoverMessageArgs args)
        {
            var eventArgs = new FailoverServiceAproovalEventArgs(args, DateTime.Now, true);

            FailoverServiceMediator.Instance.OnDeactivate(eventArgs);

            return eventArgs.IsAprooved;
        }

        public bool Activate(FailoverMessageArgs args)
        {
            var eventArgs = new FailoverServiceAproovalEventArgs(args, DateTime.Now, true);

            FailoverServiceMediator.Instance.OnActivate(eventArgs);

            return eventArgs.IsAprooved;
        }

        public void ReleaseLock(FailoverMessageArgs args)
        {
            var eventArgs = new FailoverServiceEventArgs(args, DateTime.Now, true);

            FailoverServiceMediator.Instance.OnReleaseLock(eventArgs);
        }
    }
}
