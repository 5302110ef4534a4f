/*
 * Manages a native NLP library for word prediction, text parsing and speech markup, and maps read
 * speeds to prosody rates. Offline prediction is set up in the native library on first use or
 * through Initialize, and torn down with Uninitialize; flags in the class track that state and
 * whether abbreviations are loaded. GetPredictions sends text to the native library when the
 * language has an offline dictionary, and otherwise to a configured web endpoint, then fills in
 * glossary suggestions from the native side. GenerateSsml and ConvertTtsMarks are used as a pair:
 * the original indices that GenerateSsml returns are what ConvertTtsMarks needs to map speech
 * marks back onto the input text. Each native call passes null-terminated UTF-8 bytes and returns
 * a pointer to JSON, which is read and then released with Free.
 */
using AppWriter.Extensions;
using AppWriter.Helpers;
using AppWriter.GarveTec_API;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace AppWriter.NLP
{
    public class NlpManager
    {
        /// <summary>
        /// Only used to reach the web API request helpers when predictions are not served offline.
        /// </summary>
        private AppWriterService _service;

        /// <summary>
        /// Tracks whether InitializePrediction has run, so it is not called twice and
        /// UninitializePrediction only runs after it.
        /// </summary>
        private bool _offlinePredictionInitialized = false;
        /// <summary>
        /// Tracks whether abbreviations are loaded in the native library, so an earlier set is
        /// freed before a new one is loaded.
        /// </summary>
        private bool _abbreviationsLoaded = false;
        
        private const int MaxGlossaryPredictions = 50;        

        /// <summary>
        /// Releases memory that the native functions return; each method here calls it once it has
        /// read the JSON text behind the pointer.
        /// </summary>
        [DllImport(@"Lib\nlp.dll")]
        private static extern void Free(IntPtr pt);

        [DllImport(@"Lib\nlp.dll")]
        private static extern void InitializePrediction();

        [DllImport(@"Lib\nlp.dll")]
        private static extern void UninitializePrediction();

        [DllImport(@"Lib\nlp.dll")]
        private static extern void LoadAbbreviations(string abbreviations);

        [DllImport(@"Lib\nlp.dll")]
        private static extern void FreeAbbreviations();

        /// <summary>
        /// The byte-array arguments are null-terminated UTF-8 text, built by the callers with
        /// Encoding.UTF8 and an appended "\0".
        /// </summary>
        [DllImport(@"Lib\nlp.dll")]
        private static extern IntPtr GetPredictions(string dataPath, string locale, byte[] text, byte[] phoneticSpellings, byte[] glossaryWords);

        [DllImport(@"Lib\nlp.dll")]
        private static extern IntPtr GetGlossaryPredictions(byte[] text, byte[] glossaryWords);

        /// <summary>
        /// The EntryPoint maps the native export to an Inner-prefixed method, leaving the export's
        /// own name for the public wrapper further down.
        /// </summary>
        [DllImport(@"Lib\nlp.dll", EntryPoint = "ParseText")]
        private static extern IntPtr InnerParseText(byte[] text);

        [DllImport(@"Lib\nlp.dll", EntryPoint = "GenerateSsml")]
        private static extern IntPtr InnerGenerateSsml(byte[] text, int prosodyRate, byte[] csvReplacements);

        [DllImport(@"Lib\nlp.dll", EntryPoint = "ConvertTtsMarks")]
        private static extern IntPtr InnerConvertTtsMarks(byte[] csvTtsMarks, byte[] commaSeparatedOriginalIndices);

        public NlpManager(AppWriterService service)
        {
            _service = service;
        }

        public void Initialize()
        {
            InitializeOfflinePrediction();
        }

        /// <summary>
        /// Teardown order matters: if prediction was initialized, only UninitializePrediction is
        /// called and both flags are cleared, so FreeAbbreviations is not called afterwards; it
        /// runs only when abbreviations were loaded without prediction being initialized.
        /// </summary>
        public void Uninitialize()
        {
            if (_offlinePredictionInitialized)
            {
                UninitializePrediction();
                _offlinePredictionInitialized = false;
                _abbreviationsLoaded = false;
            }
            else if (_abbreviationsLoaded)
            {
                FreeAbbreviations();
                _abbreviationsLoaded = false;
            }
        }

        /// <summary>
        /// Guarded by the flag, so repeated calls from Initialize and OfflineGetPredictions reach
        /// the native InitializePrediction at most once until Uninitialize clears the flag.
        /// </summary>
        private void InitializeOfflinePrediction()
        {
            if (_offlinePredictionInitialized)
                return;

            InitializePrediction();
            _offlinePredictionInitialized = true;
        }

        /// <summary>
        /// Starts with a null Url and the GarveTec API; GetPredictions passes the Url through
        /// unchanged to the request helper that the Api value selects.
        /// </summary>
        private PredictionEndpoint _predictionEndpoint = new PredictionEndpoint { Url = null, Api = PredictionApi.GarveTec };

        public void SetPredictionEndpoint(PredictionEndpoint predictionEndpoint)
        {
            _predictionEndpoint = predictionEndpoint;
        }

        /// <summary>
        /// Abbreviations go to the native side as one newline-separated string; any set already
        /// loaded is freed first, so repeated calls replace the set rather than adding to it.
        /// </summary>
        public void SetAbbreviations(IEnumerable<string> abbreviations)
        {
            if (_abbreviationsLoaded)
            {
                FreeAbbreviations();                
            }

            LoadAbbreviations(string.Join("\n", abbreviations));
            _abbreviationsLoaded = true;
        }

        

        /// <summary>
        /// Replaced as a whole by SetTtsReplacements and filtered per call in GenerateSsml by
        /// locale or voice and by category.
        /// </summary>
        private List<TtsReplacement> _ttsReplacements = new List<TtsReplacement>();

        /// <summary>
        /// Each voice key maps to 17 prosody rates, indexed by read speed 1 to 17; voices missing
        /// from the table use the "default" row.
        /// </summary>
        private readonly Dictionary<string, int[]> _readSpeedProsodyRates = new Dictionary<string, int[]>()
        {
            { "default", new int[] {53, 59, 66, 75, 84, 94, 106, 119, 134, 151, 169, 190, 214, 241, 270, 304, 342 } },
            { "ar_ali", new int[] {68, 78, 89, 102, 117, 134, 153, 176, 201, 230, 263, 301, 345, 395, 452, 517, 591 } },
            { "ar_mehdi", new int[] {64, 72, 84, 96, 108, 126, 142, 164, 186, 216, 244, 281, 317, 357, 402, 453, 510 } },
            { "ar_zeina", new int[] {63, 73, 84, 94, 107, 124, 139, 158, 178, 203, 228, 240, 275, 307, 346, 376, 480 } },
            { "ca_es_laia", new int[] {42, 47, 54, 61, 70, 81, 92, 106, 121, 138, 158, 180, 208, 234, 270, 300, 338 } },
            { "cs_eliska", new int[] {51, 58, 66, 76, 87, 100, 114, 130, 150, 170, 194, 225, 252, 292, 329, 371, 418 } },
            { "cy_gwyneth", new int[] {57, 66, 75, 86, 97, 110, 126, 146, 164, 186, 216, 229, 259, 297, 335, 366, 453 } },
            { "da_mads", new int[] {52, 59, 68, 78, 89, 105, 113, 129, 148, 165, 184, 221, 234, 243, 269, 299, 346 } },
            { "da_magnus", new int[] {1, 1, 1, 4, 11, 19, 30, 39, 60, 71, 89, 110, 144, 154, 210, 255, 326 } },
            { "da_naja", new int[] {44, 50, 58, 66, 76, 88, 101, 111, 127, 146, 164, 186, 218, 229, 242, 277, 337 } },
            { "da_sara", new int[] {1, 1, 5, 13, 22, 33, 44, 59, 75, 93, 114, 136, 165, 196, 230, 275, 326 } },
            { "de_hans", new int[] {46, 54, 61, 71, 80, 89, 110, 116, 122, 146, 169, 178, 226, 241, 256, 268, 272 } },
            { "de_marlene", new int[] {50, 57, 66, 75, 87, 95, 111, 124, 144, 159, 177, 198, 229, 241, 267, 297, 344 } },
            { "de_vicki", new int[] {55, 63, 73, 83, 93, 108, 119, 137, 154, 175, 192, 228, 240, 257, 296, 343, 364 } },
            { "el_dimitris", new int[] {50, 57, 66, 75, 86, 98, 112, 127, 147, 168, 190, 218, 246, 285, 321, 362, 408 } },
            { "en_au_nicole", new int[] {46, 53, 60, 68, 79, 90, 105, 115, 134, 149, 169, 188, 220, 231, 249, 292, 342 } },
            { "en_au_russell", new int[] {41, 47, 55, 63, 71, 81, 90, 111, 119, 128, 148, 170, 182, 229, 241, 267, 268 } },
            { "en_gb_amy", new int[] {47, 54, 62, 71, 82, 92, 107, 119, 136, 150, 172, 190, 224, 240, 264, 297, 343 } },
            { "en_gb_brian", new int[] {54, 62, 72, 81, 92, 108, 118, 132, 149, 172, 188, 226, 241, 266, 276, 329, 360 } },
            { "en_gb_emma", new int[] {47, 55, 63, 72, 83, 94, 108, 121, 138, 154, 176, 194, 225, 241, 270, 299, 345 } },
            { "en_in_aditi", new int[] {53, 61, 70, 79, 91, 105, 118, 134, 150, 172, 191, 222, 238, 271, 300, 344, 372 } },
            { "en_in_raveena", new int[] {48, 56, 65, 74, 85, 95, 109, 124, 140, 158, 180, 199, 228, 241, 268, 304, 345 } },
            { "en_us_ivy", new int[] {45, 52, 60, 69, 79, 90, 105, 116, 134, 150, 171, 190, 222, 237, 257, 298, 343 } },
            { "en_us_joanna", new int[] {41, 46, 53, 61, 70, 80, 90, 107, 115, 133, 149, 171, 184, 223, 240, 244, 270 } },
            { "en_us_joey", new int[] {47, 56, 64, 73, 84, 92, 110, 120, 134, 150, 172, 186, 229, 241, 266, 269, 314 } },
            { "en_us_kendra", new int[] {52, 59, 67, 77, 88, 103, 112, 129, 147, 166, 183, 219, 230, 244, 273, 309, 347 } },
            { "en_us_matthew", new int[] {42, 47, 56, 64, 73, 82, 91, 111, 120, 128, 148, 171, 183, 229, 241, 267, 269 } },
            { "en_wls_geraint", new int[] {48, 56, 66, 73, 84, 94, 110, 120, 136, 151, 173, 190, 229, 241, 267, 275, 342 } },
            { "en_x0_rhona", new int[] {51, 58, 66, 76, 88, 100, 115, 130, 150, 170, 198, 225, 257, 296, 333, 375, 422 } },
            { "es_conchita", new int[] {56, 65, 74, 86, 96, 110, 128, 145, 164, 185, 223, 234, 243, 298, 345, 387, 486 } },
            { "es_enrique", new int[] {45, 53, 58, 67, 80, 87, 110, 115, 121, 148, 172, 180, 239, 250, 268, 269, 290 } },
            { "es_lucia", new int[] {50, 58, 67, 77, 89, 105, 113, 132, 149, 172, 191, 228, 240, 261, 342, 349, 474 } },
            { "es_mx_mia", new int[] {52, 59, 69, 78, 91, 106, 118, 136, 150, 174, 202, 228, 241, 279, 342, 363, 480 } },
            { "es_us_lupe", new int[] {56, 64, 73, 84, 95, 109, 129, 145, 164, 187, 222, 230, 266, 302, 345, 374, 482 } },
            { "es_us_miguel", new int[] {52, 58, 67, 77, 88, 107, 114, 126, 149, 172, 183, 228, 240, 244, 268, 304, 365 } },
            { "es_us_penelope", new int[] {52, 60, 69, 78, 91, 107, 116, 136, 150, 172, 194, 229, 241, 269, 329, 347, 480 } },
            { "fa_dariush", new int[] {6, 14, 23, 35, 43, 61, 77, 93, 114, 148, 154, 205, 230, 282, 349, 393, 443 } },
            { "fi_sanna", new int[] {57, 65, 74, 85, 98, 110, 127, 145, 166, 190, 214, 245, 278, 313, 353, 398, 448 } },
            { "fi_se_samuel", new int[] {56, 64, 73, 85, 98, 110, 127, 145, 166, 190, 218, 252, 289, 326, 367, 413, 465 } },
            { "fo_hanna", new int[] {39, 45, 51, 59, 67, 76, 87, 102, 114, 132, 150, 170, 196, 224, 255, 292, 329 } },
            { "fo_hanus", new int[] {44, 50, 57, 65, 75, 86, 98, 112, 128, 146, 169, 190, 220, 248, 285, 321, 362 } },
            { "fr_ca_chantal", new int[] {48, 55, 63, 72, 84, 94, 107, 123, 140, 157, 180, 201, 226, 241, 283, 310, 348 } },
            { "fr_ca_louise", new int[] {52, 60, 69, 80, 91, 104, 118, 136, 155, 179, 206, 238, 268, 298, 336, 379, 427 } },
            { "fr_celine", new int[] {50, 58, 66, 76, 87, 99, 110, 129, 147, 164, 184, 218, 229, 247, 297, 342, 362 } },
            { "fr_lea", new int[] {48, 55, 63, 71, 82, 94, 107, 121, 137, 153, 177, 194, 224, 240, 273, 304, 345 } },
            { "fr_mathieu", new int[] {51, 58, 66, 75, 88, 96, 111, 123, 145, 159, 178, 195, 230, 241, 256, 278, 344 } },
            { "hi_aditi", new int[] {64, 74, 85, 95, 108, 125, 142, 160, 180, 214, 226, 250, 295, 326, 360, 415, 480 } },
            { "hr_hr_lana", new int[] {1, 1, 3, 10, 19, 30, 40, 57, 69, 87, 107, 127, 152, 185, 218, 268, 301 } },
            { "is_dora", new int[] {58, 66, 76, 86, 96, 110, 127, 146, 162, 185, 218, 229, 246, 290, 334, 350, 433 } },
            { "is_karl", new int[] {54, 62, 70, 81, 90, 109, 116, 126, 148, 171, 182, 224, 240, 254, 269, 290, 345 } },
            { "it_bianca", new int[] {52, 59, 67, 77, 89, 104, 112, 130, 148, 163, 186, 222, 230, 241, 282, 326, 353 } },
            { "it_carla", new int[] {54, 62, 71, 81, 92, 107, 120, 136, 150, 174, 191, 225, 240, 258, 297, 343, 366 } },
            { "it_giorgio", new int[] {45, 53, 59, 67, 80, 88, 109, 114, 121, 144, 169, 174, 214, 240, 243, 267, 268 } },
            { "ja_mizuki", new int[] {47, 55, 63, 73, 84, 95, 109, 127, 146, 166, 189, 224, 240, 276, 342, 367, 480 } },
            { "ja_sakura", new int[] {46, 51, 58, 67, 76, 87, 101, 114, 131, 148, 172, 194, 220, 256, 292, 329, 371 } },
            { "ja_takumi", new int[] {48, 56, 66, 73, 86, 94, 112, 126, 148, 167, 185, 228, 241, 266, 282, 347, 487 } },
            { "ko_minji", new int[] {58, 66, 75, 86, 98, 112, 127, 148, 168, 190, 218, 250, 278, 313, 353, 398, 448 } },
            { "ko_seoyeon", new int[] {53, 61, 70, 80, 92, 106, 120, 138, 158, 180, 211, 229, 254, 298, 343, 370, 480 } },
            { "nb_no_bente", new int[] {41, 47, 53, 61, 70, 80, 92, 105, 120, 136, 158, 180, 208, 234, 270, 300, 338 } },
            { "nb_no_helene", new int[] {41, 47, 54, 62, 71, 81, 93, 107, 122, 140, 160, 183, 210, 241, 275, 314, 360 } },
            { "nb_no_henrik", new int[] {44, 50, 57, 66, 75, 85, 96, 117, 132, 145, 171, 201, 219, 268, 329, 409, 461 } },
            { "nb_no_liv", new int[] {47, 54, 62, 71, 82, 93, 107, 119, 136, 151, 173, 193, 224, 240, 270, 299, 345 } },
            { "nb_no_olav", new int[] {38, 43, 50, 57, 65, 74, 86, 99, 112, 128, 146, 168, 191, 221, 255, 292, 329 } },
            { "nl_be_jeroen", new int[] {51, 59, 67, 77, 88, 102, 115, 133, 152, 174, 202, 232, 268, 299, 337, 380, 428 } },
            { "nl_be_sofie", new int[] {56, 64, 73, 84, 98, 110, 127, 145, 166, 190, 218, 251, 289, 326, 367, 413, 465 } },
            { "nl_be_zoe", new int[] {59, 68, 78, 90, 102, 117, 133, 153, 174, 202, 230, 264, 297, 335, 377, 425, 479 } },
            { "nl_lotte", new int[] {60, 70, 80, 91, 106, 118, 134, 150, 171, 192, 223, 236, 269, 299, 344, 366, 468 } },
            { "nl_ruben", new int[] {45, 54, 60, 70, 80, 89, 108, 116, 124, 146, 167, 180, 223, 240, 258, 269, 278 } },
            { "nn_no_symre", new int[] {49, 56, 65, 74, 84, 96, 112, 128, 145, 167, 193, 216, 249, 285, 332, 379, 427 } },
            { "pl_ewa", new int[] {54, 63, 72, 82, 92, 108, 117, 136, 150, 172, 187, 228, 240, 241, 270, 343, 346 } },
            { "pl_jacek", new int[] {58, 67, 78, 88, 104, 112, 122, 143, 162, 176, 192, 237, 242, 267, 270, 304, 356 } },
            { "pl_jan", new int[] {58, 67, 79, 88, 106, 114, 123, 145, 164, 176, 206, 239, 244, 268, 271, 308, 368 } },
            { "pl_maja", new int[] {53, 61, 70, 79, 91, 106, 116, 133, 150, 168, 188, 223, 230, 242, 297, 344, 350 } },
            { "pt_br_camila", new int[] {53, 61, 69, 79, 91, 105, 116, 134, 150, 170, 190, 222, 238, 263, 300, 344, 370 } },
            { "pt_br_marcia", new int[] {50, 57, 65, 75, 86, 99, 112, 129, 148, 168, 194, 218, 252, 292, 329, 371, 418 } },
            { "pt_br_ricardo", new int[] {46, 54, 61, 70, 81, 89, 111, 116, 125, 146, 169, 178, 223, 241, 266, 268, 284 } },
            { "pt_br_vitoria", new int[] {56, 64, 73, 84, 94, 109, 122, 141, 158, 178, 208, 228, 241, 272, 302, 345, 372 } },
            { "pt_pt_celia", new int[] {46, 52, 60, 69, 78, 90, 104, 119, 134, 156, 178, 204, 236, 270, 296, 333, 375 } },
            { "pt_pt_cristiano", new int[] {58, 67, 77, 88, 101, 112, 126, 145, 162, 182, 216, 230, 241, 267, 297, 344, 370 } },
            { "pt_pt_ines", new int[] {47, 54, 62, 71, 82, 92, 107, 119, 136, 151, 172, 190, 224, 240, 263, 297, 343 } },
            { "ro_carmen", new int[] {63, 72, 83, 94, 107, 123, 138, 155, 176, 198, 224, 240, 276, 310, 346, 378, 477 } },
            { "ru_maxim", new int[] {53, 60, 68, 80, 90, 107, 115, 130, 148, 166, 183, 222, 240, 244, 268, 296, 344 } },
            { "ru_tatyana", new int[] {47, 54, 63, 72, 82, 93, 107, 119, 137, 151, 174, 192, 225, 240, 258, 297, 344 } },
            { "se_x0_biera", new int[] {51, 60, 68, 79, 88, 104, 117, 134, 155, 178, 203, 234, 258, 284, 320, 360, 406 } },
            { "se_x0_elle", new int[] {53, 62, 70, 82, 94, 107, 123, 135, 156, 179, 201, 238, 270, 299, 337, 380, 428 } },
            { "se_x1_biera", new int[] {51, 59, 66, 77, 89, 100, 114, 134, 152, 174, 202, 226, 255, 286, 322, 363, 409 } },
            { "se_x1_elle", new int[] {54, 63, 76, 84, 95, 107, 128, 145, 166, 188, 217, 247, 287, 323, 364, 410, 462 } },
            { "sv_se_astrid", new int[] {48, 56, 64, 73, 84, 94, 109, 122, 137, 156, 175, 193, 228, 240, 267, 298, 344 } },
            { "sv_se_elin", new int[] {50, 57, 66, 75, 86, 100, 114, 130, 148, 170, 194, 225, 252, 292, 329, 371, 418 } },
            { "sv_se_emil", new int[] {43, 49, 56, 64, 74, 85, 98, 111, 128, 146, 169, 190, 220, 256, 292, 329, 371 } },
            { "sv_se_erik", new int[] {48, 54, 62, 72, 82, 94, 108, 124, 142, 162, 186, 211, 241, 285, 321, 362, 408 } },
            { "sv_se_freja", new int[] {52, 59, 68, 77, 89, 102, 117, 134, 153, 175, 204, 230, 263, 299, 337, 380, 428 } },
            { "sv_se_mia", new int[] {46, 53, 61, 70, 80, 92, 106, 120, 138, 158, 180, 208, 236, 274, 296, 333, 375 } },
            { "th_kanya", new int[] {31, 43, 56, 72, 88, 107, 131, 154, 188, 222, 265, 302, 349, 393, 443, 499, 562 } },
            { "tr_filiz", new int[] {43, 50, 58, 66, 76, 88, 100, 111, 127, 143, 163, 183, 217, 229, 241, 280, 326 } },
            { "tr_ipek", new int[] {41, 44, 51, 57, 65, 74, 85, 98, 111, 128, 143, 165, 191, 214, 248, 283, 319 } },
            { "zh_hk_sinji", new int[] {1, 4, 14, 23, 30, 42, 56, 70, 88, 110, 134, 157, 191, 252, 281, 306, 350 } },
            { "zh_lulu", new int[] {46, 52, 60, 68, 78, 89, 102, 117, 134, 153, 175, 198, 226, 259, 295, 332, 374 } },
            { "zh_zhiyu", new int[] {44, 51, 58, 67, 77, 88, 103, 114, 131, 149, 169, 192, 221, 236, 274, 304, 347 } },
        };


        /// <summary>
        /// Clamps the read speed to 1..17 and returns the matching entry. For example,
        /// "unknown_voice" with read speed 0 falls back to "default", is clamped to 1, and returns
        /// the first default entry, 53; read speed 20 clamps to 17 and returns 342.
        /// </summary>
        public int ReadSpeedToProsodyRate(string voice, int readSpeed)
        {
            if (!_readSpeedProsodyRates.ContainsKey(voice))
                voice = "default";
            
            if(readSpeed < 1)
                readSpeed = 1;
            else if(readSpeed > 17)
                readSpeed = 17;

            return _readSpeedProsodyRates[voice][readSpeed - 1];
        }

        /// <summary>
        /// Does the reverse lookup by nearest value rather than exact match, so rates between table
        /// entries still map to a read speed.
        /// </summary>
        public int ProsodyRateToReadSpeed(string voice, int prosodyRate)
        {
            if (!_readSpeedProsodyRates.ContainsKey(voice))
                voice = "default";

            // OrderBy is a stable sort, so on a tie the entry earlier in the array wins. With the
            // default row and a rate of 100, both 94 and 106 are 6 away, and 94 is chosen.
            var closestValue = _readSpeedProsodyRates[voice].OrderBy(r => Math.Abs(r - prosodyRate)).First();
            // IndexOf returns the first position of the value. For 94 in the default row that is
            // index 5, giving read speed 6. In rows with repeated values, such as the leading 1s
            // of da_magnus, the lowest read speed is returned.
            var readSpeed = Array.IndexOf(_readSpeedProsodyRates[voice], closestValue);
            return readSpeed + 1;
        }

        /// <summary>
        /// Returns null when no prediction could be produced, either from the offline path or when
        /// the web request gives null; callers must check for that.
        /// </summary>
        public PredictionResult GetPredictions(string text, string language, Glossaries glossaries, ErrorTypes errorTypes = null)
        {
            // Update global counter
            Globals.PredictionsCounter++;

            // Languages with a downloaded offline dictionary never reach the web endpoint; the
            // whole result, glossary predictions included, comes from the native library.
            if (AppWriterService.OfflineContentManager.OfflineDictionaries.Contains(language))
                return OfflineGetPredictions(text, language, glossaries, errorTypes);

            
            PredictionResult result;
            
            // Only the WordPrediction API uses the plain request; every other Api value, including
            // the default, goes through the GarveTec request.
            if (_predictionEndpoint.Api == PredictionApi.WordPrediction)
                result = _service.ApiRequests.GetPredictions(_predictionEndpoint.Url, text, language, errorTypes);
            else
                result = _service.ApiRequests.GetPredictionsGarveTec(_predictionEndpoint.Url, text, language, errorTypes);

            if(result == null)
                return null;
            
            // Glossary suggestions from the web response are discarded and replaced with the ones
            // the native library computes locally from the enabled glossaries.
            var glossaryPredictions = GetGlossaryPredictions(text, glossaries);
            result.GlossaryPredictions.Clear();
            result.GlossaryPredictions.AddRange(glossaryPredictions);
            return result;
        }

        /// <summary>
        /// Gets glossary-only suggestions from the native library and returns an empty list when
        /// the native call throws or returns nothing. JSON parsing is outside the try, so malformed
        /// output still throws.
        /// </summary>
        private List<string> GetGlossaryPredictions(string text, Glossaries glossaries)
        {
            // Only enabled glossaries count. Distinct uses the default case-sensitive comparison,
            // so "Word" and "word" both stay, then the list is sorted case-insensitively and
            // joined with commas for the native call.
            var words = glossaries.Where(g => g.Enabled).SelectMany(g => g.Entries).Distinct().OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToList();            
            var glossaryWords = string.Join(",", words);

            var resultPtr = IntPtr.Zero;
            string jsonString;

            try
            {                
                resultPtr = GetGlossaryPredictions(Encoding.UTF8.GetBytes(text + "\0"), Encoding.UTF8.GetBytes(glossaryWords + "\0"));
                // Free runs only after the JSON text has been read out of the native pointer.
                jsonString = resultPtr.PtrToStringUTF8();
                Free(resultPtr);
            }
            catch(Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                Logger.LogUnexpected("NlpManager.GetGlossaryPredictions() exception: " + ex.Message + Environment.NewLine + ex.ToString());
                return new List<string>();
            }

            if(string.IsNullOrEmpty(jsonString))
                return new List<string>();

            var json = JObject.Parse(jsonString);
            // Expects a "glossary" array of strings in the returned JSON object.
            return json["glossary"].Select(g => (string)g).ToList();
        }

        /// <summary>
        /// Runs the full native prediction against the offline dictionaries folder and converts the
        /// JSON into a PredictionResult. Native exceptions and empty output both yield null,
        /// matching the null the online path can return.
        /// </summary>
        private PredictionResult OfflineGetPredictions(string text, string language, Glossaries glossaries, ErrorTypes errorTypes)
        {
            // Starts the native prediction engine on demand, so offline predictions work even if
            // Initialize was never called.
            if (!_offlinePredictionInitialized)
                InitializeOfflinePrediction();

            var words = glossaries.Where(g => g.Enabled).SelectMany(g => g.Entries).Distinct().OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToList();
            var glossaryWords = string.Join(",", words);

            // Builds a comma-separated list from the enabled error types using ToString(true); for
            // two enabled entries rendering as "a" and "b" the result is "a,b". It is passed in
            // the phoneticSpellings slot of the native call, and an empty string means none.
            var transforms = "";

            if(errorTypes != null)
            {
                foreach(var error in errorTypes)
                {
                    if(error.Enabled)
                        transforms += (transforms != "" ? "," : "") + error.ToString(true);
                }
            }

            var resultPtr = IntPtr.Zero;
            string jsonString;

            try
            {
                resultPtr = GetPredictions(AppWriterService.OfflineContentManager.DictionariesFolder, language, Encoding.UTF8.GetBytes(text + "\0"), Encoding.UTF8.GetBytes(transforms + "\0"), Encoding.UTF8.GetBytes(glossaryWords + "\0"));
                jsonString = resultPtr.PtrToStringUTF8();
                Free(resultPtr);
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                Logger.LogUnexpected("NlpManager.OfflineGetPredictions() exception: " + ex.Message + Environment.NewLine + ex.ToString());                
                return null;
            }

            if (string.IsNullOrEmpty(jsonString))
                return null;


            var result = new PredictionResult(text);
            var json = JObject.Parse(jsonString);

            // The JSON object is expected to hold a "glossary" array of strings and a
            // "speechModel" array of objects, each with "word" and "transforms".
            var glossaryPredictions = (JArray)json["glossary"];
            var speechModelPredictions = (JArray)json["speechModel"];

            foreach (string prediction in glossaryPredictions)
                result.GlossaryPredictions.Add(prediction);

            foreach (var pred in speechModelPredictions)
            {
                // The errorTypes parameter is overwritten here with a fresh collection for each
                // prediction, so each Prediction gets only its own transforms and not the ones
                // passed in.
                errorTypes = new ErrorTypes();
                var predictionTransforms = (JArray)pred["transforms"];

                foreach (string t in predictionTransforms)
                {
                    // Each transform string is split on ':' and its first two parts become the
                    // ErrorType's first two arguments, for example "x:y" gives "x" and "y"; the
                    // entry is created as enabled.
                    var s = t.Split(':');
                    errorTypes.Add(new ErrorType(s[0], s[1], null, true));
                }

                // The last argument is true only when the prediction carries at least one
                // transform.
                result.SpeechModelPredictions.Add(new Prediction((string)pred["word"], errorTypes, errorTypes.Count() > 0));
            }

            return result;
        }
                
        /// <summary>
        /// Splits text into sentences in the native library and reports whether the final character
        /// ends a sentence. Errors are logged and rethrown, so callers see the original exception.
        /// </summary>
        public ParsedText ParseText(string text)
        {
            try
            {
                var resultPtr = InnerParseText(Encoding.UTF8.GetBytes(text + "\0"));
                var jsonString = resultPtr.PtrToStringUTF8();
                Free(resultPtr);

                var json = JObject.Parse(jsonString);
                return new ParsedText(json["sentences"].ToObject<IEnumerable<string>>(), (bool)json["lastCharEndsSentence"]);
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                Logger.LogUnexpected("NlpManager.ParseText() exception: " + ex.Message + Environment.NewLine + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Stores the given list reference as is; later changes to that list by the caller affect
        /// future GenerateSsml calls.
        /// </summary>
        public void SetTtsReplacements(List<TtsReplacement> ttsReplacements)
        {
            _ttsReplacements = ttsReplacements;
        }

        /// <summary>
        /// The returned OriginalIndices are what ConvertTtsMarks needs later to map speech marks
        /// back to positions in the original text, so the same SsmlResult should be passed to it.
        /// </summary>
        public SsmlResult GenerateSsml(string voice, string text, int prosodyRate, ICollection<string> replacementCategories)
        {
            try
            {
                // Resolves the voice name to its locale. For an unknown voice the locale is null,
                // and mostly replacements keyed by the voice name itself are picked up.
                var locale = Globals.Voices.FirstOrDefault(v => v.Name == voice)?.Locale;
                // A replacement applies when it targets either the voice's locale or the exact
                // voice name, and its category is one of those requested.
                var replacements = _ttsReplacements.Where(r => (r.LocaleOrVoice == locale || r.LocaleOrVoice == voice) && replacementCategories.Contains(r.Category)).ToList();
                var csvTtsReplacements = TtsReplacementsToCsv(replacements);

                // The prosody rate goes through unchanged; ReadSpeedToProsodyRate is the helper
                // that turns a read speed into such a rate.
                var resultPtr = InnerGenerateSsml(Encoding.UTF8.GetBytes(text + "\0"), prosodyRate, Encoding.UTF8.GetBytes(csvTtsReplacements + "\0"));
                var jsonString = resultPtr.PtrToStringUTF8();
                Free(resultPtr);

                var json = JObject.Parse(jsonString);
                return new SsmlResult
                {
                    Text = text,
                    Ssml = (string)json["ssml"],
                    OriginalIndices = ((JArray)json["originalIndices"]).ToObject<int[]>()
                };
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                Logger.LogUnexpected("NlpManager.GenerateSsml() exception: " + ex.Message + Environment.NewLine + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sends the marks to the native library as CSV lines, together with the SSML result's
        /// original indices, and rebuilds TTSMark objects from the JSON array it returns. Errors
        /// are logged and rethrown.
        /// </summary>
        public List<TTSMark> ConvertTtsMarks(ICollection<TTSMark> ttsMarks, SsmlResult ssmlResult)
        {
            try
            {
                // Each mark becomes one CSV line ending in a newline, so the string ends with a
                // newline after the last mark; no marks gives an empty string.
                var csvTtsMarks = string.Join("", ttsMarks.Select(m => m.ToCsv() + "\n"));
                var commaSeparatedOriginalIndices = string.Join(",", ssmlResult.OriginalIndices);
                var resultPtr = InnerConvertTtsMarks(Encoding.UTF8.GetBytes(csvTtsMarks + "\0"), Encoding.UTF8.GetBytes(commaSeparatedOriginalIndices + "\0"));
                var jsonString = resultPtr.PtrToStringUTF8();
                Free(resultPtr);

                var jsonArray = JArray.Parse(jsonString);
                // Only textIndex, textLength, audioTime and audioDuration are read back; any other
                // TTSMark properties are left at their defaults.
                return jsonArray.Select(mark => new TTSMark {TextIndex = (int)mark["textIndex"], TextLength = (int)mark["textLength"], AudioTime = (float)mark["audioTime"], AudioDuration = (float)mark["audioDuration"] }).ToList();
            }
            catch (Exception ex)
            {
                Logger.LogExeption(ex, ex.Message);
                Logger.LogUnexpected("NlpManager.ConvertTtsMarks() exception: " + ex.Message + Environment.NewLine + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Builds the newline-separated CSV sent to GenerateSsml. For replacements that are not
        /// case sensitive it adds upper-case, lower-case and first-letter-upper variants, so "nasa"
        /// also yields "NASA", "nasa" and "Nasa".
        /// </summary>
        private string TtsReplacementsToCsv(List<TtsReplacement> replacements)
        {
            // The set drops any line whose CSV text is identical to one already added, such as a
            // variant that matches the original or a replacement listed twice.
            var uniqueReplacements = new HashSet<string>();

            replacements.ForEach(t =>
            {
                uniqueReplacements.Add(t.ToCsv() + "\n");

                if (!t.IsCaseSensitive)
                {
                    // The variant copies set only SearchText, Replacement, Type, PrependSpace and
                    // AppendSpace; other properties such as IsCaseSensitive and Category keep
                    // their defaults in the copy.
                    uniqueReplacements.Add(new TtsReplacement { SearchText = t.SearchText.ToUpper(), Replacement = t.Replacement, Type = t.Type, PrependSpace = t.PrependSpace, AppendSpace = t.AppendSpace  }.ToCsv() + "\n");
                    uniqueReplacements.Add(new TtsReplacement { SearchText = t.SearchText.ToLower(), Replacement = t.Replacement, Type = t.Type, PrependSpace = t.PrependSpace, AppendSpace = t.AppendSpace }.ToCsv() + "\n");
                    uniqueReplacements.Add(new TtsReplacement { SearchText = t.SearchText.FirstCharToUpper(), Replacement = t.Replacement, Type = t.Type, PrependSpace = t.PrependSpace, AppendSpace = t.AppendSpace }.ToCsv() + "\n");
                }
            });

            // Each entry already ends in "\n", so joining with an empty separator gives one CSV
            // line per replacement.
            return string.Join("", uniqueReplacements);
        }
    }
}
