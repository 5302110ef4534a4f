/*
 * Builds a one-language dictionary on disk in the layout DictionaryManager reads, then checks its
 * lookups and searches against it. The constructor writes each row's encrypted entry into
 * dictionary.dat, one after another, and records that entry's offset and length in the SQLite
 * index. Every result's Content therefore comes from decrypting one slice of the data file.
 * Dispose closes the manager and clears SQLite's pooled connections before deleting the folder,
 * because a pooled connection can keep index.db open.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using AppWriter.Dictionary;
using Xunit;
using ConfigurationManager = AppWriter.Core.ConfigurationManager;

namespace AppWriter.Tests
{
	/// <summary>
	/// A local dictionary made here: index.db with the rows DictionaryManager's SQL reads and dictionary.dat
	/// with each entry encrypted as the format requires (AES, the manager's key, the dictionary id as IV).
	/// </summary>
	public class DictionaryTests : IDisposable
	{
		private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly DictionaryManager _manager;

		public DictionaryTests()
		{
			// The language code is the name of the subfolder; the manager is given the parent
			// folder and finds the language beneath it.
			var folder = Directory.CreateDirectory(Path.Combine(_directory, "da-DK")).FullName;
			// The key is DictionaryManager's private static EncryptionKey string, read by
			// reflection and taken as ASCII bytes, so the test data is encrypted with whatever key
			// the manager uses.
			var key = Encoding.ASCII.GetBytes((string)typeof(DictionaryManager).GetField("EncryptionKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
			// The first two rows share dictionary id 42 and its content, as two inflections of one
			// entry. The third row is variation "2" of the same lemma, with another id and part of
			// speech. The last row has an inflection that ends in a hyphen.
			var rows = new[]
			{
				new { Lemma = "hus", Inflection = "huse", Variation = "", Pos = "sb", DictionaryId = 42, Content = "<p>bygning at bo i</p>" },
				new { Lemma = "hus", Inflection = "hus", Variation = "", Pos = "sb", DictionaryId = 42, Content = "<p>bygning at bo i</p>" },
				new { Lemma = "hus", Inflection = "hus", Variation = "2", Pos = "vb", DictionaryId = 43, Content = "<p>give husly</p>" },
				new { Lemma = "pre", Inflection = "pre-", Variation = "", Pos = "præfiks", DictionaryId = 7, Content = "<p>før</p>" },
			};
			using (var data = new FileStream(Path.Combine(folder, "dictionary.dat"), FileMode.Create))
			using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(folder, "index.db") + ";Version=3;"))
			{
				connection.Open();
				new SQLiteCommand("CREATE TABLE `index` (id INTEGER PRIMARY KEY, lemma TEXT, inflection TEXT, variation TEXT, pos TEXT, dictionary_id INTEGER, offset INTEGER, length INTEGER)", connection).ExecuteNonQuery();
				foreach (var row in rows)
				{
					byte[] entry;
					// The IV is the dictionary id in decimal, left-padded with zeros to 16
					// characters to match the AES block size; for example, id 42 gives
					// "0000000000000042".
					using (var aes = Aes.Create())
					using (var encryptor = aes.CreateEncryptor(key, Encoding.ASCII.GetBytes(row.DictionaryId.ToString().PadLeft(16, '0'))))
					{
						var plain = Encoding.UTF8.GetBytes(row.Content);
						// TransformFinalBlock pads the plaintext, so the stored length is the
						// ciphertext's length, a multiple of 16, rather than the length of the
						// content.
						entry = encryptor.TransformFinalBlock(plain, 0, plain.Length);
					}
					var insert = new SQLiteCommand("INSERT INTO `index` (lemma, inflection, variation, pos, dictionary_id, offset, length) VALUES (@lemma, @inflection, @variation, @pos, @dictionaryId, @offset, @length)", connection);
					insert.Parameters.AddWithValue("@lemma", row.Lemma);
					insert.Parameters.AddWithValue("@inflection", row.Inflection);
					insert.Parameters.AddWithValue("@variation", row.Variation);
					insert.Parameters.AddWithValue("@pos", row.Pos);
					insert.Parameters.AddWithValue("@dictionaryId", row.DictionaryId);
					// The offset is read before the entry is written, so it points at the entry's
					// first byte: the first row gets 0, and the second gets the first entry's
					// length.
					insert.Parameters.AddWithValue("@offset", data.Position);
					insert.Parameters.AddWithValue("@length", entry.Length);
					insert.ExecuteNonQuery();
					data.Write(entry, 0, entry.Length);
				}
			}
			// The manager is created only after the using blocks have closed both the data file
			// and the index connection.
			_manager = new DictionaryManager(_directory);
		}

		public void Dispose()
		{
			_manager.Close();
			SQLiteConnection.ClearAllPools();
			Directory.Delete(_directory, true);
		}

		[Fact]
		public void LookupOfAnInstalledLanguageServesThePageOfTheWordOverHttp()
		{
			// Passing false asks for the installed, local dictionary rather than the online one.
			var uri = _manager.Lookup("da-DK", "huse", false);

			Assert.Equal("localhost", uri.Host);
			string page;
			using (var client = new WebClient { Proxy = null, Encoding = Encoding.UTF8 })
			{
				page = client.DownloadString(uri);
			}
			// The page must hold only the sb entry behind the inflection huse, and not the vb
			// variation that shares its lemma.
			Assert.Contains("<h2>hus <small>sb</small></h2><p>bygning at bo i</p>", page);
			Assert.DoesNotContain("give husly", page);
		}

		[Fact]
		public void LookupOnlineGivesTheServicesPageOfTheWordForTheSession()
		{
			ServiceTests.UseEmptyUserConfiguration();
			// A new session id is put into the freshly emptied user configuration before the
			// online lookup.
			ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
			try
			{
				// Asked for online (the toolbar does with the online dictionaries' licence), the
				// installed language is passed over.
				var uri = _manager.Lookup("da-DK", "bog", true);

				Assert.Equal("services." + AppWriterService.APPWRITER_HOST, uri.Host);
				using (var client = new WebClient { Encoding = Encoding.UTF8 })
				{
					Assert.Contains("bog: a word of the da-DK word list.", client.DownloadString(uri));
				}
			}
			finally
			{
				ServiceTests.UseEmptyUserConfiguration();
			}
		}

		[Fact]
		public void SearchByInflectionFindsTheWordAndItsHyphenatedForms()
		{
			var results = _manager.SearchByInflection("da-DK", "hus");

			// Both variations of hus come back in the order they were inserted, with ids 42 and
			// 43.
			Assert.Equal(new[] { "", "2" }, results.Select(r => r.Variation));
			Assert.Equal(new[] { 42, 43 }, results.Select(r => r.Id));
			Assert.Equal("<p>give husly</p>", results.Last().Content);

			// Searching for "pre" finds exactly the entry whose inflection is "pre-".
			var prefix = Assert.Single(_manager.SearchByInflection("da-DK", "pre"));
			Assert.Equal("pre-", prefix.Inflection);
			Assert.Equal("<p>før</p>", prefix.Content);
		}

		[Fact]
		public void SearchByLemmaAndVariationMatchesTheVariationExactly()
		{
			// Without a variation argument, the two rows with an empty variation come back in
			// insertion order; with "2", only the vb row is returned.
			Assert.Equal(new[] { "huse", "hus" }, _manager.SearchByLemmaAndVariation("da-DK", "hus").Select(r => r.Inflection));
			Assert.Equal("vb", Assert.Single(_manager.SearchByLemmaAndVariation("da-DK", "hus", "2")).PartOfSpeech);
		}

		[Fact]
		public void GetByDictionaryIdGivesEveryInflectionOfTheEntry()
		{
			var results = _manager.GetByDictionaryId("da-DK", 42);

			Assert.Equal(new[] { "huse", "hus" }, results.Select(r => r.Inflection));
			Assert.All(results, r => Assert.Equal("<p>bygning at bo i</p>", r.Content));

			// While another lookup reads the entries.
			using (File.OpenRead(Path.Combine(_directory, "da-DK", "dictionary.dat")))
			{
				// The data file is held open by another handle, and the manager must still read
				// both inflections of entry 42.
				Assert.Equal(2, _manager.GetByDictionaryId("da-DK", 42).Count());
			}
		}
	}
}
