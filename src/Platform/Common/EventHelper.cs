using System;

namespace Brimerel.MIP.Platform.Common
{
	public static class EventHelper
	{
		/// <summary>
		/// Raises the event if it has any handlers; an event without handlers is skipped.
		/// </summary>
		public static void RaiseEvent<T>(EventHandler<T> handler, object sender, T args)
			where T : EventArgs
		{
			handler?.Invoke(sender, args);
		}
	}
}
