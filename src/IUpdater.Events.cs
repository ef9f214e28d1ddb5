using System;


namespace UpdateManager
{

    /// <summary>
    /// The states that the downloader can be in
    /// </summary>
    public enum DownloadState
    {
        /// <summary>
        /// Started the download
        /// </summary>
        DownloadStarted = 0,
        /// <summary>
        /// Is downloading
        /// </summary>
        Downloading = 1,
        /// <summary>
        /// Finished the download
        /// </summary>
        DownloadEnded = 2,
        /// <summary>
        /// Started the unzip
        /// </summary>
        UnzipStarted = 3,
        /// <summary>
        /// Is unzipping
        /// </summary>
        Unzipping = 4,
        /// <summary>
        /// Unzipping ended
        /// </summary>
        UnzipEnded = 5
    }



    /// <summary>
    /// The interface for the updater object
    /// </summary>
    partial interface IUpdater
    {
        #region events

        /// <summary>
        /// Event Triggered when the download begins
        /// </summary>
        event EventHandler Started;
        /// <summary>
        /// Event Triggered when the download ends
        /// </summary>
        event EventHandler Completed;
        /// <summary>
        /// Event Triggered when the download is canceled
        /// </summary>
        event EventHandler Canceled;
        /// <summary>
        /// Triggered when a request is sent to the background worker to cancel
        /// </summary>
        event EventHandler CancelRequested;
        /// <summary>
        /// Triggered when the downloaded file is deleted after a cancel
        /// </summary>
        event EventHandler DeletingFilesAfterCancel;
        /// <summary>
        /// Triggered on status change (download, unzip)
        /// </summary>
        event EventHandler IsBusyChanged;
        /// <summary>
        /// Can be called on every state change
        /// </summary>
        event EventHandler StateChanged;

        /// <summary>
        /// Triggered when a file download is attempted
        /// </summary>
        event EventHandler DownloadTry;
        /// <summary>
        /// When the download was started
        /// </summary>
        event EventHandler DownloadStarted;
        /// <summary>
        /// If the download is canceled
        /// </summary>
        event EventHandler DownloadCancelled;
        /// <summary>
        /// If the download completed successfully
        /// </summary>
        event EventHandler DownloadSucceeded;
        /// <summary>
        /// Event called if a downloaded failed
        /// </summary>
        event FailEventHandler FileDownloadFailed;

        /// <summary>
        /// When the unzip process has started
        /// </summary>
        event EventHandler UnzipStarted;
        /// <summary>
        /// The update file is unzipped successfully
        /// </summary>
        event EventHandler UnzipSucceeded;
        /// <summary>
        /// Update or unzip  is canceled
        /// </summary>
        event EventHandler UnzipCancelled;
        /// <summary>
        /// Event called if the unzip process failed
        /// </summary>
        event FailEventHandler FileUnzipFailed;
        /// <summary>
        /// The progress of the update has changed
        /// </summary>
        event EventHandler ProgressChanged;
        #endregion
        
    }
}
