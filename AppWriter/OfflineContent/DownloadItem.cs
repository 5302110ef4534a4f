/*
 * Tracks one downloadable archive (a dictionary, general dictionary or voice) from a remote size
 * check, through a resumable HTTP download into a local zip file, to extraction into an output
 * folder. Each long step runs on a background task and reports back only through the events, while
 * Status, Downloaded and Size are updated from those tasks and read by callers. The local file
 * name and URL are fixed at construction. A partial file already on disk sets Downloaded, so
 * StartDownload continues with a Range request from that byte. Unzip reads the archive from the
 * download folder and deletes it once extraction and any folder moves have finished.
 */
using AppWriter.Helpers;
using Ionic.Zip;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AppWriter.OfflineContent
{
    public class DownloadItem
    {
        #region Events
        /// <summary>
        /// Each event is stored in the shared _events list under its own static key object; the key
        /// only needs identity, so one instance per event kind serves every DownloadItem.
        /// </summary>
        private static readonly object _eventSizeFetched = new object();
        public event EventHandler<EventArgs> OnSizeFetched {
            add { _events.AddHandler(_eventSizeFetched, value); }
            remove { _events.RemoveHandler(_eventSizeFetched, value); }
        }
        /// <summary>
        /// Handlers run on the calling thread, which for this event is the background task that
        /// made the HEAD request.
        /// </summary>
        private void TriggerSizeFetched()
        {
            var ev = (EventHandler<EventArgs>)_events[_eventSizeFetched];
            if (ev != null) ev(this, null);
        }

        private static readonly object _eventDownloadError = new object();
        public event EventHandler<EventArgs> OnDownloadError {
            add { _events.AddHandler(_eventDownloadError, value); }
            remove { _events.RemoveHandler(_eventDownloadError, value); }
        }
        private void TriggerDownloadError()
        {
            var ev = (EventHandler<EventArgs>)_events[_eventDownloadError];
            if (ev != null) ev(this, null);
        }

        private static readonly object _eventChunkDownloaded = new object();
        public event EventHandler<EventArgs> OnChunkDownloaded {
            add { _events.AddHandler(_eventChunkDownloaded, value); }
            remove { _events.RemoveHandler(_eventChunkDownloaded, value); }
        }
        /// <summary>
        /// Starts at construction time, so chunks arriving within 500 ms of creating the item raise
        /// no progress event.
        /// </summary>
        private DateTime _lastChunkDownloadedTriggered = DateTime.Now;
        private void TriggerChunkDownloaded()
        {
            // Throttles progress notifications to at most one per 500 ms; chunks inside the window
            // are still written and counted, just not reported. E.g. last report at 1000 ms: a
            // chunk at 1200 ms is silent, one at 1600 ms raises the event.
            if ((DateTime.Now - _lastChunkDownloadedTriggered).TotalMilliseconds < 500) return;
            _lastChunkDownloadedTriggered = DateTime.Now;
            var ev = (EventHandler<EventArgs>)_events[_eventChunkDownloaded];
            if (ev != null) ev(this, null);
        }

        private static readonly object _eventDownloaded = new object();
        public event EventHandler<EventArgs> OnDownloaded {
            add { _events.AddHandler(_eventDownloaded, value); }
            remove { _events.RemoveHandler(_eventDownloaded, value); }
        }
        private void TriggerDownloaded()
        {
            var ev = (EventHandler<EventArgs>)_events[_eventDownloaded];
            if (ev != null) ev(this, null);
        }

        private static readonly object _eventUnzipped = new object();
        public event EventHandler<EventArgs> OnUnzipped {
            add { _events.AddHandler(_eventUnzipped, value); }
            remove { _events.RemoveHandler(_eventUnzipped, value); }
        }
        private void TriggerUnzipped()
        {
            var ev = (EventHandler<EventArgs>)_events[_eventUnzipped];
            if (ev != null) ev(this, null);
        }

        private static readonly object _eventUnzipError = new object();
        public event EventHandler<EventArgs> OnUnzipError {
            add { _events.AddHandler(_eventUnzipError, value); }
            remove { _events.RemoveHandler(_eventUnzipError, value); }
        }
        private void TriggerUnzipError()
        {
            var ev = (EventHandler<EventArgs>)_events[_eventUnzipError];
            if (ev != null) ev(this, null);
        }

        private static readonly object _eventConnectionError = new object();
        public event EventHandler<EventArgs> OnConnectionError {
            add { _events.AddHandler(_eventConnectionError, value); }
            remove { _events.RemoveHandler(_eventConnectionError, value); }
        }
        private void TriggerConnectionError()
        {
            var ev = (EventHandler<EventArgs>)_events[_eventConnectionError];
            if (ev != null) ev(this, null);
        }
        #endregion

        #region Public properties
        public DownloadItemStatus Status { get; private set; }
        public string Filename { get; private set; }
        public string DownloadUrl { get; private set; }
        public DownloadItemType Type { get; private set; }
        public string Name { get; private set; }
        public long Downloaded { get; private set; }
        public long Size { get; private set; }
        /// <summary>
        /// Fraction of bytes on disk over the server's length, returning 0 while Size is still
        /// unknown (0) to avoid dividing by zero; e.g. Downloaded 2,500,000 with Size 10,000,000
        /// gives 0.25.
        /// </summary>
        public float Progress { get
            {
                if (Size == 0) return 0;
                return (float)Downloaded / Size;
            }
        }
        #endregion

        /// <summary>
        /// Holds every subscriber of the events above, one list per instance.
        /// </summary>
        private System.ComponentModel.EventHandlerList _events = new System.ComponentModel.EventHandlerList();
        /// <summary>
        /// Folder holding the zip while it downloads; Unzip also uses it as a scratch extraction
        /// target for regional dictionaries.
        /// </summary>
        private string _downloadFolder;
        /// <summary>
        /// Set by CancelDownload and polled by the read loop between chunks.
        /// </summary>
        private bool _downloadCancelled;

        #region Constructor
        /// <summary>
        /// The file name is Type_Name.zip, e.g. Dictionary with "fr-CA" gives
        /// "Dictionary_fr-CA.zip". With getSize true, the HEAD request runs in the background and
        /// the constructor returns before Size is known, so callers wait for OnSizeFetched or
        /// OnConnectionError.
        /// </summary>
        public DownloadItem(string downloadFolder, DownloadItemType type, string name, bool getSize = true)
        {
            _downloadFolder = downloadFolder;
            Status = DownloadItemStatus.Pending;
            Filename = type.ToString() + "_" + name + ".zip";
            DownloadUrl = OfflineContentHelper.GetDownloadItemDownloadUrl(type, name);
            Type = type;
            Name = name;
            // A leftover partial file sets Downloaded to its length so StartDownload continues
            // from there rather than from byte 0.
            if (System.IO.File.Exists(Path.Combine(_downloadFolder, Filename)))
                Downloaded = new FileInfo(Path.Combine(_downloadFolder, Filename)).Length;
            else
                Downloaded = 0;
            Size = 0;
            if (getSize)
            {
                Task.Factory.StartNew(new Action(() =>
                {
                    try
                    {
                        HttpWebRequest request = WebRequestFactory.CreateWebRequest(DownloadUrl);
                        // HEAD returns only headers, so Content-Length is read without fetching
                        // the body.
                        request.Method = "HEAD";
                        string contentLength = "";
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            contentLength = response.GetResponseHeader("Content-Length");
                        long size = 0;
                        // A missing or non-numeric header leaves Size at 0 and OnSizeFetched still
                        // fires, so listeners see 0 meaning unknown.
                        if (long.TryParse(contentLength, out size))
                        {
                            Size = size;
                            // A local file that already has the full length is treated as
                            // complete, so no download is needed. An item that has left Pending
                            // meanwhile (downloaded, unzipping) keeps its status.
                            if (Size == Downloaded && Status == DownloadItemStatus.Pending)
                                Status = DownloadItemStatus.Downloaded;
                        }
                        this.TriggerSizeFetched();
                    }
                    catch (WebException ex)
                    {
                        AppWriter.Helpers.Logger.LogExeption(ex, ex.Message);
                        this.TriggerConnectionError();
                    }
                }));
            }
        }

        /// <summary>
        /// Used when the size is already known, so no HEAD request is made and a local file of
        /// matching length is marked Downloaded at once.
        /// </summary>
        public DownloadItem(string downloadFolder, DownloadItemType type, string name, long size) : this(downloadFolder, type, name, false)
        {
            Size = size;
            if (Size == Downloaded)
                Status = DownloadItemStatus.Downloaded;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Resolves the entry against the base folder and checks that the result still starts with
        /// it. The trailing separator keeps a sibling such as C:\out2 from matching base C:\out.
        /// E.g. base C:\out\ with entry ..\x.dll resolves to C:\x.dll and fails. An empty or null
        /// folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string entryName)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string targetPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the response after the existing local bytes and retries on IO failures. A second
        /// call while Downloading is ignored; any other status starts a new request.
        /// </summary>
        public void StartDownload()
        {
            if (Status == DownloadItemStatus.Downloading) return;

            Status = DownloadItemStatus.Downloading;
            // Cleared so a cancel left over from an earlier run does not stop this one.
            _downloadCancelled = false;
            Task.Factory.StartNew(new Action(() =>
            {
                // IO failures such as a locked file are retried 100 ms apart and give up on the
                // 11th failure (errorCount 11 > 10); web and other failures stop at once.
                int errorCount = 0;
                int maxErrors = 10;
                while (true)
                {
                    try
                    {
                        // Append mode puts new bytes after the existing partial data, which
                        // matches the Range start below; the file is created if absent.
                        using (FileStream stream = System.IO.File.Open(Path.Combine(_downloadFolder, Filename), FileMode.Append))
                        {
                            HttpWebRequest request = WebRequestFactory.CreateWebRequest(DownloadUrl);
                            // Asks for bytes from Downloaded to the end, e.g. 4096 bytes already
                            // on disk gives Range: bytes=4096-.
                            request.AddRange(Downloaded);
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            {
                                using (Stream input = response.GetResponseStream())
                                {
                                    int count = 0;
                                    byte[] buffer = new byte[8192];
                                    // Read returns 0 at end of stream, ending the loop.
                                    while ((count = input.Read(buffer, 0, 8192)) != 0)
                                    {
                                        // Cancellation is checked after each read, so the buffer
                                        // just read is dropped, not written.
                                        if (_downloadCancelled) break;

                                        stream.Write(buffer, 0, count);
                                        Downloaded = Downloaded + count;
                                        this.TriggerChunkDownloaded();
                                    }
                                }
                            }
                        }
                        // A cancelled run deletes the partial file and resets Downloaded, so the
                        // next start fetches from byte 0.
                        if (_downloadCancelled)
                        {
                            Status = DownloadItemStatus.Cancelled;
                            System.IO.File.Delete(Path.Combine(_downloadFolder, Filename));
                            Downloaded = 0;
                        }
                        else
                        {
                            Status = DownloadItemStatus.Downloaded;
                            this.TriggerDownloaded();
                        }
                        break;
                    }
                    catch (IOException ex)
                    {
                        AppWriter.Helpers.Logger.LogExeption(ex, ex.Message);
                        errorCount++;
                        if (errorCount > maxErrors)
                        {
                            // Pending lets StartDownload be called again, and the partial file
                            // stays on disk for resuming.
                            Status = DownloadItemStatus.Pending;
                            // Mark download as errored
                            this.TriggerDownloadError();
                            break;
                        }
                        Thread.Sleep(100); // Sleep for 100 ms before trying again
                    }
                    catch (WebException ex)
                    {
                        AppWriter.Helpers.Logger.LogExeption(ex, ex.Message);
                        Status = DownloadItemStatus.Pending;
                        this.TriggerConnectionError();
                        this.TriggerDownloadError();
                        break;
                    }
                    catch (Exception ex)
                    {
                        AppWriter.Helpers.Logger.LogExeption(ex, ex.Message);
                        Status = DownloadItemStatus.Pending;
                        // Mark download as errored
                        this.TriggerDownloadError();
                        break;
                    }
                }
            }));
        }

        /// <summary>
        /// During a download this only sets the flag, and the loop then deletes the file and marks
        /// Cancelled. After a finished download it deletes the zip at once. In other statuses, such
        /// as Pending with a partial file, only the flag is set, and the next StartDownload clears
        /// it.
        /// </summary>
        public void CancelDownload()
        {
            _downloadCancelled = true;
            if (Status == DownloadItemStatus.Downloaded && System.IO.File.Exists(Path.Combine(_downloadFolder, Filename)))
            {
                System.IO.File.Delete(Path.Combine(_downloadFolder, Filename));
                Downloaded = 0;
                Status = DownloadItemStatus.Cancelled;
            }
        }

        /// <summary>
        /// Extracts on a background task. Voices go into outputPath/Name; other types extract
        /// straight into outputPath. A second call while Unzipping is ignored.
        /// </summary>
        public void Unzip(string outputPath)
        {
            if (Status == DownloadItemStatus.Unzipping) return;

            Status = DownloadItemStatus.Unzipping;
            string containingFolderPath = Path.Combine(outputPath, Name);
            Task.Factory.StartNew(new Action(() =>
            {
                // Get output path ready
                try
                {
                    // The Name folder under outputPath is deleted for every type before the type
                    // decides where extraction goes.
                    if (System.IO.Directory.Exists(containingFolderPath))
                        System.IO.Directory.Delete(containingFolderPath, true);
                    if (Type == DownloadItemType.Voice)
                        System.IO.Directory.CreateDirectory(containingFolderPath);
                    else
                        containingFolderPath = outputPath;

                }
                catch (Exception ex)
                {
                    Logger.LogExeption(ex, ex.Message);
                    Logger.Log("Error while creating output folder for download item " + ex.Message);
                    Status = DownloadItemStatus.Error;
                    this.TriggerUnzipError();
                    return;
                }

                // Regional dictionaries share an archive with a base language (see
                // GetDictionaryDownloadUrl), so they extract into the download folder first and
                // are renamed into place afterwards.
                if (Type == DownloadItemType.Dictionary)
                {
                    // Repeat same dictionary data for other pred dicts
                    if (Name == "en-AU" || Name == "en-WA" || Name == "es-US" || Name == "fr-CA")
                        containingFolderPath = _downloadFolder;
                }

                // A CRC failure only stops the loop, so the archive is deleted after the ZipFile
                // is disposed.
                bool badCrc = false;
                // Open zip file
                using (ZipFile zip = ZipFile.Read(Path.Combine(_downloadFolder, Filename)))
                {
                    foreach (ZipEntry file in zip)
                    {
                        try
                        {
                            // An entry that would land outside the target folder stops the whole
                            // extraction with an error; files already extracted stay in place.
                            if (!IsInsideFolder(containingFolderPath, file.FileName))
                            {
                                Logger.Log("Error while unzipping download item: entry '" + file.FileName + "' points outside the output folder");
                                Status = DownloadItemStatus.Error;
                                this.TriggerUnzipError();
                                return;
                            }
                            // Existing files are overwritten silently, which matters for the types
                            // that share outputPath.
                            file.Extract(containingFolderPath, ExtractExistingFileAction.OverwriteSilently);
                        }
                        catch (BadCrcException ex)
                        {
                            AppWriter.Helpers.Logger.LogExeption(ex, ex.Message);
                            badCrc = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            AppWriter.Helpers.Logger.LogExeption(ex, ex.Message);
                            Logger.Log("Error while unzipping download item " + ex.Message);
                            Status = DownloadItemStatus.Error;
                            this.TriggerUnzipError();
                            return;
                        }
                    }
                }

                // A corrupt archive goes back to Pending with Downloaded 0, so the next
                // StartDownload fetches it in full; no unzip event is raised when this reset
                // succeeds.
                if (badCrc)
                {
                    // CRC error - discard the file so it can be downloaded again
                    try
                    {
                        System.IO.File.Delete(Path.Combine(_downloadFolder, Filename));
                        Downloaded = 0;
                        Status = DownloadItemStatus.Pending;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogExeption(ex, ex.Message);
                        Logger.Log(ex.Message);
                        Status = DownloadItemStatus.Error;
                        this.TriggerUnzipError();
                    }
                    return;
                }

                if (Type == DownloadItemType.Dictionary)
                {
                    // Moves the base-language folder from the download folder to outputPath/Name;
                    // e.g. for es-US, downloadFolder/es-ES becomes outputPath/es-US.
                    if (Name == "en-AU" || Name == "en-WA" || Name == "es-US" || Name == "fr-CA")
                        System.IO.Directory.Move(Path.Combine(_downloadFolder, (Name == "en-AU" ? "en-GB" : (Name == "en-WA" ? "en-GB" : (Name == "es-US" ? "es-ES" : "fr-FR")))), Path.Combine(outputPath, Name));
                }

                // The archive is removed only after every entry has extracted and any regional
                // folder has been moved.
                System.IO.File.Delete(Path.Combine(_downloadFolder, Filename));

                // For voices -- move voice files up one level, as zip files put them inside their own folder
                string voxFolderPath = Path.Combine(containingFolderPath, "vox");
                // Voice files inside a vox subfolder are moved into the voice folder itself, and
                // the emptied vox folder is removed.
                if (Type == DownloadItemType.Voice && System.IO.Directory.Exists(voxFolderPath))
                {
                    foreach (string voxFile in System.IO.Directory.GetFiles(voxFolderPath))
                    {
                        string filename = Path.GetFileName(voxFile);
                        System.IO.File.Move(voxFile, Path.Combine(containingFolderPath, filename));
                    }
                    System.IO.Directory.Delete(voxFolderPath);
                }
                Status = DownloadItemStatus.Unzipped;
                this.TriggerUnzipped();
            })).ContinueWith(task =>
            {
                // An archive that can't be read, or a move or delete that fails, ends in an error.
                Logger.LogExeption(task.Exception.InnerException, task.Exception.InnerException.Message);
                Status = DownloadItemStatus.Error;
                this.TriggerUnzipError();
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
        #endregion
    }
}
