/*
 * Defines the WCF contract that nodes call on one another, carrying a FailoverMessageArgs on every
 * call, together with the node State values. Sessions are not allowed, so every call stands alone
 * on a stateless channel.
 */
using System.ServiceModel;

namespace FailoverTester
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IFailoverService
    {

        [OperationContract]
        void HeartBeat(FailoverMessageArgs args);

        [OperationContract]
        bool AcquireLock(FailoverMessageArgs args);

        [OperationContract]
        bool Deactivate(FailoverMessageArgs args);
        
        [OperationContract]
        bool Activate(FailoverMessageArgs args);

        [OperationContract]
        void ReleaseLock(FailoverMessageArgs args);
    }

    public enum State
    {
        Undefined = 0,

        Activated = 1,

        Deactivated = 2
    }

    public enum Lock
    {
        Undefined = 0,

        AquiringLock = 1,

        LockHeld = 2,
    }
}
