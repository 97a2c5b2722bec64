using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// Checks one product's appcast and leads the user through its update. It keeps no field of a
    /// WPF type (Owner is the owner Window held as an object), so the class loads without WPF.
    /// </summary>
    internal class AutoUpdater
    {
        private Timer remindLaterTimer;

        /// <summary>
        /// The Window that owns the update form, or null.
        /// </summary>
        public object Owner { get; set; }
        public IPersistenceProvider PersistenceProvider { get; set; }
        public bool ShowRemindLaterButton { get; set; } = true;
        public bool ShowSkipButton { get; set; } = true;
        /// <summary>
        /// The version to compare with; the checked assembly's version when none is set.
        /// </summary>
        public Version InstalledVersion { get; set; }
        public string DownloadPath { get; set; }
        public bool EnableInstallationLog { get; set; }
        public string LoggingPath { get; set; }
        /// <summary>
        /// Shows the update form modally, so StartUpdate returns once the user has decided.
        /// </summary>
        public bool Synchronous { get; set; }
        public string AppTitle { get; set; }
        /// <summary>
        /// The distinguished name that the installer's signing certificate must carry.
        /// </summary>
        public string Publisher { get; set; }
        public bool ExitAfterDownload { get; set; }
        /// <summary>
        /// Raised when ExitAfterDownload is set and the installer has been started.
        /// </summary>
        public event Action ApplicationExitEvent;
        public IWebProxy Proxy { get; set; }
        public bool Running { get; set; }
        public string AppCastURL { get; set; }
        public Process InstallerProcess { get; private set; }

        /// <summary>
        /// Mandatory and UpdateMode come from the appcast that CheckUpdate read.
        /// </summary>
        public bool Mandatory { get; set; }
        public Mode UpdateMode { get; set; }
        public bool OpenDownloadPage { get; set; }
        public bool LetUserSelectRemindLater { get; set; } = true;
        public RemindLaterFormat RemindLaterTimeSpan { get; set; } = RemindLaterFormat.Days;
        public int RemindLaterAt { get; set; } = 2;
        public bool RunUpdateAsAdmin { get; set; } = true;
        public IAuthenticationX BasicAuthDownloadX { get; set; }

        /// <summary>
        /// Gives the remind-later time when one is still ahead; else downloads the appcast at
        /// AppCastURL and gives its UpdateInfoEventArgs. A failed download throws WebException.
        /// </summary>
        public object CheckUpdate(Assembly mainAssembly)
        {
            DateTime? remindLaterAt = PersistenceProvider?.GetRemindLater();
            if (remindLaterAt.HasValue && remindLaterAt.Value > DateTime.Now)
                return remindLaterAt.Value;

            if (InstalledVersion == null)
                InstalledVersion = mainAssembly.GetName().Version;

            UpdateInfoEventArgs args;
            using (MyWebClient webClient = new MyWebClient())
            {
                if (Proxy != null)
                    webClient.Proxy = Proxy;
                // Read as bytes, so that the XML declaration decides the encoding.
                using (MemoryStream appCast = new MemoryStream(webClient.DownloadData(AppCastURL)))
                    args = (UpdateInfoEventArgs)new XmlSerializer(typeof(UpdateInfoEventArgs)).Deserialize(appCast);
            }

            Version currentVersion = new Version(args.CurrentVersion);
            args.InstalledVersion = InstalledVersion;
            args.IsUpdateAvailable = currentVersion > InstalledVersion && currentVersion != PersistenceProvider?.GetSkippedVersion();
            Mandatory = args.Mandatory?.Value ?? false;
            UpdateMode = args.Mandatory?.UpdateMode ?? Mode.Normal;
            return args;
        }

        /// <summary>
        /// Arms the timer for a remind-later time, or shows the update form for an available
        /// update. Returns whether the update is still running.
        /// </summary>
        public bool StartUpdate(object updateInfo)
        {
            if (updateInfo is DateTime)
            {
                SetTimer((DateTime)updateInfo);
                return false;
            }

            UpdateInfoEventArgs args = updateInfo as UpdateInfoEventArgs;
            if (args == null || !args.IsUpdateAvailable)
                return false;

            UpdateFormWPF updateForm = new UpdateFormWPF(args, this) { Owner = Owner as Window };
            if (Synchronous)
            {
                updateForm.ShowDialog();
                return false;
            }
            updateForm.Show();
            return true;
        }

        /// <summary>
        /// Shows the download dialog, which downloads, checks and starts the installer. Returns
        /// whether the installer was started.
        /// </summary>
        public bool DownloadUpdate(UpdateInfoEventArgs args, object owner)
        {
            DownloadUpdateDialogWPF downloadDialog = new DownloadUpdateDialogWPF(args, this) { Owner = owner as Window };
            downloadDialog.ShowDialog();
            InstallerProcess = downloadDialog.InstallerProcess;
            if (InstallerProcess == null)
                return false;
            if (ExitAfterDownload)
                ApplicationExitEvent?.Invoke();
            return true;
        }

        /// <summary>
        /// At the given time, checks again and starts the update on the calling UI thread.
        /// </summary>
        public void SetTimer(DateTime remindLater)
        {
            TimeSpan dueTime = remindLater > DateTime.Now ? remindLater - DateTime.Now : TimeSpan.Zero;
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            remindLaterTimer?.Dispose();
            remindLaterTimer = new Timer(state => dispatcher.BeginInvoke(new Action(checkAndStartUpdate)), null, dueTime, Timeout.InfiniteTimeSpan);
        }

        public MyWebClientX GetWebClientX(Uri uri, IAuthenticationX basicAuthentication)
        {
            MyWebClientX webClient = new MyWebClientX();
            if (Proxy != null)
                webClient.Proxy = Proxy;
            basicAuthentication?.Apply(ref webClient);
            return webClient;
        }

        private void checkAndStartUpdate()
        {
            try
            {
                Running = true;
                Running = StartUpdate(CheckUpdate(Assembly.GetEntryAssembly()));
            }
            catch (WebException)
            {
                Running = false;
            }
        }
    }
}
