/*
 * Reads one .resx file, either from the argument or as Scenario.fr-FR.resx beside the executable,
 * into a SessionTranslationData under the file's name. It sets the wanted culture to fr-FR and
 * then prints the results of five Translator calls on that session. The last call asks for a key
 * the file does not contain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnifiedTranslation;

namespace TranslationExample
{
	/// <summary>
	/// Loads a small translation file and prints translated texts.
	/// Usage: mono TranslationExample.exe [Scenario.fr-FR.resx]
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scenario.fr-FR.resx");
			var session = new SessionTranslationData();
			// The stream is only needed while the resource is being added and is closed right
			// after.
			using (var stream = File.OpenRead(file))
				session.AddTranslationResource(Path.GetFileName(file), stream);
			Translator.SetWantedCultureFromString(session, "fr-FR");

			Console.WriteLine(Translator.TranslateResponse("Zalrevel.Response.Ecg.HeartRate_bpm", false, session));
			Console.WriteLine(Translator.TranslateResponseValue("Zalrevel.Response.Ecg.HeartRate_bpm", "72", false, session));
			Console.WriteLine(Translator.TranslateFormattedDrugWithValue("Zalrevel.Drug.Adrenaline", "IV", "1 mg", "0.1", session: session));
			Console.WriteLine(Translator.TranslateSessionWithArgs("Welcome", new Dictionary<string, string> { { "Name", "Anne" } }, session));
			Console.WriteLine(Translator.Translate("Not.Translated", false, null, session));
		}
	}
}
