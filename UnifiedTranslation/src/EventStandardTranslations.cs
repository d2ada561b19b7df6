using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace UnifiedTranslation
{
    /// <summary>
    /// Class to hold all the translation resources for a given event standard.
    /// </summary>
    public class EventStandardTranslations
    {
        /// <summary>
        /// A dictionary (keyed by language name) to store all the translations.
        /// </summary>
        private Dictionary<string, Dictionary<string,string>> translationResources = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// A dictionary of event (ID) aliases
        /// </summary>
        Dictionary<string, string> aliases = new Dictionary<string, string>();

        /// <summary>
        /// Get the alias of the given event ID.  Returns NULL if not found.
        /// </summary>
        public string GetEventAlias(string eventId)
        {
            // Defined locally?
            if (aliases.ContainsKey(eventId))
            {
                // Use this value
                return aliases[eventId];
            }

            // Not found
            return null;
        }

        /// <summary>
        /// Translate the event message based on the given event ID.  Returns NULL if not found.
        /// </summary>
        public string Translate(string eventId, CultureInfo language)
        {
            // Lookup is by two-letter language only, so "fr-FR" and "fr-CA" share one dictionary
            // and the last loaded region wins.
            if (translationResources.ContainsKey(language.TwoLetterISOLanguageName))
            {
                var resources = translationResources[language.TwoLetterISOLanguageName];
                string value = null;
                // TryGetValue leaves value null on a miss, so a missing key and a missing language
                // both return null.
                resources.TryGetValue(eventId, out value);
                return value;
            }
            return null;
        }

        /// <summary>
        /// Clears the dictionaries of all values
        /// </summary>
        public void Clear()
        {
            // Aliases are cleared too, so a cleared standard answers null for every alias until
            // LoadAliasesFromStream runs again.
            translationResources.Clear();
            aliases.Clear();
        }

        /// <summary>
        /// Add the translation data stream to the event standards translations.
        /// </summary>
        /// <param name="language"></param>
        /// <param name="resxFileStream"></param>
        public void AddTranslationResource(CultureInfo language, Stream resxFileStream)
        {
            // A fresh dictionary per call means loading a language again replaces its earlier
            // entries rather than merging them.
            Dictionary<string, string> resources = new Dictionary<string, string>();

            string key = null;
            bool getDataValues = false;

            using (XmlReader reader = XmlReader.Create(resxFileStream))
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // If the node is a <data> node, get the 'name' attribute value
                            if (reader.Name.Equals("data", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // A data element without a name attribute gives a null key, so its
                                // value text is skipped.
                                key = reader.GetAttribute("name");
                                // Resetting here drops a pending key whose value text never
                                // arrived, so an empty value is never stored and never leaks into
                                // the next entry.
                                getDataValues = false;
                            }
                            else if (reader.Name.Equals("value", StringComparison.CurrentCultureIgnoreCase) && key != null && !getDataValues)
                            {
                                // Only the first value element after a data element arms the
                                // capture, and an empty one does not arm it.
                                getDataValues = !reader.IsEmptyElement;
                            }
                            break;

                        case XmlNodeType.EndElement:
                            // The capture ends with its value element, so text after an empty
                            // value, such as a comment, is never stored as the translation.
                            if (reader.Name.Equals("value", StringComparison.CurrentCultureIgnoreCase))
                            {
                                getDataValues = false;
                            }
                            break;

                        case XmlNodeType.Text:
                            // Only the first text node inside the value is kept; key is reset
                            // right after, so later text in the same entry is ignored.
                            if (key != null && getDataValues)
                            {
                                // Any text under the value element counts, including whitespace,
                                // if the reader reports it as Text rather than Whitespace.
                                resources[key] = reader.Value;
                                key = null;
                                getDataValues = false;
                            }
                            break;
                    }
                }
            };

            // Keyed by two-letter name, so for example "de-DE" and "de-AT" files overwrite each
            // other.
            translationResources[language.TwoLetterISOLanguageName] = resources;
        }

        /// <summary>
        /// Aliases turn an ugly event identifier into something that a user can read.
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="alias"></param>
        /// <param name="definition"></param>
        private void StoreAlias(string eventId, string alias, string definition)
        {
            // The definition is read but not stored; a repeated event id keeps the last alias
            // seen, and the alias itself may be null.
            aliases[eventId] = alias;
        }

        /// <summary>
        /// Load the event definitions from a stream into the aliases dictionary.
        /// </summary>
        /// <param name="stream"></param>
        public void LoadAliasesFromStream(Stream stream)
        {
            // Each load replaces every alias of this standard; translation resources are kept.
            aliases.Clear();

            // Holds the name of the most recent start element, so text is matched to the element
            // it follows, not to an enclosing one.
            string lastNode = "";

            string eventId = null;
            string currentAlias = null;
            string definition = null;

            // Create an XmlReader
            using (XmlReader reader = XmlReader.Create(stream))
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:

                            // The start of each <Event> tag marks the beginning of a new event record.
                            // Store the previous record if we have one.
                            if (reader.Name.Equals("Event"))
                            {
                                // Store the previous record if we have one
                                if (eventId != null)
                                {
                                    // Records are stored when the next Event starts, so an Event
                                    // without a ZalrevelEventId element is dropped.
                                    StoreAlias(eventId, currentAlias, definition);
                                }

                                // Start a new record
                                eventId = null;
                                // Reset so that an alias or definition cannot carry over from the
                                // previous record.
                                currentAlias = null;
                                definition = null;
                            }

                            // Start a new node.
                            lastNode = reader.Name;
                            // Set for every element, including Event itself, so text directly
                            // inside Event matches none of the names below.
                            break;

                        // Element names are compared case-sensitively here, unlike the resx
                        // readers.
                        case XmlNodeType.Text:
                            // If the current node is the event ID, this is its text value
                            if (lastNode.Equals("ZalrevelEventId"))
                            {
                                // This specific event ID
                                eventId = reader.Value;
                            }

                            // If the current node is an 'alias', this is its text value
                            if (lastNode.Equals("Alias"))
                            {
                                // If Alias has several text nodes, only the last one is kept.
                                currentAlias = reader.Value;
                            }

                            // If the current node is an 'definition', this is its text value
                            if (lastNode.Equals("Definition"))
                            {
                                definition = reader.Value;
                            }

                            break;
                    }
                }

                // Store the last record after the above loop
                if (eventId != null)
                {
                    // The final record has no following Event start, so it must be stored after
                    // the loop.
                    StoreAlias(eventId, currentAlias, definition);
                }
            }
        }
    }
}
