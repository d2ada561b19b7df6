/*
 * Resolves and stores values for the properties of settings interface T. A fluent chain picks the
 * sources, and Build wraps the builder in a ConfigProxy. Each read looks up the option alias, or
 * else the property name, in this order: command-line arguments, environment variables,
 * appSettings, the JSON file, then the attribute's DefaultValue. Writes go only to the JSON file,
 * where dotted aliases become nested objects. The JSON is loaded once and cached, so outside edits
 * to the file are not seen later.
 */
using System;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Globalization;

namespace Lleap.Common.ConfigsStore.Core
{
	public class ConfigurationBuilder<T> where T : class
	{
		private bool useAppConfig;
		private bool useEnvVars;
		private bool useCommandLineArgs;
		private string jsonPath;
		/// <summary>
		/// Parsed lazily by LoadJsonIfNeeded; SetValue edits it and then rewrites the whole file.
		/// </summary>
		private JObject jsonObject;

		public ConfigurationBuilder<T> UseJsonFile(string path)
		{
			this.jsonPath = path;
			var dir = Path.GetDirectoryName(jsonPath);
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			return this;
		}

		public ConfigurationBuilder<T> UseAppConfig(bool useIt = true)
		{
			this.useAppConfig = useIt;
			return this;
		}

		public ConfigurationBuilder<T> UseEnvironmentVariables(bool useIt = true)
		{
			this.useEnvVars = useIt;
			return this;
		}

		public ConfigurationBuilder<T> UseCommandLineArgs(bool useIt = true)
		{
			this.useCommandLineArgs = useIt;
			return this;
		}

		public T Build()
		{
			return ConfigProxy<T>.Create(this);
		}

		internal object ConvertFromString(Type valueType, string str)
		{
			return TypeDescriptor.GetConverter(valueType).ConvertFromString(null, CultureInfo.InvariantCulture, str);
		}

		internal string ConvertToString(object obj)
		{
			if (obj == null) return null;
			return TypeDescriptor.GetConverter(obj.GetType()).ConvertToInvariantString(null, obj);
		}

		internal object GetValue(Type valueType, string name)
		{
			var propertyInfo = typeof(T).GetProperty(name);
			var propertyTypeAttribute = propertyInfo?.GetCustomAttributes(typeof(OptionAttribute), true).FirstOrDefault();
			var optionAttribute = propertyTypeAttribute as OptionAttribute;
			if (optionAttribute != null && optionAttribute.Alias != null)
				name = optionAttribute.Alias;
			if (useCommandLineArgs)
			{
				foreach (var arg in Environment.GetCommandLineArgs())
				{
					// Matches Alias=value arguments, so Timeouts.WebRequestTimeoutMs=5000 yields
					// the int 5000; the first match wins.
					if (arg.StartsWith(name + "="))
						return ConvertFromString(valueType, arg.Substring(arg.IndexOf("=") + 1));
				}

			}
			if (useEnvVars)
			{
				var str = Environment.GetEnvironmentVariable(name);
				if (str != null)
					return ConvertFromString(valueType, str);
			}
			if (useAppConfig)
			{
				var str = System.Configuration.ConfigurationManager.AppSettings[name];
				if (str != null)
					return ConvertFromString(valueType, str);
			}
			if (jsonPath != null)
			{
				LoadJsonIfNeeded();
				var lastKey = "";
				var owner = this.FindOwner(jsonObject, name, false, out lastKey);
				if (owner != null)
				{
					// The token round-trips through a string, so a JSON number 3000 can feed
					// either an int or a string property.
					var str = ConvertToString(owner.Value<object>(lastKey));
					if (str != null)
						return ConvertFromString(valueType, str);
				}
			}

			// The default is returned unconverted, and is null when the property has no
			// OptionAttribute.
			return optionAttribute?.DefaultValue;
		}

		/// <summary>
		/// For Folders.LogFolder, it descends into obj["Folders"] and returns that object with
		/// lastKey LogFolder. A missing level gives null unless createOwners adds an empty object
		/// there.
		/// </summary>
		private JToken FindOwner(JToken obj, string name, bool createOwners, out string lastKey)
		{
			var key = name;
			var n = name.IndexOf(".");
			if (n >= 0)
			{
				key = name.Substring(0, n);
				name = name.Substring(n + 1);
				var newObj = obj[key];
				if (newObj == null && createOwners)
				{
					newObj = new JObject();
					obj[key] = newObj;
				}
				if (newObj != null)
					return this.FindOwner(newObj, name, createOwners, out lastKey);

				lastKey = key;
				return null;
			}

			lastKey = key;
			return obj;
		}

		internal void SetValue(string name, object[] inArgs)
		{
			var propertyInfo = typeof(T).GetProperty(name);
			var propertyTypeAttribute = propertyInfo?.GetCustomAttributes(typeof(OptionAttribute), true).FirstOrDefault();
			var optionAttribute = propertyTypeAttribute as OptionAttribute;
			if (optionAttribute != null && optionAttribute.Alias != null)
				name = optionAttribute.Alias;
			if (jsonPath != null)
			{
				LoadJsonIfNeeded();
				var lastKey = "";
				var owner = this.FindOwner(jsonObject, name, true, out lastKey);
				if (owner != null)
				{
					var json = new JValue(inArgs[0]);
					owner[lastKey] = json;
				}
				File.WriteAllText(jsonPath, jsonObject.ToString());
			}
		}

		private void LoadJsonIfNeeded()
		{
			if (jsonObject == null)
			{
				if (File.Exists(jsonPath))
					jsonObject = JObject.Parse(File.ReadAllText(jsonPath));
				if (jsonObject == null)
					jsonObject = new JObject();
			}
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class OptionAttribute : Attribute
	{
		public virtual string Alias { get; set; }
		public virtual object DefaultValue { get; set; }
	}
}
