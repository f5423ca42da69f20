using System;

namespace FailoverTester
{
    /// <summary>
    /// Service event arg for Failover event thats expected to be aproved
    /// </summary>
    public class FailoverServiceAproovalEventArgs : FailoverServiceEventArgs
    {
        /// <summary>
        /// Starts unapproved; handlers must opt in by setting IsAprooved.
        /// </summary>
        public FailoverServiceAproovalEventArgs(FailoverMessageArgs args, DateTime receievedDateTime, bool isConnected) : base(args, receievedDateTime, isConnected)
        {
            
        }
        /// <summary>
        /// Whether the state change has be saprooved for Service event
        /// </summary>
        public bool IsAprooved { get; set; }
    }
}
