/*
 * Immutable pair of a jump-list automatic destination and a DateTime, both fixed by the
 * constructor and exposed only through read-only properties. Nothing here checks either value, so
 * a null destination is stored as given.
 */
using System;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly JumpList.Automatic.AutomaticDestination _automaticDestination;
        private readonly DateTime _timestamp;

        public JumpList.Automatic.AutomaticDestination AutomaticDestination
        {
            get
            {
                return _automaticDestination;
            }
        }

        public DateTime Timestamp
        {
            get
            {
                return _timestamp;
            }
        }

        public AutomaticDestinationWithTimestamp(JumpList.Automatic.AutomaticDestination automaticDestination, DateTime timestamp)
        {
            _automaticDestination = automaticDestination;
            _timestamp = timestamp;
        }
    }
}
