/*
 * Declares folder settings read through ConfigStore.Build. Each dotted alias nests its key under a
 * Folders object in the JSON file, and each default keeps a %tmp% or %programdata% placeholder
 * that is expanded on read.
 */
using Lleap.Common.ConfigsStore.Core;
using Lleap.Common.Configs.SharedConfigurations.Constants;

namespace Lleap.Common.Configs.SharedConfigurations
{
	public interface IBaseFolders
	{
		[Option(Alias = "Folders.LogFolder", DefaultValue = IBaseFolderConstants.TMP_ZALREVEL_SIMULATION + "Logs")]
		string LogFolder { get; set; }

		[Option(Alias = "Folders.ConfigFolder", DefaultValue = IBaseFolderConstants.PROGRAM_DATA_LLEAP + "Config")]
		string ConfigFolder { get; set; }

		[Option(Alias = "Folders.DataFolder", DefaultValue = IBaseFolderConstants.PROGRAM_DATA_LLEAP + "Data")]
		string DataFolder { get; set; }
	}
}
