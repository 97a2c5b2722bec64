/*
 * Checks that ConfigReader starts from its built-in defaults when no user config.xml exists and
 * writes changed settings back. It then checks that a fresh AppDomain reading the saved file gets
 * the same values. Finally it checks that SaveConfig reports failure, rather than throwing, when
 * the file cannot be written.
 */
using System;
using System.IO;
using System.Linq;
using Lorbenia.Beldebex.DUpdater.Utils;
using Xunit;

namespace Lorbenia.Beldebex.DUpdater.Tests
{
    /// <summary>
    /// Shares a collection with the logger tests so the two never run in parallel against the one
    /// work folder from LocalAppData.
    /// </summary>
    [Collection("LocalAppData")]
    public class ConfigReaderTests
    {
        /// <summary>
        /// Runs in a new AppDomain, where ConfigReader reads config.xml afresh; it touches
        /// nothing else, so %LOCALAPPDATA% stays where the test put it.
        /// </summary>
        private static void readConfigAfresh()
        {
            ConfigReader.UpdateInterval interval = ConfigReader.CurrentInterval;
            // Static state is per AppDomain, so the result comes back as one string through the
            // domain's data slot.
            AppDomain.CurrentDomain.SetData("read", string.Join("|", ConfigReader.CurrentLanguage, interval.Interval, interval.Day, interval.Time,
                string.Join(",", ConfigReader.Products.Select(product => product.Name + " " + product.Language + " " + product.Blocking + " " + product.AppCastURLs[0]))));
        }

        [Fact]
        public void SavedSettingsAreReadBackAndTheDefaultComesFirst()
        {
            string userConfig = Path.Combine(LocalAppData.WorkDir, "config.xml");
            Assert.False(File.Exists(userConfig));
            Assert.Equal("EN", ConfigReader.CurrentLanguage);
            Assert.Contains(ConfigReader.Products, product => product.Name == "D.Updater" && product.Language == "EN" && product.AppCastURLs.Count == 1);

            ConfigReader.CurrentLanguage = "DE";
            ConfigReader.CurrentInterval = new ConfigReader.UpdateInterval { Interval = WinTaskSchedulerUtil.Interval.Monthly, Day = DayOfWeek.Friday, Time = new TimeSpan(7, 5, 0) };
            ConfigReader.Products[0].AppCastURLs[0] = new Uri("http://localhost:8080/other/appcast.xml");
            Assert.True(ConfigReader.SaveConfig());

            AppDomain domain = AppDomain.CreateDomain("config", null, AppDomain.CurrentDomain.SetupInformation);
            domain.DoCallBack(readConfigAfresh);
            string read = (string)domain.GetData("read");
            AppDomain.Unload(domain);

            // The edited first product reads back as SK with the new URL, followed by an EN
            // D.Updater product; only the text up to that second URL is fixed.
            Assert.StartsWith("DE|Monthly|Friday|07:05:00|D.Updater SK True http://localhost:8080/other/appcast.xml,D.Updater EN True ", read);

            File.Delete(userConfig);
            // A folder standing in place of config.xml makes the write fail.
            Directory.CreateDirectory(userConfig);
            Assert.False(ConfigReader.SaveConfig());
            Directory.Delete(userConfig);
        }
    }
}
