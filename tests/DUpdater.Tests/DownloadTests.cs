/*
 * Exercises the download client returned by GetWebClientX against a LocalServer holding 3 MiB of
 * patterned bytes. One test downloads the whole file; the other cancels after the first progress
 * event and then resumes. Completion events arrive on another thread and reach the test through a
 * BlockingCollection, which waitFor drains with a time limit. A byte-for-byte comparison of the
 * file with Content is the final check in each test.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using AutoUpdaterDotNET;
using Xunit;

namespace Lorbenia.Beldebex.DUpdater.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Each byte is i*7 mod 251, a run that repeats every 251 bytes and so never lines up with
        /// power-of-two block sizes; data written at a wrong offset shows up as a mismatch.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, 3 * 1024 * 1024).Select(i => (byte)(i * 7 % 251)).ToArray();

        private static FileDownloadCompletedEventArgs waitFor(BlockingCollection<FileDownloadCompletedEventArgs> completed)
        {
            FileDownloadCompletedEventArgs args;
            // Thirty seconds bounds each wait, so a lost completion event fails the test rather
            // than hanging it.
            Assert.True(completed.TryTake(out args, TimeSpan.FromSeconds(30)));
            return args;
        }

        [Fact]
        public void DownloadsTheWholeFile()
        {
            string file = Path.GetTempFileName();
            using (LocalServer server = new LocalServer(Content))
            {
                MyWebClientX webClient = new AutoUpdater().GetWebClientX(new Uri(server.Url), null);
                BlockingCollection<FileDownloadCompletedEventArgs> completed = new BlockingCollection<FileDownloadCompletedEventArgs>();
                int lastPercentage = -1;
                webClient.DownloadProgressChanged += (sender, e) => lastPercentage = e.ProgressPercentage;
                webClient.DownloadFileCompleted += (sender, e) => completed.Add(e);

                webClient.DownloadFileAsync(server.Url, file, null);
                FileDownloadCompletedEventArgs result = waitFor(completed);

                Assert.False(result.Cancelled);
                Assert.Null(result.ErrorMessage);
                Assert.False(webClient.IsBusy);
                Assert.Equal(100, lastPercentage);
                Assert.Equal(new Uri(server.Url), webClient.ResponseUri);
                Assert.Equal(Content, File.ReadAllBytes(file));
            }
            File.Delete(file);
        }

        [Fact]
        public void CancelledDownloadResumesIntoTheSameFile()
        {
            string file = Path.GetTempFileName();
            using (LocalServer server = new LocalServer(Content))
            {
                MyWebClientX webClient = new AutoUpdater().GetWebClientX(new Uri(server.Url), null);
                BlockingCollection<FileDownloadCompletedEventArgs> completed = new BlockingCollection<FileDownloadCompletedEventArgs>();
                int progressEvents = 0;
                webClient.DownloadProgressChanged += (sender, e) =>
                {
                    // Progress may be raised from several threads, so the counter is bumped
                    // atomically and only the first event cancels.
                    if (Interlocked.Increment(ref progressEvents) == 1)
                        webClient.CancelAsync();
                };
                webClient.DownloadFileCompleted += (sender, e) => completed.Add(e);

                webClient.DownloadFileAsync(server.Url, file, null);
                Assert.True(waitFor(completed).Cancelled);
                long partLength = new FileInfo(file).Length;
                // The cancel must leave a real partial file, neither empty nor whole, for the
                // resume to continue from.
                Assert.InRange(partLength, 1, Content.Length - 1);

                webClient.ResumeAsync();
                FileDownloadCompletedEventArgs result = waitFor(completed);

                Assert.False(result.Cancelled);
                Assert.Null(result.ErrorMessage);
                // Exactly one Range header, starting at the partial length: the first download
                // asked for none, and the resume appended to the file instead of starting over.
                Assert.Equal(new[] { "bytes=" + partLength + "-" }, server.Ranges.ToArray());
                Assert.Equal(Content, File.ReadAllBytes(file));

                // A file that is already whole is answered 416, which ends the resume without error.
                webClient.ResumeAsync();
                result = waitFor(completed);
                Assert.Null(result.ErrorMessage);
                Assert.Equal(Content, File.ReadAllBytes(file));
            }
            File.Delete(file);
        }
    }
}
