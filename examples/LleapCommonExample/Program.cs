using System;
using System.IO;
using Lleap.Common.Configs;
using Lleap.Common.ConfigsStore.Core;

namespace LleapCommonExample
{
	/// <summary>
	/// The settings this example keeps in its config file.
	/// </summary>
	public interface IExampleSettings
	{
		[Option(Alias = "Example.Greeting", DefaultValue = "hello")]
		string Greeting { get; set; }

		[Option(Alias = "Example.Count", DefaultValue = 1)]
		int Count { get; set; }
	}

	/// <summary>
	/// Builds a settings interface on a config file, reads it, sets it and reads it back.
	/// Usage: mono LleapCommonExample.exe [config.json] [Example.Greeting=text]
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var file = args.Length > 0 && !args[0].Contains("=") ? args[0] : Path.Combine(Path.GetTempPath(), "LleapCommonExample", "config.json");
			var settings = new ConfigStore(null, file).Build<IExampleSettings>();
			Console.WriteLine($"read: Greeting={settings.Greeting} Count={settings.Count}");
			settings.Count = settings.Count + 1;
			new ConfigStore(null, file).SetValue("Example.Note", "set by the example");
			var again = new ConfigStore(null, file);
			Console.WriteLine($"read back: Greeting={again.Build<IExampleSettings>().Greeting} Count={again.Build<IExampleSettings>().Count} Note={again.GetValue("Example.Note")}");
			Console.WriteLine("file: " + file);
		}
	}
}
