using System;
using System.IO;
using Lleap.Common.ConfigsStore.Core;
using Lleap.Common.Configs.SharedConfigurations.Constants;

namespace Lleap.Common.Configs
{
	/// <summary>
	/// Store for settings files. Files are stored at %programdata%\Zalrevel Medical\LLEAP\Config\Config.json
	/// </summary>
	public partial class ConfigStore
	{
		/// <summary>
		/// Variables are expanded once here, so the path is fixed for the life of the process.
		/// </summary>
		public static readonly string DefaultFilePath = Environment.ExpandEnvironmentVariables(Path.Combine(IBaseFolderConstants.PROGRAM_DATA_LLEAP + "Config", "config.json"));

		/// <summary>
		/// Add logging Action here for console output
		/// </summary>
		private Action<string> _logger;

		public string FilePath { get; private set; }
		public bool ExpandEnvironmentVariables { get; set; } = true;
		/// <summary>
		/// A null file selects DefaultFilePath; the folder is created at once so later writes can
		/// succeed.
		/// </summary>
		public ConfigStore(Action<string> logger = null, string file = null)
		{
			this._logger = logger;
			FilePath = file ?? DefaultFilePath;
			var dir = Path.GetDirectoryName(this.FilePath);
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

		}
	}
}
