/*
 * Carries a sender's URI, vector clock timestamp and state as a data contract, and is passed to
 * every failover service operation.
 */
using System;
using System.Runtime.Serialization;

namespace FailoverTester
{
    [DataContract]
    public class FailoverMessageArgs
    {
        [DataMember]
        public Uri SourceUri { get; set; }
        [DataMember]
        public LogicalVectorClock TimeStamp { get; set; }
        [DataMember]
        public State State { get; set; }
    }
}
