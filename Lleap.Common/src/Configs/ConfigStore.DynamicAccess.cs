using System;
using System.Collections.Generic;
using System.Reflection;
using Lleap.Common.ConfigsStore.Core;

namespace Lleap.Common.Configs
{
	/// <summary>
	/// Store for settings files. Files are stored at %programdata%\Zalrevel Medical\LLEAP\Config\Config.json
	/// </summary>
	public partial class ConfigStore
	{
		/// <summary>
		/// Get value dynamically by key.
		/// Format key as dot, ., to indicate nested values.
		/// 
		/// Consider using `Build` instead as it's statically typed and allows getters AND setters.
		/// These setters atomically save to config.
		/// </summary>
		/// <param name="key">Key of property to get</param>
		/// <returns>Value of property by key</returns>
		public string GetValue(string key)
		{
			// A one-property interface named after the key is emitted so the typed Build path can
			// serve a string key; a dotted key resolves through the JSON nesting.
			var type = InterfaceBuilder.CreateDynamicInterface(new Dictionary<string, string>{ { key, typeof(string).FullName } } );
			var dynamicObj = BuildDynamicType(type);
			dynamic value = type.GetProperty(key).GetValue(dynamicObj, null);
			// Values from typed JSON, such as numbers, are turned to text here.
			if (value != null)
				value = value.ToString();
			return (string)value;
		}

		/// <summary>
		/// Set value dynamically by key.
		/// Format key as dot, ., to indicate nested values.
		/// 
		/// Consider using `Build` instead as it's statically typed and atomically saves changes to config.
		/// </summary>
		/// <param name="key">Key of property to set</param>
		/// <param name="value">Value of property to set</param>
		public void SetValue(string key, string value)
		{
			// Every call emits a new dynamic assembly; those assemblies are not unloaded while the
			// process runs.
			var type = InterfaceBuilder.CreateDynamicInterface(new Dictionary<string, string> { { key, typeof(string).FullName } });
			var dynamicObj = BuildDynamicType(type);
			type.GetProperty(key).SetValue(dynamicObj, value, null);
		}
		internal dynamic BuildDynamicType(Type type)
		{
			// Build is generic, so it is invoked by reflection with the emitted type.
			return this.GetType()
			  .GetMethod("Build", BindingFlags.Public | BindingFlags.Instance)
			  .MakeGenericMethod(type)
			  .Invoke(this, null);
		}
	}
}
