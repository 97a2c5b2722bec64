/*
 * Entry point of a single-instance updater. Only the process that gets the named mutex goes on;
 * any later copy leaves Main without doing anything. It sets two localization readers from the
 * configured language, then acts on the arguments: "-s" or "/s" opens the settings dialog, "-chk"
 * or "/chk" runs an update check, and no arguments runs the update manager. StartUpdateManager
 * first aligns the scheduled task's interval with the configuration, then makes up to five update
 * attempts, asking the user after each error whether to try again. Exceptions that escape Main are
 * logged, not rethrown.
 */
using Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF;
using Lorbenia.Beldebex.DUpdater.Utils;
using System;
using System.Threading;
using System.Windows;

namespace Lorbenia.Beldebex.DUpdater
{
    public class Program
    {
        /// <summary>
        /// The mutex asks for initial ownership and is never released, so it stays held until the
        /// process exits. While another process holds the name, the zero-timeout wait in Main fails
        /// at once.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{B831A2B6-EBCC-41CA-B9D7-3D54EFB4A044}");
        private static ILogger LOG = LoggerFactory.GetLogger(typeof(Program).FullName);

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // A zero timeout means this check never blocks; a second instance simply falls
                // through and ends.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    if (args.Length > 0)
                    {
                        // Only the first argument is logged, although the loop below handles every
                        // argument.
                        LOG.Info("----- D.Updater started with argument " + args[0] + " -----");
                    }
                    else
                    {
                        LOG.Info("----- D.Updater started -----");
                    }
                    // Two separate LanguageReader classes are set from the same configured value.
                    // Each must be set before any window asks it for strings.
                    LanguageReader.SupportedLanguages language;
                    LanguageReader.ParseLanguage(ConfigReader.CurrentLanguage, out language);
                    LanguageReader.SetLanguage(language);

                    Lorbenia.Commons.Localization.LanguageReader.SupportedLanguages lang;
                    Lorbenia.Commons.Localization.LanguageReader.ParseLanguage(ConfigReader.CurrentLanguage, out lang);
                    Lorbenia.Commons.Localization.LanguageReader.SetLanguage(lang);

                    if (args != null && args.Length > 0)
                    {
                        // Arguments are matched case-insensitively and handled in order, so "-s
                        // -chk" shows settings first and then checks. Unknown arguments are
                        // ignored, and if every argument is unknown, nothing runs at all.
                        foreach (string item in args)
                        {
                            switch (item.ToLower())
                            {
                                case "/s":
                                case "-s":
                                    showSettingsWindow();
                                    break;
                                case "/chk":
                                case "-chk":
                                    CheckForUpdatesAvailability();
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        StartUpdateManager();
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Unexpected exception: " + ex.ToString());
            }
        }

        private static void showSettingsWindow()
        {
            SettingsWindow sw = new SettingsWindow(true);
            sw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            sw.ShowInTaskbar = true;
            sw.ShowDialog();
        }

        /// <summary>
        /// A non-null owner means the call comes from an open window. In that case isExitRequested
        /// starts true, so a result of "no update available" is shown to the user instead of being
        /// skipped silently.
        /// </summary>
        internal static void StartUpdateManager(Window owner = null)
        {
            UpdateManager updateManager = new UpdateManager(owner);
            bool error;
            string message;
            bool isExitRequested = (owner != null);

            checkAndRefreshTaskScheduler();

            // At most five attempts are made. The loop ends early on success or when the user
            // declines to retry.
            for (int i = 0; i < 5; i++)
            {
                updateManager.Start(out error, out message);

                if (owner != null)
                    Tools.CloseSplashWpf();

                if (!error)
                {
                    // Returns silently unless a report was requested and nothing is available. For
                    // example, with no owner, a first-attempt success returns at once; but after a
                    // failure, a retry the user accepts, and a second success with no updates, the
                    // popup below is shown.
                    if (!(isExitRequested && !updateManager.IsAnyUpdateAvailable))
                        return;

                    ResultWindow popup = new ResultWindow();
                    popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    popup.ShowInTaskbar = true;
                    popup.Success = true;
                    popup.Caption = LanguageReader.GetString("Program.Code.CheckForUpdates");
                    popup.DescriptionRegular = LanguageReader.GetString("Program.Code.UpdateUnavailableDescriptionRegular");
                    popup.DescriptionBold = LanguageReader.GetString("Program.Code.UpdateUnavailableDescriptionBold");
                    if (owner != null)
                    {
                        popup.Owner = owner;
                        popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        popup.ShowInTaskbar = false;
                    }
                    else
                    {
                        popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        popup.ShowInTaskbar = true;
                    }

                    popup.ShowDialog();
                    return;
                }
                else
                {
                    MessageErrorYesNo meyn = new MessageErrorYesNo(message, "");
                    if (owner != null)
                    {
                        meyn.Owner = owner;
                        meyn.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        meyn.ShowInTaskbar = false;
                    }
                    else
                    {
                        meyn.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        meyn.ShowInTaskbar = true;
                    }

                    bool? showNextMsg = meyn.ShowDialog();
                    // A closed dialog (null) or a "no" (false) stops retrying. A "yes" sets
                    // isExitRequested, so a later success with no updates is reported to the user.
                    if (!showNextMsg.HasValue || !showNextMsg.Value)
                        break;

                    isExitRequested = true;
                }
            }
        }

        internal static void CheckForUpdatesAvailability()
        {
            // This blocks the calling thread for five seconds before the check begins.
            Thread.Sleep(5000);

            UpdateManager updateManager = new UpdateManager();
            // If CheckForUpdates returns false, no window is shown.
            if (updateManager.CheckForUpdates())
            {
                ResultWindow popup = new ResultWindow();
                popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                popup.ShowInTaskbar = true;
                // Success means nothing is available to install. Otherwise only the bold text is
                // set, using the key named Error, and the regular text stays unset.
                popup.Success = !updateManager.IsAnyUpdateAvailable;
                popup.Caption = LanguageReader.GetString("Program.Code.CheckForUpdatesAvailabilityCaption");
                if (popup.Success)
                {
                    popup.DescriptionRegular = LanguageReader.GetString("Program.Code.CheckForUpdatesAvailabilitySuccessRegular");
                    popup.DescriptionBold = LanguageReader.GetString("Program.Code.CheckForUpdatesAvailabilitySuccessBold");
                }
                else
                {
                    popup.DescriptionBold = LanguageReader.GetString("Program.Code.CheckForUpdatesAvailabilityError");
                }
                popup.ShowDialog();
            }
        }

        /// <summary>
        /// Only the interval kind is compared with the configuration. A task whose day or time
        /// differs from the configuration but whose interval matches is left unchanged. If the
        /// scheduler is unavailable, the task can't be read, or an exception is thrown, the task is
        /// left as it is, and the update run goes on.
        /// </summary>
        private static void checkAndRefreshTaskScheduler()
        {
            try
            {
                WinTaskSchedulerUtil.Interval interval;
                DayOfWeek day;
                TimeSpan time;
                Exception exception;
                if (WinTaskSchedulerUtil.IsSchedulerUtilAvailable())
                {
                    if (WinTaskSchedulerUtil.GetTaskInterval(out interval, out day, out time, out exception))
                    {
                        if (interval != ConfigReader.CurrentInterval.Interval)
                        {
                            WinTaskSchedulerUtil.SetTaskInterval(
                                ConfigReader.CurrentInterval.Interval,
                                ConfigReader.CurrentInterval.Day,
                                ConfigReader.CurrentInterval.Time,
                                out exception);
                        }
                    }
                }
            }
            catch
            { }
        }
    }
}
