using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using AppWriter.Core;
using AppWriter.OfflineContent;
using Xunit;

namespace AppWriter.Tests
{
	/// <summary>
	/// The offline content of a portable service (its data folder beside the program) against the download
	/// server stand-in (scripts/stand-ins.sh). The folder holds what a last run left: a voice download cut off
	/// halfway with its queue row, an old-format dictionary and a voice without version.txt. The service is
	/// made once, as MainWindow makes it, since the manager keeps the queue file open.
	/// </summary>
	public class OfflineContentTests : IClassFixture<OfflineContentTests.PortableService>
	{
		public class PortableService : IDisposable
		{
			public readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
			private readonly string _configuration = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			public readonly AppWriterService Service;
			public readonly long PartLength;

			public PortableService()
			{
				if (Directory.Exists(Data))
					Directory.Delete(Data, true);
				var download = Directory.CreateDirectory(Path.Combine(Data, "Download")).FullName;
				var zip = new WebClient().DownloadData(OfflineContentHelper.GetVoiceDownloadUrl("da_naja"));
				PartLength = zip.Length / 2;
				File.WriteAllBytes(Path.Combine(download, "Voice_da_naja.zip"), zip.Take((int)PartLength).ToArray());
				File.WriteAllText(Path.Combine(download, "Queue.csv"), "Voice;da_naja;" + zip.Length);

				File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Data, "Dictionaries", "en-GB")).FullName, "en-GB_unigrams.dat"), "");
				var liv = Directory.CreateDirectory(Path.Combine(Data, "Voices", "nb_no_liv", "x86-win")).Parent.FullName;
				foreach (var file in new[] { "lang_nb_no.dat", "vox_nb_no_liv22i", Path.Combine("x86-win", "voice_nb_no_liv.dll") })
					File.WriteAllText(Path.Combine(liv, file), "");

				Directory.CreateDirectory(_configuration);
				ConfigurationManager.SetConfiguration(new PortableConfiguration(_configuration));
				Service = new AppWriterService(true, false);
			}

			public void Dispose()
			{
				Service.Close();
				Directory.Delete(_configuration, true);
			}
		}

		private readonly PortableService _portable;
		private readonly OfflineContentManager _manager;

		public OfflineContentTests(PortableService portable)
		{
			_portable = portable;
			_manager = AppWriterService.OfflineContentManager;
		}

		private static void WaitUntil(Func<bool> condition)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
				Thread.Sleep(50);
			}
		}

		[Fact]
		public void DownloadsResumeUnzipIntoTheOfflineListsAndRemovalTakesTheLanguageAway()
		{
			// The cut-off download comes back from the queue file and resumes from its last byte.
			var resumed = _manager.DownloadQueue.Single();
			Assert.Equal(_portable.PartLength, resumed.Downloaded);
			_portable.Service.Initialize();
			WaitUntil(() => _manager.DownloadQueue.Count == 0);
			Assert.Equal(DownloadItemStatus.Unzipped, resumed.Status);
			Assert.Equal(resumed.Size, resumed.Downloaded);

			_manager.AddVoiceDownload("da_mads");
			_manager.AddDictionaryDownload("da-DK");
			_manager.AddGeneralDictionaryDownload("da-DK");
			Assert.Equal(OfflineContentManager.LanguageItemStatus.Downloading, _manager.GetLanguageStatus("da-DK"));
			// An item leaves the queue only once it is unzipped; the lists follow at the rescan after it
			// (the 10 s rescan running at the same time may hand in an older list for one round).
			WaitUntil(() => _manager.DownloadQueue.Count == 0 && _manager.OfflineVoices.Count() == 2
				&& _manager.OfflineDictionaries.Any() && _manager.OfflineGeneralDictionaries.Any());

			Assert.Equal(new[] { "da_mads", "da_naja" }, _manager.OfflineVoices.OrderBy(v => v));
			Assert.Equal(new[] { "da-DK" }, _manager.OfflineDictionaries);
			Assert.Equal(new[] { "da-DK" }, _manager.OfflineGeneralDictionaries);
			Assert.Equal(OfflineContentManager.LanguageItemStatus.Offline, _manager.GetLanguageStatus("da-DK"));
			Assert.True(File.Exists(Path.Combine(_manager.VoicesFolder, "da_mads", "vox_da_mads22i")));

			_manager.RemoveOfflineVoice("da_mads");
			_manager.RemoveOfflineDictionary("da-DK");

			Assert.Equal(new[] { "da_naja" }, _manager.OfflineVoices);
			Assert.Empty(_manager.OfflineDictionaries);
			Assert.Equal(OfflineContentManager.LanguageItemStatus.Online, _manager.GetLanguageStatus("da-DK"));
		}

		[Fact]
		public void DeprecatedPacksAreReportedAndRemoved()
		{
			// The old dictionary layout and a voice without version.txt, as MainWindow reads them at start.
			Assert.Equal(new[] { "en-GB", "nb-NO" }, _manager.DeprecatedLanguages.Distinct());
			Assert.DoesNotContain("nb_no_liv", _manager.OfflineVoices);

			_manager.RemoveDeprecatedLanguages();

			Assert.Empty(_manager.DeprecatedLanguages);
			Assert.False(Directory.Exists(Path.Combine(_manager.DictionariesFolder, "en-GB")));
			Assert.False(Directory.Exists(Path.Combine(_manager.VoicesFolder, "nb_no_liv")));
		}

		[Theory]
		[InlineData("")]
		[InlineData("six")]
		public void APackWithABadVersionFileCountsAsDeprecatedAndTheScanGoesOn(string version)
		{
			var folder = Directory.CreateDirectory(Path.Combine(_manager.DictionariesFolder, "de-DE")).FullName;
			foreach (var file in new[] { "1grams.dat", "2grams.dat", "3grams.dat", "abbreviations.txt", "constants.dat", "dictionary.dat", "lower-dictionary.dat" })
				File.WriteAllText(Path.Combine(folder, file), "");
			File.WriteAllText(Path.Combine(folder, "version.txt"), version);
			try
			{
				_manager.UpdateOfflineContent();
				Assert.Contains("de-DE", _manager.DeprecatedLanguages);
			}
			finally
			{
				Directory.Delete(folder, true);
				_manager.UpdateOfflineContent();
			}
		}

		[Fact]
		public void AnItemCancelledPendingOrDownloadedDownloadsWholeAgain()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			var item = new DownloadItem(folder, DownloadItemType.Voice, "da_mads", false);
			item.CancelDownload();
			item.StartDownload();
			WaitUntil(() => item.Status != DownloadItemStatus.Downloading);
			Assert.Equal(DownloadItemStatus.Downloaded, item.Status);
			var whole = File.ReadAllBytes(Path.Combine(folder, item.Filename));

			// A downloaded item loses its archive when cancelled; the next download fetches it from the start.
			item.CancelDownload();
			item.StartDownload();
			WaitUntil(() => item.Status != DownloadItemStatus.Downloading);
			Assert.Equal(whole, File.ReadAllBytes(Path.Combine(folder, item.Filename)));
			Directory.Delete(folder, true);
		}

		[Fact]
		public void UnzipOfAMissingOrUnreadableArchiveEndsInAnError()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			var item = new DownloadItem(folder, DownloadItemType.Voice, "da_mads", false);
			var errors = 0;
			item.OnUnzipError += (sender, e) => errors++;
			item.Unzip(folder);
			WaitUntil(() => errors == 1);
			File.WriteAllText(Path.Combine(folder, item.Filename), "not a zip");
			item.Unzip(folder);
			WaitUntil(() => errors == 2);
			Assert.Equal(DownloadItemStatus.Error, item.Status);
			Directory.Delete(folder, true);
		}
	}
}
