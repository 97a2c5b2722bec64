/*
 * Keeps the updater's settings in static properties. The static constructor loads them once, on
 * the first use of the class, and only SaveConfig writes them back. After a successful save, the
 * per-user file exists, so the defaults beside the executable are no longer read. A missing
 * updateInterval or products element, or an unparsable value, makes the constructor throw; every
 * later use of the class then fails with TypeInitializationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
    /// <summary>
    /// The settings in config.xml: the language, the update schedule and the products to update.
    /// They are read from the work dir (%LOCALAPPDATA%\Lorbenia\DUpdater) and, until the first
    /// save, from the default config.xml beside DUpdater.exe.
    /// </summary>
    internal static class ConfigReader
    {
        private const string CONFIG_FILE_NAME = "config.xml";
        /// <summary>
        /// Hours without a leading zero and two-digit minutes, such as 7:05. Parsing and saving
        /// share this format, so a saved time reads back unchanged. TimeSpan custom formats need
        /// the colon escaped.
        /// </summary>
        private const string TIME_FORMAT = @"h\:mm";

        internal class Product
        {
            /// <summary>
            /// The DisplayName of the product in the registry's Uninstall keys.
            /// </summary>
            public string Name { get; set; }
            public string Language { get; set; }
            public bool Bundle { get; set; }
            public bool Blocking { get; set; }
            public List<Uri> AppCastURLs { get; set; } = new List<Uri>();
            /// <summary>
            /// The installed version, set from the registry.
            /// </summary>
            public Version Version { get; set; }

            public override string ToString()
            {
                return string.Format("{0} [{1}] version: {2} bundle: {3} blocking: {4} appcasts: {5}",
                    Name, Language, Version?.ToString() ?? "-", Bundle, Blocking, string.Join(", ", AppCastURLs));
            }
        }

        internal class UpdateInterval
        {
            public WinTaskSchedulerUtil.Interval Interval { get; set; }
            public DayOfWeek Day { get; set; }
            public TimeSpan Time { get; set; }
        }

        public static string CurrentLanguage { get; set; }

        public static UpdateInterval CurrentInterval { get; set; }

        public static List<Product> Products { get; private set; }

        static ConfigReader()
        {
            string path = getUserConfigPath();
            if (!File.Exists(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE_NAME);

            XElement config = XDocument.Load(path).Root;
            // A missing language element gives null instead of throwing.
            CurrentLanguage = (string)config.Element("language");
            XElement interval = config.Element("updateInterval");
            // Enum.Parse is case-sensitive here and throws on an unknown name: day="Monday"
            // parses, while "monday" fails.
            CurrentInterval = new UpdateInterval
            {
                Interval = (WinTaskSchedulerUtil.Interval)Enum.Parse(typeof(WinTaskSchedulerUtil.Interval), (string)interval.Attribute("interval")),
                Day = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), (string)interval.Attribute("day")),
                Time = TimeSpan.ParseExact((string)interval.Attribute("time"), TIME_FORMAT, CultureInfo.InvariantCulture)
            };
            // Missing bundle or blocking attributes default to false. Each appCastUrl text is
            // trimmed, so whitespace around the URL is allowed, while a relative or malformed URL
            // throws. Version is not set here.
            Products = config.Element("products").Elements("product").Select(product => new Product
            {
                Name = (string)product.Attribute("name"),
                Language = (string)product.Attribute("language"),
                Bundle = (bool?)product.Attribute("bundle") ?? false,
                Blocking = (bool?)product.Attribute("blocking") ?? false,
                AppCastURLs = product.Elements("appCastUrl").Select(url => new Uri(url.Value.Trim())).ToList()
            }).ToList();
        }

        /// <summary>
        /// Writes the settings to the work dir's config.xml; false when that fails.
        /// </summary>
        public static bool SaveConfig()
        {
            try
            {
                // The document is rebuilt from the properties alone, so anything else in the
                // loaded file is dropped on save. Enums are written by name and booleans as true
                // or false, which the constructor parses back.
                XElement config = new XElement("config",
                    new XElement("language", CurrentLanguage),
                    new XElement("updateInterval",
                        new XAttribute("interval", CurrentInterval.Interval),
                        new XAttribute("day", CurrentInterval.Day),
                        new XAttribute("time", CurrentInterval.Time.ToString(TIME_FORMAT, CultureInfo.InvariantCulture))),
                    new XElement("products", Products.Select(product => new XElement("product",
                        new XAttribute("name", product.Name),
                        new XAttribute("language", product.Language),
                        new XAttribute("bundle", product.Bundle),
                        new XAttribute("blocking", product.Blocking),
                        product.AppCastURLs.Select(url => new XElement("appCastUrl", url.OriginalString))))));
                string path = getUserConfigPath();
                // Creates Lorbenia\DUpdater under the local application data folder on the first
                // save and leaves an existing folder as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                new XDocument(config).Save(path);
                return true;
            }
            catch (Exception)
            {
                // Any failure, from building the XML to writing the file, only gives false; the
                // settings in memory stay as they are.
                return false;
            }
        }

        private static string getUserConfigPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorbenia", "DUpdater", CONFIG_FILE_NAME);
        }
    }
}
