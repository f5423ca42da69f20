/*
 * Keeps an integer counter per URI, starting each URI from the constructor at zero, and is
 * serialized through its private dictionary field so it can travel inside failover messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FailoverTester
{
    [DataContract]
    public class LogicalVectorClock
    {
        private LogicalVectorClock() {}

        public LogicalVectorClock(IEnumerable<Uri> uris)
        {
            _vectorClock = new Dictionary<Uri, int>();
            foreach (var uri in uris)
            {
                _vectorClock[uri] = 0;
            }
        }

        [DataMember]
        private readonly Dictionary<Uri, int> _vectorClock;
        public static LogicalVectorClock Empty = new LogicalVectorClock();

        public int this[Uri uri]
        {
            get
            {
                // Reading a URI that was never added throws KeyNotFoundException, while the setter
                // adds a missing URI.
                return _vectorClock[uri];
            }
            set
            {
                _vectorClock[uri] = value;
            }
        }

        public IEnumerable<Uri> GetKeys()
        {
            return _vectorClock.Keys;
        }

        public override string ToString()
        {
            // Builds one "uri: count," line per entry in dictionary enumeration order; a clock
            // built from no URIs yields an empty string.
            return _vectorClock.Aggregate(string.Empty,
                (current, i) => current + string.Format("{0}: {1},\n", i.Key, i.Value));
        }
    }
}
