/*
 * Exercises ConfigStore, which builds settings objects from interfaces whose properties carry
 * Option attributes and writes set values to a JSON file. Each test gets its own file. The tests
 * check defaults, values kept across new stores on the same file, the lookup order (command line
 * over environment over JSON over default), and dotted keys written as nested JSON objects.
 */
using System;
using System.Diagnostics;
using System.IO;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Lleap.Common.ConfigsStore.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VitalsBridge.Tests
{
	public interface ILookupSettings
	{
		/// <summary>
		/// The alias names the option in the environment as well as in JSON, as the lookup-order
		/// tests use it.
		/// </summary>
		[Option(Alias = "Lookup.Order", DefaultValue = "default")]
		string Order { get; set; }
	}

	public class LleapCommonTests
	{
		/// <summary>
		/// Each call gives a file in its own GUID-named folder, so no two stores or tests share a
		/// config file.
		/// </summary>
		private static string NewFile() => Path.Combine(Path.GetTempPath(), "lleap-" + Guid.NewGuid().ToString("N"), "config.json");

		[Fact]
		public void BuildGivesDefaultThenStoresSetValueForNewStore()
		{
			var file = NewFile();
			// The default log folder is built from the tmp variable and joined with backslashes,
			// hence the mixed separators expected below.
			Environment.SetEnvironmentVariable("tmp", "/var/tmp");
			var folders = new ConfigStore(null, file).Build<IBaseFolders>();
			Assert.Equal("/var/tmp\\Zalrevel Simulation\\Logs", folders.LogFolder);

			folders.DataFolder = "/data/here";
			// Setting a property writes the JSON file at once, under the Folders section, and a
			// new store on the same file reads the value back.
			Assert.Equal("/data/here", (string)JObject.Parse(File.ReadAllText(file))["Folders"]["DataFolder"]);
			Assert.Equal("/data/here", new ConfigStore(null, file).Build<IBaseFolders>().DataFolder);

			var timeouts = new ConfigStore(null, file).Build<ITimeouts>();
			// Options that were never set give their default even on a file that already exists.
			Assert.Equal(3000, timeouts.WebRequestTimeoutMs);
		}

		[Fact]
		public void LookupOrderEnvironmentBeatsJsonAndJsonBeatsDefault()
		{
			var file = NewFile();
			var settings = new ConfigStore(null, file).Build<ILookupSettings>();
			Assert.Equal("default", settings.Order);
			settings.Order = "json";
			Assert.Equal("json", settings.Order);
			Environment.SetEnvironmentVariable("Lookup.Order", "env");
			try
			{
				Assert.Equal("env", settings.Order);
			}
			finally
			{
				// Environment variables are process-wide, so the variable is cleared even when the
				// assertion fails.
				Environment.SetEnvironmentVariable("Lookup.Order", null);
			}
		}

		[Fact]
		public void LookupOrderCommandLineBeatsEnvironment()
		{
			var file = NewFile();
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LleapCommonExample.exe");
			// The example program runs as its own process under mono, with the file and a Greeting
			// option on its command line while the environment gives another value; its output
			// must show the command-line value.
			var start = new ProcessStartInfo("mono", $"\"{exe}\" \"{file}\" Example.Greeting=cli") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			start.EnvironmentVariables["Example.Greeting"] = "env";
			using (var process = Process.Start(start))
			{
				var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.Contains("read: Greeting=cli Count=1", output);
				Assert.Contains("Count=2", output);
			}
		}

		[Fact]
		public void DynamicValuesUseDottedKeysAsNesting()
		{
			var file = NewFile();
			var store = new ConfigStore(null, file);
			// A key with no value gives null; setting Unit.Name stores Name inside a Unit object.
			Assert.Null(store.GetValue("Unit.Name"));
			store.SetValue("Unit.Name", "bench unit");
			Assert.Equal("bench unit", (string)JObject.Parse(File.ReadAllText(file))["Unit"]["Name"]);
			Assert.Equal("bench unit", new ConfigStore(null, file).GetValue("Unit.Name"));
		}
	}
}
