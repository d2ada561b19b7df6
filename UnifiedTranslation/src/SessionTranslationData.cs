using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace UnifiedTranslation
{
    /// <summary>
    /// Hold the files parsed as 'Translations' and escape descriptions for the current session.
    /// </summary>
    public class SessionTranslationData
    {
        /// <summary>
        /// Explicit instance
        /// </summary>
        private static SessionTranslationData instance = null;

        /// <summary>
        /// Return the instance
        /// </summary>
        /// <returns></returns>
        public static SessionTranslationData Get()
        {
            // Initialize the reference if not already done
            if (instance == null)
            {
                // Lazy creation with no locking: two threads calling Get at the same time can each
                // create an instance.
                instance = new SessionTranslationData();
            }
            return instance;
        }

        /// <summary>
        /// scenarioResources: This is the resource set that contains all the stuff from <ProductInstance>\Scenario.Language.resx
        /// Each of these collections would contain an English set.
        /// </summary>
        private Dictionary<string /* Language */, Dictionary<string, string> /* Index -> string */> scenarioResources = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Storage for parsed files. EventStandards has the data in it by event standard name and language type.
        /// </summary>
        private Dictionary<string /* Event standard name */, EventStandardTranslations> eventStandards = new Dictionary<string, EventStandardTranslations>();

        /// <summary>
        /// A dictionary of event (ID) aliases
        /// </summary>
        Dictionary<string, string> aliases = new Dictionary<string, string>();

        /// <summary>
        /// The current culture for lookup for all standards and resources
        /// </summary>
        private CultureInfo lookupLanguage = CultureInfo.InvariantCulture;

        /// <summary>
        /// The current culture for lookup for all standards and resources
        /// </summary>
        public CultureInfo LookupLanguage
        {
            get
            {
                return lookupLanguage;
            }
            set
            {
                // A null value makes TryTranslate throw later when no culture argument is passed.
                lookupLanguage = value;
            }
        }

        /// <summary>
        /// Initialize this class.  Normally, we will create a new instance of this
        /// for each session we are translating.  These are sessions of a scenario
        /// (based on playback) or sessions of backups not on from a scenario, or sessions of
        /// columbus.  These might also be sessions of UI elements including strings, colors
        /// and numbers that we might need for a localized UI.
        /// </summary>
        public SessionTranslationData()
        {
        }

        /// <summary>
        /// Response value units
        /// </summary>
        protected Dictionary<string, string> _responseValueUnits = new Dictionary<string, string>();

        /// <summary>
        /// Response value units
        /// </summary>
        public Dictionary<string, string> ResponseValueUnits
        {
            get { return _responseValueUnits; }
        }

        /// <summary>
        /// Event value units
        /// </summary>
        protected Dictionary<string, string> _eventValueUnits = new Dictionary<string, string>();

        /// <summary>
        /// Event value units
        /// </summary>
        public Dictionary<string, string> EventValueUnits
        {
            get { return _eventValueUnits; }
        }

        /// <summary>
        /// Set the response id -> units value map
        /// </summary>
        /// <param name="responseToUnitMap"></param>
        public void SetResponseValueUnits(Dictionary<string, string> responseToUnitMap)
        {
            // The caller's dictionary is kept, not copied, so later AddCustom calls change the
            // caller's map as well.
            _responseValueUnits = responseToUnitMap;
        }

        /// <summary>
        /// Set the event id -> units value map
        /// </summary>
        /// <param name="eventToUnitMap"></param>
        public void SetEventValueUnits(Dictionary<string, string> eventToUnitMap)
        {
            // As with response units, the caller's dictionary is stored by reference.
            _eventValueUnits = eventToUnitMap;
        }

        /// <summary>
        /// Set one event id -> units value
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="unit"></param>
        public void AddCustomEventValueUnit(string eventId, string unit)
        {
            _eventValueUnits[eventId] = unit;
        }

        /// <summary>
        /// Set one response id -> units value in the map.
        /// </summary>
        /// <param name="responseId"></param>
        /// <param name="unit"></param>
        public void AddCustomResponseValueUnit(string responseId, string unit)
        {
            _responseValueUnits[responseId] = unit;
        }

        /// <summary>
        /// Localized event standard files are named like
        ///     EventStandards.Version-3.Pit-Wall-Simulation.Left-Chest-Leads.3.2.fr-FR.resx
        /// and are stored with the event standard of the same name (without the language) in eventStandards.
        /// </summary>
        /// <param name="localizedStandardFile"></param>
        /// <param name="resxFileStream"></param>
        public void AddEventStandardTranslationResource(string localizedStandardFile, Stream resxFileStream)
        {
            // Break the file into parts
            string fileName = GetFileNameWithoutExtension(localizedStandardFile);
            // For "Std.3.2.fr-FR.resx", the name without extension is "Std.3.2.fr-FR", and the
            // last dot splits it into "Std.3.2" and "fr-FR". A name with no dot returns null and
            // the next call throws.
            int last = fileName.LastIndexOf('.');

            // Find the event standard name (file name)
            string eventStandardName = fileName.Substring(0, last);

            // Get the culture from the string.
            CultureInfo culture = new CultureInfo(fileName.Substring(last + 1));

            // Translate the data from the file into the eventStandards dictionary by the canonical name and language
            eventStandards[eventStandardName].AddTranslationResource(culture, resxFileStream);
        }

        /// <summary>
        /// Add a new event standard from its file name and an XML schema stream in that file.
        /// </summary>
        public void AddEventStandardFromStream(string standardFileName, Stream stream)
        {
            // Remove the last extension from the file to get the canonical name.
            // This is fairly arbitrary and a different convention might not produce good names.
            string canonical = GetFileNameWithoutExtension(standardFileName);
            // An existing entry is reused so that translations already loaded for it are kept
            // while its aliases are reloaded.
            if (!eventStandards.ContainsKey(canonical))
            {
                eventStandards[canonical] = new EventStandardTranslations();
            }

            // Load the file into the eventStandards set 
            eventStandards[canonical].LoadAliasesFromStream(stream);
        }

        /// <summary>
        /// Set an alias for the event.
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="alias"></param>
        public void SetEventAlias(string eventId, string alias)
        {
            // These session-level aliases are not consulted by TryGetEventStandardsAlias, which
            // reads only each standard's own aliases.
            aliases[eventId] = alias;
        }

        /// <summary>
        /// Add a translation resource from a .resx file stream, which are called ScenarioResources.Language.resx but might
        /// be named differently, for example in the CPR poster tool the left chest file is LeftChestLeads.Language.resx
        /// in other cases it may be Scenario.Language.resx.  We can pick up the name from the data but not the language.
        /// </summary>
        public void AddTranslationResource(string fileName, Stream resxFileStream)
        {
            // Assume something like PackageName.Scenario.Language.resx
            // where Language is something like '.fr-FR'
            string noExtension = GetFileNameWithoutExtension(fileName);

            // Last '.' divider
            int last = noExtension.LastIndexOf('.');

            // Language culture; a neutral file with no language part holds invariant resources
            CultureInfo language = last < 0 ? CultureInfo.InvariantCulture : new CultureInfo(noExtension.Substring(last + 1));

            // Add in a language based dictionary for these resources
            Dictionary<string, string> resources = new Dictionary<string, string>();

            // The key for this piece of data
            string key = null;

            // Only get data values out of the dictionary.
            bool getDataValues = false;

            // Create an XmlReader
            using (XmlReader reader = XmlReader.Create(resxFileStream))
            {
                // The parsing matches EventStandardTranslations.AddTranslationResource except that
                // getDataValues is not reset on data; value capture still resets it after each
                // entry.
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // If the node is a <data> node, get the 'name' attribute value
                            if (reader.Name.Equals("data", StringComparison.CurrentCultureIgnoreCase))
                            {
                                key = reader.GetAttribute("name");
                            }
                            else if (reader.Name.Equals("value", StringComparison.CurrentCultureIgnoreCase) && key != null && !getDataValues)
                            {
                                getDataValues = !reader.IsEmptyElement;
                            }
                            break;

                        case XmlNodeType.EndElement:
                            if (reader.Name.Equals("value", StringComparison.CurrentCultureIgnoreCase))
                            {
                                getDataValues = false;
                            }
                            break;

                        case XmlNodeType.Text:
                            if (key != null && getDataValues)
                            {
                                resources[key] = reader.Value;
                                key = null;
                                getDataValues = false;
                            }
                            break;
                    }
                }
            };

            // Replaces any earlier file for the same two-letter language, whatever its base name;
            // for example "Scenario.fr-FR" and "LeftChestLeads.fr-CA" overwrite each other.
            scenarioResources[language.TwoLetterISOLanguageName] = resources;
        }

        /// <summary>
        /// Remove all scenario resources and event standards.
        /// </summary>
        public void Clear()
        {
            // Clear out the tables
            scenarioResources.Clear();

            // Clear out the event standards
            eventStandards.Clear();
        }

        /// <summary>
        /// On entry eventNameAlias holds a standard name. On success it becomes the event alias and
        /// eventStandardName takes that standard name. On failure both refs are left unchanged.
        /// </summary>
        public bool TryGetEventStandardsAlias(string eventId, ref string eventNameAlias, ref string eventStandardName)
        {
            // The input value of value contains the alias of the event standard name -- this gives us a dictionary to probe
            // with the event id
            if (eventNameAlias != null && eventStandards.ContainsKey(eventNameAlias))
            {
                // A null alias stored for the event counts as not found here.
                var eventNameAliasResult = eventStandards[eventNameAlias].GetEventAlias(eventId);
                if (eventNameAliasResult != null)
                {
                    // Output value is eventNameAlias, as we've already proven that we're going to get this right
                    eventStandardName = eventNameAlias;

                    // The value of e.g. "ZalrevelEventId.PatientTube" will be "PatientTube"
                    eventNameAlias = eventNameAliasResult;

                    // Done
                    return true;
                }
            }
            return false;
        }

        public bool TryTranslateEvent(string eventId, string eventStandardName, ref string value, CultureInfo culture = null)
        {
            return TryTranslate(eventId, eventStandardName, ref value, culture);
        }

        /// <summary>
        /// Translate the key with the translations of the given event standard first, then with the scenario resources.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="eventStandardName"></param>
        /// <returns></returns>
        public bool TryTranslate(string key, string eventStandardName, ref string value, CultureInfo culture = null)
        {
            // A null culture falls back to the session lookup language, which starts as the
            // invariant culture.
            if (culture == null)
            {
                culture = lookupLanguage;
            }

            // Look up the key in the given event standard's dictionary.
            if (eventStandardName != null && eventStandards.ContainsKey(eventStandardName))
            {
                // Use this dictionary if translation succeeds.
                var translation = eventStandards[eventStandardName].Translate(key, culture);
                // Event standard text wins over scenario text for the same key.
                if (translation != null)
                {
                    value = translation;
                    return true;
                }
            }

            // Now try the resources from the scenario; on a miss the caller's value is left alone
            string scenarioValue;
            if (scenarioResources.ContainsKey(culture.TwoLetterISOLanguageName) && scenarioResources[culture.TwoLetterISOLanguageName].TryGetValue(key, out scenarioValue))
            {
                value = scenarioValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Look through all of the files to find the even standard files that reside in EventStandards directory with .xml as their ending.
        /// </summary>
        /// <param name="directoryTree"></param>
        /// <returns></returns>
        public static List<string> FindEventStandardFiles(string[] directoryTree)
        {
            var found = new List<string>();
            foreach (var file in directoryTree)
            {
                // Only the parent folder is checked, using backslash paths. A path with no
                // backslash has no parent folder and is skipped.
                if (string.Equals(GetLastDirectory(file), "EventStandards", StringComparison.CurrentCultureIgnoreCase) &&
                    file.EndsWith(".xml", StringComparison.CurrentCultureIgnoreCase))
                {
                    found.Add(file);
                }
            }
            return found;
        }

        /// <summary>
        /// The event standard will have resx translation files that are specific to it.  Pick these up with this method.
        /// </summary>
        /// <param name="directoryTree"></param>
        /// <param name="eventStandardFile"></param>
        /// <returns></returns>
        public static List<string> FindEventStandardTranslations(string[] directoryTree, string eventStandardFile)
        {
            var found = new List<string>();
            foreach (var file in directoryTree)
            {
                if (string.Equals(GetLastDirectory(file), "EventStandards", StringComparison.CurrentCultureIgnoreCase) &&
                    file.EndsWith(".resx", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Break the file into parts
                    string eventStandardName = GetFileNameWithoutExtension(eventStandardFile);
                    string possibleResxName = GetFileNameWithoutExtension(file);
                    // A prefix match up to a '.', so "Std.fr-FR" matches "Std" but "Std2.fr-FR"
                    // does not; the standard's own name alone is excluded.
                    if (possibleResxName.Length > eventStandardName.Length && possibleResxName.StartsWith(eventStandardName + ".", StringComparison.CurrentCultureIgnoreCase))
                    {
                        found.Add(file);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Look through all of the files to find the translation files named Scenario.*.resx.
        /// </summary>
        /// <param name="directoryTree"></param>
        /// <returns></returns>
        public static List<string> FindTranslationFiles(string[] directoryTree)
        {
            var found = new List<string>();
            foreach (var file in directoryTree)
            {
                string name = GetFileName(file);
                // GetFileName splits only on backslashes, so forward-slash paths are trimmed here
                // as well.
                int lastSlash = name.LastIndexOf("/");
                if (lastSlash >= 0)
                {
                    name = name.Substring(lastSlash + 1);
                }
                if (name.StartsWith("Scenario.", StringComparison.CurrentCultureIgnoreCase) &&
                    name.EndsWith(".resx", StringComparison.CurrentCultureIgnoreCase))
                {
                    found.Add(file);
                }
            }
            return found;
        }

        /// <summary>
        /// Extract the file name portion of a path
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private static string GetFileName(string file)
        {
            string[] splits = file.Split(new char[] { '\\' });
            // Split always returns at least one element, so this always returns the last segment
            // and never null.
            return (splits.Length - 1 >= 0) ? splits.Last() : null;
        }

        /// <summary>
        /// Get a file name without the last extension after a '.'
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private static string GetFileNameWithoutExtension(string file)
        {
            string name = GetFileName(file);
            if (name == null)
            {
                return null;
            }
            int last = name.LastIndexOf('.');
            if (last < 0)
            {
                // A name with no dot returns null, and callers that index into the result then
                // throw.
                return null;
            }
            return name.Substring(0, last);
        }

        /// <summary>
        /// Get the directory prefix of the file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private static string GetLastDirectory(string file)
        {
            string[] splits = file.Split(new char[] { '\\' });
            // Needs at least one backslash; "EventStandards\\a.xml" gives "EventStandards".
            if (splits.Length - 2 >= 0)
            {
                return splits[splits.Length - 2];
            }
            return null;
        }
    }
}
