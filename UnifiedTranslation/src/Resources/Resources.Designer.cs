using System.Resources;

namespace UnifiedTranslation.Resources
{
	/// <summary>
	/// Strongly typed access to ZalrevelEventResources.resx.
	/// </summary>
	internal class ZalrevelEventResources
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.ZalrevelEventResources", typeof(ZalrevelEventResources).Assembly));
	}

	/// <summary>
	/// Strongly typed access to ZalrevelDefaultAction.resx.
	/// </summary>
	internal class ZalrevelDefaultAction
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.ZalrevelDefaultAction", typeof(ZalrevelDefaultAction).Assembly));
	}

	/// <summary>
	/// Strongly typed access to ZalrevelCustomAction.resx.
	/// </summary>
	internal class ZalrevelCustomAction
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.ZalrevelCustomAction", typeof(ZalrevelCustomAction).Assembly));
	}

	/// <summary>
	/// Strongly typed access to SpecialEventResources.resx.
	/// </summary>
	internal class SpecialEventResources
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.SpecialEventResources", typeof(SpecialEventResources).Assembly));
	}

	/// <summary>
	/// Strongly typed access to ZalrevelResponses.resx.
	/// </summary>
	internal class ZalrevelResponses
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.ZalrevelResponses", typeof(ZalrevelResponses).Assembly));
	}

	/// <summary>
	/// Strongly typed access to ExecuterResources.resx.
	/// </summary>
	internal class ExecuterResources
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.ExecuterResources", typeof(ExecuterResources).Assembly));
	}

	/// <summary>
	/// Strongly typed access to DrugResources.resx.
	/// </summary>
	internal class DrugResources
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.DrugResources", typeof(DrugResources).Assembly));
	}

	/// <summary>
	/// Strongly typed access to PatientResources.resx.
	/// </summary>
	internal class PatientResources
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.PatientResources", typeof(PatientResources).Assembly));
	}

	/// <summary>
	/// Strongly typed access to LoggingAndPresentationResources.resx.
	/// </summary>
	internal class LoggingAndPresentationResources
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.LoggingAndPresentationResources", typeof(LoggingAndPresentationResources).Assembly));
	}

	/// <summary>
	/// Strongly typed access to ModelResources.resx.
	/// </summary>
	internal class ModelResources
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager => resourceMan ?? (resourceMan = new ResourceManager("UnifiedTranslation.Resources.ModelResources", typeof(ModelResources).Assembly));
	}
}
