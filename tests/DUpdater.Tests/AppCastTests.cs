/*
 * Checks how the update engine reads an app cast served over local HTTP and decides whether to
 * offer an update. Each test fills the XML template with a version, serves it through LocalServer,
 * and runs CheckUpdate either directly or through check. The result is an UpdateInfoEventArgs when
 * the cast is evaluated and a DateTime when a remind-later date holds it back. The installed
 * version and persistence come from the test, except that a null installed version falls back to
 * the assembly's own.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using AutoUpdaterDotNET;
using Xunit;

namespace Lorbenia.Beldebex.DUpdater.Tests
{
    public class AppCastTests
    {
        /// <summary>
        /// {0} is the only placeholder and is filled with the version; the other values are read
        /// back field by field in the first test.
        /// </summary>
        private const string AppCast = @"<?xml version=""1.0"" encoding=""utf-8""?>
<item>
  <version>{0}</version>
  <url>http://127.0.0.1/files/setup.exe</url>
  <changelog>http://127.0.0.1/changes.html</changelog>
  <args>/passive</args>
  <checksum algorithm=""SHA256"">ABC123</checksum>
  <mandatory mode=""2"">true</mandatory>
  <prerequisites>
    <dotNetFramework>
      <requiredRelease>528040</requiredRelease>
      <requiredAppName>.NET Framework 4.8</requiredAppName>
      <downloadAppName>.NET Framework 4.8 setup</downloadAppName>
      <downloadAppUrl>http://127.0.0.1/ndp48.exe</downloadAppUrl>
    </dotNetFramework>
    <vcRedist />
  </prerequisites>
</item>";

        private static LocalServer serveAppCast(string version)
        {
            return new LocalServer(Encoding.UTF8.GetBytes(string.Format(AppCast, version)));
        }

        /// <summary>
        /// Returns object because CheckUpdate gives either the update arguments or, while a
        /// reminder is pending, the remind date; callers sort this out with Assert.IsType.
        /// </summary>
        private static object check(string url, Version installedVersion = null, IPersistenceProvider persistence = null)
        {
            AutoUpdater updater = new AutoUpdater { AppCastURL = url, InstalledVersion = installedVersion, PersistenceProvider = persistence };
            return updater.CheckUpdate(typeof(AutoUpdater).Assembly);
        }

        [Fact]
        public void NewerVersionGivesAnUpdateWithTheAppCastFields()
        {
            using (LocalServer server = serveAppCast("2.1.0.0"))
            {
                AutoUpdater updater = new AutoUpdater { AppCastURL = server.Url, InstalledVersion = new Version(2, 0) };
                UpdateInfoEventArgs args = Assert.IsType<UpdateInfoEventArgs>(updater.CheckUpdate(typeof(AutoUpdater).Assembly));

                Assert.True(args.IsUpdateAvailable);
                Assert.Equal("2.1.0.0", args.CurrentVersion);
                Assert.Equal(new Version(2, 0), args.InstalledVersion);
                Assert.Equal("http://127.0.0.1/files/setup.exe", args.DownloadURL);
                Assert.Equal("http://127.0.0.1/changes.html", args.ChangelogURL);
                Assert.Equal("/passive", args.InstallerArgs);
                Assert.Equal("ABC123", args.CheckSum.Value);
                Assert.Equal("SHA256", args.CheckSum.HashingAlgorithm);
                // The mode="2" attribute in the template is expected to surface as
                // Mode.ForcedDownload, and both values land on the updater itself, not on the
                // arguments.
                Assert.True(updater.Mandatory);
                Assert.Equal(Mode.ForcedDownload, updater.UpdateMode);
                Assert.Equal("528040", args.Prerequisites.DotNetFramework.RequiredRelease);
                Assert.Equal("http://127.0.0.1/ndp48.exe", args.Prerequisites.DotNetFramework.DownloadAppUrl);
                // The empty vcRedist element is reported by its element name.
                Assert.Equal("vcRedist", args.Prerequisites.UnknownPrerequisites);
            }
        }

        [Fact]
        public void SameVersionAsTheAssemblyGivesNoUpdate()
        {
            // With no installed version passed, the version of the assembly handed to CheckUpdate
            // is used, so serving that same version must not count as newer.
            Version assemblyVersion = typeof(AutoUpdater).Assembly.GetName().Version;
            using (LocalServer server = serveAppCast(assemblyVersion.ToString()))
            {
                UpdateInfoEventArgs args = Assert.IsType<UpdateInfoEventArgs>(check(server.Url));

                Assert.False(args.IsUpdateAvailable);
                Assert.Equal(assemblyVersion, args.InstalledVersion);
            }
        }

        [Fact]
        public void SkippedVersionAndRemindLaterHoldTheUpdateBack()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            JsonFilePersistenceProvider persistence = new JsonFilePersistenceProvider(file);
            using (LocalServer server = serveAppCast("3.0.0.0"))
            {
                // Skipping exactly the served version hides it even though only 2.0 is installed.
                persistence.SetSkippedVersion(new Version(3, 0, 0, 0));
                Assert.False(Assert.IsType<UpdateInfoEventArgs>(check(server.Url, new Version(2, 0), persistence)).IsUpdateAvailable);

                DateTime remindAt = DateTime.Now.Date.AddDays(1);
                persistence.SetRemindLater(remindAt);
                // A second provider over the same file sees the reminder, so the setting reaches
                // disk; with a future date CheckUpdate returns that date instead of arguments.
                Assert.Equal(remindAt, Assert.IsType<DateTime>(check(server.Url, new Version(2, 0), new JsonFilePersistenceProvider(file))));

                // Clearing the skip and moving the reminder a minute into the past lets the update
                // through again.
                persistence.SetSkippedVersion(null);
                persistence.SetRemindLater(DateTime.Now.AddMinutes(-1));
                Assert.True(Assert.IsType<UpdateInfoEventArgs>(check(server.Url, new Version(2, 0), persistence)).IsUpdateAvailable);
            }
            File.Delete(file);
        }

        [Fact]
        public void UnreachableAppCastThrowsWebException()
        {
            // Nothing listens on the port FreePort hands back, so the connection fails and
            // surfaces as a WebException rather than a result.
            Assert.Throws<WebException>(() => check("http://127.0.0.1:" + LocalServer.FreePort() + "/appcast.xml", new Version(1, 0)));
        }
    }
}
