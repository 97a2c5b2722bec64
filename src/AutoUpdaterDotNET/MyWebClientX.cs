/*
 * Downloads one URL into a file on a background thread and raises progress and completion events
 * on that thread, so UI handlers must marshal. A new download, a cancel and a resume all act on
 * the run that started last. Each run has its own thread and cancellation source. A new run first
 * joins the previous thread, so two runs never write the file at once.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace AutoUpdaterDotNET
{
    public class FileDownloadProgressChangedEventArgs : EventArgs
    {
        public FileDownloadProgressChangedEventArgs(long bytesReceived, long totalBytesToReceive)
        {
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public long BytesReceived { get; }

        /// <summary>
        /// -1 when the server does not say how long the file is.
        /// </summary>
        public long TotalBytesToReceive { get; }

        public int ProgressPercentage
        {
            // Whole-number percentage, or 0 when the length is unknown (-1) or zero. Multiplying
            // in long before dividing keeps precision; for example, 4096 of 8192 bytes gives
            // 409600 / 8192 = 50.
            get { return TotalBytesToReceive > 0 ? (int)(BytesReceived * 100 / TotalBytesToReceive) : 0; }
        }
    }

    public class FileDownloadCompletedEventArgs : EventArgs
    {
        public FileDownloadCompletedEventArgs(bool cancelled, Exception errorMessage)
        {
            Cancelled = cancelled;
            ErrorMessage = errorMessage;
        }

        public bool Cancelled { get; }

        /// <summary>
        /// What stopped the download, or null when it ended whole or was cancelled.
        /// </summary>
        public Exception ErrorMessage { get; }
    }

    /// <summary>
    /// Downloads a file on a background thread, raising progress and completion from that thread.
    /// A cancelled download can be resumed into the same file with an HTTP Range request.
    /// </summary>
    public class MyWebClientX
    {
        private readonly object busyLock = new object();
        private Thread worker;
        private CancellationTokenSource cancellation;
        private string url;
        private string fileName;

        public event EventHandler<FileDownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<FileDownloadCompletedEventArgs> DownloadFileCompleted;

        public IWebProxy Proxy { get; set; }

        public WebHeaderCollection ResponseHeaders { get; private set; }

        public Uri ResponseUri { get; private set; }

        public bool IsBusy { get; private set; }

        public void DownloadFileAsync(string url, string fileName, object userToken)
        {
            this.url = url;
            this.fileName = fileName;
            start(false);
        }

        public void CancelAsync()
        {
            // This signals only the latest run's token. The worker sees it before its next read,
            // so the partial file is closed and kept for ResumeAsync.
            cancellation?.Cancel();
        }

        /// <summary>
        /// Goes on from the bytes already in the file, once the cancelled download has stopped.
        /// </summary>
        public void ResumeAsync()
        {
            start(true);
        }

        private void start(bool resume)
        {
            lock (busyLock)
            {
                // The old worker is captured under the lock before worker is replaced, so the new
                // thread knows which thread to wait for.
                Thread previous = worker;
                CancellationTokenSource runCancellation = new CancellationTokenSource();
                cancellation = runCancellation;
                worker = new Thread(() =>
                {
                    // Joining inside the new thread keeps the caller from blocking. A resume then
                    // measures the file only after the cancelled run has written its last buffer
                    // and closed it.
                    previous?.Join();
                    download(resume, runCancellation.Token);
                }) { IsBackground = true };
                IsBusy = true;
                worker.Start();
            }
        }

        private void download(bool resume, CancellationToken token)
        {
            Exception error = null;
            try
            {
                // A resume starts from the bytes already on disk; for example, a 3000-byte file
                // gives a Range request from byte 3000.
                long offset = resume && File.Exists(fileName) ? new FileInfo(fileName).Length : 0;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                if (Proxy != null)
                    request.Proxy = Proxy;
                if (offset > 0)
                    request.AddRange(offset);

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    ResponseHeaders = response.Headers;
                    ResponseUri = response.ResponseUri;
                    // A server that ignores the range sends the whole file again.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                        offset = 0;
                    // A partial response's length covers only the rest, so the offset is added:
                    // 3000 on disk plus 7000 sent gives 10000. An unknown length stays -1.
                    long total = response.ContentLength < 0 ? -1 : offset + response.ContentLength;
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(fileName, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[8192];
                        long received = offset;
                        int read;
                        // The token is tested before each read, so after a cancel at most the
                        // buffer already read is written.
                        while (!token.IsCancellationRequested && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            received += read;
                            DownloadProgressChanged?.Invoke(this, new FileDownloadProgressChangedEventArgs(received, total));
                        }
                    }
                }
            }
            catch (WebException e) when (resume && (e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // The file was already whole when the download was cancelled.
            }
            catch (Exception e)
            {
                error = e;
            }

            lock (busyLock)
            {
                // Only the newest run clears IsBusy, so a superseded run that ends late cannot
                // mark a newer download as idle.
                if (worker == Thread.CurrentThread)
                    IsBusy = false;
            }
            // A cancelled run reports a null error even if an exception was caught, so the handler
            // sees a plain cancellation.
            DownloadFileCompleted?.Invoke(this, new FileDownloadCompletedEventArgs(token.IsCancellationRequested, token.IsCancellationRequested ? null : error));
        }
    }
}
