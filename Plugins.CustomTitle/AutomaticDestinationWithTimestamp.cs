/*
 * Pairs an AutomaticDestination with a DateTime in a read-only holder whose two properties are set
 * once by the constructor and never change afterward.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        public AutomaticDestination AutomaticDestination { get; }

        public DateTime Timestamp { get; }

        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination,
            DateTime timestamp)
        {
            this.AutomaticDestination = automaticDestination;
            this.Timestamp = timestamp;
        }
    }
}
