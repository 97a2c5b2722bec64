/*
 * Downloads an update into a temporary file, checks it, moves it to its final name and starts it
 * as an installer, while a WPF dialog shows progress. The Loaded handler starts an asynchronous
 * download on the web client supplied by the AutoUpdater instance. The progress and completion
 * callbacks then update the UI through the Dispatcher. On completion the file is checked against
 * an optional checksum, its embedded signature and an optional publisher name. It is then started
 * directly, through an extracted runpackage.exe for .exe files, or through msiexec for .msi files.
 * DialogResult is true only when the installer process was started.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using AutoUpdaterDotNET;
using Lorbenia.Beldebex.DUpdater.Properties;
using Lorbenia.Beldebex.DUpdater.Security.WinTrust;
using Lorbenia.Beldebex.DUpdater.Utils;

namespace Lorbenia.Beldebex.DUpdater.AutoUpdaterDotNET.WPF
{
  public partial class DownloadUpdateDialogWPF : Window
  {
    /// <summary>
    /// Supplies the download URL, checksum and installer arguments; the AutoUpdater instance below
    /// supplies paths, flags and the web client.
    /// </summary>
    private readonly UpdateInfoEventArgs _args;
    /// <summary>
    /// Target of the download until the completion handler moves it to its final name.
    /// </summary>
    private string _tempFile;
    private MyWebClientX _webClient;
    /// <summary>
    /// Stays DateTime.MinValue until the first progress event sets it as the baseline for the speed
    /// figure.
    /// </summary>
    private DateTime _startedAt;
    private AutoUpdater _autoUpdaterInstance;
    /// <summary>
    /// Set only when Process.Start succeeds in the completion handler.
    /// </summary>
    internal Process InstallerProcess;

    private ILogger LOG = LoggerFactory.GetLogger(typeof (DownloadUpdateDialogWPF).FullName);

    internal DownloadUpdateDialogWPF(UpdateInfoEventArgs args, AutoUpdater autoUpdaterInstance)
    {
      InitializeComponent();
      setText();
      _args = args;
      _autoUpdaterInstance = autoUpdaterInstance;

      // A mandatory forced download drops the title bar, so the window has no caption close
      // button; the closing handler also refuses Alt+F4 in this mode.
      if (_autoUpdaterInstance.Mandatory && _autoUpdaterInstance.UpdateMode == Mode.ForcedDownload)
        WindowStyle = WindowStyle.None;
    }
    /// <summary>
    /// Loads the localized title and label text; the label text also becomes the window's
    /// automation name.
    /// </summary>
    private void setText()
    {
      this.Title = LanguageReader.GetString("DownloadUpdateDialogWPF.Title");
      labelInformation.Content = LanguageReader.GetString("DownloadUpdateDialogWPF.labelInformation.Content");
      AutomationProperties.SetName(this, LanguageReader.GetString("DownloadUpdateDialogWPF.labelInformation.Content"));
    }

    /// <summary>
    /// Runs on Loaded. The target is a system temp file, or a GUID-named .tmp inside DownloadPath,
    /// creating that folder when it is missing. Handlers are attached before DownloadFileAsync so
    /// that no early event is lost.
    /// </summary>
    private void DownloadUpdateDialogLoad(object sender, RoutedEventArgs e)
    {
      LOG.Info("Downloading update from '" + _args.DownloadURL + "'...");
      Uri uri = new Uri(_args.DownloadURL);
      _webClient = _autoUpdaterInstance.GetWebClientX(uri, _autoUpdaterInstance.BasicAuthDownloadX);
      if (string.IsNullOrEmpty(_autoUpdaterInstance.DownloadPath))
      {
        _tempFile = System.IO.Path.GetTempFileName();
      }
      else
      {
        _tempFile = System.IO.Path.Combine(_autoUpdaterInstance.DownloadPath, Guid.NewGuid().ToString() + ".tmp");
        if (!Directory.Exists(_autoUpdaterInstance.DownloadPath))
          Directory.CreateDirectory(_autoUpdaterInstance.DownloadPath);
      }
      _webClient.DownloadProgressChanged += OnDownloadProgressChanged;
      _webClient.DownloadFileCompleted += WebClientOnDownloadFileCompleted;
      _webClient.DownloadFileAsync(uri.AbsoluteUri, _tempFile, null);
    }
    /// <summary>
    /// Speed is total bytes over whole seconds since the first event: 3,145,728 bytes after 2 s
    /// shows 1.5 MB/s. It is skipped on the first event and while under a second has passed, which
    /// avoids division by zero.
    /// </summary>
    private void OnDownloadProgressChanged(object sender, FileDownloadProgressChangedEventArgs e)
    {
      if (_startedAt == DateTime.MinValue)
      {
        _startedAt = DateTime.Now;        
      }
      else
      {
        long seconds = (long) (DateTime.Now - _startedAt).TotalSeconds;
        if (seconds > 0L)
        {
          long bytesPerSecond = e.BytesReceived/seconds;
          this.Dispatcher.Invoke(new Action(() =>
          {
            labelInformation.Content = string.Format(LanguageReader.GetString("DownloadUpdateDialogWPF.Code.Downloading") + " {0}/s",
                       BytesToString(bytesPerSecond));
          }));
        }
      }
      // Size and percentage are updated on every event through Dispatcher.Invoke, since controls
      // can only be touched on the UI thread.
      this.Dispatcher.Invoke(new Action(() =>
      {
        labelSize.Content = BytesToString(e.BytesReceived) + " / " + BytesToString(e.TotalBytesToReceive);
        progressBar.Value = e.ProgressPercentage;
      }));
    }
    /// <summary>
    /// A cancelled download returns before the try block, so the window is neither closed nor given
    /// a result here; the closing handler deals with that case.
    /// </summary>
    private void WebClientOnDownloadFileCompleted(object sender, FileDownloadCompletedEventArgs e)
    {
      if (e.Cancelled)
        return;
      try
      {
        // Rethrows the transfer error so that it reaches the matching catch block below.
        if (e.ErrorMessage != null)
          throw e.ErrorMessage;
        // A checksum mismatch or unknown algorithm throws a plain Exception, which lands in the
        // generic catch.
        if (_args.CheckSum != null)
          CompareChecksum(_tempFile, _args.CheckSum);
        // The name comes from the Content-Disposition header when it has one; GetFileName strips
        // any directory parts from it. Otherwise the last segment of the response URI path is
        // used, so a URI ending in /files/setup.msi gives setup.msi.
        ContentDisposition contentDisposition = null;
        if (_webClient.ResponseHeaders["Content-Disposition"] != null)
          contentDisposition = new ContentDisposition(_webClient.ResponseHeaders["Content-Disposition"]);
        string fileName = string.IsNullOrEmpty(contentDisposition?.FileName) ? null : System.IO.Path.GetFileName(contentDisposition.FileName);
        if (string.IsNullOrEmpty(fileName))
          fileName = System.IO.Path.GetFileName(_webClient.ResponseUri.LocalPath);
        // Moved into DownloadPath or the system temp folder, replacing any existing file of the
        // same name.
        string filePath = System.IO.Path.Combine(string.IsNullOrEmpty(_autoUpdaterInstance.DownloadPath) ? System.IO.Path.GetTempPath() : _autoUpdaterInstance.DownloadPath, fileName);
        if (System.IO.File.Exists(filePath))
          System.IO.File.Delete(filePath);
        System.IO.File.Move(_tempFile, filePath);
        var fileLength = new FileInfo(filePath).Length;
        LOG.Info($"Update downloaded ({BytesToString(fileLength)}).");
        this.Dispatcher.Invoke(new Action(() =>
        {
          labelInformation.Content = LanguageReader.GetString("DownloadUpdateDialogWPF.Code.PublisherAndSignatureValidation");
        }));
        // The half-second pause keeps the validation message on screen before verification runs.
        Thread.Sleep(500);
        // The embedded signature check must pass. When Publisher is set, the signer subject must
        // also match it. Either failure raises a MessageException, which shows the manual-download
        // window.
        if (!WinTrust.VerifyEmbeddedSignature(filePath)
          || _autoUpdaterInstance.Publisher != null && !verifyFilePublisher(filePath, _autoUpdaterInstance.Publisher))
        {
          LOG.Error("Update file signature or publisher is not valid.", null);
          throw new MessageException(string.Format(LanguageReader.GetString("DownloadUpdateDialogWPF.Code.InvalidSignatureOrPublisher"), System.IO.Path.GetFileName(filePath)));
        }
        // Replaces %path% in the installer arguments with the folder of the running executable.
        string installerArgs = null;
        if (!string.IsNullOrEmpty(_args.InstallerArgs))
          installerArgs = _args.InstallerArgs.Replace("%path%", System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
        ProcessStartInfo processStartInfo = new ProcessStartInfo()
        {
          FileName = filePath,
          UseShellExecute = true,
          Arguments = installerArgs
        };
        // Files that are neither .exe nor .msi keep the first ProcessStartInfo and are opened
        // through the shell.
        string extension = System.IO.Path.GetExtension(filePath);
        if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
          // An .exe is started through runpackage.exe, written beside the download together with
          // Lorbenia.Commons.UI.dll.
          string runPackagePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), "runpackage.exe");
          System.IO.File.WriteAllBytes(runPackagePath, Lorbenia.Beldebex.DUpdater.Properties.Resources.runpackage);
          System.IO.File.WriteAllBytes(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), "Lorbenia.Commons.UI.dll"), Lorbenia.Beldebex.DUpdater.Properties.Resources.Lorbenia_Commons_UI);
          // runpackage.exe gets the quoted installer path and its arguments first, then optional
          // /log and fixed /productname, /lang and /downloadurl switches.
          string arguments = "\"" + filePath + "\" " + installerArgs;
          if (_autoUpdaterInstance.EnableInstallationLog && Directory.Exists(_autoUpdaterInstance.LoggingPath))
            arguments = arguments + " /log \"" + System.IO.Path.Combine(_autoUpdaterInstance.LoggingPath, "dsuite.log") + "\"";
          arguments = arguments + " /productname:\"" + _autoUpdaterInstance.AppTitle + "\"";
          arguments = arguments + " /lang:" + LanguageReader.CurrentLanguage;
          arguments = arguments + " /downloadurl:" + _args.DownloadURL;

          LOG.Info("Starting install process: FileName: '" + runPackagePath + "' Arguments: '" + arguments + "'");
          processStartInfo = new ProcessStartInfo()
          {
            FileName = runPackagePath,
            UseShellExecute = true,
            Arguments = arguments
          };
        }
        else if (extension.Equals(".msi", StringComparison.OrdinalIgnoreCase))
        {
          // With logging enabled and LoggingPath present, /L*V writes a verbose log named after
          // the package, e.g. setup.msi logs to setup.log.
          processStartInfo = new ProcessStartInfo()
          {
            FileName = "msiexec",
            Arguments = "/i \"" + filePath + "\""
          };
          if (!string.IsNullOrEmpty(installerArgs))
            processStartInfo.Arguments = processStartInfo.Arguments + " " + installerArgs;
          if (_autoUpdaterInstance.EnableInstallationLog && Directory.Exists(_autoUpdaterInstance.LoggingPath))
            processStartInfo.Arguments = processStartInfo.Arguments + " /L*V \"" + System.IO.Path.Combine(_autoUpdaterInstance.LoggingPath, System.IO.Path.GetFileNameWithoutExtension(filePath) + ".log") + "\"";
          LOG.Info("Starting install process: FileName: 'msiexec' Arguments: '" + processStartInfo.Arguments + "'");
        } 
        // Applies to whichever of the three start infos was chosen.
        if (_autoUpdaterInstance.RunUpdateAsAdmin)
          processStartInfo.Verb = "runas";
        try
        {
          InstallerProcess = Process.Start(processStartInfo);
        }
        catch (Win32Exception ex)
        {
          // Native code 1223 ends the dialog with a false result and no message. Any other code is
          // rethrown and reaches the generic catch below.
          if (ex.NativeErrorCode == 1223)
          {
            this.Dispatcher.Invoke(new Action(() =>
            {
              DialogResult = false;
            }));
            _webClient = null;
            return;
          }
          else
            throw;
        }
        this.Dispatcher.Invoke(new Action(() =>
        {
          DialogResult = true;
        }));
      }
      catch (MessageException ex)
      {
        // Signature or publisher failures show a result window offering the download URL for a
        // manual download.
        LOG.Error("Message: " + ex.Message, null);
        this.Dispatcher.Invoke(new Action(() =>
        {
          ResultWindow resultWindow = new ResultWindow();
          if (Owner != null) resultWindow.Owner = Owner;
          resultWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
          resultWindow.ShowInTaskbar = false;
          resultWindow.Success = false;
          resultWindow.Caption = LanguageReader.GetString("DownloadUpdateDialogWPF.Title");
          resultWindow.DescriptionBold = ex.Message;
          resultWindow.ShowManualDownloadInstructions = true;
          resultWindow.DownloadUrl = _args.DownloadURL;

          resultWindow.ShowDialog();
          DialogResult = false;
        }));
        _webClient = null;
      }
      catch (WebException ex)
      {
        // Web errors show a generic download error without manual-download instructions.
        LOG.Error("WebException: " + ex.ToString(), null);
        this.Dispatcher.Invoke(new Action(() =>
        {
          ResultWindow resultWindow = new ResultWindow();
          if (Owner != null) resultWindow.Owner = Owner;
          resultWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
          resultWindow.ShowInTaskbar = false;
          resultWindow.Success = false;
          resultWindow.Caption = LanguageReader.GetString("DownloadUpdateDialogWPF.Title");
          resultWindow.DescriptionBold =LanguageReader.GetString("DownloadUpdateDialogWPF.Code.DownloadError");
          resultWindow.ShowManualDownloadInstructions = false;
          resultWindow.ShowDialog();
          DialogResult = false;
        }));
        _webClient = null;
      }
      catch (Exception ex)
      {
        // Covers checksum failures, rethrown Win32 errors and anything else, and shows the full
        // exception text.
        LOG.Error("UnexpectedException: " + ex.ToString(), null);
        this.Dispatcher.Invoke(new Action(() =>
        {
          new Message(Message.MessageType.Error)
          {
            Owner = this,
            MessageDescription = LanguageReader.GetString("ProxySettingsForm.Code.UnexpectedError"),
            MessageDetail = ex.ToString()
          }.ShowDialog();
          DialogResult = false;
        }));
        _webClient = null;
      }
      finally
      {
        // The closing handler is removed first, so this Close skips the abort prompt and the
        // Alt+F4 block.
        this.Dispatcher.Invoke(new Action(() =>
        {
          Closing -= DownloadUpdateDialog_WindowClosing;
        }));
        this.Dispatcher.Invoke(new Action(() =>
        {
          Close();
        }));
      }
    }
    /// <summary>
    /// Each RDN of the expected publisher must match some subject RDN with the same key and the
    /// same normalized value. Extra subject parts are allowed, so "CN=Example" matches the subject
    /// "CN=Example, O=Other".
    /// </summary>
    private bool verifyFilePublisher(string filePath, string publisher)
    {
      // Verify the file publisher.
      X509Certificate certificate = X509Certificate.CreateFromSignedFile(filePath);
      if (certificate == null)
      {
        LOG.Error("verifyFilePublisher: cert is null.", null);
        return false;
      }

      // Format(true) puts each RDN on its own line, so splitting on NewLine gives one key=value
      // part per element.
      List<string> certPublisherParts = new List<string>(new X500DistinguishedName(certificate.Subject).Format(true).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
      foreach (string publisherPart in new X500DistinguishedName(publisher).Format(true).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
      {
        var publisherPartKeyValue = parseDnPart(publisherPart);
        // Matching on key plus '=' keeps C from matching CN parts.
        var certGroup  = certPublisherParts.Where(x => x.ToLower().StartsWith(publisherPartKeyValue.Item1 + "="));

        bool found = false;
        foreach (var cert in certGroup)
        {
          var certPart = parseDnPart(cert);
          if (certPart.Item2 == publisherPartKeyValue.Item2)
          {
            found = true;
            break;
          }
        }

        if (!found)
        {
          LOG.Error("verifyFilePublisher: publisher is not valid. Cert.Subject: '" + certificate.Subject + "' Cert.Issuer: '" + certificate.Issuer + "' ", null);
          return false;
        }
      }

      return true;
    }
    /// <summary>
    /// Splits at the first '=' and lowercases both sides; the value also loses quotes and spaces,
    /// so O="Example Corp" gives (o, examplecorp). A part without '=' makes Substring throw.
    /// </summary>
    private static Tuple<string, string> parseDnPart(string dnPart)
    {
      var name = dnPart.Substring(0, dnPart.IndexOf('=')).ToLower();
      var val = dnPart.Substring(dnPart.IndexOf('=') + 1).ToLower();
      val = val.Replace("\"", "");
      val = val.Replace(" ", "");
      return Tuple.Create(name,val);
    }
    /// <summary>
    /// The unit index is floor(log base 1024) of the absolute count, and the value is rounded to
    /// one decimal in invariant culture: 1536 gives index 1 and "1.5 KB". Zero returns "0B" with no
    /// space; negative counts keep their sign.
    /// </summary>
    private static string BytesToString(long byteCount)
    {
      string[] suffixes = new string[]
      {
        "B",
        "KB",
        "MB",
        "GB",
        "TB",
        "PB",
        "EB"
      };
      if (byteCount == 0L)
        return "0" + suffixes[0];
      long absoluteByteCount = Math.Abs(byteCount);
      int index = Convert.ToInt32(Math.Floor(Math.Log(absoluteByteCount, 1024.0)));
      double number = Math.Round(absoluteByteCount / Math.Pow(1024.0, index), 1);
      return (Math.Sign(byteCount) * number).ToString(CultureInfo.InvariantCulture) + " " + suffixes[index];
    }
    /// <summary>
    /// Hashes the file with the named algorithm, or MD5 when none is named. A null result from
    /// HashAlgorithm.Create is reported as an unsupported algorithm.
    /// </summary>
    private static void CompareChecksum(string fileName, CheckSum checksum)
    {
      using (HashAlgorithm hashAlgorithm = HashAlgorithm.Create(string.IsNullOrEmpty(checksum.HashingAlgorithm) ? "MD5" : checksum.HashingAlgorithm))
      {
        using (FileStream inputStream = File.OpenRead(fileName))
        {
          if (hashAlgorithm != null)
          {
            // BitConverter gives dash-separated uppercase hex, so the dashes are removed and both
            // sides are lowercased before comparing.
            if (BitConverter.ToString(hashAlgorithm.ComputeHash(inputStream)).Replace("-", string.Empty).ToLowerInvariant() == checksum.Value.ToLower())
              return;
            throw new Exception("File integrity check failed and reported some errors.");
          }
          throw new Exception("Hash algorithm provided in the XML file is not supported.");
        }
      }
    }
    /// <summary>
    /// Handles closing while the download runs. The download is cancelled while a yes/no prompt
    /// asks whether to abort; No resumes it and cancels the close.
    /// </summary>
    private void DownloadUpdateDialog_WindowClosing(object sender, CancelEventArgs e)
    {
      // In a mandatory forced download, closing while Alt or F4 is held is refused, which blocks
      // Alt+F4; the download then goes on without the abort prompt.
      bool altF4InForcedDownload = _autoUpdaterInstance.Mandatory && _autoUpdaterInstance.UpdateMode == Mode.ForcedDownload && (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt) || Keyboard.IsKeyDown(Key.F4));
      if (!altF4InForcedDownload && _webClient.IsBusy)
      {
        _webClient.CancelAsync();
        bool? abortConfirmed = new MessageYesNo(Message.MessageType.Warning,
          LanguageReader.GetString("DownloadUpdateDialogWPF.Code.AbortConfirmationText"),
          LanguageReader.GetString("DownloadUpdateDialogWPF.Code.AbortConfirmationCaption"),
          ""
          )
        {
          Owner = this,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          ShowInTaskbar = false
        }.ShowDialog();
        // A prompt closed without an answer returns null, which counts as No.
        if (!(abortConfirmed ?? false))
        {
          _webClient.ResumeAsync();
          e.Cancel = true;
          return;
        }
        LOG.Warn("Downloading interrupted by user.", null);
      }
      if (altF4InForcedDownload)
      {
        e.Cancel = true;
      }
      else
      {
        // A null or idle client lets the close go ahead with no result set here; otherwise the
        // download is cancelled and DialogResult becomes false.
        if (_webClient == null || !_webClient.IsBusy) return;
        _webClient.CancelAsync();
        this.Dispatcher.Invoke(new Action(() =>
        {
          DialogResult = false;
        }));
      }
    }
  }
}
