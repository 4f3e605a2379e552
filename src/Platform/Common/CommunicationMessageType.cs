namespace Brimerel.MIP.Platform.Common
{
	/// <summary>
	/// Where a communication message comes from.
	/// </summary>
	public enum CommunicationMessageType
	{
		Device
	}
}
