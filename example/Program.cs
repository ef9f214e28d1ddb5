// The library's example: checks for an update with the service and ids in App.config, then downloads
// and unpacks it, printing every event. A line typed on the input (Enter) cancels the download.
using System;
using System.Threading;
using UpdateManager;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// The program exits with 2 on a usage error and with 0 otherwise. args[0] is the current
        /// version sent in the check, args[1] the optional download folder, and args[2] the
        /// optional setup file name.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example VERSION [FOLDER] [SETUP_FILE]");
                return 2;
            }
            using (var updater = new Updater())
            {
                UpdateResponse response = updater.CheckForUpdate(args[0]);
                Console.WriteLine("Status: {0}", response.Status);
                Console.WriteLine("IsUpdateAvailable: {0}", response.IsUpdateAvailable);
                Console.WriteLine("UpdateVersion: {0}", response.UpdateVersion);
                Console.WriteLine("UpdateSize: {0}", response.UpdateSize);
                Console.WriteLine("UpdateUrl: {0}", response.UpdateUrl);
                Console.WriteLine("UpdateReadmeUrl: {0}", response.UpdateReadmeUrl);
                Console.WriteLine("UpdateAlert: {0}", response.UpdateAlert);
                // Returning here means no handler is attached and no download starts when there is
                // nothing newer.
                if (!response.IsUpdateAvailable)
                {
                    Console.WriteLine("No update available.");
                    return 0;
                }
                // The setup file name is set before StartDownload so that GetUpdateFileNamePath at
                // 69 can point at it.
                if (args.Length > 2)
                    updater.SetUpdateFileName(args[2]);

                // Either Completed or Canceled sets this. Without the wait, Main would leave the
                // using block and dispose the updater while the download is still running.
                var ended = new ManualResetEventSlim();
                // The handlers are attached before StartDownload so that none of the first events
                // are missed.
                updater.Started += Print("Started");
                updater.IsBusyChanged += Print("IsBusyChanged");
                updater.StateChanged += Print("StateChanged");
                updater.DownloadTry += Print("DownloadTry");
                updater.DownloadStarted += Print("DownloadStarted");
                updater.DownloadSucceeded += Print("DownloadSucceeded");
                updater.DownloadCancelled += Print("DownloadCancelled");
                updater.UnzipStarted += Print("UnzipStarted");
                updater.UnzipSucceeded += Print("UnzipSucceeded");
                updater.UnzipCancelled += Print("UnzipCancelled");
                updater.CancelRequested += Print("CancelRequested");
                updater.DeletingFilesAfterCancel += Print("DeletingFilesAfterCancel");
                // The percent is read from the updater, because the handler's EventArgs carry
                // none.
                updater.ProgressChanged += (sender, e) => Console.WriteLine("ProgressChanged {0}%", updater.GetDownloadPercent());
                updater.FileDownloadFailed += (sender, ex) => Console.WriteLine("FileDownloadFailed: {0}", ex.Message);
                updater.FileUnzipFailed += (sender, ex) => Console.WriteLine("FileUnzipFailed: {0}", ex.Message);
                updater.Completed += (sender, e) => { Console.WriteLine("Completed"); ended.Set(); };
                updater.Canceled += (sender, e) => { Console.WriteLine("Canceled"); ended.Set(); };

                // The thread is a background thread, so a pending ReadLine does not keep the
                // process alive after Main returns. ReadLine gives null when input ends, and then
                // no cancel is sent.
                new Thread(() =>
                {
                    if (Console.ReadLine() != null)
                        updater.CancelDownload();
                }) { IsBackground = true }.Start();

                // With no folder, the DownloadTests expect the files to go under the Documents
                // folder.
                if (args.Length > 1)
                    updater.StartDownload(args[1]);
                else
                    updater.StartDownload();
                // The wait has no timeout, so a run that never raises Completed or Canceled blocks
                // here.
                ended.Wait();

                Console.WriteLine("GetLocalDownloadedFullFileName: {0}", updater.GetLocalDownloadedFullFileName());
                Console.WriteLine("GetUpdateFileNamePath: {0}", updater.GetUpdateFileNamePath());
            }
            return 0;
        }

        /// <summary>
        /// Each call returns a new handler that prints only the given name and ignores the sender
        /// and the event arguments.
        /// </summary>
        private static EventHandler Print(string name)
        {
            return (sender, e) => Console.WriteLine(name);
        }
    }
}
