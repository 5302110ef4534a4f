/*
 * Builds the download URLs used by DownloadItem and answers whether a name is a known general
 * dictionary, dictionary or voice by checking the lists in Globals. Each URL carries the item
 * type, a per-type version number, the escaped file name and an MD5 hash of type, file name and
 * the secret field, so changing a version or the secret changes every URL of that type. Names that
 * fail validation give null rather than a URL. The voice helpers look up a Voice by Name and
 * return its download name or file names.
 */
using System;
using System.Linq;
using System.Text;

namespace AppWriter.OfflineContent
{
    public static class OfflineContentHelper
    {
        private static string _downloadUrl = "https://downloads.example/get.php";
        private static string _downloadSecret = "DOWNLOAD_SECRET_PLACEHOLDER";
        /// <summary>
        /// These values are public and mutable, and each is sent as the version parameter. URLs
        /// built after a change use the new value; a DownloadItem created earlier keeps the URL it
        /// stored.
        /// </summary>
        public static int GeneralDictionaryVersion = 1;
        public static int DictionaryVersion = 6;
        public static int VoiceVersion = 6;
        public const string VoiceDllSubFolder = "x86-win";

        #region Main methods

        /// <summary>
        /// Dispatches on the item type, and an enum value outside the three handled ones throws
        /// ArgumentException naming it. A null from an invalid name is returned as is.
        /// </summary>
        public static string GetDownloadItemDownloadUrl(DownloadItemType type, string itemName)
        {
            if (type == DownloadItemType.GeneralDictionary)
                return GetGeneralDictionaryDownloadUrl(itemName);
            if (type == DownloadItemType.Dictionary)
                return GetDictionaryDownloadUrl(itemName);
            if (type == DownloadItemType.Voice)
                return GetVoiceDownloadUrl(itemName);
            throw new ArgumentException(string.Format("Unknown {0} '{1}'", "DownloadItemType", type.ToString()));
        }

        #endregion
        #region General Dictionaries

        public static bool IsValidGeneralDictionary(string generalDictionaryName)
        {
            return Globals.DownloadableGeneralDictionaryLanguages.Contains(generalDictionaryName);
        }

        public static string GetGeneralDictionaryDownloadUrl(string generalDictionaryName)
        {
            if (IsValidGeneralDictionary(generalDictionaryName))
            {
                // The hash covers the unescaped name, while the query carries the escaped one.
                return string.Format(_downloadUrl + "?type={0}&version={1}&file={2}&hash={3}",
                    "generalDictionary",
                    GeneralDictionaryVersion,
                    AppWriter.Helpers.UriHelper.EscapeDataString(generalDictionaryName),
                    Helpers.Cryptography.MD5(Encoding.UTF8.GetBytes("generalDictionary" + generalDictionaryName + _downloadSecret)));
            }
            else
            {
                return null;
            }
        }

        #endregion
        #region Dictionaries

        public static bool IsValidDictionary(string dictionaryName)
        {
            return Globals.WordPredictionLanguages.Contains(dictionaryName);
        }

        public static string GetDictionaryDownloadUrl(string dictionaryName)
        {
            if (IsValidDictionary(dictionaryName))
            {
                // Regional variants reuse a base-language file: en-AU and en-WA map to en-GB,
                // es-US to es-ES and fr-CA to fr-FR. The mapping happens before hashing so the
                // hash and file name agree, and DownloadItem.Unzip applies the same pairs when
                // renaming the folder.
                if (dictionaryName == "en-AU" || dictionaryName == "en-WA")
                    dictionaryName = "en-GB";
                else if (dictionaryName == "es-US")
                    dictionaryName = "es-ES";
                else if (dictionaryName == "fr-CA")
                    dictionaryName = "fr-FR";

                // get dictionary file
                return string.Format(_downloadUrl+"?type={0}&version={1}&file={2}&hash={3}",
                    "dictionary",
                    DictionaryVersion,
                    AppWriter.Helpers.UriHelper.EscapeDataString(dictionaryName),
                    Helpers.Cryptography.MD5(Encoding.UTF8.GetBytes("dictionary" + dictionaryName + _downloadSecret)));
            }
            else
            {
                return null;
            }
        }

        #endregion
        #region Voices

        public static bool IsValidVoice(string voiceName)
        {
            return Globals.Voices.Any((v) => v.Name == voiceName);
        }

        public static string GetVoiceDllFilename(string voiceName)
        {
            return "voice_" + voiceName + ".dll";
        }

        /// <summary>
        /// Builds Locale-DisplayName, e.g. Locale en-GB with DisplayName Female1 gives
        /// en-GB-Female1.
        /// </summary>
        public static string GetVoiceDownloadName(string voiceName)
        {
            if (IsValidVoice(voiceName))
            {
                // IsValidVoice has just matched the same predicate, so voice is not null here.
                Voice voice = Globals.Voices.FirstOrDefault((v) => v.Name == voiceName);
                return voice.Locale + "-" + voice.DisplayName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Unknown voices give null through the null lookup result rather than through a validity
        /// check.
        /// </summary>
        public static string GetVoiceLangFilename(string voiceName)
        {
            Voice voice = Globals.Voices.FirstOrDefault((v) => v.Name == voiceName);
            if (voice == null)
                return null;
            return voice.LangFileName;
        }

        public static string GetVoiceVoxFilename(string voiceName)
        {
            Voice voice = Globals.Voices.FirstOrDefault((v) => v.Name == voiceName);
            if (voice == null)
                return null;
            return voice.VoxFileName;
        }

        /// <summary>
        /// The file parameter and the hash both use the Locale-DisplayName download name, not the
        /// voice Name.
        /// </summary>
        public static string GetVoiceDownloadUrl(string voiceName)
        {
            if (IsValidVoice(voiceName))
            {
                // Generate download string
                string voiceDownloadName = GetVoiceDownloadName(voiceName);
                return string.Format(_downloadUrl+"?type={0}&version={1}&file={2}&hash={3}",
                    "voice",
                    VoiceVersion,
                    AppWriter.Helpers.UriHelper.EscapeDataString(voiceDownloadName),
                    Helpers.Cryptography.MD5(Encoding.UTF8.GetBytes("voice" + voiceDownloadName + _downloadSecret)));
            }
            else
            {
                return null;
            }
        }

        #endregion
    }
}
