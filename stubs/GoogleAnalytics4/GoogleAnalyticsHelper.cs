// Stand-in for the Texthelp.Components.GoogleAnalytics4 package, which the registry here does not
// serve: only the members the program calls. Events are written to the trace output with the
// tracking id and a client id; nothing leaves the machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Texthelp.Components.GoogleAnalytics4
{
	public class GoogleAnalyticsHelper
	{
		private readonly string _trackingId;
		private readonly string _clientId = Guid.NewGuid().ToString();

		public GoogleAnalyticsHelper(string trackingId)
		{
			_trackingId = trackingId;
		}

		public Task PostEvent(string name, string category, string label, Dictionary<string, string> properties = null)
		{
			var props = properties == null ? "" : string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
			Trace.WriteLine($"Analytics {_trackingId} {_clientId}: {name} [{category}/{label}] {props}");
			return Task.CompletedTask;
		}
	}
}
