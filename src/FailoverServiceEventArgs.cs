using System;

namespace FailoverTester
{
    /// <summary>
    /// Service event args
    /// </summary>
    public class FailoverServiceEventArgs : EventArgs
    {
        /// <summary>
        /// Built with the private constructor, so SourceUri, TimeStamp and State are null or
        /// default here.
        /// </summary>
        public static readonly FailoverServiceEventArgs Empty = new FailoverServiceEventArgs();
        
        /// <summary>
        /// Status of the message
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Time when message was recieved
        /// </summary>
        public DateTime RecievedTime { get; set; }

        /// <summary>
        /// Timestamp of the message
        /// </summary>
        public LogicalVectorClock TimeStamp { get; private set; }

        /// <summary>
        /// State of the message (Whether server is active or passive)
        /// </summary>
        public State State { get; private set; }

        public Uri SourceUri { get; set; }

        /// <summary>
        /// default constructor
        /// </summary>
        private FailoverServiceEventArgs()
        { }

        /// <summary>
        /// Leaves TimeStamp null and State at its default, since there is no message to copy them
        /// from.
        /// </summary>
        public FailoverServiceEventArgs(Uri source,DateTime receievedDateTime, bool isConnected)
        {
            SourceUri = source;
            RecievedTime = receievedDateTime;
            IsConnected = isConnected;
        }

        /// <summary>
        /// Throws NullReferenceException if args is null; TimeStamp is shared with args, not
        /// copied.
        /// </summary>
        public FailoverServiceEventArgs(FailoverMessageArgs args,DateTime receievedDateTime, bool isConnected)
        {
            SourceUri = args.SourceUri;
            TimeStamp = args.TimeStamp;
            State = args.State;
            RecievedTime = receievedDateTime;
            IsConnected = isConnected;
        }

        public override string ToString()
        {
           // No separator between SourceUri and IsConnected, so they print run together.
           return string.Format("SourceUri: {0}IsConnected: {1},\nRecievedTime: {2},\nState: {3},\n TimeStamp: {4}\n ",
               SourceUri,IsConnected, RecievedTime, State, TimeStamp);    
        }
    }
}
