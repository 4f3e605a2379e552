namespace Brimerel.MIP.Reader.Simulator
{
	public static class BrimerelDevice
	{
		/// <summary>
		/// ESC, the one command that aborts whatever the device is doing.
		/// </summary>
		public const string AbortCommand = "\u001b";
	}
}
