/*
 * Turns a word lookup for a culture into a URL, and reads dictionary entries from a per-culture
 * folder. When the folder exists, Lookup points at the local DictionaryServer; otherwise it points
 * at the remote lookup service. Each folder holds an SQLite index whose rows give an offset and
 * length into an encrypted data file. The search methods query that index through Dapper and pass
 * each row to GetDictionaryContent, which reads that slice of the data file and decrypts it into
 * the result text. Close shuts down the server that the constructor started.
 */
using AppWriter.Core;
using AppWriter.Helpers;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.SQLite;

namespace AppWriter.Dictionary
{
    public class DictionaryManager
    {
        /// <summary>
        /// Its ASCII bytes are the key for every entry in every culture; the IV differs per entry
        /// and comes from the dictionary id.
        /// </summary>
        private const string EncryptionKey = @"REPLACE_WITH_DICTIONARY_KEY_32CH";
        private const string IndexFileName = @"index.db";
        private const string DictionaryFileName = @"dictionary.dat";

        /// <summary>
        /// Root folder with one subfolder per culture code; each subfolder must hold both files to
        /// count as local.
        /// </summary>
        private readonly string _dictionariesDirectory;
        private readonly DictionaryServer _dictionaryServer;

        public DictionaryManager(string dictionariesDirectory)
        {
            // Workaround for supporting column names that don't match the property name
            SqlMapper.SetTypeMap(typeof(Index), new Dapper.CustomPropertyTypeMap(typeof(Index),
                (type, columnName) =>
                        type.GetProperties().FirstOrDefault(prop => prop.GetCustomAttributes(false)
                            .OfType<ColumnAttribute>()
                            .Any(attr => attr.Name == columnName))));

            _dictionariesDirectory = dictionariesDirectory;
            // The server gets this manager and is created here so that Lookup can read its Port.
            _dictionaryServer = new DictionaryServer(this);
        }

        public void Close()
        {
            _dictionaryServer?.Close();
        }

        /// <summary>
        /// True only if the folder and both files exist; a culture that has only the index still
        /// falls back to online lookup.
        /// </summary>
        private bool IsLocal(string cultureCode)
        {
            var directory = Path.Combine(_dictionariesDirectory, cultureCode);
            var indexPath = Path.Combine(directory, IndexFileName);
            var dictionaryPath = Path.Combine(directory, DictionaryFileName);

            return Directory.Exists(directory) && File.Exists(indexPath) && File.Exists(dictionaryPath);
        }

        private SQLiteConnection CreateConnection(string cultureCode)
        {
            var indexPath = Path.Combine(_dictionariesDirectory, cultureCode, IndexFileName);

            // The connection is left closed; Dapper opens it for each query and closes it again.
            return new SQLiteConnection($"Data Source={indexPath};Version=3;");
        }

        public Uri Lookup(string cultureCode, string word, bool forceOnlineLookup)
        {
            // Check if language exists locally
            // If it don't exists we use the online dictionary
            // If it exists we use our local dictionary

            string dictionaryUrl = string.Empty;

            if (IsLocal(cultureCode) && !forceOnlineLookup)
            {
                dictionaryUrl = string.Format(@"http://localhost:{0}/?cultureCode={1}&word={2}", _dictionaryServer.Port, Uri.EscapeDataString(cultureCode), Uri.EscapeDataString(word));
            }
            else
            {
                // Serialized compactly as {"language":…,"word":…} and escaped as a single query
                // value, next to the configured session id.
                JObject parameters = new JObject();
                parameters.Add("language", cultureCode);
                parameters.Add("word", word);

                dictionaryUrl = string.Format(AppWriterService.APPWRITER_SCHEME + @"://services." + AppWriterService.APPWRITER_HOST + @"/dictionary/lookup?application={0}&sessionId={1}&parameters={2}", @"appwriter_windows", ConfigurationManager.Configuration.SessionId, Uri.EscapeDataString(parameters.ToString(Newtonsoft.Json.Formatting.None)));
            }

            return new Uri(dictionaryUrl);
        }

        /// <summary>
        /// Runs four exact-match queries: the inflection itself, with "-" appended, with "-"
        /// prepended, and with "." appended. For example, "pre" also finds "pre-", "-pre" and
        /// "pre.". Rows stay grouped in that query order, and are sorted by variation only within
        /// each group.
        /// </summary>
        public ICollection<Result> SearchByInflection(string cultureCode, string inflection)
        {
            var results = new List<Result>();

            using (var connection = CreateConnection(cultureCode))
            {
                var indexes = connection.Query<Index>("SELECT * FROM `index` WHERE inflection = @inflection ORDER BY variation", new { inflection }).ToList();
                indexes.AddRange(connection.Query<Index>("SELECT * FROM `index` WHERE inflection = @inflection ORDER BY variation", new { inflection = inflection + "-" }));
                indexes.AddRange(connection.Query<Index>("SELECT * FROM `index` WHERE inflection = @inflection ORDER BY variation", new { inflection = "-" + inflection }));
                indexes.AddRange(connection.Query<Index>("SELECT * FROM `index` WHERE inflection = @inflection ORDER BY variation", new { inflection = inflection + "." }));

                foreach (var index in indexes)
                {
                    // Reads and decrypts one slice of the data file per row, reopening the file
                    // each time.
                    results.Add(new Result(index.DictionaryId, index.Inflection, index.Lemma, index.Variation, index.PartOfSpeech, GetDictionaryContent(cultureCode, index)));
                }
            }

            return results;
        }

        /// <summary>
        /// Because variation defaults to "", leaving it out matches only rows whose variation is
        /// empty, not every variation of the lemma.
        /// </summary>
        public ICollection<Result> SearchByLemmaAndVariation(string cultureCode, string lemma, string variation = "")
        {
            var results = new List<Result>();

            using (var connection = CreateConnection(cultureCode))
            {
                var indexes = connection.Query<Index>(@"
                        SELECT * FROM `index`
                        WHERE lemma = @lemma
                            AND variation = @variation
                         ORDER BY variation", new { lemma, variation }).ToList();

                foreach (var index in indexes)
                {
                    results.Add(new Result(index.DictionaryId, index.Inflection, index.Lemma, index.Variation, index.PartOfSpeech, GetDictionaryContent(cultureCode, index)));
                }
            }

            return results;
        }

        /// <summary>
        /// Returns every index row that shares the id; all of them decrypt with the same IV.
        /// </summary>
        public ICollection<Result> GetByDictionaryId(string cultureCode, int dictionaryId)
        {
            var results = new List<Result>();

            using (var connection = CreateConnection(cultureCode))
            {
                var indexes = connection.Query<Index>("SELECT * FROM `index` WHERE dictionary_id = @dictionaryId ORDER BY variation", new { dictionaryId }).ToList();

                foreach (var index in indexes)
                {
                    results.Add(new Result(index.DictionaryId, index.Inflection, index.Lemma, index.Variation, index.PartOfSpeech, GetDictionaryContent(cultureCode, index)));
                }
            }

            return results;
        }

        private string GetDictionaryContent(string cultureCode, Index index)
        {
            var dictionaryPath = Path.Combine(_dictionariesDirectory, cultureCode, DictionaryFileName);
            // The buffer size and the file position both come from the index row.
            var encryptedResult = new byte[index.Length];

            using (var reader = new BinaryReader(new FileStream(dictionaryPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                reader.BaseStream.Seek(index.Offset, SeekOrigin.Begin);
                reader.Read(encryptedResult, 0, index.Length);
            }

            // The IV is the id padded to 16 characters, so id 42 gives "0000000000000042". An id
            // longer than 16 digits is left unpadded.
            return Cryptography.DecryptBytes(encryptedResult, Encoding.ASCII.GetBytes(EncryptionKey), Encoding.ASCII.GetBytes(index.DictionaryId.ToString().PadLeft(16, '0')));
        }
    }
}
