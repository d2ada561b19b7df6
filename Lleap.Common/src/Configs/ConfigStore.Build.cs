using System.IO;
using Lleap.Common.ConfigsStore.Core;

namespace Lleap.Common.Configs
{
	/// <summary>
	/// Store for settings files. Files are stored at %programdata%\Zalrevel Medical\LLEAP\Config\Config.json
	/// </summary>
	public partial class ConfigStore
	{
		/// <summary>
		/// Builds a config object.
		/// For example:
		/// 
		/// [Option(Alias = "IntroText", DefaultValue = "SimpleIV: Press Enter to begin")]
		/// string IntroText { get; set; }
		/// 
		/// with FilePath = "C:\Program Data\Zalrevel Medical\LLEAP\Config\config.json" would read and write to the %programdata% json file.
		/// </summary>
		/// <typeparam name="TSettingsInterface"></typeparam>
		/// <returns></returns>
		public TSettingsInterface Build<TSettingsInterface>() where TSettingsInterface : class
		{
			// The extender sits outside the builder proxy, so expansion applies to every source,
			// including defaults.
			var retVal = ConfigExtenderProxy<TSettingsInterface>.Create(
				new Lleap.Common.ConfigsStore.Core.ConfigurationBuilder<TSettingsInterface>()
					.UseJsonFile(FilePath)
					.UseAppConfig()
					.UseEnvironmentVariables()
					.UseCommandLineArgs()
					.Build(), ExpandEnvironmentVariables);  


			// Log values on start
			if (_logger != null)
			{
				// Iterate over each property to log its value
				_logger($"ConfigStore building {typeof(TSettingsInterface).Name}");
				// Reading each property here runs the full source lookup and expands values, so
				// every setting is resolved once at build time.
				foreach (var prop in typeof(TSettingsInterface).GetProperties())
				{
					var propAttrs = prop.GetCustomAttributes(typeof(OptionAttribute), true);
					// The alias is logged because it is the key actually searched in all sources.
					var propAttr = propAttrs?.Length > 0 ? propAttrs[0] as OptionAttribute : null;
					// Use the Alias key if it exists to read from.
					_logger($"{propAttr?.Alias ?? prop.Name}={prop.GetValue(retVal, null)?.ToString()}");
				}
			}

			return retVal;
		}
	}
}
