/*
 * Holds section names and folder path prefixes for the shared settings interfaces, with
 * placeholders left unexpanded for use as attribute defaults.
 */
using Lleap.Common.ConfigsStore.Core;

namespace Lleap.Common.Configs.SharedConfigurations.Constants
{
	public class IBaseFolderConstants
	{
		public const string SECTION = "Folders";
		internal const string PROGRAM_DATA_LLEAP = "%programdata%\\Zalrevel Medical\\LLEAP\\";
		internal const string TMP_ZALREVEL_SIMULATION = "%tmp%\\Zalrevel Simulation\\";
	}

	internal class ITimeoutConstants
  {
    public const string SECTION = "Timeouts";
  }
}
