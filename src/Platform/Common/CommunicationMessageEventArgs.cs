using System;

namespace Brimerel.MIP.Platform.Common
{
	/// <summary>
	/// One message on the device line, e.g. a response line or a command that failed.
	/// </summary>
	public class CommunicationMessageEventArgs : EventArgs
	{
		public string Message { get; set; }

		public CommunicationMessageType Type { get; set; }
	}
}
