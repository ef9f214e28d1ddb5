/*
 * Declares an update client's operations: checking a version, optionally with OS and language, for
 * an update, then downloading, cancelling, reporting percent and locating the downloaded file.
 */
using System;

namespace UpdateManager
{
  public partial interface IUpdater
  {
    UpdateResponse CheckForUpdate(string version);
    UpdateResponse CheckForUpdate(string version, string os);
    UpdateResponse CheckForUpdate(string version, string os, string language);
    void StartDownload();
    void StartDownload(string localFolder);
    void CancelDownload();
    int GetDownloadPercent();
    
    string GetLocalDownloadedFileName();
    string GetLocalDownloadFolder();
    string GetLocalDownloadedFullFileName();
  }
}
