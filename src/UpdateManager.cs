/*
 * Finds which configured products are installed in the preferred language by scanning the Windows
 * uninstall registry keys, then uses AutoUpdater to check or apply updates for each one against
 * that product's list of appcast URLs. Start drives the full update path. For each installed
 * product, updateProduct queries the appcast URLs, starts at most one update and waits for any
 * installer it launched. CheckForUpdates only queries, through checkUpdateProduct. Both paths
 * record availability in one instance flag, which Start reads afterwards to decide whether to call
 * Program.CheckForUpdatesAvailability. Downloads go to a tmp folder under the per-user work
 * directory, which each product's update first tries to empty.
 */
using AutoUpdaterDotNET;
using Lorbenia.Commons.Configuration;
using Lorbenia.Commons.Cryptography;
using Lorbenia.Beldebex.DUpdater.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.IO;
using System.Windows;
using static Lorbenia.Beldebex.DUpdater.Utils.ConfigReader;

namespace Lorbenia.Beldebex.DUpdater
{
    /// <summary>
    /// One instance can serve both Start and CheckForUpdates, and its flags are never reset, so a
    /// second call sees the values left by the first.
    /// </summary>
    class UpdateManager
    {
        private const bool USE_STORAGE_WITH_NEWEST_VERSION = false;

        /// <summary>
        /// Set by updateProduct when a started update reports one available, or by
        /// checkUpdateProduct when one is found; Start reads it, and IsAnyUpdateAvailable exposes
        /// it.
        /// </summary>
        private bool isAnyUpdateAvailableFlag = false;

        public bool IsAnyUpdateAvailable
        {
            get
            {
                return this.isAnyUpdateAvailableFlag;
            }
        }
        private ILogger LOG = LoggerFactory.GetLogger(typeof(UpdateManager).FullName);

        /// <summary>
        /// Set only by updateProduct when a product whose name starts with "D.Updater" had an
        /// update available; while true, Start skips the final Program.CheckForUpdatesAvailability
        /// call.
        /// </summary>
        private bool dUpdaterHasBeenUpdated = false;
        /// <summary>
        /// May be null; it is passed to the credentials requestor and to each updater built in
        /// updateProduct, but not to the one built in checkUpdateProduct.
        /// </summary>
        private Window owner;

        public UpdateManager(Window owner = null)
        {
            this.owner = owner;
            // RequestCredentials is reached through the NetworkSettings type, so it is shared:
            // constructing another UpdateManager replaces the callback, and later prompts use that
            // instance's owner.
            NetworkSettings.RequestCredentials = new NetworkSettings.RequestCredentialsDelegate(new CredentialsRequestor(owner).RequestCredentials);
            LOG.Info("UpdateManager started");
        }
        /// <summary>
        /// Reports a connection failure through the out parameters instead of throwing; an
        /// unexpected exception is logged and swallowed, and the out values keep whatever was set
        /// before it.
        /// </summary>
        public void Start(out bool connectionError, out string failedConnectionUrl)
        {
            connectionError = false;
            failedConnectionUrl = string.Empty;
            try
            {
                LOG.Info("Update process started.");

                LOG.Info("Installed applications:");
                // Products and CurrentLanguage come from the statically imported ConfigReader.
                List<Product> instalatedApplications = getInstalledApplications(Products, CurrentLanguage);
                // Bundle mode depends only on the first installed product, so list order matters:
                // with [A bundle, B not bundle], B is skipped; with [B, A], both are processed and
                // bundle stays false.
                bool bundle = instalatedApplications.Count > 0 && instalatedApplications[0].Bundle;
                foreach (Product product in instalatedApplications)
                {
                    if (bundle && !product.Bundle)
                    {
                        LOG.Info(product.Name + " is skipped because it is not Bundle.");
                        continue;
                    }
                    // updateProduct returns false only when no appcast URL led to a started
                    // update; if several products fail, failedConnectionUrl ends up holding the
                    // first appcast URL of the last one.
                    if(!updateProduct(product))
                    {
                        connectionError = true;
                        failedConnectionUrl = product.AppCastURLs[0].ToString();
                    }
                }
                // The follow-up call happens only outside bundle mode, after at least one update
                // was reported available, and only when no D.Updater product was updated.
                if (isAnyUpdateAvailableFlag && !bundle && !dUpdaterHasBeenUpdated)
                {
                    Program.CheckForUpdatesAvailability();
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unexpected exception.", e);
            }
            finally
            {
                LOG.Info("Update process ended.");
            }
        }

        /// <summary>
        /// Returns false when any product's check got no update info or an unexpected exception
        /// occurred; with no installed products it returns true. Whether updates exist is read
        /// afterwards from IsAnyUpdateAvailable.
        /// </summary>
        public bool CheckForUpdates()
        {
            bool checkFailed = false;
            try
            {
                LOG.Info("Checking for update started");

                LOG.Info("Installed applications:");
                List<Product> instalatedApplications = getInstalledApplications(Products, CurrentLanguage);
                foreach (Product product in instalatedApplications)
                {
                    if (!checkUpdateProduct(product))
                        checkFailed = true;
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unexpected exception.", e);
                return false;
            }
            return !checkFailed;
        }

        /// <summary>
        /// Returns false only when no update could be started without a WebException; any other
        /// exception is logged and still yields true, so Start does not count it as a connection
        /// error.
        /// </summary>
        private bool updateProduct(Product product)
        {
            try
            {
                // The |= keeps protocols already enabled for the process; if the runtime rejects
                // the value it throws NotSupportedException, which is ignored so the update still
                // runs.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; // must be set when using proxy via fiddler 
            }
            catch (NotSupportedException) { }

            // Stays true unless an update is actually started; a CheckUpdate result that is
            // neither DateTime nor UpdateInfoEventArgs also leaves it true, which leads to the
            // false return below.
            bool exceptionOccurred = true;
            try
            {
                LOG.Info("Starting update of " + product.Name + "...");

                AutoUpdater updater = new AutoUpdater();
                updater.Owner = owner;
                // getWorkDir can throw if the directory cannot be created; the outer catch then
                // logs the error and the method returns true.
                updater.PersistenceProvider = new JsonFilePersistenceProvider(Path.Combine(getWorkDir(), "skipVersion.dat"));
                // With the remind-later and skip buttons hidden, the user cannot defer this
                // version from the dialog.
                updater.ShowRemindLaterButton = false;
                updater.ShowSkipButton = false;
                updater.InstalledVersion = product.Version;
                // getTempDir returns null if the tmp folder could not be prepared.
                updater.DownloadPath = getTempDir();

                updater.EnableInstallationLog = LOG.IsLoggingEnabled();
                updater.LoggingPath = Path.Combine(getWorkDir(), "Log");
                // The loops below rely on CheckUpdate returning its result directly, since they
                // inspect that return value.
                updater.Synchronous = true;
                updater.AppTitle = product.Name;
                updater.Publisher = Aes.Decrypt("Mtlg1h58OwrmPIFBdLh2ETH/ncO5cdmvW6/6q12leXg=");
                // For blocking products, logResultAndExit ends the process when
                // ApplicationExitEvent fires, so the installer wait at the end is skipped for
                // them.
                updater.ExitAfterDownload = product.Blocking;

                if (updater.ExitAfterDownload)
                {
                    updater.ApplicationExitEvent += logResultAndExit;
                }

                // Holds the infos from URLs that answered with UpdateInfoEventArgs in AppCastURLs
                // order; on an empty list, AddFirst and AddLast place the item the same way.
                LinkedList<UpdateInfoEventArgs> updateInfosAvailable = new LinkedList<UpdateInfoEventArgs>();

                foreach (Uri appCastUrl in product.AppCastURLs)
                {
                    LOG.Info("Trying to use AppCastUrl: " + appCastUrl.AbsoluteUri);
                    try
                    {
                        // The proxy is resolved per URL, so each appcast host can get its own; it
                        // is null when NetworkSettings.Proxy is not set.
                        updater.Proxy = NetworkSettings.Proxy?.GetWebProxyInstance(appCastUrl.AbsoluteUri);
                        updater.Running = true;
                        updater.AppCastURL = appCastUrl.AbsoluteUri;
                        object updateInfo = updater.CheckUpdate(Assembly.GetEntryAssembly());

                        // A DateTime result goes straight to StartUpdate and ends the URL loop, so
                        // later URLs are not queried; infos collected from earlier URLs are still
                        // tried by the second loop.
                        if (updateInfo is DateTime)
                        {
                            updater.Running = updater.StartUpdate(updateInfo);
                            exceptionOccurred = false;
                            break;
                        }
                        else if (updateInfo is UpdateInfoEventArgs)
                        {
                            UpdateInfoEventArgs updateInfoArgs = updateInfo as UpdateInfoEventArgs;
                            if (updateInfoArgs.IsUpdateAvailable)
                            {
                                LOG.Info("Update available for product: " + product.Name + " version: " + updateInfoArgs.CurrentVersion);
                            }
                            else
                            {
                                LOG.Info("Installed version is up to date. No update available.");
                            }
                            if (updateInfosAvailable.Count == 0)
                            {
                                updateInfosAvailable.AddFirst(updateInfoArgs);
                            }
                            else
                            {
                                updateInfosAvailable.AddLast(updateInfoArgs);
                            }
                        }

                    }
                    catch (WebException e)
                    {
                        updater.Running = false;
                        LOG.Error("WebException: " + e.ToString());
                    }
                }

                // Tries the collected infos in order. The first StartUpdate that completes without
                // a WebException ends the loop, so this loop starts at most one update per
                // product.
                foreach (UpdateInfoEventArgs updateInfo in updateInfosAvailable)
                {                    
                    try
                    {
                        updater.Running = updater.StartUpdate(updateInfo);
                        // Only infos that report an available update set the flags; an up-to-date
                        // result still counts as success and stops the loop.
                        if (updateInfo.IsUpdateAvailable)
                        {
                            LOG.Info("Update succesfully ended.");
                            this.isAnyUpdateAvailableFlag = true;
                            // StartsWith here is case-sensitive, so a name such as "d.updater"
                            // does not set the flag.
                            if(product.Name.StartsWith("D.Updater"))
                            {
                                dUpdaterHasBeenUpdated = true;
                            }
                        }

                        exceptionOccurred = false;
                        break; // Do not continue with next AppCastURL even if any WeebException occurs.
                    }
                    catch (WebException e)
                    {
                        updater.Running = false;
                        LOG.Error("WebException: " + e.ToString());
                    }
                }

                if (exceptionOccurred)
                {
                    // All attempts to get update information from somewhere ended by WebException - update information are not available.
                    return false;
                }

                // Non-blocking products wait for the installer they launched, so the next
                // product's update begins only after it exits; the wait is skipped when
                // InstallerProcess is null.
                if (!updater.ExitAfterDownload && updater.InstallerProcess != null)
                {
                    LOG.Info("Waiting for installer process exit...");
                    updater.InstallerProcess.WaitForExit();
                }
            }
            catch (Exception e)
            {
                LOG.Error("An error occurred while checking for a software update 1: " + product.ToString() + " Exception: " + e?.ToString());
            }

            return true;
        }

        /// <summary>
        /// Only queries and never calls StartUpdate. Every appcast URL is tried without an early
        /// exit, and success means at least one URL returned UpdateInfoEventArgs. This updater has
        /// no owner, persistence, download path or logging settings. Exceptions other than
        /// WebException are logged and the method returns true.
        /// </summary>
        private bool checkUpdateProduct(Product product)
        {
            bool exceptionOccurred = true;
            try
            {
                LOG.Info("Starting checking for update of " + product.Name + "...");

                AutoUpdater updater = new AutoUpdater();
                updater.InstalledVersion = product.Version;

                updater.Synchronous = true;
                updater.AppTitle = product.Name;
                updater.ExitAfterDownload = product.Blocking;

                if (updater.ExitAfterDownload)
                {
                    updater.ApplicationExitEvent += logResultAndExit;
                }

                LinkedList<UpdateInfoEventArgs> updateInfosAvailable = new LinkedList<UpdateInfoEventArgs>();

                foreach (Uri appCastUrl in product.AppCastURLs)
                {
                    LOG.Info("Trying to use AppCastUrl: " + appCastUrl.AbsoluteUri);
                    try
                    {
                        updater.Proxy = NetworkSettings.Proxy?.GetWebProxyInstance(appCastUrl.AbsoluteUri);
                        updater.Running = true;
                        updater.AppCastURL = appCastUrl.AbsoluteUri;
                        object updateInfo = updater.CheckUpdate(Assembly.GetEntryAssembly());

                        if (updateInfo is UpdateInfoEventArgs)
                        {
                            UpdateInfoEventArgs updateInfoArgs = updateInfo as UpdateInfoEventArgs;
                            if (updateInfoArgs.IsUpdateAvailable)
                            {
                                LOG.Info("Update available for product: " + product.Name + " version: " + updateInfoArgs.CurrentVersion);
                                // This is the only place on the check path that sets the shared
                                // flag, and nothing clears it, so a later Start on the same
                                // instance sees it.
                                this.isAnyUpdateAvailableFlag = true;
                            }
                            else
                            {
                                LOG.Info("Installed version is up to date. No update available.");
                            }
                            exceptionOccurred = false;
                        }
                    }
                    catch (WebException e)
                    {
                        updater.Running = false;
                        LOG.Error("WebException: " + e.ToString());
                    }
                }

                if (exceptionOccurred)
                {
                    // All attempts to get update information from somewhere ended by WebException - update information are not available.
                    return false;
                }
            }
            catch (Exception e)
            {
                LOG.Error("An error occurred while checking for a software update 2: " + product.ToString() + " Exception: " + e?.ToString());
            }
            finally
            {
                // Runs on every exit path, including the early false return.
                LOG.Info("Checking for update of " + product.Name + " ended.");
            }
            return true;
        }

        private void Updater_CheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args.IsUpdateAvailable)
            {
                this.isAnyUpdateAvailableFlag = true;
            }
        }

        /// <summary>
        /// Uses exit code 0 whatever the result; Environment.Exit ends the process here, so finally
        /// blocks further up the stack, such as the one in Start, do not run.
        /// </summary>
        private void logResultAndExit()
        {
            LOG.Info("Exiting DUpdater after download...");
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Per-user folder under LocalApplicationData that holds the skip-version file, the
        /// installation logs and the tmp download folder; it is created on first use.
        /// </summary>
        private static string getWorkDir()
        {
            string workDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Lorbenia",
                        "DUpdater");
            if (!Directory.Exists(workDir))
            {
                // This may throw UnauthorizedAccessException.
                Directory.CreateDirectory(workDir);
            }
            return workDir;
        }

        /// <summary>
        /// Deletes and recreates tmp so each product's download starts in an empty folder; if the
        /// delete fails part-way, the folder is reused with whatever is left in it. Any other
        /// failure is logged and the method returns null.
        /// </summary>
        private string getTempDir()
        {
            try {
                string tempDir = Path.Combine(getWorkDir(), "tmp");

                if (Directory.Exists(tempDir))
                {
                    try
                    {
                        Directory.Delete(tempDir, true);
                    }
                    catch { } // Ignore any exception - files may still be in use.
                }

                // Checked again because the delete above may have failed and left the folder in
                // place.
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }

                return tempDir;
            }
            catch (Exception e)
            {
                LOG.Error("An error occurred while creating temporary directory: " + e?.ToString());
                return null;
            }
        }

        /// <summary>
        /// Looks up each configured product by DisplayName in four uninstall views: 32-bit machine,
        /// 32-bit user and, on a 64-bit OS, 64-bit machine and user. The result keeps configuration
        /// order and holds only products whose Language equals the preferred language, ignoring
        /// case.
        /// </summary>
        private List<Product> getInstalledApplications(List<Product> products, string prefferedLanguage)
        {
            List<Product> installed = new List<Product>();

            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            foreach (Product product in products)
            {
                // An exception in any view, such as a missing machine key or a DisplayVersion that
                // is absent or that Version cannot parse, skips the remaining views for this
                // product only; a product already added stays in the list.
                try
                {
                    //Native 32-bit
                    using (RegistryKey localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        using (RegistryKey rk = localMachine32.OpenSubKey(uninstall))
                        {
                            foreach (String skName in rk.GetSubKeyNames())
                            {
                                using (RegistryKey sk = rk.OpenSubKey(skName))
                                {
                                    // DisplayName must match exactly; the first matching subkey
                                    // ends the scan of this view.
                                    if (sk.GetValue("DisplayName")?.ToString() == product.Name)
                                    {
                                        // Version parses strings such as "2.4.1" into 2.4.1. Each
                                        // view that matches overwrites Version, so the last
                                        // matching view wins even after the product was added, and
                                        // Version is set even when the language does not match.
                                        product.Version = new Version(sk.GetValue("DisplayVersion").ToString());
                                        // Contains keeps a product found in several views from
                                        // being listed twice.
                                        if (prefferedLanguage.ToLower() == product.Language.ToLower() && !installed.Contains(product))
                                        {
                                            installed.Add(product);
                                            LOG.Info("\t" + product);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    //Native 32-bit (user)
                    using (RegistryKey currentUser32 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                    {
                        using (RegistryKey rk = currentUser32.OpenSubKey(uninstall))
                        {
                            // The user hive may lack the uninstall key; a null key then yields an
                            // empty list of names instead of throwing.
                            foreach (String skName in rk?.GetSubKeyNames() ?? new string[0])
                            {
                                using (RegistryKey sk = rk.OpenSubKey(skName))
                                {
                                    if (sk.GetValue("DisplayName")?.ToString() == product.Name)
                                    {
                                        product.Version = new Version(sk.GetValue("DisplayVersion").ToString());
                                        if (prefferedLanguage.ToLower() == product.Language.ToLower() && !installed.Contains(product))
                                        {
                                            installed.Add(product);
                                            LOG.Info("\t" + product);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // On a 32-bit OS, only the two 32-bit views are read.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        //Foreign 64-bit (localmachine)
                        //Very few applications uses this, but still it should be checked before we 
                        //conclude an application is not installed
                        using (RegistryKey localMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            using (RegistryKey rk = localMachine64.OpenSubKey(uninstall))
                            {
                                foreach (String skName in rk.GetSubKeyNames())
                                {
                                    using (RegistryKey sk = rk.OpenSubKey(skName))
                                    {
                                        if (sk.GetValue("DisplayName")?.ToString() == product.Name)
                                        {
                                            product.Version = new Version(sk.GetValue("DisplayVersion").ToString());
                                            if (prefferedLanguage.ToLower() == product.Language.ToLower() && !installed.Contains(product))
                                            {
                                                installed.Add(product);
                                                LOG.Info("\t" + product);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        //Foreign 64 bit (user)
                        using (RegistryKey currentUser64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                        {
                            using (RegistryKey rk = currentUser64.OpenSubKey(uninstall))
                            {
                                foreach (String skName in rk?.GetSubKeyNames() ?? new string[0])
                                {
                                    using (RegistryKey sk = rk.OpenSubKey(skName))
                                    {
                                        if (sk.GetValue("DisplayName")?.ToString() == product.Name)
                                        {
                                            product.Version = new Version(sk.GetValue("DisplayVersion").ToString());
                                            if (prefferedLanguage.ToLower() == product.Language.ToLower() && !installed.Contains(product))
                                            {
                                                installed.Add(product);
                                                LOG.Info("\t" + product);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LOG.Error("An error occurred while reading installed applications: " + "Product: " + product.ToString() + System.Environment.NewLine + "Exception: " + e?.ToString());
                }
            }

            // Products not found in any view, or that failed in the first view read, are simply
            // absent, so callers get an empty list rather than an error.
            return installed;
        }

        private string getLanguageCode(byte[] langCodeValue)
        {
            if (langCodeValue != null)
            {
                int id = BitConverter.ToInt32(langCodeValue, 0);
                return CultureInfo.GetCultureInfo(id)?.Parent.ToString().ToLower();
            }
            return null;
        }

        private static string arrayToString(string[] array)
        {
            if (array == null || array.Length == 0)
            {
                return "[null]";
            }
            return string.Join(" ", array);
        }
    }
}
