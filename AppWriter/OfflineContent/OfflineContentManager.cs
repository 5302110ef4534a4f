/*
 * Tracks which offline language packs (general dictionaries, dictionaries and voices) are
 * installed under the app data folder, and runs a persistent queue of downloads that fill those
 * folders. The constructor creates the folders, scans them, loads the saved queue from Queue.csv
 * and starts a background loop that rescans every 10 seconds until Close is called. Add*Download
 * calls put items on DownloadQueue and StartDownloads starts them, at most four at a time.
 * DownloadItem events then drive each item through download and unzip into its type's folder, then
 * out of the queue. Every change to the queue is written back to the queue file. Rescans raise
 * OnOfflineContentUpdated only when an installed list actually changes.
 */
using AppWriter.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Logger = AppWriter.Helpers.Logger;

namespace AppWriter.OfflineContent
{
	/// <summary>
	/// The installed lists are replaced with new List instances on every rescan rather than edited
	/// in place, so a reference read earlier keeps its old snapshot.
	/// </summary>
	public class OfflineContentManager
	{
		#region Events

		/// <summary>
		/// Static keys that identify each event's handler chain inside _events; they are shared by
		/// all instances, while the handlers themselves live in each instance's own list.
		/// </summary>
		private static readonly object _eventOfflineContentUpdated = new object();		
		private static readonly object _eventConnectionError = new object();

		public event EventHandler<EventArgs> OnOfflineContentUpdated
		{
			add	{ _events.AddHandler(_eventOfflineContentUpdated, value); }
			remove	{ _events.RemoveHandler(_eventOfflineContentUpdated, value); }
		}

		/// <summary>
		/// Handlers receive this manager as sender and null event args, so subscribers must not
		/// read the args.
		/// </summary>
		private void TriggerOfflineContentUpdated()
		{
			EventHandler<EventArgs> handler = (EventHandler<EventArgs>)_events[_eventOfflineContentUpdated];
			if (handler != null)
				handler(this, null);
		}

		public event EventHandler<EventArgs> OnConnectionError
		{
			add { _events.AddHandler(_eventConnectionError, value); }
			remove { _events.RemoveHandler(_eventConnectionError, value); }
		}

		private void TriggerConnectionError()
		{
			EventHandler<EventArgs> handler = (EventHandler<EventArgs>)_events[_eventConnectionError];
			if (handler != null)
				handler(this, null);
		}

		#endregion

		/// <summary>
		/// The four status enums have the same members in the same order, and each status method
		/// below picks one of them from queue state and the installed lists.
		/// </summary>
		public enum GeneralDictionaryItemStatus
		{
			Online,
			Downloading,
			Unzipping,
			Offline
		}

		public enum DictionaryItemStatus
		{
			Online,
			Downloading,
			Unzipping,
			Offline
		}

		public enum VoiceItemStatus
		{
			Online,
			Downloading,
			Unzipping,
			Offline
		}

		public enum LanguageItemStatus
		{
			Online,
			Downloading,
			Unzipping,
			Offline
		}

		/// <summary>
		/// Used here only to unload the NLP engine before dictionary folders are deleted.
		/// </summary>
		private AppWriterService _service = null;

        /// <summary>
        /// Set by Close; the background rescan loop checks it once per 10-second pass.
        /// </summary>
        private bool _shuttingDown = false;

        public List<string> OfflineGeneralDictionaries { get; private set; } = new List<string>();

        public List<string> OfflineDictionaries { get; private set; } = new List<string>();

        public List<string> OfflineVoices { get; private set; } = new List<string>();

        /// <summary>
        /// Holds names of packs found on disk but too old or in an outdated layout. General
        /// dictionary and dictionary entries use their folder name, while voice entries use the
        /// voice's locale. Each UpdateOfflineContent rebuilds it.
        /// </summary>
        public List<string> DeprecatedLanguages { get; private set; } = new List<string>();

        public string DownloadFolder { get; private set; } = null;

		public string GeneralDictionariesFolder { get; private set; } = null;

		public string DictionariesFolder { get; private set; } = null;

        public string VoicesFolder { get; private set; } = null;

        /// <summary>
        /// Stays null if folder creation or opening the queue file fails in the constructor.
        /// </summary>
        public List<DownloadItem> DownloadQueue { get; private set; } = null;

        /// <summary>
        /// Opened once in the constructor for read/write and kept open, so each save rewrites the
        /// same handle instead of reopening the file.
        /// </summary>
        private FileStream _downloadQueueFile = null;

        private string _downloadQueueFilename = "Queue.csv";

        /// <summary>
        /// Caps how many items StartDownloads will have in the Downloading state at once; unzips do
        /// not count.
        /// </summary>
        private int _maxConcurrentDownloads = 4;

        /// <summary>
        /// Counts running downloads. It goes up in StartDownloads, and goes down on download
        /// completion, download error, or cancelling an item that is Downloading.
        /// </summary>
        private int _currentDownloads = 0;

		private EventHandlerList _events = new EventHandlerList();

		/// <summary>
		/// The order of steps matters: the folders must exist before the scan, and the queue file
		/// lives inside DownloadFolder. The queue is created only after the file opens, because
		/// GetDownloadQueue reads from that handle. A failure at any of these steps returns early,
		/// which also skips starting the polling loop.
		/// </summary>
		public OfflineContentManager(AppWriterService service, string appWriterDataFolder)
		{
            _service = service;

			DownloadFolder = Path.Combine(appWriterDataFolder, "Download");
			GeneralDictionariesFolder = Path.Combine(appWriterDataFolder, "GeneralDictionaries");
            DictionariesFolder = Path.Combine(appWriterDataFolder, "Dictionaries");
			VoicesFolder = Path.Combine(appWriterDataFolder, "Voices");
            if (!CheckFolders())
                return;

			UpdateOfflineContent();

            try
            {
                _downloadQueueFile = File.Open(Path.Combine(DownloadFolder, _downloadQueueFilename), FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }
            catch (Exception e)
            {                
                Logger.LogExeption(e, e.Message);
                Logger.Log("Error creating download queue file: " + e.Message);
                return;
            }
            DownloadQueue = new List<DownloadItem>();
            GetDownloadQueue();

			// A LongRunning task gets its own thread, so the 10-second Thread.Sleep does not hold
			// a thread-pool worker. Rescans here pick up packs added or removed on disk by
			// anything outside this class.
			Task.Factory.StartNew(() =>
			{
                while (!_shuttingDown)
				{
					UpdateOfflineContent();
					System.Threading.Thread.Sleep(10000);
				}
			}, TaskCreationOptions.LongRunning);
		}

        /// <summary>
        /// Returns false after logging if any directory cannot be created; the folders created
        /// before the failure remain.
        /// </summary>
        private bool CheckFolders()
        {
            try
            {
                if (!Directory.Exists(DownloadFolder))
                    Directory.CreateDirectory(DownloadFolder);
                if (!Directory.Exists(GeneralDictionariesFolder))
                    Directory.CreateDirectory(GeneralDictionariesFolder);
                if (!Directory.Exists(DictionariesFolder))
                    Directory.CreateDirectory(DictionariesFolder);
                if (!Directory.Exists(VoicesFolder))
                    Directory.CreateDirectory(VoicesFolder);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogExeption(e, e.Message);
                Logger.Log("Error checking folders in OfflineContentManager: " + e.Message);
                return false;
            }
        }

		#region Helpers

		/// <summary>
		/// Maps an item's type to the folder it unzips into; any other DownloadItemType value
		/// throws ArgumentException.
		/// </summary>
		private string GetFolderByDownloadItemType(DownloadItemType type)
		{
			if (type == DownloadItemType.GeneralDictionary)
				return GeneralDictionariesFolder;
			else if (type == DownloadItemType.Dictionary)
				return DictionariesFolder;
            else if (type == DownloadItemType.Voice)
                return VoicesFolder;

            throw new ArgumentException(string.Format("Unknown {0} '{1}'", "DownloadItemType", type.ToString()));		
		}
			
		public static bool IsValidLanguage(string locale)
		{
            return Globals.DownloadableLanguages.Contains(locale);
        }

		#endregion

		/// <summary>
		/// DeprecatedLanguages is cleared first because the three scans only append to it; without
		/// the clear, entries would pile up on every 10-second pass.
		/// </summary>
		public void UpdateOfflineContent()
		{
			DeprecatedLanguages.Clear();
			GetOfflineGeneralDictionaries();
			GetOfflineDictionaries();
			GetOfflineVoices();
		}

		/// <summary>
		/// A subfolder counts as installed only if its name passes IsValidGeneralDictionary and it
		/// holds index.db, dictionary.dat and version.txt. Folders missing any of these are skipped
		/// entirely, counting as neither installed nor deprecated.
		/// </summary>
		private void GetOfflineGeneralDictionaries()
		{
			if (!Directory.Exists(GeneralDictionariesFolder))
                return;
			List<string> generalDictionaries = new List<string>();
            string[] directories = Directory.GetDirectories(GeneralDictionariesFolder);
            foreach (string dir in directories)
            {
                var folderName = Path.GetFileName(dir);
                var folder = Path.Combine(GeneralDictionariesFolder, folderName);
                if (OfflineContentHelper.IsValidGeneralDictionary(folderName))
                {
                    if (!File.Exists(Path.Combine(folder, "index.db")) ||
                        !File.Exists(Path.Combine(folder, "dictionary.dat")) ||
                        !File.Exists(Path.Combine(folder, "version.txt")))
                        continue;
                    // A pack older than GeneralDictionaryVersion, or whose version.txt is empty or
                    // not a number, goes to DeprecatedLanguages instead of the installed list.
                    if (!int.TryParse(File.ReadAllText(Path.Combine(folder, "version.txt")).Trim(), out int version) || version < OfflineContentHelper.GeneralDictionaryVersion)
                        DeprecatedLanguages.Add(folderName);
                    else
                        generalDictionaries.Add(folderName);
					}
				}
			

			// Check if differences exist and if yes, send update notification
			var added = generalDictionaries.Except(OfflineGeneralDictionaries).ToList();
			// Except compares the names as sets. For example, old list {a, b} and new list {b, c}
			// give added {c} and removed {a}, so one update event fires. A rescan with no change
			// fires nothing.
			var removed = OfflineGeneralDictionaries.Except(generalDictionaries).ToList();
			// Update general dictionaries list
			OfflineGeneralDictionaries = generalDictionaries;
			if (added.Count > 0 || removed.Count > 0)
                TriggerOfflineContentUpdated();
		}

		/// <summary>
		/// A folder that contains "&lt;name&gt;_unigrams.dat" is marked deprecated before any other
		/// check, whatever else it holds. Otherwise all eight files must exist, and version.txt
		/// must parse to at least DictionaryVersion, for the folder to count as installed.
		/// </summary>
		private void GetOfflineDictionaries()
		{
			if (!Directory.Exists(DictionariesFolder))
                return;
			
			List<string> dictionaries = new List<string>();
			string[] directories = Directory.GetDirectories(DictionariesFolder);
			foreach (string dir in directories)
			{
				var folderName = Path.GetFileName(dir);
                var folder = Path.Combine(DictionariesFolder, folderName);
                if (OfflineContentHelper.IsValidDictionary(folderName))
				{
					if (File.Exists(Path.Combine(folder, folderName + "_unigrams.dat")))
						DeprecatedLanguages.Add(folderName);
					else
					{
						if (!File.Exists(Path.Combine(folder, "1grams.dat")) || 
						    !File.Exists(Path.Combine(folder, "2grams.dat")) ||
						    !File.Exists(Path.Combine(folder, "3grams.dat")) ||
						    !File.Exists(Path.Combine(folder, "abbreviations.txt")) ||
						    !File.Exists(Path.Combine(folder, "constants.dat")) ||
						    !File.Exists(Path.Combine(folder, "dictionary.dat")) ||
						    !File.Exists(Path.Combine(folder, "lower-dictionary.dat")) ||
                            !File.Exists(Path.Combine(folder, "version.txt")))
							continue;
						if (!int.TryParse(File.ReadAllText(Path.Combine(folder, "version.txt")).Trim(), out int version) || version < OfflineContentHelper.DictionaryVersion)
							DeprecatedLanguages.Add(folderName);
						else
							dictionaries.Add(folderName);
					}
				}
			}

			// Check if differences exist and if yes, send update notification
			var added = dictionaries.Except(OfflineDictionaries).ToList();
			var removed = OfflineDictionaries.Except(dictionaries).ToList();
			// Update dictionaries list
			OfflineDictionaries = dictionaries;
			if (added.Count > 0 || removed.Count > 0)
                TriggerOfflineContentUpdated();
		}

		/// <summary>
		/// A voice needs its lang file, its vox file and its DLL in VoiceDllSubFolder, all named
		/// through OfflineContentHelper, or it is skipped. A missing version.txt makes it
		/// deprecated, unlike the other two pack types, where a missing version.txt means the
		/// folder is skipped.
		/// </summary>
		private void GetOfflineVoices()
		{
			if (!Directory.Exists(VoicesFolder))
                return;
			
			List<string> voices = new List<string>();
			string[] directories = Directory.GetDirectories(VoicesFolder);
			foreach (string dir in directories)
			{
				var folderName = Path.GetFileName(dir);
				if (OfflineContentHelper.IsValidVoice(folderName))
				{
					var folder = Path.Combine(VoicesFolder, folderName);
                    if (!File.Exists(Path.Combine(folder, OfflineContentHelper.GetVoiceLangFilename(folderName))) ||
                        !File.Exists(Path.Combine(folder, OfflineContentHelper.GetVoiceVoxFilename(folderName))) ||
                        !File.Exists(Path.Combine(folder, OfflineContentHelper.VoiceDllSubFolder, OfflineContentHelper.GetVoiceDllFilename(folderName))))
                        continue;
					else
					{
                        var versionTxt = Path.Combine(folder, "version.txt");
						if (!File.Exists(versionTxt) || !int.TryParse(File.ReadAllText(versionTxt).Trim(), out int version) || version < OfflineContentHelper.VoiceVersion)
						{
                            // Deprecation is recorded by locale, found via Globals.Voices. A
                            // folder whose name matches no known voice is left out of both lists,
                            // and the Contains check keeps a locale from being added twice.
                            var voice = Globals.Voices.FirstOrDefault(v => v.Name == folderName);
                            if (voice != null && !DeprecatedLanguages.Contains(voice.Locale))
                                DeprecatedLanguages.Add(voice.Locale);
						}
						else
							voices.Add(folderName);
					}
				}
			}

			// Check if differences exist and if yes, send update notification
			var added = voices.Except(OfflineVoices).ToList();
			var removed = OfflineVoices.Except(voices).ToList();
			// Update voices list
			OfflineVoices = voices;
			if (added.Count > 0 || removed.Count > 0)
                TriggerOfflineContentUpdated();
		}

		/// <summary>
		/// Works on a copy of DeprecatedLanguages, so the list can change during the loop without
		/// breaking enumeration. Each language has its own try block, so a failure on one language
		/// does not stop the others. Within one language, though, a failure skips the remaining
		/// deletions for it. The final UpdateOfflineContent rescans and rebuilds the deprecated
		/// list.
		/// </summary>
		public void RemoveDeprecatedLanguages()
		{
			var deprecatedLanguages = DeprecatedLanguages.ToArray();

			foreach (string lang in deprecatedLanguages)
			{
				try
				{
					var langFolder = Path.Combine(GeneralDictionariesFolder, lang);
					if (Directory.Exists(langFolder))
						Directory.Delete(langFolder, true);

            // UninitializeNlpManager runs before the dictionary folder is deleted, as in
            // RemoveOfflineDictionary: the loaded dictionary files have to be released before
            // Directory.Delete can remove them.
            _service.UninitializeNlpManager();
					var dictFolder = Path.Combine(DictionariesFolder, lang);
					if (Directory.Exists(dictFolder))
						Directory.Delete(dictFolder, true);

					// Voice folders are named after voices, not locales, so the locale is expanded
					// to its voices to find which folders to delete.
					var voices = Globals.GetVoicesByLocale(lang);
					foreach (Voice voice in voices)
					{
						var voiceFolder = Path.Combine(VoicesFolder, voice.Name);
						if (Directory.Exists(voiceFolder))
							Directory.Delete(voiceFolder, true);
					}
				}
				catch (Exception e)
				{
					Logger.LogExeption(e, e.Message);
					Console.WriteLine("Exception while removing langage: " + e.Message);
				}
			}
				
			UpdateOfflineContent();
		}

		#region General Dictionaries

		/// <summary>
		/// An invalid name or one already installed is ignored. An item is queued only if no
		/// general-dictionary entry with that name exists yet, so repeated calls do not add
		/// duplicates. StartDownloads runs either way, which lets a repeat request push along
		/// queued items.
		/// </summary>
		public void AddGeneralDictionaryDownload(string generalDictionaryName)
		{
			if (!OfflineContentHelper.IsValidGeneralDictionary(generalDictionaryName))
				return;
			if (OfflineGeneralDictionaries.Contains(generalDictionaryName))
				return;
			if (DownloadQueue.Count(item => item.Type == DownloadItemType.GeneralDictionary && item.Name == generalDictionaryName) == 0)
			{
				var item = new DownloadItem(DownloadFolder, DownloadItemType.GeneralDictionary, generalDictionaryName, true);
				// The size-fetch handler saves the queue once the size is known, so a restart can
				// rebuild the item with its size.
				item.OnSizeFetched += _downloadItem_OnSizeFetched;
                item.OnConnectionError += _downloadItem_OnConnectionError;
				DownloadQueue.Add(item);
				StoreDownloadQueue();
			}
			StartDownloads();
		}

		/// <summary>
		/// The running-download count is lowered only for items that are Downloading; pending or
		/// downloaded items never held a slot.
		/// </summary>
		public void CancelGeneralDictionaryDownload(string generalDictionaryName)
		{
			var item = DownloadQueue.FirstOrDefault(x => x.Type == DownloadItemType.GeneralDictionary && x.Name == generalDictionaryName);
			if (item == null)
				return;
			if (item.Status == DownloadItemStatus.Downloading)
				_currentDownloads--;
			item.CancelDownload();
			DownloadQueue.Remove(item);
			StoreDownloadQueue();
		}

		/// <summary>
		/// The folder is removed and then the directory is rescanned; the rescan runs even if the
		/// delete threw. It raises OnOfflineContentUpdated if the name drops out of the installed
		/// list.
		/// </summary>
		public void RemoveOfflineGeneralDictionary(string generalDictionaryName)
		{
			if (!OfflineContentHelper.IsValidGeneralDictionary(generalDictionaryName))
				return;
			try
			{
				var folder = Path.Combine(GeneralDictionariesFolder, generalDictionaryName);
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);
			}
			catch (Exception e)
			{
				Logger.LogExeption(e, e.Message);
				Console.WriteLine("Exception while removing dictionary: " + e.Message);
			}
			GetOfflineGeneralDictionaries();
		}
		#endregion

		#region Dictionaries

		public void AddDictionaryDownload(string dictionaryName)
		{
			if (!OfflineContentHelper.IsValidDictionary(dictionaryName))
				return;
			if (OfflineDictionaries.Contains(dictionaryName))
				return;
			if (DownloadQueue.Count(item => item.Type == DownloadItemType.Dictionary && item.Name == dictionaryName) == 0)
			{
				var item = new DownloadItem(DownloadFolder, DownloadItemType.Dictionary, dictionaryName, true);
				item.OnSizeFetched += _downloadItem_OnSizeFetched;
                item.OnConnectionError += _downloadItem_OnConnectionError;
				DownloadQueue.Add(item);
				StoreDownloadQueue();
			}
			StartDownloads();
		}

        public void CancelDictionaryDownload(string dictionaryName)
        {
			var item = DownloadQueue.FirstOrDefault(x => x.Type == DownloadItemType.Dictionary && x.Name == dictionaryName);
			if (item == null)
				return;
			if (item.Status == DownloadItemStatus.Downloading)
				_currentDownloads--;
			item.CancelDownload();
			DownloadQueue.Remove(item);
			StoreDownloadQueue();
        }

        public void RemoveOfflineDictionary(string dictionaryName)
		{
			if (!OfflineContentHelper.IsValidDictionary(dictionaryName))
				return;
			try
			{
                // The NLP engine is unloaded before the delete so the dictionary files are
                // released and Directory.Delete can remove them.
                _service.UninitializeNlpManager();
				var folder = Path.Combine(DictionariesFolder, dictionaryName);
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);
			}
			catch (Exception e)
			{
				Logger.LogExeption(e, e.Message);
				Console.WriteLine("Exception while removing dictionary: " + e.Message);
			}
			GetOfflineDictionaries();
		}

		#endregion

		#region Voices

		/// <summary>
		/// Same flow as the general-dictionary and dictionary versions: validate, skip installed,
		/// queue once per type and name, persist, then start downloads.
		/// </summary>
		public void AddVoiceDownload(string voiceName)
		{
			if (!OfflineContentHelper.IsValidVoice(voiceName))
				return;
			if (OfflineVoices.Contains(voiceName))
				return;
			if (DownloadQueue.Count(item => item.Type == DownloadItemType.Voice && item.Name == voiceName) == 0)
			{
				var item = new DownloadItem(DownloadFolder, DownloadItemType.Voice, voiceName, true);
				item.OnSizeFetched += _downloadItem_OnSizeFetched;
                item.OnConnectionError += _downloadItem_OnConnectionError;
				DownloadQueue.Add(item);
				StoreDownloadQueue();
			}
			StartDownloads();
		}

        /// <summary>
        /// Same cancel flow as the other two types: a Downloading item frees its slot, then the
        /// item is cancelled, removed and the queue saved.
        /// </summary>
        public void CancelVoiceDownload(string voiceName)
        {
			var item = DownloadQueue.FirstOrDefault(x => x.Type == DownloadItemType.Voice && x.Name == voiceName);
			if (item == null)
				return;
			if (item.Status == DownloadItemStatus.Downloading)
				_currentDownloads--;
			item.CancelDownload();
			DownloadQueue.Remove(item);
			StoreDownloadQueue();
        }

        /// <summary>
        /// Unlike RemoveOfflineDictionary, this does not unload the NLP engine before deleting.
        /// </summary>
        public void RemoveOfflineVoice(string voiceName)
		{
			if (!OfflineContentHelper.IsValidVoice(voiceName))
				return;
			try
			{
				var folder = Path.Combine(VoicesFolder, voiceName);
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);
			}
			catch (Exception e)
			{
				Logger.LogExeption(e, e.Message);
				Console.WriteLine("Exception while removing voice: " + e.Message);
			}
			GetOfflineVoices();
		}

		#endregion

        /// <summary>
        /// Reads the whole queue file, starting from position 0. Read is looped because a single
        /// call may return fewer bytes than asked. Each '\n'-separated row must be
        /// "Type;Name;Size": rows with another field count, an unknown type or a size that does not
        /// parse are dropped. An empty file yields one empty row, which is dropped.
        /// </summary>
        private void GetDownloadQueue()
        {
            System.Byte[] bytesToRead = new byte[_downloadQueueFile.Length];
            int numBytesToRead = (int)_downloadQueueFile.Length;
            int numBytesRead = 0;
            int n = 0;
            _downloadQueueFile.Seek(0, SeekOrigin.Begin);
            while ((n = _downloadQueueFile.Read(bytesToRead, numBytesRead, numBytesToRead - numBytesRead)) > 0)
                numBytesRead += n;
            var content = System.Text.Encoding.UTF8.GetString(bytesToRead);
            var rows = content.Split('\n');
            foreach (var row in rows)
            {
                var fields = row.Split(';');
                DownloadItemType type;
                if (fields.Length == 3 && Enum.TryParse(fields[0], out type))
                {
                    long size = 0;
                    // Rows written with Environment.NewLine keep a trailing '\r' after the split
                    // on '\n'. Int64.TryParse's default number style allows trailing white space,
                    // so the size still parses.
                    if (Int64.TryParse(fields[2], out size))
                    {
                        DownloadItem item = null;
                        // A row such as "Dictionary;name;0" has no known size, so its item gets
                        // the size-fetch constructor and handlers. A positive size instead builds
                        // the item directly with that size and attaches no size-fetch handlers.
                        if (size > 0)
                        {
                            item = new DownloadItem(DownloadFolder, type, fields[1], size);
                        }
                        else
                        {
                            item = new DownloadItem(DownloadFolder, type, fields[1], true);
                            item.OnSizeFetched += _downloadItem_OnSizeFetched;
                            item.OnConnectionError += _downloadItem_OnConnectionError;
                        }
                        DownloadQueue.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one "Type;Name;Size" line per queued item from the start of the file. SetLength
        /// then trims any leftover tail: if the old content was 60 bytes and the new is 40, the
        /// last 20 stale bytes are dropped. The method returns true on every path that does not
        /// throw.
        /// </summary>
        private bool StoreDownloadQueue()
        {
            string content = "";
            foreach (var item in DownloadQueue)
            {
                if (content != "")
                    content += Environment.NewLine;
                content += item.Type.ToString() + ";" +
                           item.Name + ";" +
                           item.Size.ToString();
            }
            var bytesToWrite = System.Text.Encoding.UTF8.GetBytes(content);
            _downloadQueueFile.Seek(0, SeekOrigin.Begin);
            _downloadQueueFile.Write(bytesToWrite, 0, bytesToWrite.Length);
            _downloadQueueFile.SetLength(bytesToWrite.Length);
            return true;
        }

        /// <summary>
        /// Walks the queue in order. It starts Pending items and counts each one, and unzips items
        /// already Downloaded into their type's folder. It stops as soon as the count reaches four.
        /// For example, with 2 running and 3 pending, it starts two and returns before the third.
        /// </summary>
        public void StartDownloads()
        {
            if (_currentDownloads >= _maxConcurrentDownloads)
                return;
            foreach (var download in DownloadQueue)
            {
                if (download.Status == DownloadItemStatus.Pending)
                {
                    download.OnDownloadError += _downloadItem_OnDownloadError;
                    download.OnChunkDownloaded += _downloadItem_OnChunkDownloaded;
                    download.OnDownloaded += _downloadItem_OnDownloaded;
                    download.StartDownload();
                    _currentDownloads++;
                }
                else if (download.Status == DownloadItemStatus.Downloaded)
                {
                    download.OnUnzipped += _downloadItem_OnUnzipped;
                    download.OnUnzipError += _downloadItem_OnUnzipError;
                    download.Unzip(GetFolderByDownloadItemType(download.Type));
                }
                if (_currentDownloads >= _maxConcurrentDownloads)
                    return;
            }
		}

        #region Status

        #region Languages

        /// <summary>
        /// Priority is Downloading, then Online, then Unzipping, then Offline. For example, a
        /// dictionary that is installed plus one downloadable voice still Online gives Online. A
        /// locale outside DownloadableLanguages is always reported Online.
        /// </summary>
        public LanguageItemStatus GetLanguageStatus(string locale)
        {
            if (!Globals.DownloadableLanguages.Contains(locale))
                return LanguageItemStatus.Online;
            var generalDictionaryStatus = GetGeneralDictionaryStatus(locale);
            var dictionaryStatus = GetDictionaryStatus(locale);
            var voices = Globals.GetVoicesByLocale(locale);
            // Only downloadable voices are counted, so a locale whose voices are all
            // non-downloadable is judged on its two dictionaries alone.
            var voicesStatus = voices.Where(v => v.IsDownloadable).Select(v => GetVoiceStatus(v.Name)).ToList();
            // Check if something is downloading...
            if (generalDictionaryStatus == GeneralDictionaryItemStatus.Downloading ||
                dictionaryStatus == DictionaryItemStatus.Downloading ||
                voicesStatus.Any(s => s == VoiceItemStatus.Downloading))
                return LanguageItemStatus.Downloading;
            // ...if no, check if something is online...
            if (generalDictionaryStatus == GeneralDictionaryItemStatus.Online ||
                dictionaryStatus == DictionaryItemStatus.Online ||
                voicesStatus.Any(s => s == VoiceItemStatus.Online))
                return LanguageItemStatus.Online;
            // ...if no, check if something is unzipping...
            if (generalDictionaryStatus == GeneralDictionaryItemStatus.Unzipping ||
                dictionaryStatus == DictionaryItemStatus.Unzipping ||
                voicesStatus.Any(s => s == VoiceItemStatus.Unzipping))
                return LanguageItemStatus.Unzipping;
            // ...if no, language must be offline.
            return LanguageItemStatus.Offline;
        }

        #endregion

        /// <summary>
        /// An invalid name reports Offline. A valid one is Downloading or Unzipping if a matching
        /// queue item is in that state, Online if it is not installed, and otherwise Offline.
        /// </summary>
        public GeneralDictionaryItemStatus GetGeneralDictionaryStatus(string locale)
		{
			GeneralDictionaryItemStatus status = GeneralDictionaryItemStatus.Offline;
			if (OfflineContentHelper.IsValidGeneralDictionary(locale))
			{
				if (DownloadQueue.Any(x => x.Type == DownloadItemType.GeneralDictionary && x.Name == locale && x.Status == DownloadItemStatus.Downloading))
					status = GeneralDictionaryItemStatus.Downloading;
				else if (DownloadQueue.Any(x => x.Type == DownloadItemType.GeneralDictionary && x.Name == locale && x.Status == DownloadItemStatus.Unzipping))
					status = GeneralDictionaryItemStatus.Unzipping;
				else if (!OfflineGeneralDictionaries.Contains(locale))
					status = GeneralDictionaryItemStatus.Online;
			}
			return status;
		}
			
		public DictionaryItemStatus GetDictionaryStatus(string locale)
		{
			DictionaryItemStatus status = DictionaryItemStatus.Offline;
			if (OfflineContentHelper.IsValidDictionary(locale))
			{
				if (DownloadQueue.Any(x => x.Type == DownloadItemType.Dictionary && x.Name == locale && x.Status == DownloadItemStatus.Downloading))
					status = DictionaryItemStatus.Downloading;
				else if (DownloadQueue.Any(x => x.Type == DownloadItemType.Dictionary && x.Name == locale && x.Status == DownloadItemStatus.Unzipping))
					status = DictionaryItemStatus.Unzipping;
				else if (!OfflineDictionaries.Contains(locale))
					status = DictionaryItemStatus.Online;
			}
			return status;
		}
			
		/// <summary>
		/// Same rules as the dictionary status methods, but matched against voice queue items and
		/// OfflineVoices.
		/// </summary>
		public VoiceItemStatus GetVoiceStatus(string voiceName)
		{
			VoiceItemStatus status = VoiceItemStatus.Offline;
			if (OfflineContentHelper.IsValidVoice(voiceName))
			{
				if (DownloadQueue.Any(x => x.Type == DownloadItemType.Voice && x.Name == voiceName && x.Status == DownloadItemStatus.Downloading))
					status = VoiceItemStatus.Downloading;
				else if (DownloadQueue.Any(x => x.Type == DownloadItemType.Voice && x.Name == voiceName && x.Status == DownloadItemStatus.Unzipping))
					status = VoiceItemStatus.Unzipping;
				else if (!OfflineVoices.Contains(voiceName))
					status = VoiceItemStatus.Online;
			}
			return status;
		}

        /// <summary>
        /// Returns 0-100 or -1
        /// </summary>
        public double GetLanguageDownloadProgress(string locale)
        {
            // For example, queued items for the locale with 30 MB downloaded out of 120 MB total
            // give 25. Items whose size is not fetched yet add 0 to the total, and a total of 0
            // returns 0 instead of dividing by zero.
            LanguageItemStatus languageStatus = GetLanguageStatus(locale);
            if (languageStatus == LanguageItemStatus.Online)
                return -1;
            else if (languageStatus == LanguageItemStatus.Unzipping || languageStatus == LanguageItemStatus.Offline)
                return 100;
            else
            {
                // The sums include every queued item of the locale, whatever its state, so items
                // already downloaded or waiting in the queue also count toward both the downloaded
                // total and the size total.
                var items = DownloadQueue.Where(d => (d.Type == DownloadItemType.GeneralDictionary && d.Name == locale) ||
                                                     (d.Type == DownloadItemType.Dictionary && d.Name == locale) || 
                                                     (d.Type == DownloadItemType.Voice && Globals.GetVoicesByLocale(locale).Any(v => v.Name == d.Name))).ToList();
                var downloaded = items.Sum(d => d.Downloaded);
                var size = items.Sum(d => d.Size);
                if (size == 0)
                    return 0;
                return ((double)downloaded / size) * 100;
            }
        }

        #endregion

        /// <summary>
        /// Only sets the flag, so the polling loop may finish its current sleep, up to 10 seconds,
        /// before it exits. Downloads already running are not cancelled here.
        /// </summary>
        public void Close()
        {
            _shuttingDown = true;            
        }

        #region Events

        /// <summary>
        /// Saves the queue so the newly known size is written to the file, then notifies listeners
        /// so progress can be shown.
        /// </summary>
        private void _downloadItem_OnSizeFetched(object sender, EventArgs e)
		{
            StoreDownloadQueue();
			TriggerOfflineContentUpdated();

        }

        private void _downloadItem_OnConnectionError(object sender, EventArgs e)
        {
            TriggerConnectionError();
        }

        /// <summary>
        /// Frees the slot and starts the next pending item. The failed item stays in the queue with
        /// whatever status DownloadItem gave it.
        /// </summary>
        private void _downloadItem_OnDownloadError(object sender, EventArgs e)
        {            
            _currentDownloads--;
            StartDownloads();
        }

        /// <summary>
        /// Fires on every chunk so listeners can refresh GetLanguageDownloadProgress.
        /// </summary>
        private void _downloadItem_OnChunkDownloaded(object sender, EventArgs e)
        {
			TriggerOfflineContentUpdated();

        }

        /// <summary>
        /// The slot is freed before StartDownloads runs, so the next pending item can take it while
        /// this one unzips. Unzipping does not count against the four-download limit.
        /// </summary>
        private void _downloadItem_OnDownloaded(object sender, EventArgs e)
        {
            _currentDownloads--;
			var item = (DownloadItem)sender;
            item.OnUnzipped += _downloadItem_OnUnzipped;
            item.OnUnzipError += _downloadItem_OnUnzipError;
            item.Unzip(GetFolderByDownloadItemType(item.Type));            
            StartDownloads();
			TriggerOfflineContentUpdated();
        }

        /// <summary>
        /// The matching folder is rescanned before the item leaves the queue, so the installed list
        /// already holds the new pack when the status methods stop seeing a queue entry.
        /// </summary>
        private void _downloadItem_OnUnzipped(object sender, EventArgs e)
        {
            var item = (DownloadItem)sender;
            if (item.Type == DownloadItemType.GeneralDictionary)
                GetOfflineGeneralDictionaries();
            else if (item.Type == DownloadItemType.Dictionary)
                GetOfflineDictionaries();
            else
                GetOfflineVoices();
            DownloadQueue.Remove(item);
            StoreDownloadQueue();
        }

        /// <summary>
        /// Rescans so anything the unzip left on disk is evaluated, but keeps the item in the queue
        /// and in the queue file.
        /// </summary>
        private void _downloadItem_OnUnzipError(object sender, EventArgs e)
        {
            var item = (DownloadItem)sender;
            if (item.Type == DownloadItemType.GeneralDictionary)
                GetOfflineGeneralDictionaries();
            else if (item.Type == DownloadItemType.Dictionary)
                GetOfflineDictionaries();
            else
                GetOfflineVoices();
        }

        #endregion
    }
}
