/*
 * Holds the application's fixed locale tables: a catalog of speech voices and several lists of
 * locale tags, one per feature, that say which locales that feature supports. Voice is an
 * immutable record built once per catalog entry. Globals exposes the tables as static fields
 * initialized once before first use, plus one query, GetVoicesByLocale, that filters the catalog
 * by exact tag. The feature lists are independent of each other and of the catalog, so adding a
 * locale means editing every list that should include it. String comparison with == and with
 * ReadOnlyCollection.Contains is ordinal and case-sensitive, so tags must match exactly as written
 * here, e.g. "da-DK".
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace AppWriter
{
    /// <summary>
    /// Describes one speech voice as an immutable record; every field is readonly and set only by
    /// the constructor, so an instance cannot change after it is created.
    /// </summary>
    public class Voice
    {
        /// <summary>
        /// GetVoicesByLocale compares this field with == against the caller's tag, so "da-DK" and
        /// "da-dk" count as different locales.
        /// </summary>
        public readonly string Locale;
        /// <summary>
        /// Within the Voices table each Name is distinct, even where display names collide, so this
        /// is the field to use when one specific voice must be found or stored.
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// Not unique across locales in the table: "Aditi" appears under both en-IN and hi-IN, and
        /// "Mia" under es-MX and sv-SE, so it cannot identify a voice on its own.
        /// </summary>
        public readonly string DisplayName;
        /// <summary>
        /// Voices of one locale share this value (both da-DK voices use "lang_da_dk.dat"). It is
        /// not always the locale tag rewritten, since en-WA maps to "lang_en_gb_wls.dat" and cy-WA
        /// to "lang_cy_gb.dat", so read it from here rather than building it from Locale.
        /// </summary>
        public readonly string LangFileName;
        /// <summary>
        /// Unlike LangFileName, no two entries in the table share this value, and no entry gives it
        /// a file extension.
        /// </summary>
        public readonly string VoxFileName;
        /// <summary>
        /// In the Voices table every entry with true has both file names set, and every entry with
        /// false has both set to null, so code reading the file names should check this flag first.
        /// </summary>
        public readonly bool   IsDownloadable;

        /// <summary>
        /// Stores the arguments as given, with no checks; null file names are accepted and are how
        /// the table marks a voice without files. The argument order is locale, then Name, then
        /// DisplayName.
        /// </summary>
        public Voice(string locale, string name, string displayName, string languageFileName, string voxFileName, bool isDownloadable)
        {
            Locale          = locale;
            Name            = name;
            DisplayName     = displayName;
            LangFileName    = languageFileName;
            VoxFileName     = voxFileName;
            IsDownloadable  = isDownloadable;
        }
    }

    /// <summary>
    /// Static holder for the constants, feature locale lists and voice catalog; it has no instance
    /// state. After initialization only PredictionsCounter and the SpeechToTextLanguages reference
    /// can be reassigned.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Because this is a const, its value is copied into every referencing assembly at compile
        /// time, so changing it requires rebuilding those callers too.
        /// </summary>
        public const string GoogleAnalyticsTrackingId = "UA-00000000-00";

        /// <summary>
        /// Scans Voices in table order with a case-sensitive == on Locale and copies the hits into
        /// a new List on each call, so callers may modify the result without touching the catalog.
        /// For example, "en-US" yields Ivy, Joanna, Joey, Kendra and Matthew in that order, three
        /// of them downloadable. An unknown tag, a differently cased tag or null yields an empty
        /// list, never null.
        /// </summary>
        public static List<Voice> GetVoicesByLocale(string locale)
        {
            return Voices.Where(v => v.Locale == locale).ToList();
        }

        /// <summary>
        /// Mutable static counter that starts at zero and is shared by the whole process. Unlike
        /// the lists below it is not readonly, and nothing in this class reads or changes it.
        /// </summary>
        public static int PredictionsCounter = 0;

        /// <summary>
        /// Each list in this class wraps a List that nothing else references, so its contents
        /// cannot be altered: IList members such as Add throw NotSupportedException, and readonly
        /// keeps the field from pointing at another collection. Contains is the membership test,
        /// and it is case-sensitive.
        /// </summary>
        public static readonly ReadOnlyCollection<string> WordPredictionLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "da-DK",
            "de-DE",
            "en-AU",
            "en-GB",
            "en-IN",
            "en-US",
            "en-WA",
            "en-X0",
            "es-ES",
            "es-MX",
            "es-US",
            "fr-FR",
            "fr-CA",
            "it-IT",
            "nb-NO",
            "nl-BE",
            "nl-NL",
            "nn-NO",
            "se-X0",
            "se-X1",
            "sv-SE",
        });

        /// <summary>
        /// Every tag here also appears in WordPredictionLanguages: da-DK, the English variants, and
        /// nb-NO, nn-NO and sv-SE.
        /// </summary>
        public static readonly ReadOnlyCollection<string> GeneralDictionaryLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "da-DK",

            "en-AU",
            "en-GB",
            "en-IN",
            "en-US",
            "en-WA",
            "en-X0",

            "nb-NO",
            "nn-NO",
            "sv-SE",
        });

        /// <summary>
        /// Contains only da-DK, which is also in GeneralDictionaryLanguages; the two lists are
        /// separate, so a locale must be added to each list it should appear in.
        /// </summary>
        public static readonly ReadOnlyCollection<string> DownloadableGeneralDictionaryLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "da-DK"
        });

        /// <summary>
        /// Overlaps GeneralDictionaryLanguages but is neither a subset nor a superset of it: it
        /// adds de-DE and the es-* and fr-* tags, and lacks nb-NO and nn-NO.
        /// </summary>
        public static readonly ReadOnlyCollection<string> OrdbogendotcomDictionaryLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "da-DK",

            "de-DE",

            "en-AU",
            "en-GB",
            "en-IN",
            "en-US",
            "en-WA",
            "en-X0",

            "es-ES",
            "es-MX",
            "es-US",

            "fr-CA",
            "fr-FR",

            "sv-SE",
        });

        /// <summary>
        /// Four locales, da-DK plus the Norwegian and Swedish tags, all of which also appear in
        /// ReadMathLanguages.
        /// </summary>
        public static readonly ReadOnlyCollection<string> ReadLetterLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "da-DK",
            "nb-NO",
            "nn-NO",
            "sv-SE",
        });

        /// <summary>
        /// Holds exactly the same ten tags as GeneralDictionaryLanguages, but as its own list, so
        /// editing one does not change the other.
        /// </summary>
        public static readonly ReadOnlyCollection<string> ReadMathLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "da-DK",
            "en-AU",
            "en-GB",
            "en-IN",
            "en-US",
            "en-WA",
            "en-X0",
            "nb-NO",
            "nn-NO",
            "sv-SE",
    });

        /// <summary>
        /// Holds da-DK alone, so Contains returns false for every other tag.
        /// </summary>
        public static readonly ReadOnlyCollection<string> ReadLatinLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "da-DK"
        });

        /// <summary>
        /// The broadest list, covering every locale that has an entry in Voices except cy-WA,
        /// fo-FO, se-X0 and se-X1. Unlike the other lists, the field is not readonly, so code may
        /// assign a different ReadOnlyCollection to it, although the contents of whichever
        /// collection it holds still cannot be changed through it.
        /// </summary>
        public static ReadOnlyCollection<string> SpeechToTextLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "ar-EG",

            "ca-ES",

            "cs-CZ",

            "da-DK",

            "de-DE",

            "el-GR",

            "en-AU",
            "en-GB",
            "en-IN",
            "en-US",
            "en-WA",
            "en-X0",

            "es-ES",

            "es-MX",

            "es-US",

            "fa-IR",

            "fi-FI",
            "fi-SE",

            "fr-CA",
            "fr-FR",

            "hi-IN",

            "hr-HR",

            "is-IS",

            "it-IT",

            "ja-JP",

            "ko-KR",

            "nb-NO",

            "nl-BE",
            "nl-NL",

            "nn-NO",

            "pl-PL",

            "pt-BR",
            "pt-PT",

            "ro-RO",

            "ru-RU",

            "sv-SE",

            "ta-LK",

            "th-TH",

            "tr-TR",

            "uk-UA",
    
            "zh-CH",
            "zh-HK",
       });

        /// <summary>
        /// Not derived from Voice.IsDownloadable, and the two do not coincide. For example, nn-NO
        /// is listed here though its only voice has no file names, and pl-PL is absent though its
        /// voices have them, so each must be edited on its own.
        /// </summary>
        public static readonly ReadOnlyCollection<string> DownloadableLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "cy-WA",
            
            "da-DK",

            "de-DE",

            "en-AU",
            "en-GB",
            "en-US",
            "en-WA",

            "es-ES",
            "es-US",

            "fr-FR",
            "fr-CA",

            "it-IT",

            "nb-NO",
            "nn-NO",

            "nl-NL",

            "se-X0",
            "se-X1",

            "sv-SE",
        });

        /// <summary>
        /// Four locales, all of which also appear in OrdbogendotcomDictionaryLanguages.
        /// </summary>
        public static readonly ReadOnlyCollection<string> SolmerixLanguages = new ReadOnlyCollection<string>(new List<string>() {
            "da-DK",

            "de-DE",

            "en-GB",
            "en-US",
        });

        /// <summary>
        /// Voice catalog grouped by locale tag. GetVoicesByLocale returns matches in the order they
        /// appear here, so the order of entries within a locale is the order callers receive. Some
        /// locales here, such as fo-FO, appear in none of the feature lists above.
        /// </summary>
        public static readonly ReadOnlyCollection<Voice> Voices = new ReadOnlyCollection<Voice>(new List<Voice>() {
            new Voice("ar-EG", "ar_ali",            "Ali",      null,                           null,                           false),
            new Voice("ar-EG", "ar_mehdi",          "Mehdi",    null,                           null,                           false),
            new Voice("ar-EG", "ar_zeina",          "Zeina",    null,                           null,                           false),

            new Voice("ca-ES", "ca_es_laia",        "Laia",     null,                           null,                           false),

            new Voice("cs-CZ", "cs_eliska",         "Eliska",   null,                           null,                           false),

            new Voice("cy-WA", "cy_gwyneth",        "Gwyneth",  "lang_cy_gb.dat",               "vox_cy_gwyneth22i",            true),

            new Voice("da-DK", "da_mads",           "Mads",     "lang_da_dk.dat",               "vox_da_mads22i",               true),
            new Voice("da-DK", "da_naja",           "Naja",     "lang_da_dk.dat",               "vox_da_naja22i",               true),

            new Voice("de-DE", "de_hans",           "Hans",     "lang_de_de.dat",               "vox_de_hans22i",               true),
            new Voice("de-DE", "de_marlene",        "Marlene",  "lang_de_de.dat",               "vox_de_marlene22i",            true),
            new Voice("de-DE", "de_vicki",          "Vicki",    null,                           null,                           false),

            new Voice("el-GR", "el_dimitris",       "Dimitris", null,                           null,                           false),

            new Voice("en-AU", "en_au_nicole",      "Nicole",   "lang_en_au.dat",               "vox_en_au_nicole22i",          true),
            new Voice("en-AU", "en_au_russell",     "Russell",  "lang_en_au.dat",               "vox_en_au_russell22i",         true),

            new Voice("en-GB", "en_gb_amy",         "Amy",      "lang_en_gb.dat",               "vox_en_gb_amy22i",             true),
            new Voice("en-GB", "en_gb_brian",       "Brian",    "lang_en_gb.dat",               "vox_en_gb_brian22i",           true),
            new Voice("en-GB", "en_gb_emma",        "Emma",     "lang_en_gb.dat",               "vox_en_gb_emma22i",            true),

            new Voice("en-IN", "en_in_aditi",       "Aditi",    null,                           null,                           false),
            new Voice("en-IN", "en_in_raveena",     "Raveena",  "lang_en_in.dat",               "vox_en_in_raveena22i",         true),

            new Voice("en-US", "en_us_ivy",         "Ivy",      "lang_en_us.dat",               "vox_en_us_ivy22i",             true),
            new Voice("en-US", "en_us_joanna",      "Joanna",   null,                           null,                           false),
            new Voice("en-US", "en_us_joey",        "Joey",     "lang_en_us.dat",               "vox_en_us_joey22i",            true),
            new Voice("en-US", "en_us_kendra",      "Kendra",   "lang_en_us.dat",               "vox_en_us_kendra22i",          true),
            new Voice("en-US", "en_us_matthew",     "Matthew",  null,                           null,                           false),

            new Voice("en-WA", "en_wls_geraint",    "Geraint",  "lang_en_gb_wls.dat",           "vox_en_wls_geraint22i",        true),

            new Voice("en-X0", "en_x0_rhona",       "Rhona",    null,                           null,                           false),

            new Voice("es-ES", "es_conchita",       "Conchita", "lang_es_es.dat",               "vox_es_conchita22i",           true),
            new Voice("es-ES", "es_enrique",        "Enrique",  "lang_es_es.dat",                "vox_es_enrique22i",           true),
            new Voice("es-ES", "es_lucia",          "Lucia",    null,                           null,                           false),

            new Voice("es-MX", "es_mx_mia",         "Mia",      null,                           null,                           false),

            new Voice("es-US", "es_us_lupe",        "Lupe",     null,                           null,                           false),
            new Voice("es-US", "es_us_miguel",      "Miguel",   "lang_es_us.dat",               "vox_es_us_miguel22i",          true),
            new Voice("es-US", "es_us_penelope",    "Penélope", "lang_es_us.dat",               "vox_es_us_penelope22i",        true),

            new Voice("fi-FI", "fi_sanna",          "Sanna",    null,                           null,                           false),

            new Voice("fi-SE", "fi_se_samuel",      "Samuel",   null,                           null,                           false),

            new Voice("fo-FO", "fo_hanna",          "Hanna",    null,                           null,                           false),
            new Voice("fo-FO", "fo_hanus",          "Hanus",    null,                           null,                           false),

            new Voice("fa-IR", "fa_dariush",        "Dariush",  null,                           null,                           false),

            new Voice("fr-CA", "fr_ca_chantal",     "Chantal",  "lang_fr_ca.dat",               "vox_fr_ca_chantal22i",         true),
            new Voice("fr-CA", "fr_ca_louise",      "Louise",   null,                           null,                           false),

            new Voice("fr-FR", "fr_celine",         "Celine",   "lang_fr_fr.dat",               "vox_fr_celine22i",             true),
            new Voice("fr-FR", "fr_lea",            "Léa",      null,                           null,                           false),
            new Voice("fr-FR", "fr_mathieu",        "Mathieu",  "lang_fr_fr.dat",               "vox_fr_mathieu22i",            true),

            new Voice("hi-IN", "hi_aditi",          "Aditi",    null,                           null,                           false),

            new Voice("hr-HR", "hr_hr_lana",        "Lana",     null,                           null,                           false),

            new Voice("is-IS", "is_dora",           "Dora",     "lang_is_is.dat",               "vox_is_dora22i",               true),
            new Voice("is-IS", "is_karl",           "Karl",     "lang_is_is.dat",               "vox_is_karl22i",               true),

            new Voice("it-IT", "it_bianca",         "Bianca",   null,                           null,                           false),
            new Voice("it-IT", "it_carla",          "Carla",    "lang_it_it.dat",               "vox_it_carla22i",              true),
            new Voice("it-IT", "it_giorgio",        "Giorgio",  "lang_it_it.dat",               "vox_it_giorgio22i",            true),

            new Voice("ja-JP", "ja_mizuki",         "Mizuki",   null,                           null,                           false),
            new Voice("ja-JP", "ja_sakura",         "Sakura",   null,                           null,                           false),
            new Voice("ja-JP", "ja_takumi",         "Takumi",   null,                           null,                           false),

            new Voice("ko-KR", "ko_minji",          "Minji",    null,                           null,                           false),
            new Voice("ko-KR", "ko_seoyeon",        "Seoyeon",  null,                           null,                           false),

            new Voice("nb-NO", "nb_no_bente",       "Bente",    null,                           null,                           false),
            new Voice("nb-NO", "nb_no_helene",      "Helene",   null,                           null,                           false),
            new Voice("nb-NO", "nb_no_henrik",      "Henrik",   null,                           null,                           false),
            new Voice("nb-NO", "nb_no_liv",         "Liv",      "lang_nb_no.dat",               "vox_nb_no_liv22i",             true),
            new Voice("nb-NO", "nb_no_olav",        "Olav",     null,                           null,                           false),

            new Voice("nl-BE", "nl_be_jeroen",      "Jeroen",   null,                           null,                           false),
            new Voice("nl-BE", "nl_be_sofie",       "Sofie",    null,                           null,                           false),
            new Voice("nl-BE", "nl_be_zoe",         "Zoe",      null,                           null,                           false),

            new Voice("nl-NL", "nl_lotte",          "Lotte",    "lang_nl_nl.dat",               "vox_nl_lotte22i",              true),
            new Voice("nl-NL", "nl_ruben",          "Ruben",    "lang_nl_nl.dat",               "vox_nl_ruben22i",              true),

            new Voice("nn-NO", "nn_no_symre",       "Symre",    null,                           null,                           false),

            new Voice("pl-PL", "pl_ewa",            "Ewa",      "lang_pl_pl.dat",               "vox_pl_ewa22i",                true),
            new Voice("pl-PL", "pl_jacek",          "Jacek",    "lang_pl_pl.dat",               "vox_pl_jacek22i",              true),
            new Voice("pl-PL", "pl_jan",            "Jan",      "lang_pl_pl.dat",               "vox_pl_jan22i",                true),
            new Voice("pl-PL", "pl_maja",           "Maja",     "lang_pl_pl.dat",               "vox_pl_maja22i",               true),

            new Voice("pt-BR", "pt_br_camila",      "Camila",   null,                           null,                           false),
            new Voice("pt-BR", "pt_br_marcia",      "Marcia",   null,                           null,                           false),
            new Voice("pt-BR", "pt_br_ricardo",     "Ricardo",  "lang_pt_br.dat",               "vox_pt_br_ricardo22i",         true),
            new Voice("pt-BR", "pt_br_vitoria",     "Vitória",  "lang_pt_br.dat",               "vox_pt_br_vitoria22i",         true),

            new Voice("pt-PT", "pt_pt_celia",       "Celia",    null,                           null,                           false),
            new Voice("pt-PT", "pt_pt_cristiano",   "Cristiano","lang_pt_pt.dat",               "vox_pt_pt_cristiano22i",       true),
            new Voice("pt-PT", "pt_pt_ines",        "Inês",     null,                           null,                           false),

            new Voice("ro-RO", "ro_carmen",         "Carmen",   "lang_ro_ro.dat",               "vox_ro_carmen22i",             true),

            new Voice("ru-RU", "ru_maxim",          "Maxim",    null,                           null,                           false),
            new Voice("ru-RU", "ru_tatyana",        "Tatyana",  "lang_ru_ru.dat",               "vox_ru_tatyana22i",            true),

            new Voice("se-X0", "se_x0_biera",       "Biera",    null,                           null,                           false),
            new Voice("se-X0", "se_x0_elle",        "Elle",     null,                           null,                           false),

            new Voice("se-X1", "se_x1_biera",       "Biera",    null,                           null,                           false),
            new Voice("se-X1", "se_x1_elle",        "Elle",     null,                           null,                           false),

            new Voice("sv-SE", "sv_se_astrid",      "Astrid",   "lang_sv_se.dat",               "vox_sv_se_astrid22i",          true),
            new Voice("sv-SE", "sv_se_elin",        "Elin",     null,                           null,                           false),
            new Voice("sv-SE", "sv_se_emil",        "Emil",     null,                           null,                           false),
            new Voice("sv-SE", "sv_se_erik",        "Erik",     null,                           null,                           false),
            new Voice("sv-SE", "sv_se_freja",       "Freja",    null,                           null,                           false),
            new Voice("sv-SE", "sv_se_mia",         "Mia",      null,                           null,                           false),

            new Voice("ta-LK", "ta_lk_vani",        "Vani",     null,                           null,                           false),

            new Voice("th-TH", "th_kanya",          "Kanya",    null,                           null,                           false),
            
            new Voice("tr-TR", "tr_filiz",          "Filiz",     "lang_tr_tr.dat",               "vox_tr_filiz22i",              true),
            new Voice("tr-TR", "tr_ipek",           "Ipek",     null,                           null,                           false),

            new Voice("uk-UA", "uk_ua_lesya",       "Lesya",    null,                           null,                           false),

            new Voice("zh-CH", "zh_lulu",           "Lulu",     null,                           null,                           false),
            new Voice("zh-CH", "zh_zhiyu",          "Zhiyu",    null,                           null,                           false),

            new Voice("zh-HK", "zh_hk_sinji",       "Sin-Ji",   null,                           null,                           false),
        });
    }
 
}
