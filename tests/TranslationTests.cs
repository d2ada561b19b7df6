/*
 * Tests the Translator against resource tables built in memory. Each test makes a session, sets
 * its wanted culture, and loads resx streams or an event standard. It then checks the translated
 * text and the fallbacks used when no translation exists.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnifiedTranslation;
using Xunit;

namespace VitalsBridge.Tests
{
	/// <summary>
	/// xUnit runs the tests of one collection one after another, never in parallel.
	/// </summary>
	[Collection("Translator")]
	public class TranslationTests
	{
		/// <summary>
		/// Builds a small resx document from name/value pairs taken two at a time, so it needs an
		/// even number of arguments: ("A", "x", "B", "y") gives two data entries. Names and values
		/// are written unescaped, so a name can close its own entry and open another; the tests use
		/// this to add entries with an empty value and a comment.
		/// </summary>
		internal static Stream Resx(params string[] pairs)
		{
			var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><root>");
			for (int i = 0; i < pairs.Length; i += 2)
				text.Append($"<data name=\"{pairs[i]}\" xml:space=\"preserve\"><value>{pairs[i + 1]}</value></data>");
			// Encoded as UTF-8 to match the encoding declared in the header.
			return new MemoryStream(Encoding.UTF8.GetBytes(text.Append("</root>").ToString()));
		}

		/// <summary>
		/// The culture is given as "FR-fr" and the session's lookup language comes back as "fr-FR".
		/// </summary>
		private static SessionTranslationData French()
		{
			var session = new SessionTranslationData();
			Translator.SetWantedCultureFromString(session, "FR-fr");
			Assert.Equal("fr-FR", session.LookupLanguage.Name);
			return session;
		}

		[Fact]
		public void EventTranslatesThroughEventStandardAndItsResx()
		{
			var session = French();
			var xml = "<Events><Event><ZalrevelEventId>Zalrevel.Event.Airway.Tube</ZalrevelEventId><Alias>PatientTube</Alias></Event><Event><ZalrevelEventId>Zalrevel.Event.Airway.Mask</ZalrevelEventId><Alias>PatientMask</Alias></Event></Events>";
			// Loaded under the name "Std.3.2.xml"; lookups then name the standard as "Std.3.2",
			// without the extension.
			Translator.AddEventStandard(session, "Std.3.2.xml", new MemoryStream(Encoding.UTF8.GetBytes(xml)));
			// An empty value followed by a comment is no translation.
			session.AddEventStandardTranslationResource("Std.3.2.fr-FR.resx", Resx("PatientTube", "Tube du patient", "PatientMask\"><value /><comment>draft</comment></data><data name=\"x", ""));

			Assert.Equal("Tube du patient", Translator.TranslateEvent("Zalrevel.Event.Airway.Tube", false, "Std.3.2", session));
			Assert.Equal("PatientMask", Translator.TranslateEvent("Zalrevel.Event.Airway.Mask", false, "Std.3.2", session));
			// With no translation the visible fallback is the standard's alias.
			Translator.SetWantedCultureFromString(session, "de");
			Assert.Equal("PatientTube", Translator.TranslateEvent("Zalrevel.Event.Airway.Tube", false, "Std.3.2", session));
		}

		[Fact]
		public void ResponseUnitInBracketsMovesToSessionAndTrendIsAppended()
		{
			var session = French();
			Translator.AddSessionResource(session, new CultureInfo("fr-FR"), Resx("Zalrevel.Response.Ecg.HeartRate_bpm", "Fréquence cardiaque [bpm]"));

			// The resx value carries its unit in brackets. The translation drops " [bpm]", and the
			// session stores "bpm" under the key; TranslateResponseValue then puts it after the
			// value, giving "72 bpm".
			Assert.Equal("Fréquence cardiaque", Translator.TranslateResponse("Zalrevel.Response.Ecg.HeartRate_bpm", false, session));
			Assert.Equal("bpm", session.ResponseValueUnits["Zalrevel.Response.Ecg.HeartRate_bpm"]);
			// The TrendMin key has no entry of its own, yet the test expects the heart-rate text
			// followed by "trend min".
			Assert.Equal("Fréquence cardiaque trend min", Translator.TranslateResponse("Zalrevel.Response.Ecg.HeartRateTrendMin_bpm", false, session));
			Assert.Equal("72 bpm", Translator.TranslateResponseValue("Zalrevel.Response.Ecg.HeartRate_bpm", "72", false, session));
		}

		[Fact]
		public void DrugIsFormattedWithShippedFormatStrings()
		{
			var session = French();
			// Entries are added under neutral "fr" while the session looks up "fr-FR", so the
			// lookup is expected to reach the parent culture.
			Translator.AddSessionResource(session, new CultureInfo("fr"), Resx("DrugName_Adrenaline", "Adrénaline", "AdminType_IV", "IV"));

			// Only the drug name and the route come from this resx. Text such as "started", "Any
			// route" and "(Stop infusion)" must come from resources the Translator already holds.
			// When the sixth argument is true, the 125 s shows as "started, 2:05 min"; when it is
			// false the result reads "stopped".
			Assert.Equal("Adrénaline 1 mg 0.1 IV", Translator.TranslateFormattedDrugWithValue("Zalrevel.Drug.Adrenaline", "IV", "1 mg", "0.1", session: session));
			Assert.Equal("Adrénaline 1 mg 0.1 IV started, 2:05 min", Translator.TranslateFormattedDrugWithValue("Zalrevel.Drug.Adrenaline", "IV", "1 mg", "0.1", true, true, 125, session: session));
			Assert.Equal("Adrénaline 1 mg 0.1 IV stopped", Translator.TranslateFormattedDrugWithValue("Zalrevel.Drug.Adrenaline", "IV", "1 mg", "0.1", true, false, session: session));
			Assert.Equal("Any route 5 mg/ml", Translator.TranslateFormattedDrugRouteWithValue("-1", "5", "mg", "ml", false, session));
			Assert.Equal("Adrénaline (Stop infusion)", Translator.TranslateDrug("Zalrevel.Drug.Stop.Adrenaline", false, null, session));
		}

		[Fact]
		public void SessionTextWithArgumentsIsFilledIn()
		{
			var session = French();
			Translator.AddSessionResource(session, new CultureInfo("fr"), Resx("Feedback", "{Name} a reçu {Value_Unit} ({Value})", "Dose", "dose"));
			var args = new Dictionary<string, string> { { "Name", "Patient" }, { "Value", "Dose" }, { "Value_Unit", "5 mg" } };

			// Each placeholder in braces is replaced by its argument. {Value} holds "Dose", which
			// is itself a key and comes out as "dose". {Value_Unit} has no entry and keeps "5 mg"
			// as given.
			Assert.Equal("Patient a reçu 5 mg (dose)", Translator.TranslateSessionWithArgs("Feedback", args, session));
			// FormatWithArgs takes no session and only substitutes the placeholders.
			Assert.Equal("route: IV", Translator.FormatWithArgs("route: {route}", new Dictionary<string, string> { { "route", "IV" } }));
		}

		[Fact]
		public void WantedCultureChoosesLookupLanguage()
		{
			var session = new SessionTranslationData();
			Translator.AddSessionResource(session, new CultureInfo("fr"), Resx("Hello", "Bonjour"));
			Translator.AddSessionResource(session, new CultureInfo("en"), Resx("Hello", "Hello there"));

			// With no LANG argument the wanted culture is "en", and "LANG=fr" switches it to
			// French. The string "us" maps to "en-us" with the lookup language "en-US", and a
			// string that names no culture falls back to "en".
			Assert.Equal("en", Translator.SetWantedCultureFromStartArgs(session, new[] { "x=1" }));
			Assert.Equal("Hello there", Translator.TranslateSession("Hello", false, null, session));
			Assert.Equal("fr", Translator.SetWantedCultureFromStartArgs(session, new[] { "LANG=fr" }));
			Assert.Equal("Bonjour", Translator.TranslateSession("Hello", false, null, session));
			Assert.Equal("en-us", Translator.SetWantedCultureFromString(session, "us"));
			Assert.Equal("en-US", session.LookupLanguage.Name);
			Assert.Equal("en", Translator.SetWantedCultureFromString(session, "not a culture"));
			Assert.Equal("en", session.LookupLanguage.Name);
		}

		[Fact]
		public void ScenarioFilesAreFoundAndLoadedByName()
		{
			// The finders expect an event standard .xml inside an EventStandards folder, so the
			// root-level Std.xml is left out. A standard's translations are matched beside it, and
			// scenario .resx files outside that folder count as translation files.
			var tree = new[] { "Pkg\\EventStandards\\Std.xml", "Pkg\\EventStandards\\Std.fr-FR.resx", "Std.xml", "Pkg\\Scenario.resx", "Pkg\\Scenario.fr-FR.resx" };
			Assert.Equal(new[] { tree[0] }, SessionTranslationData.FindEventStandardFiles(tree));
			Assert.Equal(new[] { tree[1] }, SessionTranslationData.FindEventStandardTranslations(tree, tree[0]));
			Assert.Equal(new[] { tree[3], tree[4] }, SessionTranslationData.FindTranslationFiles(tree));

			var session = French();
			session.AddTranslationResource(tree[3], Resx("Hello", "Hello"));
			session.AddTranslationResource(tree[4], Resx("Hello", "Bonjour", "Draft\"><value></value><comment>note</comment></data><data name=\"x", ""));
			Assert.Equal("Bonjour", Translator.TranslateSession("Hello", false, null, session));
			// The Draft entry has an empty value, so the key itself comes back.
			Assert.Equal("Draft", Translator.TranslateSession("Draft", false, null, session));
			string text = "fallback";
			// For a missing key TryTranslate returns false and leaves the ref text as it was.
			Assert.False(session.TryTranslate("Missing", null, ref text));
			Assert.Equal("fallback", text);
		}

		[Fact]
		public void XmlTextNodesAreTranslatedInPlace()
		{
			var session = French();
			Translator.AddSessionResource(session, new CultureInfo("fr"), Resx("Name", "Nom"));
			// Text nodes whose content is a key are translated, but element names such as Name are
			// not, and "x" has no entry.
			Assert.Equal("<Form><Title>Nom</Title><Name>x</Name></Form>", Translator.TranslateXml("<Form><Title>Name</Title><Name>x</Name></Form>", session: session));
		}

		[Fact]
		public void SupportedLanguagesFollowTheStoredString()
		{
			// The stored comma-separated list keeps its order, and GetLanguage picks the entry
			// with the given name.
			var languages = LanguageSelectionManager.GetSupportedLanguages("en-US,fr-FR,nb-NO");
			Assert.Equal(new[] { "en-US", "fr-FR", "nb-NO" }, languages.Select(l => l.Culture.Name));
			var selected = LanguageSelectionManager.GetLanguage("fr-FR", languages);
			Assert.Equal("fr-FR", selected.Culture.Name);
		}

		[Fact]
		public void MissingTranslationFallsBackToKeyOrAlias()
		{
			var session = French();
			// For a missing key the alias is returned if one is given, else the key. The
			// "DONT_TRANSLATE:" prefix is stripped and the rest kept verbatim. An untranslated
			// patient name gives null rather than the input.
			Assert.Equal("Unknown.Key", Translator.Translate("Unknown.Key", false, null, session));
			Assert.Equal("Shown", Translator.Translate("Unknown.Key", false, "Shown", session));
			Assert.Equal("verbatim", Translator.Translate("DONT_TRANSLATE:verbatim", false, null, session));
			Assert.Null(Translator.TranslatePatientName("Nobody", session));
			Assert.False(Translator.TranslationExist("Unknown.Key", false, null, session));
			Assert.Equal("Drug_StopInfusionDescription", Translator.ReverseLookupDrug("Stop infusion"));
		}
	}
}
