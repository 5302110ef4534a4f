/*
 * A serializable dictionary of profiles keyed by string. Save stores the instance in the global
 * configuration and then raises the static ProfilesSaved event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Holds a list of profiles.
    /// </summary>
    [Serializable]
    public class Profiles : Dictionary<string, Profile>
    {
        /// <summary>
        /// Static, so a handler added once hears saves from every Profiles instance.
        /// </summary>
        private static EventHandlerList Events = new EventHandlerList(); // shared across all instances
        private static readonly object EventProfilesSaved = new object();

        public static event EventHandler<EventArgs> ProfilesSaved
        {
            add { Events.AddHandler(EventProfilesSaved, value); }
            remove { Events.RemoveHandler(EventProfilesSaved, value); }
        }

        private void OnProfilesSaved()
        {
            // Events holds null until a handler is added, hence the check; the sender is the
            // saving instance and the event args are null.
            EventHandler<EventArgs> handler = (EventHandler<EventArgs>)Events[EventProfilesSaved];
            if (handler != null)
                handler(this, null);
        }

        /// <summary>
        /// Saves the holded profiles.
        /// </summary>
        public void Save()
        {
            // Assigning first lets handlers read this instance from the configuration.
            AppWriter.Core.ConfigurationManager.Configuration.Profiles = this;
            OnProfilesSaved();
        }
    }
}
