using System.IO;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator.Properties
{
	internal static class FcSimulatorResources
	{
		/// <summary>
		/// The bytes of the default configuration, DefaultConfig.ini embedded in this assembly.
		/// </summary>
		public static byte[] DefaultConfig
		{
			get
			{
				using (Stream stream = typeof(FcSimulatorResources).Assembly.GetManifestResourceStream("DefaultConfig.ini"))
				using (MemoryStream memoryStream = new MemoryStream())
				{
					stream.CopyTo(memoryStream);
					return memoryStream.ToArray();
				}
			}
		}
	}
}
