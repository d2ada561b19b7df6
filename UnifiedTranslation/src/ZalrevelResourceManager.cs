using System.Globalization;
using System.Resources;

namespace UnifiedTranslation
{
	/// <summary>
	/// Wraps a resource manager so that a lookup gives the text, or null when no resource holds the key.
	/// The wrapped manager's IgnoreCase setting and culture fallback apply.
	/// </summary>
	public class ZalrevelResourceManager
	{
		/// <summary>
		/// Wraps the given resource manager.
		/// </summary>
		public ZalrevelResourceManager(ResourceManager manager)
		{
			Manager = manager;
		}

		/// <summary>
		/// The wrapped resource manager.
		/// </summary>
		public ResourceManager Manager { get; }

		/// <summary>
		/// The text for the key in the culture (or its fallback), or null when there is none.
		/// </summary>
		public string GetString(string key, CultureInfo culture)
		{
			try
			{
				return Manager.GetString(key, culture);
			}
			catch (MissingManifestResourceException)
			{
				return null;
			}
		}
	}
}
