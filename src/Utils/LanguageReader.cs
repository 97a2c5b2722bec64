using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
    /// <summary>
    /// Reads the localization resource based on the selected language
    /// </summary>
    internal static class LanguageReader
    {
        /// <summary>
        /// Hash table containing the string table
        /// </summary>
        private static Hashtable ht = null;

        /// <summary>
        /// Starts as SK, but the static constructor loads the default language, so it reads EN once
        /// SetLanguage succeeds. If loading fails it keeps its previous value.
        /// </summary>
        private static SupportedLanguages currentLanguage = SupportedLanguages.SK;
        internal static SupportedLanguages CurrentLanguage {
            get { return currentLanguage; }
        }

        public static readonly SupportedLanguages DefaultLanguage = SupportedLanguages.EN;

        public enum SupportedLanguages
        {
            SK,
            EN,
            DE
        }

        /// <summary>
        /// Case-insensitive match against the enum names, for example "de" gives DE. Null, blank or
        /// unknown input yields DefaultLanguage and returns false.
        /// </summary>
        public static bool ParseLanguage(string language, out SupportedLanguages parsedLanguage)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                parsedLanguage = DefaultLanguage;
                return false;
            }

            foreach (SupportedLanguages lng in Enum.GetValues(typeof(SupportedLanguages)))
            {
                if (language.ToUpper() == lng.ToString().ToUpper())
                {
                    parsedLanguage = lng;
                    return true;
                }
            }

            parsedLanguage = DefaultLanguage;
            return false;
        }

        /// <summary>
        /// Static constructor - loads the string table of the default language
        /// </summary>
        static LanguageReader()
        {
            SetLanguage();
        }

        /// <summary>
        /// Reads the embedded language_xx.xml resource of the given language
        /// (the default language if none is given) and loads the data to a hash table
        /// </summary>
        public static void SetLanguage(SupportedLanguages? lang = null)
        {
            // Initialize hash table
            ht = new Hashtable();

            // A null argument means the default language, which also happens on first use through
            // the static constructor.
            if (lang == null)
                lang = DefaultLanguage;

            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // Single throws if no resource, or more than one, ends with the expected suffix,
                // so exactly one language_xx.xml must be embedded per language.
                string resource = asm.GetManifestResourceNames().Single(p => p.EndsWith(".language_" + lang.ToString().ToLower() + ".xml"));
                
                if (string.IsNullOrWhiteSpace(resource))
                    throw new Exception("Unable to retrieve language resource.");

                XmlTextReader sr = new XmlTextReader(asm.GetManifestResourceStream(resource));

                // Read file
                while (sr.Read())
                {
                    // Only add elements with exactly two attributes count as entries. A duplicate
                    // key makes Hashtable.Add throw, which stops loading at that point.
                    if (sr.NodeType == XmlNodeType.Element && sr.AttributeCount == 2 && sr.Name == "add")
                    {
                        // Read node
                        string value = sr.GetAttribute("value");
                        string name = sr.GetAttribute("key");

                        // Add node into hash
                        ht.Add(name, value);
                    }
                }

                //Close reader
                sr.Close();

                // Updated only after the whole file has been read, so a failed load leaves the
                // previous language reported. The table may still hold only part of the entries.
                currentLanguage = lang.Value;
            }
            catch (Exception ex)
            {
                // Failures are written to the Windows event log and not rethrown, so callers
                // cannot tell that loading failed.
                EventLog elog = new EventLog();
                elog.Source = "Application";
                elog.WriteEntry(Environment.NewLine + "DSigner-Xades .NET ErrorLog: LanguageReader.SetLanguage: " + Environment.NewLine + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Returns the translated string, or an empty string if no translation is found
        /// </summary>
        /// <param name="key">String to translate</param>
        /// <returns></returns>
        public static string GetString(string key)
        {
            // Get string from the hash
            string value = ht[key] as string;

            // Missing keys and blank values both come back as an empty string, never null.
            if(string.IsNullOrWhiteSpace(value))
                return "";

            // Replace html \n style of new line with env new line characther
            value = value.Replace("\\n", Environment.NewLine);

            return value;
        }
    }
}
