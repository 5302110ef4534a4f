using System;
using System.Threading.Tasks;
using AppWriter.GarveTec_API;
using AppWriter.Helpers;
using AppWriter.Readers;
using AppWriter.TTS;

namespace AppWriter
{
    /// <summary>
    /// Reading aloud: the TTSPlayer made from the profile's read settings, the readers of the last
    /// window the user worked in, and audio files.
    /// </summary>
    public partial class AppWriterService
    {
        private TTSPlayer _ttsPlayer;
        // The voice, math and latin settings _ttsPlayer was made with.
        private string _ttsPlayerSettings;
        private TTSPlayer _synthesisPlayer;
        private Task _readingTask;

        public event EventHandler<EventArgs> PlaybackLoading;
        public event EventHandler<EventArgs> PlaybackStarted;
        public event EventHandler<EventArgs> PlaybackStopped;

        public bool IsReading { get { return _ttsPlayer.State != PlaybackState.Stopped; } }
        public bool IsReadingFromWindow { get; private set; }

        /// <summary>
        /// The address of the document in the web browser window that was last in front, when that
        /// is the browser of Windows (which can't read its PDFs to the program); else null.
        /// </summary>
        public string SelectedPDF_Url_In_IE { get; private set; }

        public void ClearPDFURL()
        {
            SelectedPDF_Url_In_IE = null;
        }

        private TTSPlayer CreateTTSPlayer()
        {
            return new TTSPlayer(this, Profile.ReaderVoice, Profile.ProsodyRate, Profile.ReadMath, Profile.ReadLatin);
        }

        /// <summary>
        /// A new voice, or new math or latin replacements, need a new player; the old one is
        /// stopped, and its last PlaybackStopped still reaches the windows. A new speed goes to the
        /// player, which synthesizes the sentences not yet read again.
        /// </summary>
        private void RenewTTSPlayer()
        {
            var settings = Profile.ReaderVoice + "|" + Profile.ReadMath + "|" + Profile.ReadLatin;
            if (_ttsPlayer != null && settings == _ttsPlayerSettings)
            {
                if (_ttsPlayer.ProsodyRate != Profile.ProsodyRate)
                {
                    _ttsPlayer.ProsodyRate = Profile.ProsodyRate;
                }
                return;
            }

            var oldPlayer = _ttsPlayer;
            var player = CreateTTSPlayer();
            player.PlaybackLoading += (sender, e) => PlaybackLoading?.Invoke(this, e);
            player.PlaybackStarted += (sender, e) => PlaybackStarted?.Invoke(this, e);
            player.PlaybackStopped += (sender, e) => PlaybackStopped?.Invoke(this, e);
            _ttsPlayer = player;
            _ttsPlayerSettings = settings;

            oldPlayer?.Stop();
        }

        /// <summary>
        /// The reader of the last window in front that is not one of the program's own: the first
        /// of ReaderFactory's readers that can read it.
        /// </summary>
        public Task<Reader> GetLastNonIgnoredWindowReaderAsync()
        {
            return Task.Run(() => CreateReader());
        }

        /// <summary>
        /// Reads the selection, or else the text from the caret on, of the reader's window (of the
        /// last window in front when no reader is given), as the profile's read settings say.
        /// </summary>
        public async Task ReadFromLastNonIgnoredWindowAsync(Reader reader = null)
        {
            if (reader == null)
            {
                reader = await GetLastNonIgnoredWindowReaderAsync();
            }

            var player = _ttsPlayer;
            var profile = Profile;
            IsReadingFromWindow = true;
            try
            {
                await (_readingTask = Task.Run(() => player.ReadWithReader(reader, profile.HighlightType, profile.ReadStopAfterSentence)));
            }
            finally
            {
                IsReadingFromWindow = false;
            }
        }

        public Task ReadTextAsync(string text)
        {
            var player = _ttsPlayer;

            return _readingTask = Task.Run(() => player.ReadText(text));
        }

        public void StopReading()
        {
            _ttsPlayer.Stop();
        }

        /// <summary>
        /// Stops the reading only while it is the one the task of that id does.
        /// </summary>
        public void StopReading(int taskId)
        {
            if (_readingTask != null && _readingTask.Id == taskId)
            {
                StopReading();
            }
        }

        /// <summary>
        /// The whole text as one piece of audio. A player of its own does the job, so that neither
        /// stopping a reading nor CancelSynthesis mixes the two up.
        /// </summary>
        public TTSResult SynthesizeJob(string text, int timeout)
        {
            var player = _synthesisPlayer = CreateTTSPlayer();

            return player.SynthesizeJob(text, timeout);
        }

        public void CancelSynthesis()
        {
            _synthesisPlayer?.Stop();
        }

        /// <summary>
        /// The selected text of the last window in front; null when nothing is selected.
        /// </summary>
        public string GetSelectedText(HasSelectionContext hasSelectionContext)
        {
            var reader = CreateReader();

            return reader.HasSelection(hasSelectionContext) ? reader.ReadSelection(out _) : null;
        }

        /// <summary>
        /// Reads a letter just typed, by its name or its sound as the profile says, after stopping
        /// what was being read.
        /// </summary>
        private void ReadTypedLetter(string letter)
        {
            var profile = Profile;
            if (profile.ReadLetters == ReadLettersType.Off)
            {
                return;
            }

            var player = _ttsPlayer;
            Task.Run(() =>
            {
                try
                {
                    player.Stop();
                    player.ReadLetter(profile.ReaderVoice, letter, profile.ReadLetters);
                }
                catch (Exception exc)
                {
                    Logger.LogExeption(exc, exc.Message);
                }
            });
        }
    }
}
