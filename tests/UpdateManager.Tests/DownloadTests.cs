/*
 * Exercises Updater's download, unpack and cancel path. Each test instance gets its own temp root
 * holding a real zip built by TestService.MakeZip (setup/setup.bin of 300000 random bytes plus
 * setup/readme.txt), and Dispose deletes that root recursively. The local UpdateService answers
 * the version check and serves the zip. Serve supplies hand-made servers for held-back, cut-off or
 * chunked bodies, and a test switches to one by rewriting UpdateResponse.UpdateUrl after the
 * check. Events arrive through EventRecorder on other threads, so each test blocks on the events
 * that end a run rather than sleeping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UpdateManager.Tests
{
    public class DownloadTests : IDisposable
    {
        private const string ZipName = "update-1.2.0.zip";
        /// <summary>
        /// CreateTempSubdirectory gives each test instance a fresh, uniquely named root, so
        /// leftovers from one test never reach another.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("updater-tests-").FullName;
        private readonly string folder;
        private readonly string zipPath;

        public DownloadTests()
        {
            // The download folder is only named here, not created;
            // StartDownloadWithNoUpdateAvailableDoesNothing depends on it not existing.
            folder = Path.Combine(root, "download");
            // The zip sits in root, beside the download folder rather than inside it, so the files
            // found in folder can only have come through the updater.
            zipPath = TestService.MakeZip(root, ZipName);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void DownloadsUnpacksAndLocatesTheSetupFile()
        {
            using (TestService.Start(TestService.Id, zipPath))
            using (var updater = new Updater())
            {
                var events = new EventRecorder(updater);
                var percents = new List<int>();
                // The list is locked because ProgressChanged fires off the test thread; the
                // percent is read from the updater, since the handler's EventArgs carry none.
                updater.ProgressChanged += (sender, e) => { lock (percents) percents.Add(updater.GetDownloadPercent()); };
                updater.CheckForUpdate("1.0.0");
                // The setup file name is set after the check and before StartDownload, which is
                // the order GetUpdateFileNamePath is expected to reflect at 375.
                updater.SetUpdateFileName("setup.bin");

                updater.StartDownload(folder);

                // WaitFor only checks that every named event has appeared, not their order,
                // because the events can arrive out of order.
                Assert.True(events.WaitFor("Started", "IsBusyChanged", "StateChanged", "DownloadTry", "DownloadStarted",
                    "ProgressChanged", "DownloadSucceeded", "UnzipStarted", "UnzipSucceeded", "Completed"));
                Assert.False(events.Raised("DownloadCancelled"));
                Assert.False(events.Raised("FileDownloadFailed") || events.Raised("FileUnzipFailed"));
                Assert.True(File.Exists(Path.Combine(folder, "setup", "readme.txt")));
                // A successful unpack is expected to delete the downloaded zip; compare 543, where
                // a failed unpack keeps it.
                Assert.False(File.Exists(Path.Combine(folder, ZipName)));
                lock (percents)
                    Assert.Contains(100, percents);
                Assert.Equal(ZipName, updater.GetLocalDownloadedFileName());
                Assert.Equal(folder, updater.GetLocalDownloadFolder());
                Assert.Equal(Path.Combine(folder, ZipName), updater.GetLocalDownloadedFullFileName());
                // The path is built from the download folder, then the zip's top folder "setup",
                // then the name set at 360, for example root/download/setup/setup.bin.
                Assert.Equal(Path.Combine(folder, "setup", "setup.bin"), updater.GetUpdateFileNamePath());
                Assert.True(File.Exists(updater.GetUpdateFileNamePath()));
            }
        }

        [Fact]
        public void StartDownloadWithNoFolderUnpacksIntoTheDocumentsFolder()
        {
            // With no folder given, the run is expected to use Documents under HOME, so HOME is
            // pointed at root and the result is looked for in root/Documents. The finally block
            // puts the old value back, and a null old value removes the variable, because the
            // tests run one at a time and share the process environment.
            string home = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", root);
            try
            {
                using (TestService.Start(TestService.Id, zipPath))
                using (var updater = new Updater())
                {
                    var events = new EventRecorder(updater);
                    updater.CheckForUpdate("1.0.0");

                    updater.StartDownload();

                    Assert.True(events.WaitFor("UnzipSucceeded", "Completed"));
                    Assert.True(File.Exists(Path.Combine(root, "Documents", "setup", "setup.bin")));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }

        [Fact]
        public void CancelMidDownloadRemovesThePartialFileAndALaterStartCompletes()
        {
            // The zip's 300000 random bytes barely compress, so it is far larger than 64 KB and
            // the rest written at 415 is never empty.
            using (var release = new ManualResetEventSlim())
            // All but the first 64 KB are held back until the test has cancelled.
            using (Serve(zipPath, (response, data) =>
            {
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, 65536);
                // The handler stays blocked here until the test calls release.Set at 424, so the
                // download cannot finish before the cancel.
                release.Wait();
                response.OutputStream.Write(data, 65536, data.Length - 65536);
            }, out string url))
            using (TestService.Start(TestService.Id, zipPath))
            using (var updater = new Updater())
            {
                var events = StartDownloadFrom(updater, url);
                // ProgressChanged after DownloadStarted means the first 64 KB are arriving, so the
                // cancel lands in the middle of the transfer.
                Assert.True(events.WaitFor("DownloadStarted", "ProgressChanged"));

                updater.CancelDownload();
                // The rest of the body is released only after the cancel request, so a download
                // that ignored the cancel would surface as DownloadSucceeded at 428.
                release.Set();

                Assert.True(events.WaitFor("CancelRequested", "DownloadCancelled", "DeletingFilesAfterCancel", "Canceled"));
                Assert.True(updater.HasBeenCanceled);
                Assert.False(events.Raised("DownloadSucceeded"));
                Assert.False(File.Exists(updater.GetLocalDownloadedFullFileName()));

                // Clear empties the event names but keeps the recorded failures, so FailureOf
                // still sees earlier exceptions.
                events.Clear();
                // The same updater and UpdateResponse are reused, so the url still points at
                // Serve; release is already set, so this time the whole body is sent.
                updater.StartDownload(folder);

                Assert.True(events.WaitFor("DownloadSucceeded", "UnzipSucceeded", "Completed"));
                Assert.True(File.Exists(Path.Combine(folder, "setup", "setup.bin")));
            }
        }

        [Fact]
        public void StartDownloadWithNoUpdateAvailableDoesNothing()
        {
            using (TestService.Start(TestService.Id, zipPath))
            using (var updater = new Updater())
            {
                var events = new EventRecorder(updater);
                // Asking with the latest version makes the service answer 300 (not required), so
                // StartDownload is expected to return without Started and without creating folder.
                updater.CheckForUpdate(TestService.Version);

                updater.StartDownload(folder);

                Assert.False(updater.IsBusy);
                Assert.False(events.Raised("Started"));
                Assert.False(Directory.Exists(folder));
            }
        }

        [Fact]
        public void UrlThatAnswers404RaisesFileDownloadFailed()
        {
            using (TestService.Start(TestService.Id, zipPath))
            using (var updater = new Updater())
            {
                var events = new EventRecorder(updater);
                updater.CheckForUpdate("1.0.0");
                // The service answers 404 for any /files/ name other than the zip's, and the
                // failure is expected to carry a WebException while Completed still follows.
                updater.UpdateResponse.UpdateUrl = updater.UpdateResponse.UpdateUrl.Replace(ZipName, "missing.zip");

                updater.StartDownload(folder);

                Assert.True(events.WaitFor("FileDownloadFailed", "Completed"));
                Assert.IsType<WebException>(events.FailureOf("FileDownloadFailed"));
                Assert.False(events.Raised("DownloadSucceeded") || events.Raised("UnzipStarted"));
            }
        }

        [Fact]
        public void ServerThatClosesBeforeTheWholeFileRaisesFileDownloadFailed()
        {
            // The full length is declared but only 64 KB is sent before Abort, so the client sees
            // the connection close early.
            using (Serve(zipPath, (response, data) =>
            {
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, 65536);
                response.Abort();
            }, out string url))
            using (TestService.Start(TestService.Id, zipPath))
            using (var updater = new Updater())
            {
                var events = StartDownloadFrom(updater, url);

                Assert.True(events.WaitFor("FileDownloadFailed", "Completed"));
                Assert.False(events.Raised("DownloadSucceeded") || events.Raised("UnzipStarted"));
            }
        }

        [Fact]
        public void FileSentWithNoContentLengthIsDownloadedWhole()
        {
            using (Serve(zipPath, (response, data) =>
            {
                // SendChunked sends no Content-Length, so the file size is not known from the
                // header, yet the download is still expected to arrive whole.
                response.SendChunked = true;
                response.OutputStream.Write(data, 0, data.Length);
            }, out string url))
            using (TestService.Start(TestService.Id, zipPath))
            using (var updater = new Updater())
            {
                var events = StartDownloadFrom(updater, url);

                Assert.True(events.WaitFor("DownloadSucceeded", "UnzipSucceeded", "Completed"));
                Assert.True(File.Exists(Path.Combine(folder, "setup", "setup.bin")));
            }
        }

        [Fact]
        public void FileThatIsNotAZipRaisesFileUnzipFailed()
        {
            // The zip is overwritten before the service starts; it reads the file size per
            // request, so the reported size matches the text and the download succeeds while the
            // unpack fails.
            File.WriteAllText(zipPath, "not a zip");
            using (TestService.Start(TestService.Id, zipPath))
            using (var updater = new Updater())
            {
                var events = new EventRecorder(updater);
                updater.CheckForUpdate("1.0.0");

                updater.StartDownload(folder);

                Assert.True(events.WaitFor("DownloadSucceeded", "FileUnzipFailed", "Completed"));
                Assert.NotNull(events.FailureOf("FileUnzipFailed"));
                Assert.False(events.Raised("UnzipSucceeded"));
            }
        }

        [Fact]
        public void EntryThatCannotBeExtractedRaisesFileUnzipFailedAndKeepsTheZip()
        {
            // A directory already occupies the path of the setup.bin entry, so extracting that
            // entry fails, and the zip is expected to stay on disk.
            Directory.CreateDirectory(Path.Combine(folder, "setup", "setup.bin"));
            using (TestService.Start(TestService.Id, zipPath))
            using (var updater = new Updater())
            {
                var events = new EventRecorder(updater);
                updater.CheckForUpdate("1.0.0");

                updater.StartDownload(folder);

                Assert.True(events.WaitFor("FileUnzipFailed", "Completed"));
                Assert.False(events.Raised("UnzipSucceeded"));
                Assert.True(File.Exists(Path.Combine(folder, ZipName)));
            }
        }

        [Fact]
        public void DisposeReleasesTheBackgroundWorker()
        {
            var updater = new Updater();
            var worker = new DisposeProbeWorker();
            // The private field is set by its name, "bgWorker"; renaming that field in Updater
            // makes GetField return null and this line throw.
            typeof(Updater).GetField("bgWorker", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(updater, worker);

            updater.Dispose();

            Assert.True(worker.HasBeenDisposed);
        }

        private sealed class DisposeProbeWorker : BackgroundWorker
        {
            public bool HasBeenDisposed;

            /// <summary>
            /// The override only records the call and then hands over to BackgroundWorker's own
            /// Dispose.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                HasBeenDisposed = true;
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Checks for the update, points its url at url and starts the download into the test's folder.
        /// </summary>
        private EventRecorder StartDownloadFrom(Updater updater, string url)
        {
            // The recorder is attached before the check, so no event of the run can be missed.
            var events = new EventRecorder(updater);
            updater.CheckForUpdate("1.0.0");
            // Only the url is replaced; the version and size in the response still come from the
            // local UpdateService.
            updater.UpdateResponse.UpdateUrl = url;
            updater.StartDownload(folder);
            return events;
        }

        /// <summary>
        /// Serves the zip at the returned url, each request answered by send(response, zip bytes).
        /// </summary>
        private static HttpListener Serve(string zipPath, Action<HttpListenerResponse, byte[]> send, out string url)
        {
            int port = TestService.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            // The path of the url is the zip's name only for looks; the handler ignores the
            // request path and answers every request with send.
            url = "http://localhost:" + port + "/" + Path.GetFileName(zipPath);
            Task.Run(async () =>
            {
                // The loop has no exit condition; it stops only when GetContextAsync throws after
                // the test's using closes the listener.
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            // The bytes are read again for each request, so the second download at
                            // 432 gets the same content as the first.
                            send(context.Response, File.ReadAllBytes(zipPath));
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                            // Abort drops the connection, so the client sees a broken transfer
                            // rather than an answer that merely looks short.
                            context.Response.Abort();
                        }
                    });
                }
            });
            // The listener is handed back so the caller's using stops it once the test ends.
            return listener;
        }
    }
}
