using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AppWriter.Extensions;
using AppWriter.GarveTec_API;
using AppWriter.Helpers;

namespace AppWriter
{
    /// <summary>
    /// Writing: word predictions for the text before the caret, inserting a prediction or a text
    /// into the window being typed in, and the engine's state.
    /// </summary>
    public partial class AppWriterService
    {
        private const int PredictionContextLength = 200;
        private const int PredictionDelay = 50;

        // The profile language and prediction language the language engine was set up for.
        private string _nlpLanguage;

        // The keys typed in the current window since the caret last moved in a way the service
        // can't follow: the context of predictions when the window's text can't be read.
        private readonly StringBuilder _typedText = new StringBuilder();
        // Times (ms since 1970) of the keys typed since the last inserted prediction.
        private List<long> _keypressTimes = new List<long>();
        private int _predictionRequest;
        private readonly object _predictionLock = new object();
        private ENGINE_STATE _engineState = ENGINE_STATE.ENGINE_INACTIVE;

        public event EventHandler<PredictionEventArgs> PredictionCompleted;
        public event EventHandler<StateEventArgs> StateChanged;

        /// <summary>
        /// Set by the predictions window while the user moves through the predictions with the
        /// arrow keys.
        /// </summary>
        public bool NavigatingPredictions { get; set; }

        /// <summary>
        /// The language engine follows the profile: the prediction endpoint, the abbreviations of
        /// the prediction language and the TTS replacements of the profile's language.
        /// </summary>
        private void SetUpNlpManager()
        {
            var profileName = Core.ConfigurationManager.Configuration.ProfileName;
            var language = profileName + "|" + Profile.WordPredictionsLanguage;
            if (language == _nlpLanguage || string.IsNullOrEmpty(profileName))
            {
                return;
            }

            try
            {
                NlpManager.SetPredictionEndpoint(ApiRequests.GetPredictionEndpoint());
                NlpManager.SetAbbreviations(ApiRequests.GetAbbreviations(Profile.WordPredictionsLanguage));
                NlpManager.SetTtsReplacements(ApiRequests.GetTtsReplacements(profileName));
                _nlpLanguage = language;
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
            }
        }

        private static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        private void SetEngineState(ENGINE_STATE state)
        {
            if (_engineState != state)
            {
                _engineState = state;
                StateChanged?.Invoke(this, new StateEventArgs(state));
            }
        }

        /// <summary>
        /// A key the application got. Typing (characters, Backspace, Delete) keeps the typed text
        /// and brings predictions; any other key (arrows, Return, shortcuts, ...) may move the
        /// caret or change the text elsewhere, so the typed text starts anew.
        /// </summary>
        private void OnKeyTyped(WithInjectedKeyEventArgs e, char character)
        {
            var isTyping = !e.Control && !e.Alt && (character != '\0' || e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete);

            lock (_typedText)
            {
                if (!isTyping)
                {
                    _typedText.Clear();
                }
                else if (e.KeyCode == Keys.Back)
                {
                    if (_typedText.Length > 0)
                    {
                        _typedText.Length--;
                    }
                }
                else if (character != '\0')
                {
                    _typedText.Append(character);
                }

                if (!e.Injected)
                {
                    _keypressTimes.Add(Now());
                }
            }

            if (isTyping)
            {
                if (!e.Injected && char.IsLetter(character))
                {
                    ReadTypedLetter(character.ToString());
                }

                SetEngineState(ENGINE_STATE.ENGINE_ACTIVE);
                RequestPredictions();
            }
        }

        /// <summary>
        /// Predicts a moment after the key, when the application has taken it; of several keys in
        /// quick succession only the last one predicts.
        /// </summary>
        private void RequestPredictions()
        {
            if (!IsLoggedIn || !(Profile.WordPredictions || Profile.GlossaryPredictions))
            {
                return;
            }

            var request = Interlocked.Increment(ref _predictionRequest);
            Task.Run(async () =>
            {
                await Task.Delay(PredictionDelay);
                if (request == _predictionRequest)
                {
                    Predict();
                }
            });
        }

        /// <summary>
        /// Predictions for the text before the caret, read from the window; when the window's
        /// reader can't read it, for the keys typed (the context is then limited).
        /// </summary>
        private void Predict()
        {
            try
            {
                lock (_predictionLock)
                {
                    var text = CreateReader().ReadToCaret(PredictionContextLength);
                    var isContextLimited = text == null;
                    if (isContextLimited)
                    {
                        lock (_typedText)
                        {
                            text = _typedText.ToString();
                        }
                    }

                    var profile = Profile;
                    var errorTypes = new ErrorTypes();
                    errorTypes.AddRange(profile.DefaultErrorTypes);
                    errorTypes.AddRange(profile.CustomErrorTypes);

                    var result = NlpManager.GetPredictions(text, profile.WordPredictionsLanguage, profile.Glossaries, errorTypes);
                    if (result != null)
                    {
                        PredictionCompleted?.Invoke(this, new PredictionEventArgs(result, isContextLimited));
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
            }
        }

        /// <summary>
        /// Writes the prediction over the word being typed (result.LastWord), followed by a space,
        /// and sends the prediction and key press statistics. byKey: inserted with Return or Tab,
        /// which the predictions window kept from the application and counts as a key press here.
        /// </summary>
        public void InsertPrediction(PredictionResult result, PredictionType type, int index, bool byKey)
        {
            var word = type == PredictionType.Glossary ? result.GlossaryPredictions[index] : result.SpeechModelPredictions[index].Word;

            ReplaceBeforeCaret(result.LastWord.Length, word + " ");

            List<long> keypressTimes;
            lock (_typedText)
            {
                keypressTimes = _keypressTimes;
                _keypressTimes = new List<long>();
            }
            if (byKey)
            {
                keypressTimes.Add(Now());
            }

            var language = Profile.WordPredictionsLanguage;
            Task.Run(() =>
            {
                try
                {
                    ApiRequests.SendWordPredictionStats(result.Text, language, result, type, index, UserInfo.AWLicenseInfo.Settings.LocalServicesOnly);
                    if (keypressTimes.Count > 0)
                    {
                        ApiRequests.SendKeyPressStats(keypressTimes);
                    }
                }
                catch (Exception exc)
                {
                    Logger.LogExeption(exc, exc.Message);
                }
            });

            RequestPredictions();
        }

        public void InsertTextAtCaret(string text)
        {
            ReplaceBeforeCaret(0, text);
        }

        /// <summary>
        /// Replaces the length characters before the caret of the last window in front with text,
        /// through its reader when that can edit, else by typing Backspace and the text.
        /// </summary>
        private void ReplaceBeforeCaret(int length, string text)
        {
            var reader = CreateReader();
            if (reader.CanEdit)
            {
                var caret = reader.GetCursorPosition();
                reader.ReplaceText(caret - length, length, text);
                reader.SetCursorPosition(caret - length + text.Length);
            }
            else
            {
                SendKeys.SendWait((length > 0 ? "{BACKSPACE " + length + "}" : "") + SendKeysExtensions.Escape(text));
            }
        }
    }
}
