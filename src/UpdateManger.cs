/*
 * Checks an update web service for a newer release, then downloads the release archive and
 * extracts it on a BackgroundWorker, reporting each stage through events. CheckForUpdate builds a
 * query from the application settings, reads the XML reply and stores it in the UpdateResponse
 * field. StartDownload reads that stored response to set the folder, URL and file name, then sets
 * IsBusy, which starts the worker. Each worker run does one phase, chosen by m_downloadMode: the
 * download runs first, and bgWorker_RunWorkerCompleted flips the mode and restarts the worker for
 * the unzip unless the download failed or was canceled. Code on the worker thread raises no public
 * event itself; it posts an Event or an Exception through ReportProgress, and
 * bgWorker_ProgressChanged raises the matching public event on the caller's side. Progress is
 * shared through m_currentFileProgress, which holds bytes during the download and a percentage
 * during the unzip, and GetDownloadPercent reads it.
 */
using System;
using System.Threading;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using System.Xml;
using Ionic.Zip;
using System.Collections.Generic;
using System.Configuration;
using NLog;

namespace UpdateManager
{

    /// <summary>
    /// Holds values for the os argument of CheckForUpdate; the chosen string goes unchanged into
    /// the os query parameter, and the shorter overloads pass All.
    /// </summary>
    public class OsType
    {
        public const string All = "All";
        public const string Windows_XP = "Windows XP";
        public const string Windows_Home_Server = "Windows Home Server";
        public const string Windows_2003 = "Windows 2003";
        public const string Windows_Vista = "Windows Vista";
        public const string Windows_Server = "Windows Server";
        public const string Windows_7 = "Windows 7";
    }
    /// <summary>
    /// Holds values for the language argument of CheckForUpdate; the chosen string is sent as the
    /// swlang query parameter, and the two shorter overloads pass ENG.
    /// </summary>
    public class LanguageType
    {
        public const string ENG = "ENG";
        public const string ESN = "ESN";
        public const string FRA = "FRA";
        public const string ITA = "ITA";
        public const string DEU = "DEU";
        public const string JPN = "JPN";
        public const string KOR = "KOR";
        public const string RUS = "RUS";
        public const string POR = "POR";
        public const string CHT = "CHT";
        public const string CHS = "CHS";
        public const string NOR = "NOR";
        public const string POL = "POL";
        public const string SWE = "SWE";
        public const string HUN = "HUN";
        public const string TUR = "TUR";
        public const string CZE = "CZE";
        public const string DUT = "DUT";
    }

    
/// <summary>
/// The class that is returned from the CheckForUpdate method
/// </summary>
    public class UpdateResponse
    {
/// <summary>
/// Has there been an update
/// </summary>
        public bool IsUpdateAvailable;
/// <summary>
/// The status code
/// </summary>
        public status Status;
/// <summary>
/// The URL of the update
/// </summary>
        public string UpdateUrl;
/// <summary>
/// The version of the update
/// </summary>
        public string UpdateVersion;
/// <summary>
/// The size of the update in bytes
/// </summary>
        public long UpdateSize;
/// <summary>
/// The alert to show when required
/// </summary>
        public string UpdateAlert;
/// <summary>
/// The URL of the readme of the update
/// </summary>
        public string UpdateReadmeUrl;


        /// <summary>
        /// The status codes of the CheckForUpdate
        /// </summary>
        public enum status
        {
            /// <summary>
            /// 200 - Update Available
            /// </summary>
            UPDATE_AVAILABLE = 200,
            /// <summary>
            /// 300 - No update needed
            /// </summary>
            UPDATE_NOT_REQUIRED = 300,
            /// <summary>
            /// An invalid parameter was passed in
            /// </summary>
            BAD_REQUEST_PARAM = 400,
            /// <summary>
            /// 404 - The target was not found
            /// </summary>
            UPDATER_NOT_FOUND = 404,
            /// <summary>
            /// 500 - Internal server error
            /// </summary>
            SERVER_ERROR = 500
        }

        /// <summary>
        /// To initialise UpdateResponse with not required by default
        /// </summary>
        public UpdateResponse()
        {
            // A check whose XML cannot be read still returns a consistent object; CheckForUpdate
            // overwrites Status and recomputes IsUpdateAvailable before returning.
            IsUpdateAvailable = false;
            Status = status.UPDATE_NOT_REQUIRED;
        }

    }

/// <summary>
/// The main updater class, used to configure and perform the download and unzip
/// </summary>
    public class Updater : IUpdater, IDisposable
    {
        /// <summary>
        /// NLog logger for this class; in the code here only unzipFile writes to it, for a failed
        /// entry extraction and for a failed deletion of the archive.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Signals that the worker thread sends to the caller's side; each value travels as the
        /// UserState of a ReportProgress call, and bgWorker_ProgressChanged maps it to the matching
        /// public event. The two file-size values are reported but raise no public event.
        /// </summary>
        private enum Event { CalculationFileSizesStarted, FileSizesCalculationComplete, DeletingFilesAfterCancel,
                             DownloadTry, DownloadStarted, DownloadCancelled, DownloadSucceeded,
                             UnzipStarted, UnzipCancelled, UnzipSucceeded, ProgressChanged };
        /// <summary>
        /// Sent in the ProgressPercentage slot of ReportProgress, this value tells
        /// bgWorker_ProgressChanged how to read UserState: as an Event for EventRaiser, or as the
        /// Exception to pass on for the two failure raisers. The slot never carries a real
        /// percentage; progress lives in m_currentFileProgress.
        /// </summary>
        private enum InvokeType { EventRaiser, FileDownloadFailedRaiser, FileUnzipFailedRaiser }
        
        /// <summary>
        /// One worker serves both phases: it runs once for the download and is started again from
        /// bgWorker_RunWorkerCompleted for the unzip. BackgroundWorker raises ProgressChanged and
        /// RunWorkerCompleted through the synchronization context that was current when
        /// RunWorkerAsync was called, so the public events raised from those handlers reach that
        /// context.
        /// </summary>
        private BackgroundWorker bgWorker = new BackgroundWorker();

        /// <summary>
        /// Backing delegates for the public events. Each one is changed only by the
        /// compare-and-swap loops in its event accessors and is checked for null before it is
        /// invoked.
        /// </summary>
        private EventHandler ev_started;
        private EventHandler ev_cancelRequested;
        private EventHandler ev_deletingFilesAfterCancel;
        private EventHandler ev_canceled;
        private EventHandler ev_completed;
        private EventHandler ev_isBusyChanged;
        private EventHandler ev_stateChanged;
        private EventHandler ev_downloadTry;
        private EventHandler ev_downloadStarted;
        private EventHandler ev_downloadCancelled;
        private EventHandler ev_downloadSucceeded;
        private FailEventHandler ev_fileDownloadFailed;
        private EventHandler ev_unzipStarted;
        private EventHandler ev_unzipSucceeded;
        private EventHandler ev_unzipCancelled;
        private FailEventHandler ev_fileUnzipFailed;
        private EventHandler ev_progressChanged;

        // Make the timer go every 4Kb
        private int PackageSize = 4096;
        // Only get the speed after getting the amount of cycles  below
        private int StopWatchCyclesAmount = 5;

        /// <summary>
        /// Target folder for the archive and for its extracted entries; StartDownload sets it, and
        /// GetLocalDownloadedFullFileName combines it with localFileName.
        /// </summary>
        private string localFolder = "";
        /// <summary>
        /// Source of the archive, copied from UpdateResponse.UpdateUrl. calculateFilesSize requests
        /// it at the start of every worker run, the unzip run included, and downloadFile requests
        /// it again.
        /// </summary>
        private string downloadurl = "";
        /// <summary>
        /// The last '/'-separated segment of the update URL, used as the archive's name on disk.
        /// </summary>
        private string localFileName = "";
        /// <summary>
        /// Suffix set by SetUpdateFileName. During the unzip, each entry whose name ends with it is
        /// recorded in updateFileNamePath, so the last matching entry wins.
        /// </summary>
        private string updateFileName = "";
        /// <summary>
        /// Archive-relative path of the matched entry with separators converted to the platform's;
        /// GetUpdateFileNamePath joins it to localFolder.
        /// </summary>
        private string updateFileNamePath = "";

        /// <summary>
        /// Selects the phase of the next worker run: true downloads, false unzips.
        /// bgWorker_RunWorkerCompleted flips it after each run, and GetDownloadPercent uses it to
        /// read m_currentFileProgress as bytes or as a percentage.
        /// </summary>
        private bool m_downloadMode = true;
        /// <summary>
        /// Set at the end of downloadFile. When true, bgWorker_RunWorkerCompleted keeps download
        /// mode, so no unzip follows.
        /// </summary>
        private bool m_downloadFailed;

        private bool m_disposed;

        /// <summary>
        /// Backing value of IsBusy. bgWorker_RunWorkerCompleted writes it directly, which keeps the
        /// end of a run from going through the setter's cancel branch.
        /// </summary>
        private bool m_busy;
        /// <summary>
        /// Set when IsBusy changes to false and cleared when it changes to true.
        /// bgWorker_RunWorkerCompleted reads it to choose between Canceled and Completed and to
        /// skip the unzip restart.
        /// </summary>
        private bool m_canceled;

        /// <summary>
        /// Progress of the current phase, written on the worker thread: bytes received during the
        /// download, a 0 to 100 percentage of extracted entries during the unzip. downloadFile only
        /// adds to it, so StartDownload zeroes it before each new download.
        /// </summary>
        private long m_currentFileProgress;
        /// <summary>
        /// Set to the response's ContentLength by downloadFile, or to 0 when the connection attempt
        /// throws.
        /// </summary>
        private long m_currentFileSize;
        /// <summary>
        /// Estimated download rate in bytes per second, refreshed after every StopWatchCyclesAmount
        /// reads in downloadFile.
        /// </summary>
        private int m_currentSpeed;
        /// <summary>
        /// ContentLength from the request in calculateFilesSize. It stays 0 when that request
        /// throws and is -1 when the server sends no length.
        /// </summary>
        private long m_totalSize;

        /// <summary>
        /// This method is used to get if the update has been canceled.
        /// </summary>
        public bool HasBeenCanceled
        {
            // Becomes true when IsBusy changes to false and false again on the next start. After a
            // run has finished, it tells whether that run ended by a cancel.
            get { return m_canceled; }
        }

        /// <summary>
        /// This property sets if the update process is busy. You can also Start and Cancel the update via this method.
        /// </summary>
        public bool IsBusy
        {
            get { return m_busy; }
            set
            {
                // Only a real change acts. Setting true while busy does not call RunWorkerAsync a
                // second time, and setting false while idle raises nothing.
                if (IsBusy != value)
                {
                    m_busy = value;
                    // The cancel flag is the inverse of the new busy state: starting clears any
                    // earlier cancel, and stopping marks the run as canceled before the worker has
                    // actually stopped.
                    m_canceled = !value;
                    // Check if the background worker has to be started or canceled and raise appropriate events.
                    if (IsBusy)
                    {
                        // The worker is started first, then Started, IsBusyChanged and
                        // StateChanged are raised. When the unzip restart comes through here,
                        // these three events fire a second time.
                        bgWorker.RunWorkerAsync();

                        if (ev_started != null)
                            ev_started(this, new EventArgs());

                        if (ev_isBusyChanged != null)
                            ev_isBusyChanged(this, new EventArgs());

                        if (ev_stateChanged != null)
                            ev_stateChanged(this, new EventArgs());
                    }
                    else
                    {
                        // CancelAsync only sets CancellationPending, and the worker stops at its
                        // next check in downloadFile or DoWork. IsBusy already reads false at this
                        // point, while IsBusyChanged and Canceled come later from
                        // bgWorker_RunWorkerCompleted.
                        bgWorker.CancelAsync();

                        if (ev_cancelRequested != null)
                            ev_cancelRequested(this, new EventArgs());

                        if (ev_stateChanged != null)
                            ev_stateChanged(this, new EventArgs());
                    }
                }
            }
        }

        #region events


        /// <summary>
        /// A backwards compatibility public
        /// </summary>
        public bool IsTestMode;

        /// <summary>
        /// The response of the last successful CheckForUpdate is stored here.
        /// </summary>
        public UpdateResponse UpdateResponse;

        /// <summary>
        /// Every event here keeps its handlers in a private field and updates it without a lock.
        /// The accessor builds a new delegate from a snapshot of the field and publishes it with
        /// Interlocked.CompareExchange, retrying when another thread changed the field in between.
        /// Started is raised by the IsBusy setter when the worker starts.
        /// </summary>
        public event EventHandler Started
        {
            add
            {
                // Snapshot of the field; if CompareExchange later reports a different value, the
                // loop retries from that newer value.
                EventHandler handler = ev_started;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    // CompareExchange writes tempValue only if the field still holds workValue,
                    // and it returns whatever the field held. A mismatch means a concurrent add or
                    // remove, so the loop runs again.
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_started, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_started;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    // Delegate.Remove returns the list unchanged when the handler is not in it,
                    // and returns null once the last handler is removed, which the raisers treat
                    // as having no subscribers.
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_started, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised by the IsBusy setter right after CancelAsync, before the worker has stopped.
        /// </summary>
        public event EventHandler CancelRequested
        {
            add
            {
                EventHandler handler = ev_cancelRequested;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_cancelRequested, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_cancelRequested;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_cancelRequested, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised through ReportProgress from DoWork when a cancel is pending after a phase, just
        /// before cleanUp deletes the archive.
        /// </summary>
        public event EventHandler DeletingFilesAfterCancel
        {
            add
            {
                EventHandler handler = ev_deletingFilesAfterCancel;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_deletingFilesAfterCancel, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_deletingFilesAfterCancel;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_deletingFilesAfterCancel, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised by bgWorker_RunWorkerCompleted instead of Completed when HasBeenCanceled is true.
        /// </summary>
        public event EventHandler Canceled
        {
            add
            {
                EventHandler handler = ev_canceled;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_canceled, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_canceled;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_canceled, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised by bgWorker_RunWorkerCompleted when not canceled, after the unzip run or after a
        /// failed download. A failed download or unzip therefore also ends with Completed,
        /// following its failure event.
        /// </summary>
        public event EventHandler Completed
        {
            add
            {
                EventHandler handler = ev_completed;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_completed, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_completed;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_completed, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised when the worker starts through IsBusy and again at the end of the final run; the
        /// cancel request does not raise it.
        /// </summary>
        public event EventHandler IsBusyChanged
        {
            add
            {
                EventHandler handler = ev_isBusyChanged;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_isBusyChanged, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_isBusyChanged;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_isBusyChanged, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised on start, on a cancel request and at the end of the final run.
        /// </summary>
        public event EventHandler StateChanged
        {
            add
            {
                EventHandler handler = ev_stateChanged;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_stateChanged, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_stateChanged;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_stateChanged, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised first in downloadFile, before the connection is opened.
        /// </summary>
        public event EventHandler DownloadTry
        {
            add
            {
                EventHandler handler = ev_downloadTry;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_downloadTry, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_downloadTry;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_downloadTry, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised after the request attempt whether or not it succeeded, so a failed connection
        /// gives DownloadStarted followed by FileDownloadFailed.
        /// </summary>
        public event EventHandler DownloadStarted
        {
            add 
            {
                EventHandler handler = ev_downloadStarted;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_downloadStarted, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_downloadStarted;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_downloadStarted, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised at the end of downloadFile whenever a cancel is pending, even after a failure.
        /// </summary>
        public event EventHandler DownloadCancelled
        {
            add
            {
                EventHandler handler = ev_downloadCancelled;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_downloadCancelled, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_downloadCancelled;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_downloadCancelled, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised only when the read loop ended with no exception and no pending cancel.
        /// </summary>
        public event EventHandler DownloadSucceeded
        {
            add
            {
                EventHandler handler = ev_downloadSucceeded;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_downloadSucceeded, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_downloadSucceeded;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_downloadSucceeded, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Uses the same lock-free pattern with FailEventHandler. Handlers receive the exception
        /// from the connection attempt or from the read loop, including the EndOfStreamException
        /// for a body that ends early.
        /// </summary>
        public event FailEventHandler FileDownloadFailed
        {
            add
            {
                FailEventHandler handler = ev_fileDownloadFailed;
                FailEventHandler workValue;

                do
                {
                    workValue = handler;
                    FailEventHandler tempValue = (FailEventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<FailEventHandler>(ref ev_fileDownloadFailed, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                FailEventHandler handler = ev_fileDownloadFailed;
                FailEventHandler workValue;

                do
                {
                    workValue = handler;
                    FailEventHandler tempValue = (FailEventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<FailEventHandler>(ref ev_fileDownloadFailed, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised first in unzipFile, before the archive is opened.
        /// </summary>
        public event EventHandler UnzipStarted
        {
            add
            {
                EventHandler handler = ev_unzipStarted;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_unzipStarted, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_unzipStarted;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_unzipStarted, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised after every entry is extracted with no cancel pending, before the archive is
        /// deleted.
        /// </summary>
        public event EventHandler UnzipSucceeded
        {
            add
            {
                EventHandler handler = ev_unzipSucceeded;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_unzipSucceeded, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_unzipSucceeded;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_unzipSucceeded, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised when a cancel is pending after the entry loop. That loop does not stop early, so
        /// every entry has already been extracted by then.
        /// </summary>
        public event EventHandler UnzipCancelled
        {
            add
            {
                EventHandler handler = ev_unzipCancelled;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_unzipCancelled, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_unzipCancelled;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_unzipCancelled, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Receives the exception from opening the archive or from extracting an entry; in both
        /// cases the archive is left on disk.
        /// </summary>
        public event FailEventHandler FileUnzipFailed
        {
            add
            {
                FailEventHandler handler = ev_fileUnzipFailed;
                FailEventHandler workValue;

                do
                {
                    workValue = handler;
                    FailEventHandler tempValue = (FailEventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<FailEventHandler>(ref ev_fileUnzipFailed, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                FailEventHandler handler = ev_fileUnzipFailed;
                FailEventHandler workValue;

                do
                {
                    workValue = handler;
                    FailEventHandler tempValue = (FailEventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<FailEventHandler>(ref ev_fileUnzipFailed, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        /// <summary>
        /// Raised after each read during the download, before the bytes are written, and after each
        /// extracted entry; handlers can read the new value through GetDownloadPercent.
        /// </summary>
        public event EventHandler ProgressChanged
        {
            add
            {
                EventHandler handler = ev_progressChanged;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Combine(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_progressChanged, tempValue, workValue);
                } while (handler != workValue);
            }

            remove
            {
                EventHandler handler = ev_progressChanged;
                EventHandler workValue;

                do
                {
                    workValue = handler;
                    EventHandler tempValue = (EventHandler)Delegate.Remove(workValue, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref ev_progressChanged, tempValue, workValue);
                } while (handler != workValue);
            }
        }

        #endregion

        /// <summary>
        /// Constructor class. Initializes the BackgroundWorker
        /// </summary>
        public Updater()
        {
            // Wires the worker before any public method can start it. ReportProgress throws unless
            // WorkerReportsProgress is set, and CancelAsync throws unless
            // WorkerSupportsCancellation is set.
            init();
        }


        /// <summary>
        /// This method is used to initialize the BackgroundWorker.
        /// </summary>
        private void init()
        {
            //Initialize background thread
            bgWorker.WorkerReportsProgress = true;
            bgWorker.WorkerSupportsCancellation = true;
            // DoWork runs on a pool thread; the two handlers below run on the caller's context,
            // and they are where the public events are raised.
            bgWorker.DoWork += new DoWorkEventHandler(bgWorker_DoWork);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgWorker_RunWorkerCompleted);
            bgWorker.ProgressChanged += new ProgressChangedEventHandler(bgWorker_ProgressChanged);
        }


        /// <summary>
        /// This method is performed when the job in the BackgroundWorker is performed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The size request runs at the start of every run, the unzip run included, and it
            // never fails the run because calculateFilesSize swallows its exceptions.
            calculateFilesSize();

            // Created before either phase, because downloadFile opens its FileStream here and the
            // extraction writes here.
            if (!Directory.Exists(localFolder))
                Directory.CreateDirectory(localFolder);

            // A cancel that arrives during the size request skips the phase, and then no file is
            // deleted.
            if (!bgWorker.CancellationPending)
            {
                if (m_downloadMode)
                    downloadFile();
                else
                    unzipFile();

                // Checked again after the phase, so a cancel during the download deletes the
                // partial archive. After an unzip, unzipFile has normally deleted the archive
                // already, and the existence check in cleanUp makes a second delete a no-op.
                if (bgWorker.CancellationPending)
                {
                    fireEventFromBgw(Event.DeletingFilesAfterCancel);

                    //Remove all downloaded files
                    cleanUp();
                }
            }
        }
    


        /// <summary>
        /// This method is performed when the backgroundworker is completed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Written directly rather than through IsBusy, so the setter's cancel branch does not
            // run, and so the restart below counts as a change.
            m_busy = false;
            // Switches phase. After a download (true), the mode becomes false only if the download
            // did not fail; after an unzip (false), it becomes true. Example: a successful
            // download gives !true || false = false, so the unzip follows; a failed one gives
            // !true || true = true.
            m_downloadMode = !m_downloadMode || m_downloadFailed;

            // After a successful download step, restart the background worker for the unzip step.
            if (!m_downloadMode && !HasBeenCanceled)
            {
                // Going through the setter restarts the worker and clears m_canceled; the return
                // skips Completed, so only the final run reports completion.
                IsBusy = true;
                return;
            }

            // A cancel during the download arrives here with m_downloadMode false; StartDownload
            // sets it back to true before the next download.
            if (HasBeenCanceled)
            {
               if (ev_canceled != null)
                   ev_canceled(this, new EventArgs());
            }
            else
            {
                if (ev_completed != null)
                  ev_completed(this, new EventArgs());
            }

            if (ev_isBusyChanged != null)
              ev_isBusyChanged(this, new EventArgs());

            if (ev_stateChanged != null)
               ev_stateChanged(this, new EventArgs());
        }


        /// <summary>
        /// This method is performed when the background worker changes its progress.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The cast recovers the InvokeType that the worker put in the percentage slot.
            switch ((InvokeType)e.ProgressPercentage)
            {
                case InvokeType.EventRaiser:
                    switch ((Event)e.UserState)
                    {
                        // Reported by calculateFilesSize, but neither has a public event.
                        case Event.CalculationFileSizesStarted:
                            break;
                        case Event.FileSizesCalculationComplete:
                            break;
                        case Event.DeletingFilesAfterCancel:
                            if (ev_deletingFilesAfterCancel != null)
                                  ev_deletingFilesAfterCancel(this, new EventArgs());
                            break;
                        case Event.DownloadTry:
                            // Download mode is also set here, on the caller's side, once the
                            // download phase has announced itself, so GetDownloadPercent reads the
                            // field as bytes.
                            m_downloadMode = true;
                            if (ev_downloadTry != null)
                                ev_downloadTry(this, new EventArgs());
                            break;
                        case Event.DownloadStarted:
                            m_downloadMode = true;
                            if (ev_downloadStarted != null)
                                 ev_downloadStarted(this, new EventArgs());
                            break;
                        case Event.DownloadCancelled:
                            if (ev_downloadCancelled != null)
                              ev_downloadCancelled(this, new EventArgs());
                            break;
                        case Event.DownloadSucceeded:
                            if (ev_downloadSucceeded != null)
                              ev_downloadSucceeded(this, new EventArgs());
                            break;
                        case Event.UnzipStarted:
                            if (ev_unzipStarted != null)
                              ev_unzipStarted(this, new EventArgs());
                            break;
                        case Event.UnzipCancelled:
                            if (ev_unzipCancelled != null)
                              ev_unzipCancelled(this, new EventArgs());
                            break;
                        case Event.UnzipSucceeded:
                            if (ev_unzipSucceeded != null)
                               ev_unzipSucceeded(this, new EventArgs());
                            break;
                        case Event.ProgressChanged:
                            if (ev_progressChanged != null)
                                ev_progressChanged(this, new EventArgs());
                            break;
                        default:
                            break;

                    }
                    break;
                // UserState carries the exception caught on the worker thread, passed to the
                // handlers as it is.
                case InvokeType.FileDownloadFailedRaiser:
                    if (ev_fileDownloadFailed != null)
                      ev_fileDownloadFailed(this, (Exception)e.UserState);
                    break;
                case InvokeType.FileUnzipFailedRaiser:
                    if (ev_fileUnzipFailed != null)
                      ev_fileUnzipFailed(this, (Exception)e.UserState);
                    break;
            }
        }


        /// <summary>
        /// This method is used to calculate the size of the files to be downloaded and threads this event so that it will not freeze the app
        /// </summary>
        private void calculateFilesSize()
        {
            fireEventFromBgw(Event.CalculationFileSizesStarted);

            // Reset before each request so that a failed request leaves 0 rather than the previous
            // run's size.
            m_totalSize = 0;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(downloadurl);
                // This is a plain GET whose body is not read; closing the response ends the
                // exchange.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // ContentLength is -1 when the server sends no length.
                m_totalSize += response.ContentLength;
                response.Close();
            }
            catch (Exception) { }

            fireEventFromBgw(Event.FileSizesCalculationComplete);
        }


        /// <summary>
        /// This method is used to fire events on a BACKGROUNDWORKER thread. 
        /// </summary>
        /// <param name="eventName"></param>
        private void fireEventFromBgw(Event eventName)
        {
            // Posts the event to the caller's context instead of invoking a handler on the worker
            // thread: the InvokeType goes in the percentage slot and the Event in UserState.
            bgWorker.ReportProgress((int)InvokeType.EventRaiser, eventName);
        }


        /// <summary>
        /// This method is used to download the update file on the BackgroundWorker thread.
        /// </summary>
        private void downloadFile()
        {
            m_currentFileSize = 0;
            fireEventFromBgw(Event.DownloadTry);
            
            long TotalFileSize = 0;
            
            // One buffer is reused for every read, and each read returns at most PackageSize
            // bytes.
            byte[] data = new byte[PackageSize];

            int bytesRead;
            Stopwatch stopwatch = new Stopwatch();

            int stopwatchCycles = 0;

            // Holds the failure from connecting or reading; whether it is set at the end decides
            // m_downloadFailed and suppresses DownloadSucceeded.
            Exception exConnect = null;

            // The local file is created, or truncated, before the connection is tried, so a failed
            // connection leaves an empty file at GetLocalDownloadedFullFileName.
            FileStream fs = new FileStream(GetLocalDownloadedFullFileName(), FileMode.Create);

            HttpWebRequest request;
            HttpWebResponse response = null;

            //Exception handling for trying to get the download response
            try
            {
                request = (HttpWebRequest)WebRequest.Create(downloadurl);
                response = (HttpWebResponse)request.GetResponse();
                // This ContentLength bounds the read loop below, and -1 means unknown.
                TotalFileSize = response.ContentLength;
            }
            catch (Exception ex)
            {
                exConnect = ex;
            }

            m_currentFileSize = TotalFileSize;

            m_downloadMode = true;
            // Raised before the outcome of the connection attempt is checked.
            fireEventFromBgw(Event.DownloadStarted);
            
            if (exConnect != null)
            {
                fs.Close();
                // No read is attempted on this path; the file is closed here because the finally
                // block below is not reached.
                bgWorker.ReportProgress((int)InvokeType.FileDownloadFailedRaiser, exConnect);
            }
            else
            {
                try
                {
                    // A ContentLength of -1 means an unknown length: read until the stream ends.
                    while ((TotalFileSize < 0 || m_currentFileProgress < TotalFileSize) && !bgWorker.CancellationPending)
                    {
                        // Start resumes the stopwatch after the Reset from the last speed sample,
                        // so the elapsed time covers only the reads since that sample.
                        stopwatch.Start();

                        bytesRead = response.GetResponseStream().Read(data, 0, PackageSize);
                        // A zero read is the normal end when the length is unknown. With a known
                        // length it means the body ended early: for ContentLength 10000 and a
                        // stream that ends after 8192 bytes, the throw reaches the catch below as
                        // a download failure.
                        if (bytesRead == 0)
                        {
                            if (TotalFileSize < 0)
                                break;
                            throw new EndOfStreamException("The connection closed before the whole file was received.");
                        }

                        // Adds to the value that StartDownload zeroed; ProgressChanged is raised
                        // before the bytes are written to disk.
                        m_currentFileProgress = m_currentFileProgress + bytesRead;
                        fireEventFromBgw(Event.ProgressChanged);

                        fs.Write(data, 0, bytesRead);

                        stopwatchCycles++;
                        if (stopwatchCycles >= StopWatchCyclesAmount)
                        {
                            // Each sample counts the last StopWatchCyclesAmount reads as full
                            // PackageSize buffers, and the added 1 ms keeps the divisor above
                            // zero. Example: 5 reads taking 99 ms give 4096 * 5 * 1000 / 100 =
                            // 204800 bytes per second.
                            m_currentSpeed = (int)(PackageSize * StopWatchCyclesAmount * 1000 / (stopwatch.ElapsedMilliseconds + 1));
                            stopwatch.Reset();
                            stopwatchCycles = 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    exConnect = ex;
                    // The loop has already stopped; the finally block closes the file and the
                    // response, and the failure goes to FileDownloadFailed.
                    bgWorker.ReportProgress((int)InvokeType.FileDownloadFailedRaiser, ex);
                }
                finally
                {
                    stopwatch.Stop();
                    fs.Close();
                    response.Close();
                }
            
                // Success requires both no failure and no pending cancel.
                if (exConnect == null && !bgWorker.CancellationPending)
                    fireEventFromBgw(Event.DownloadSucceeded);
            }
            // Read by bgWorker_RunWorkerCompleted to keep download mode after a failed connection
            // or read.
            m_downloadFailed = exConnect != null;
            // Raised after a failure too, when a cancel is also pending.
            if (bgWorker.CancellationPending)
                fireEventFromBgw(Event.DownloadCancelled);
        }


        /// <summary>
        /// This method is used to unzip the downloaded file
        /// </summary>
        private void unzipFile()
        {
            fireEventFromBgw(Event.UnzipStarted);

            //Exception handling for unzip process
            //This is posted on the BackgroundWorker thread
            m_currentFileProgress = 0;

            Exception exUnzip = null;

            try
            {
                // The same path that downloadFile wrote, built from localFolder and localFileName.
                string zipfile = GetLocalDownloadedFullFileName();

                using (ZipFile zip = ZipFile.Read(zipfile))
                {

                    // With no entries the loop body never runs, so there is no division by zero
                    // and the progress stays 0.
                    int total = zip.Count;
                    int count = 0;
                    foreach (ZipEntry e in zip)
                    {
                        // Matches by suffix on the archive's '/'-separated entry name. For
                        // example, updateFileName "setup.exe" matches "bin/setup.exe", which is
                        // stored as "bin\setup.exe" on Windows.
                        if (e.FileName.EndsWith(updateFileName))
                        {
                            updateFileNamePath = e.FileName.Replace('/', Path.DirectorySeparatorChar);
                        }
                        count++;
                        // Integer percentage of entries handled: 3 of 8 entries gives 300 / 8 =
                        // 37. GetDownloadPercent returns this value directly in unzip mode.
                        m_currentFileProgress = (100 * count / total);

                        try
                        {
                            // Entries go under localFolder with their archive paths and replace
                            // existing files without prompting.
                            e.Extract(localFolder, ExtractExistingFileAction.OverwriteSilently);
                        }
                        catch (Exception ex)
                        {
                            logger.ErrorException("fileExtract", ex);
                            // Logged here, then rethrown so the outer catch reports it as
                            // FileUnzipFailed. The remaining entries are not extracted, and the
                            // archive is not deleted.
                            throw;
                        }
                        fireEventFromBgw(Event.ProgressChanged);
                    }

                    // The loop never checks for cancellation, so a cancel only changes which event
                    // follows a complete extraction.
                    if (!bgWorker.CancellationPending)
                        fireEventFromBgw(Event.UnzipSucceeded);
                    else
                        fireEventFromBgw(Event.UnzipCancelled);
                }

                //Delete Zip file after success unzip
                try
                {
                    // Runs after a success and after a late cancel alike. A failed delete is only
                    // logged and does not mark the unzip as failed.
                    File.Delete(zipfile);
                }
                catch (Exception ex)
                {
                    logger.ErrorException("Delete Zip", ex);
                }
                

            }
            catch (Exception ex)
            {
                exUnzip = ex;
            }

            if (exUnzip != null)
            {
                // m_downloadFailed is left as it is, so after this report the run still ends with
                // Completed unless it was canceled.
                bgWorker.ReportProgress((int)InvokeType.FileUnzipFailedRaiser, exUnzip);
            }
        }


        /// <summary>
        /// This method is used to cleanup the path after the event had been canceled.
        /// </summary>
        private void cleanUp()
        {
            // Removes only the archive; files already extracted stay in localFolder.
            string fileInQuestion = GetLocalDownloadedFullFileName();
            if (File.Exists(fileInQuestion))
                File.Delete(fileInQuestion);
        }

        #region Dispose Methods
        /// <summary>
        /// This method is used to dispose the updater.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// This method is used to dispose the updater.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Only the worker is released, and only when called through Dispose().
                    bgWorker.Dispose();
                }
            }
        }
        #endregion


        /// <summary>
        /// Your version is checked by the update web service set in the application settings
        /// </summary>
        /// <param name="version">The version number of your application ex: "1.0.0.1"</param>
        /// <returns>Returns an UpdateResponse object</returns>
        public UpdateResponse CheckForUpdate(string version)
        {
            // Fills in OsType.All and then, through the next overload, LanguageType.ENG.
            return CheckForUpdate(version, OsType.All);
        }
        /// <summary>
        /// Your version is checked by the update web service set in the application settings
        /// </summary>
        /// <param name="version">The version number of your application ex: "1.0.0.1"</param>
        /// <param name="os">OS type</param>
        /// <returns>Returns an UpdateResponse object</returns>
        public UpdateResponse CheckForUpdate(string version, string os)
        {
            return CheckForUpdate(version, os, LanguageType.ENG);
        }
        /// <summary>
        /// Your version is checked by the update web service set in the application settings
        /// </summary>
        /// <param name="version">The version number of your application ex: "1.0.0.1"</param>
        /// <param name="os">OS type</param>
        /// <param name="language">Language type</param>
        /// <returns>Returns an UpdateResponse object</returns>
        public UpdateResponse CheckForUpdate(string version, string os, string language)
        {
            UpdateResponse response = new UpdateResponse();

            // All four values come from appSettings. A missing key gives null, which String.Format
            // writes as an empty string.
            string updater_ServiceUrl = ConfigurationManager.AppSettings.Get("Updater_ServiceUrl");
            string updater_Id = ConfigurationManager.AppSettings.Get("Updater_Id");
            string updater_Type = ConfigurationManager.AppSettings.Get("Updater_Type");
            string updater_SWID = ConfigurationManager.AppSettings.Get("Updater_SWID");

            string url = String.Format("{0}/?id={1}&type={2}&swid={3}&ver={4}&os={5}&swlang={6}",
                    updater_ServiceUrl, updater_Id, updater_Type, updater_SWID, version, os, language);

            //<updates>
            //<release>
            //<status>200/300/400/500</status>
            //<version>1.0.0.1</version>
            //<size>1103</size>
            //<url>url of the update zip</url>
            //</release>
            //</updates>

            try
            {
                var xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                XmlReaderSettings settings = new XmlReaderSettings();
                // DtdProcessing.Ignore makes the reader skip any DOCTYPE instead of processing it.
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(url, settings))
                {
                    xDoc.Load(reader);
                }

                // Tags are found anywhere in the document, and only the first match is used; a
                // missing status element yields "" and falls to the default branch.
                string statusCode = GetTextByTag(xDoc, "status");
                switch (statusCode)
                {
                    case "200":
                        response.Status = UpdateResponse.status.UPDATE_AVAILABLE;
                        break;
                    case "300":
                        response.Status = UpdateResponse.status.UPDATE_NOT_REQUIRED;
                        break;
                    case "400":
                        response.Status = UpdateResponse.status.BAD_REQUEST_PARAM;
                        break;
                    case "404":
                        response.Status = UpdateResponse.status.UPDATER_NOT_FOUND;
                        break;
                    // Any code not listed above, including a missing one, becomes SERVER_ERROR.
                    default:
                        response.Status = UpdateResponse.status.SERVER_ERROR;
                        break;
                }
                response.UpdateVersion = GetTextByTag(xDoc, "version");
                string size = GetTextByTag(xDoc, "size");
                // An absent size leaves UpdateSize at 0, which makes GetDownloadPercent report 0
                // during the download. A non-numeric size throws, and the catch below turns the
                // whole check into SERVER_ERROR.
                if (!string.IsNullOrEmpty(size))
                {
                    response.UpdateSize = long.Parse(size);
                }
                response.UpdateUrl = GetTextByTag(xDoc, "url");
                response.UpdateReadmeUrl = GetTextByTag(xDoc, "readme");
                response.UpdateAlert = GetTextByTag(xDoc, "alert");

                // Stored only after the whole reply was read. The stored object is the one
                // returned, so IsUpdateAvailable set below is visible through this field too; on
                // any exception the previously stored response is kept.
                this.UpdateResponse = response;
            }
            catch
            {
                // Network, XML and number-format failures all end here, and the partly filled
                // response is returned without being stored.
                response.Status = UpdateResponse.status.SERVER_ERROR;
            }
            // Only status 200 counts as available.
            response.IsUpdateAvailable = (response.Status == UpdateResponse.status.UPDATE_AVAILABLE);
            return response;
        }

        /// <summary>
        /// Returns the inner text of the first element with that name at any depth, or "" when
        /// there is none.
        /// </summary>
        private string GetTextByTag(XmlDocument xDoc, string tag)
        {
            string result = "";
            XmlNodeList nList = xDoc.GetElementsByTagName(tag);
            if (nList.Count > 0)
            {
                result = nList[0].InnerText;
            }
            return result;
        }
     
        

        /// <summary>
        /// Starts the download into the user's documents folder
        /// </summary>
        public void StartDownload()
        {
            // Personal resolves to the user's documents folder, and SpecialFolderOption.Create
            // creates it if it is missing.
            StartDownload(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create));
        }





        /// <summary>
        /// Called to start the process of downloading after CheckForUpdate reported an available update
        /// </summary>
        /// <param name="localFolder">The Local Folder to store the download</param>
        public void StartDownload(string localFolder)
        {
            // Zeroed before the check, so even a call that starts nothing resets the reported
            // progress.
            m_currentFileProgress = 0;

            // Needs a stored UpdateResponse from an earlier successful CheckForUpdate. When no
            // update is available or no URL was sent, nothing starts and no event fires.
            if (this.UpdateResponse.IsUpdateAvailable && !string.IsNullOrEmpty(this.UpdateResponse.UpdateUrl))
            {
                this.localFolder = localFolder;
                downloadurl = this.UpdateResponse.UpdateUrl;
                // The last '/'-separated segment names the local archive; a URL ending in
                // "/files/update.zip" gives "update.zip".
                localFileName = this.UpdateResponse.UpdateUrl.Split('/')[this.UpdateResponse.UpdateUrl.Split('/').Length - 1];
                // Forces the download phase even if an earlier cancel left the unzip phase
                // selected.
                m_downloadMode = true;
                // The fields above are set before the worker starts because DoWork reads them; the
                // setter does nothing when the updater is already busy.
                IsBusy = true;
            }
        }




        /// <summary>
        /// Hook this method up to your cancel update button on your update form
        /// </summary>
        public void CancelDownload()
        {
            // Goes through the IsBusy setter, so it acts only while busy; it requests cancellation
            // and returns without waiting for the worker.
            IsBusy = false;
        }

        /// <summary>
        /// Returns this level of download
        /// </summary>
        /// <returns>Download progress percentage</returns>
        public int GetDownloadPercent()
        {
            if (m_downloadMode)
            {
                // Uses the size from the update service, not the HTTP ContentLength, and a missing
                // or zero size gives 0. Example: 51200 bytes of a 204800-byte update gives 100 *
                // 51200 / 204800 = 25.
                if (this.UpdateResponse.UpdateSize <= 0)
                    return 0;
                return (int)(100 * m_currentFileProgress / this.UpdateResponse.UpdateSize);
            }
            else
            {
                // In unzip mode the field already holds the percentage computed by unzipFile.
                return (int)(m_currentFileProgress);
            }
        }





        /// <summary>
        /// Gives the name of the file downloaded from the update server for the purpose of finding the setup file after unzipping
        /// </summary>
        /// <returns>File name of your download file</returns>
        public string GetLocalDownloadedFileName()
        {
            // Set by StartDownload; it stays empty until a download has been started.
            return localFileName;
        }




        
        /// <summary>
        /// Gives the download location to find your downloaded file after unzipping
        /// </summary>
        /// <returns>Folder path of the download file</returns>
        public string GetLocalDownloadFolder()
        {
            // Set by StartDownload, and the same folder receives the extracted entries.
            return localFolder;
        }




        /// <summary>
        /// Returns the full local path of the entry matched during the last unzip, or "" when no
        /// entry matched or no unzip has run. Example: folder "Updates" and entry "bin/setup.exe"
        /// give "Updates\bin\setup.exe" on Windows.
        /// </summary>
        public string GetUpdateFileNamePath()
        {
            string result = "";

            if (!string.IsNullOrEmpty(updateFileNamePath))
            {
                result = Path.Combine(localFolder, updateFileNamePath);
            }

            return result;
        }

        /// <summary>
        /// Takes effect only if it is called before the unzip run, because unzipFile compares each
        /// entry against this suffix while extracting.
        /// </summary>
        public void SetUpdateFileName(string value)
        {
            updateFileName = value;
        }

        /// <summary>
        /// Gives the location of the local file you downloaded
        /// </summary>
        /// <returns>File path of the download file</returns>
        public string GetLocalDownloadedFullFileName()
        {
            // This single path is used by downloadFile, unzipFile and cleanUp, so all three act on
            // the same archive.
            return Path.Combine(localFolder, localFileName);
        }
    }

    /// <summary>
    /// Delegate to report asynchronous download failure.
    /// </summary>
    /// <param name="sender">The updater that send the report.</param>
    /// <param name="ex">The exception that is responsible for the failure.</param>
    public delegate void FailEventHandler(object sender, Exception ex);

}
