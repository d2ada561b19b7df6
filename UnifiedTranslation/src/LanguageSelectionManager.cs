using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnifiedTranslation
{
    /// <summary>
    /// Turns the stored Supported, Default and Selected strings into LanguageItem values.
    /// </summary>
    public class LanguageSelectionManager
    {

        #region Static Language selection

        // Constants for finding supported, default, and selected values in a registry
        public const string RegistryValue_Supported = "Supported";              // List of supported languages
        public const string RegistryValue_Selected = "Selected";                // Current selected language
        public const string RegistryValue_Default = "Default";                  // Default language
        public const string RegistryKey = "Languages";                          // Key added 
        /// <summary>
        /// Used as a character array, so every character of this string splits; for example
        /// "en-US,fr-FR" gives two cultures.
        /// </summary>
        public const string RegistryValue_Supported_Separator = ",";            // Separator between cultures in the supported string

        /// <summary>
        /// Construct a list of [Display-name, CultureInfo] pairs
        /// </summary>
        /// <returns></returns>
        public static List<LanguageItem> GetSupportedLanguages(string registryValue_supported)
        {
            // Break the supported string into CultureInfo objects
            string[] supportedStrings = registryValue_supported.Split(RegistryValue_Supported_Separator.ToCharArray());
            // Order follows the stored string, and duplicates are kept.
            List<LanguageItem> list = new List<LanguageItem>();
            for (int index = 0; index < supportedStrings.Count(); index++)
            {
                // Entries are not trimmed, so "en-US, fr-FR" passes " fr-FR"; an empty entry (for
                // example from a trailing comma) gives the invariant culture; an unknown name
                // throws CultureNotFoundException. A null input string throws before this.
                CultureInfo cultureInfo = new CultureInfo(supportedStrings[index]);

                // ADD: Add item
                LanguageItem item = new LanguageItem(GetCultureDisplayName(cultureInfo), cultureInfo);
                list.Add(item);
            }

            return list;
        }

        /// <summary>
        /// The display name shows parts of the culture one would like to use for display.
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static string GetCultureDisplayName(CultureInfo info)
        {
            // DisplayName depends on the current UI culture and installed language resources, so
            // the same item can show different text on different machines.
            return info.DisplayName;
        }

        /// <summary>
        /// Language items contain information about supported (by the app) languages as well
        /// as the right CultureInfo objects to set the app's culture.
        /// </summary>
        public class LanguageItem : IComparable
        {
            /// <summary>
            /// Default constructor
            /// </summary>
            public LanguageItem()
            {
            }

            /// <summary>
            /// Two parameter constructor.  Note that DisplayNames should be unique.
            /// </summary>
            /// <param name="aDisplayName"></param>
            /// <param name="aCulture"></param>
            public LanguageItem(string aDisplayName, CultureInfo aCulture)
            {
                // Culture may be null, as in NoLanguageSelected; CompareTo and GetLanguage
                // dereference it.
                Culture = aCulture;
                DisplayName = aDisplayName;
            }

            /// <summary>
            /// In most cases, this should be unique
            /// </summary>
            public string DisplayName
            {
                get;
                set;
            }

            /// <summary>
            /// The culture associated with this item.
            /// </summary>
            public CultureInfo Culture = CultureInfo.InvariantCulture;

            /// <summary>
            /// String representation is the Display Name
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // This is the text a list or combo box shows for the item.
                return DisplayName;
            }

            /// <summary>
            /// Implement CompareTo on Culture.Name.
            /// </summary>
            /// <param name="obj"></param>
            /// <returns></returns>
            public int CompareTo(object obj)
            {
                // Ordinal order of culture names, for example "de-DE" before "en-US". A
                // non-LanguageItem argument or a null Culture on either side throws
                // NullReferenceException.
                return Culture.Name.CompareTo((obj as LanguageItem).Culture.Name);
            }

            /// <summary>
            /// Use this special value for comparisons with other items.
            /// </summary>
            public static LanguageItem NoLanguageSelected = new LanguageItem("", null);
        }

        /// <summary>
        /// Select a language given current registry value
        /// </summary>
        /// <param name="registryValue"></param>
        /// <returns></returns>
        public static LanguageItem GetLanguage(string registryValue, List<LanguageItem> SupportedLanguages)
        {
            // Without a supplied default, an unmatched or empty value returns the shared
            // NoLanguageSelected instance, which callers can compare by reference.
            return GetLanguage(registryValue, SupportedLanguages, LanguageItem.NoLanguageSelected);
        }

        /// <summary>
        /// Select a language given a value for the language.
        /// </summary>
        /// <param name="registryValue"></param>
        /// <returns></returns>
        public static LanguageItem GetLanguage(string registryValue, List<LanguageItem> SupportedLanguages, LanguageItem defaultValue)
        {
            // If registry value is nothing, it couldn't be found in the table or it never was initialized.
            if (registryValue == null || registryValue == "")
            {
                // A missing value skips culture parsing, so an empty setting never throws.
                return defaultValue;
            }

            // Find the selected language in the supported languages list.
            CultureInfo requestedCulture = new CultureInfo(registryValue);
            // Supported items must have a non-null Culture, otherwise the comparison throws.
            foreach (var language in SupportedLanguages)
            {
                // Matched by full name, so "fr-CA" does not match a supported "fr-FR". An invalid
                // stored name throws before this loop.
                if (language.Culture.Name == requestedCulture.Name)
                {
                    // The stored item itself is returned, not a copy, so entries share instances
                    // with the supported list.
                    return language;
                }
            }

            // Return the requested default
            return defaultValue;
        }
        #endregion


        #region LanguageSelectionEntry
        /// <summary>
        /// The supported, default and selected languages of one application, built from the
        /// registry values "Supported", "Default" and "Selected".
        /// </summary>
        public class LanguageSelectionEntry
        {
            /// <summary>
            /// The identifier of the application (static across all versions)
            /// </summary>
            public string ApplicationId
            {
                get;
                set;
            }

            /// <summary>
            /// The name of the application (version specific)
            /// </summary>
            public string ApplicationName
            {
                get;
                set;
            }

            /// <summary>
            /// Language item, contains CultureInfo and selected display name.
            /// The ComboBox in the UI contains these LanguageItems as its datasource.
            /// </summary>
            public List<LanguageItem> SupportedLanguages
            {
                get;
                set;
            }

            /// <summary>
            /// DefaultLanguage setting for this application.
            /// </summary>
            public LanguageItem DefaultLanguage
            {
                get;
                set;
            }

            /// <summary>
            /// The selected language for this application
            /// </summary>
            public LanguageItem SelectedLanguage
            {
                get;
                set;
            }

            /// <summary>
            /// Default constructor used by XmlSerializer
            /// </summary>
            public LanguageSelectionEntry()
            {
            }

            /// <summary>
            /// Load in one of the settings tables using three registry values.
            /// </summary>
            /// <param name="anApplicationId"></param>
            /// <param name="registryValue_Supported"></param>
            /// <param name="registryValue_Default"></param>
            /// <param name="registryValue_Selected"></param>
            public LanguageSelectionEntry(string anApplicationId, string registryValue_Supported, string registryValue_Default, string registryValue_Selected)
            {
                // ApplicationId is kept unchanged; ApplicationName is the only name mapped for
                // display.
                ApplicationId = anApplicationId;

                // The supported languages are determined by the supported registry value
                List<LanguageItem> supported = GetSupportedLanguages(registryValue_Supported);

                // Find the default language based on the registery default selection. If this is empty, no language is selected.
                DefaultLanguage = GetLanguage(registryValue_Default, supported);

                // Find the current language based on the registry selected.  If this does not exist, we will load in the default language.
                SelectedLanguage = GetLanguage(registryValue_Selected, supported, DefaultLanguage);

                // Pick up the names we use in the tool
                ApplicationName = anApplicationId;
                // The comparison is exact and case-sensitive.
                if (ApplicationId == "Instructor Application")
                {
                    ApplicationName = "LLEAP";
                }

                // Save all supported languages
                SupportedLanguages = new List<LanguageItem>();
                // A copy of the list, holding the same items that DefaultLanguage and
                // SelectedLanguage point to, so reference comparison against them works.
                foreach (var language in supported)
                {
                    SupportedLanguages.Add(language);
                }
            }
        }
        #endregion
    }
}
