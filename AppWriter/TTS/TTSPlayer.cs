/*
 * Turns text into speech and plays it, optionally highlighting each word or sentence in a reader
 * as it is spoken. Audio comes either from a local offline engine, fed SSML built by the NLP
 * manager, or from the remote API, which returns a stream or a URI. ReadWithReader pulls chunks of
 * up to 10000 characters from a Reader, splits them into sentences and hands them to
 * ReadSentences. ReadSentences queues one TtsTask per sentence, synthesizes a few ahead in the
 * background and plays them in order. IsCancelled is set by Stop, reset whenever a loading or
 * started event is raised, and checked between steps to end reading early; _audioPlayer holds the
 * player in use so Stop can reach it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using AppWriter.Helpers;
using AppWriter.GarveTec_API;
using AppWriter.GarveTec_API.TTS;
using AppWriter.NLP;
using AppWriter.OfflineContent;
using AppWriter.Readers;

namespace AppWriter.TTS
{
    public class TTSPlayer
    {
        /// <summary>
        /// Maximum number of characters taken from the reader in one pass of ReadWithReader.
        /// </summary>
        private const int ReadCharacterLimit = 10000;
        /// <summary>
        /// Number of leading sentences that ReadSentences synthesizes and waits for before the
        /// first one is played.
        /// </summary>
        private const int InitialBufferSize = 2;
        /// <summary>
        /// Number of queued sentences whose synthesis is started ahead of the one being played.
        /// </summary>
        private const int BufferSize = 5;

        private AppWriterService _appWriterService;

        /// <summary>
        /// Set only for voices listed as downloadable, and null otherwise; the offline branch of
        /// Synthesize and SynthesizeJob passes these paths to the local engine.
        /// </summary>
        private readonly string _quarotoVoiceDllFilePath;
        private readonly string _quarotoVoxFilePath;
        private readonly string _voice;
        private int _prosodyRate;

        /// <summary>
        /// Word replacement categories passed to SSML generation and to the API; "General" is
        /// always present, "Math" and "Latin" follow the constructor flags.
        /// </summary>
        private readonly ICollection<string> _replacementCategories;

        private AudioPlayer _audioPlayer;

        private Queue<TtsTask> _ttsTasks;

        public bool IsCancelled { get; private set; }

        public int ProsodyRate
        {
            get { return _prosodyRate; }
            // A new rate invalidates audio already made at the old rate, so every queued sentence
            // drops its synthesis and is synthesized again, since Synthesize reads ProsodyRate on
            // each call.
            set
            {
                _prosodyRate = value;
                if (_ttsTasks == null)
                {
                    return;
                }
                // The queue is copied first so it can be walked while the reading loop dequeues
                // from it.
                foreach (var ttsTask in _ttsTasks.ToArray())
                {
                    ttsTask.ClearSynthesis();                    
                }
            }
        }

        public PlaybackState State { get; private set; } = PlaybackState.Stopped;

        /// <summary>
        /// Handlers are stored per event under the key objects below instead of in delegate fields.
        /// </summary>
        private EventHandlerList Events = new EventHandlerList();
        private readonly object EventPlaybackLoading = new object();
        private readonly object EventPlaybackStarted = new object();
        private readonly object EventPlaybackStopped = new object();

        public TTSPlayer(AppWriterService appWriterService, string voice, int prosodyRate, bool readMath, bool readLatin)
        {
            _appWriterService = appWriterService;

            _voice = voice;
            _prosodyRate = prosodyRate;

            _replacementCategories = new List<string>
            {
                "General"
            };

            if (readMath)
            {
                _replacementCategories.Add("Math");
            }

            if (readLatin)
            {
                _replacementCategories.Add("Latin");
            }

            // The folder layout is voices folder, then voice name, with the DLL in its own
            // subfolder and the vox file directly under the voice folder.
            if (Globals.Voices.Any(v => v.Name == voice && v.IsDownloadable))
            {
                _quarotoVoiceDllFilePath = Path.Combine(AppWriterService.OfflineContentManager.VoicesFolder, _voice, OfflineContentHelper.VoiceDllSubFolder, OfflineContentHelper.GetVoiceDllFilename(_voice));
                _quarotoVoxFilePath = Path.Combine(AppWriterService.OfflineContentManager.VoicesFolder, _voice, OfflineContentHelper.GetVoiceVoxFilename(_voice));
            }
        }

        private AudioPlayer CreatePlayer(TTSResult ttsResult)
        {
            // Stream results play from memory with their codec; URI results are handed to the
            // player as a URI.
            AudioPlayer player = null;

            if (ttsResult is StreamTTSResult)
            {
                var streamResult = ttsResult as StreamTTSResult;
                player = new AudioPlayer(streamResult.Stream, streamResult.SoundCodec);
            }
            else if (ttsResult is UriTTSResult)
            {
                var uriResult = ttsResult as UriTTSResult;
                player = new AudioPlayer(uriResult.Uri);
            }
            else
            {
                throw new ArgumentException("Unsupported type of " + typeof(TTSResult).ToString());
            }
            // Hooked so that the player's cancel flag is copied into IsCancelled when playback
            // ends.
            player.PlaybackStopped += AudioPlayer_PlaybackStopped;

            return player;
        }

        private AudioPlayer CreatePlayer(Stream stream, Codec streamCodec)
        {
            var audioPlayer = new AudioPlayer(stream, streamCodec);
            audioPlayer.PlaybackStopped += AudioPlayer_PlaybackStopped;
            return audioPlayer;
        }

        private void AudioPlayer_PlaybackStopped(object sender, EventArgs e)
        {
            // Mirrors the player's cancel flag into IsCancelled, which the reading loops check to
            // decide whether to stop.
            IsCancelled = _audioPlayer.IsCancelled;
            Logger.Log("IsCancelled " + IsCancelled);
        }

        public TTSResult Synthesize(string text, bool withMarks, bool allowStreaming = true)
        {
            // TrimEnd with an empty character array trims trailing white space; a comma is then
            // appended unless one is already there, so "Hello." is sent as "Hello.,".
            text = text.TrimEnd(new char[] { });
            if (!text.EndsWith(",")) text += ",";

            TTSResult synthesis;
            if (AppWriterService.OfflineContentManager.OfflineVoices.Contains(_voice))
            {
                // The offline engine takes SSML, and its marks refer to positions in that SSML, so
                // they are converted back to positions in the text when marks are wanted and
                // reading was not cancelled.
                var ssml = _appWriterService.NlpManager.GenerateSsml(_voice, text, ProsodyRate, _replacementCategories);
                synthesis = QuarotoApi.Instance.Synthesize(_quarotoVoiceDllFilePath, _quarotoVoxFilePath, ssml);

                if (!IsCancelled && withMarks)
                {
                    synthesis.Marks = _appWriterService.NlpManager.ConvertTtsMarks(synthesis.Marks, ssml);
                }
            }
            else
            {
                synthesis = _appWriterService.ApiRequests.Synthesize(_voice, text, ProsodyRate, _replacementCategories, withMarks);
                // With streaming disallowed, a URI result is downloaded in full into memory and
                // replaced by a stream result with the same text, marks and codec; the URI result
                // is disposed once its data is copied.
                if (!allowStreaming) {
                    if (synthesis != null && synthesis is UriTTSResult)
                    {
                        var uri = (synthesis as UriTTSResult).Uri;
                        var download = _appWriterService.ApiRequests.DownloadRequest(uri);
                        var streamSynthesis = new StreamTTSResult(synthesis.Text, synthesis.Marks, synthesis.SoundCodec,new MemoryStream(download));
                        synthesis.Dispose();
                        synthesis = streamSynthesis;
                    }
                }
            }

            return synthesis;
        }

        /// <summary>
        /// Synthesizes longer text as a job: offline voices write audio to a file through the local
        /// engine, online voices start a server job and poll it.
        /// </summary>
        public TTSResult SynthesizeJob(string text, int timeout)
        {
            TTSResult synthesis;
            if (AppWriterService.OfflineContentManager.OfflineVoices.Contains(_voice))
            {
                var ssml = _appWriterService.NlpManager.GenerateSsml(_voice, text, ProsodyRate, _replacementCategories);
                synthesis = QuarotoApi.Instance.SynthesizeToFile(_quarotoVoiceDllFilePath, _quarotoVoxFilePath, ssml);
            }
            else
            {
                var startTime = DateTime.Now;
                var ttsJob = _appWriterService.ApiRequests.StartTtsJob(_voice, text, ProsodyRate, _replacementCategories);
                TtsJobStatus ttsJobStatus;
                // Polls the job status about once a second until it is Done; timeout is in
                // seconds, so with 30 the loop throws once more than 30 seconds have passed since
                // the job started.
                while (!IsCancelled
                    && (ttsJobStatus = _appWriterService.ApiRequests.GetTtsJobStatus(ttsJob.JobKey)) != TtsJobStatus.Done)
                {
                    if ((DateTime.Now - startTime).TotalSeconds > timeout)
                    {
                        throw new TimeoutException("TTS job timed out");
                    }

                    // An Error status ends polling with an exception instead of waiting for the
                    // timeout.
                    if (ttsJobStatus == TtsJobStatus.Error)
                    {
                        throw new Exception("Unexpected error in TTS job.");
                    }

                    Thread.Sleep(1000);
                }

                // A cancelled job yields null; a finished one yields an MP3 URI result without
                // marks.
                synthesis = IsCancelled
                    ? null
                    : new UriTTSResult(text, null, Codec.MP3, new Uri(ttsJob.DownloadUrl));
            }

            return synthesis;
        }

        public void Stop()
        {
            // The flag is set before cancelling synthesis and stopping the player, so loops that
            // wake up on these calls already see the cancel.
            IsCancelled = true;
            Logger.Log("Stop IsCancelled " + IsCancelled);
            QuarotoApi.Instance.CancelSynthesises();

            _audioPlayer?.Stop();
        }

        /// <summary>
        /// Plays the recorded name or sound of a single letter from embedded resources; Off returns
        /// without raising any event.
        /// </summary>
        public void ReadLetter(string voice, string letter, ReadLettersType readLettersType)
        {
            if (readLettersType == ReadLettersType.Off)
            {
                return;
            }

            OnPlaybackLoading();

            try
            {
                // Assigning the new player to _audioPlayer lets Stop reach it while it plays; the
                // finally block clears the field and raises the stopped event even if loading or
                // playback throws.
                using (var stream = GetLetterMp3(voice, letter, readLettersType))
                using (_audioPlayer = CreatePlayer(stream, Codec.MP3))
                {
                    OnPlaybackStarted();
                    _audioPlayer.Play();
                }
            }
            finally
            {
                _audioPlayer = null;
                OnPlaybackStopped();
            }
        }

        private MemoryStream GetLetterMp3(string voice, string letter, ReadLettersType readLettersType)
        {
            var assembly = typeof(TTSPlayer).Assembly;
            // For letter "B" read by name, the resource name ends in ".name_b.mp3"; the letter is
            // lower-cased and any other type than Name uses "sound".
            var soundKind = (readLettersType == ReadLettersType.Name ? "name" : "sound");
            using (var stream = assembly.GetManifestResourceStream("AppWriter.Resources.Sound_files."+voice+"."+soundKind+"_" + letter.ToLower() + ".mp3"))
            {
                if (stream == null)
                {
                    throw new MissingLetterSoundFileException();
                }
                // The resource is copied into a memory stream so the resource stream can be closed
                // while the copy is still played.
                return new MemoryStream(ReadStream(stream));
            }
        }

        /// <summary>
        /// Copies a stream to a byte array in 16 KB reads until Read returns zero.
        /// </summary>
        private byte[] ReadStream(Stream input)
        {
            var buffer = new byte[16 * 1024];
            using (MemoryStream memStream = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memStream.Write(buffer, 0, read);
                }

                return memStream.ToArray();
            }
        }

        /// <summary>
        /// Reads plain text without highlighting; synthesis may stream, and a cancel during
        /// synthesis or player creation ends it before playback starts.
        /// </summary>
        public void ReadText(string text)
        {
            OnPlaybackLoading();

            try
            {
                using (var ttsResult = Synthesize(text, false))
                {
                    if (IsCancelled) return;

                    using (_audioPlayer = CreatePlayer(ttsResult))
                    {
                        if (IsCancelled) return;
                        OnPlaybackStarted();
                        _audioPlayer.Play();
                    }
                }
            }
            finally
            {
                _audioPlayer = null;
                OnPlaybackStopped();
            }
        }

        /// <summary>
        /// Reads the reader's selection once, or otherwise the text from the cursor onwards in
        /// chunks of up to 10000 characters, one pass per chunk until a pass marks itself as the
        /// last or reading is cancelled.
        /// </summary>
        public void ReadWithReader(Reader reader, HighlightType highlightType, bool onlyFirstSentence)
        {
            try
            {
                Logger.Log("ReadWithReader started " + reader + " read " + !IsCancelled);
                var shouldReadMore = true;
                while (!IsCancelled & shouldReadMore)
                {
                    OnPlaybackLoading();

                    // Read at the start of each pass, because highlighting needs selection and the
                    // last sentence is only kept back for another pass when the reader can select.
                    var canSelect = reader.CanSelect;

                    List<Sentence> sentences = null;

                    var hasSelection = reader.HasSelection(HasSelectionContext.Other);

                    Logger.Log("ReadWithReader " + reader + " hasSelection " + hasSelection);

                    int offset;
                    if (hasSelection)
                    {
                        var text = reader.ReadSelection(out sentences);
                        // Text must contain at least one word character or dash to be worth
                        // reading; otherwise reading ends at once.
                        if (text == null || !Regex.Match(text, @"[\w\p{Pd}]").Success)
                        {
                            return;
                        }
                        shouldReadMore = false;
                        if (sentences == null)
                        {
                            sentences = ParseSentences(text);
                        }
                        // Sentence offsets are relative to the selected text, so the selection
                        // start maps them into the document.
                        offset = reader.SelectionStart;
                    }
                    else
                    {
                        var textFromLastFullWord = reader.ReadFromWordDelimiter(ReadCharacterLimit, out sentences);

                        if (textFromLastFullWord == null || textFromLastFullWord.Text == null)
                        {
                            return;
                        }

                        //first check for regular text w/o delimiters e.g. spaces
                        if (Regex.Match(textFromLastFullWord.Text, @"[\w\p{Pd}]").Success)
                        {
                            // CaretIndex is the cursor's position inside the returned text, so
                            // with cursor 120 and CaretIndex 20 the chunk starts at 100 and a
                            // sentence at Offset 5 starts at document position 105.
                            offset = reader.GetCursorPosition() - textFromLastFullWord.CaretIndex;
                            if(sentences == null)
                            {
                                sentences = ParseSentences(textFromLastFullWord.Text);
                            }
                            var lastSentence = sentences.Last();
                            // A last sentence ending past 9500 characters may have been cut off by
                            // the 10000 limit, so it is dropped and read in the next pass, which
                            // starts where the selection moved the cursor; otherwise (or when it is
                            // the only sentence, or the reader cannot select) this is the last chunk.
                            if(canSelect && sentences.Count > 1 && lastSentence.Offset + lastSentence.Text.Length > 9500)
                            {
                                sentences.RemoveAt(sentences.Count - 1);
                            }
                            else
                            {
                                shouldReadMore = false;
                            }
                        }
                        else
                        {
                            // fallback to regular text length if only delimiters e.g. in Word
                            var text = reader.ReadToCaret(ReadCharacterLimit);
                            if (text == null)
                            {
                                return;
                            }

                            // Only the last sentence before the caret is read here, and only if it
                            // holds a word character or dash.
                            sentences = ParseSentences(text);
                            if (sentences.Count == 0 || !Regex.Match(sentences.Last().Text, @"[\w\p{Pd}]").Success)
                            {
                                return;
                            }

                            sentences = new List<Sentence> { sentences.Last() };
                            // The text ends at the cursor, so its start in the document is the
                            // cursor position minus its length.
                            offset = reader.GetCursorPosition() - text.Length;
                            shouldReadMore = false;
                        }
                    }

                    if (onlyFirstSentence)
                    {
                        // Keeps just the first sentence and ends the loop after it.
                        sentences = sentences.Take(1).ToList();
                        shouldReadMore = false;
                    }

                    // Words are counted by splitting on spaces, so "Hi there" counts 2; the
                    // analytics event is only sent when at least one word will be read.
                    var wordCount = sentences.Sum(s => s.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length);
                    if (wordCount > 0)
                    {
                        var eventProperty = new Dictionary<string, string>()
                        {
                            {"word_count", wordCount.ToString()},
                            {"voice_selected", _voice}
                        };
                        _appWriterService.GoogleAnalyticsHelper.PostEvent("SpeechStarted", "Feature", "Read Aloud", eventProperty);
                    }

                    Logger.Log("ReadSentences count " + sentences.Count + ", highlightOffset " + offset);
                    ReadSentences(reader, sentences, canSelect, highlightType, offset);
                }
            }
            finally
            {
                OnPlaybackStopped();
            }
        }

        private List<Sentence> ParseSentences(string text)
        {
            return _appWriterService.NlpManager.ParseText(text).Sentences.ToList();
        }

        /// <summary>
        /// Queues one task per sentence, each synthesizing with marks and playing through
        /// ReadSentence; exceptions are logged and swallowed so ReadWithReader can still finish
        /// with its stopped event.
        /// </summary>
        private void ReadSentences(Reader reader, ICollection<Sentence> sentences, bool canSelect, HighlightType highlightType, int highlightOffset)
        {
            try
            {
                Logger.Log("ReadSentences TTS tasks");
                _ttsTasks = new Queue<TtsTask>();
                foreach (var sentence in sentences)
                {
                    _ttsTasks.Enqueue(new TtsTask(sentence, true, Synthesize, ReadSentence));
                }

                OnPlaybackLoading();

                Logger.Log("Synthesize initial number of sentences to create a reading buffer");
                // Waits for the first two sentences so playback does not stall between them;
                // Synthesize returns the same running task when called again for a task.
                Task.WaitAll(_ttsTasks.Take(InitialBufferSize).Select(t => t.Synthesize()).ToArray());

                Logger.Log("Synthesize " + _ttsTasks.Count);

                while (_ttsTasks.Count > 0)
                {
                    using (var ttsTask = _ttsTasks.Dequeue())
                    {
                        Logger.Log("Synthesize count after Dequeue " + _ttsTasks.Count);
                        // ToList forces the lazy Select to run, which starts synthesis for the
                        // next five queued sentences; tasks already started return their existing
                        // task.
                        _ttsTasks.ToArray().Take(BufferSize).Select(t => t.Synthesize()).ToList();
                        // If the sentence to play is not ready yet, the loading state is shown
                        // while waiting for it, and a cancel during that wait ends reading.
                        if (!ttsTask.IsSynthesized)
                        {
                            OnPlaybackLoading();
                            ttsTask.Synthesize().Wait();
                            if (IsCancelled)
                            {
                                break;
                            }
                        }

                        Logger.Log("ReadSynthesis");
                        ttsTask.ReadSynthesis(reader, canSelect, highlightType, highlightOffset);

                        if (this.IsCancelled)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
                Console.WriteLine(exc);
            }
            finally
            {
                // After a cancel or an exception, tasks still in the queue may hold synthesized
                // audio; they are disposed here because the loop only disposes dequeued tasks.
                _ttsTasks.ToArray().ToList().ForEach(t => t.Dispose()); //synthesises could still not be disposed if reading was cancelled
                _ttsTasks.Clear();
            }
        }

        /// <summary>
        /// Plays one synthesized sentence; when the reader can select, playback runs on a
        /// background task while this thread highlights until it ends.
        /// </summary>
        private void ReadSentence(Reader reader, TTSResult synthesis, Sentence sentence, bool canSelect, HighlightType highlightType, int highlightOffset)
        {
            try
            {
                using (_audioPlayer = CreatePlayer(synthesis))
                {
                    if (IsCancelled)
                    {
                        Logger.Log("ReadSentence canceled");
                        return;
                    }

                    // Set by the start handler and also by the stop handler, so WaitOne returns
                    // even if playback stops without ever starting.
                    var isStarted = new AutoResetEvent(false);

                    _audioPlayer.PlaybackStarted += (object sender, EventArgs e) =>
                    {
                        try
                        {
                            Logger.Log("OnPlaybackStarted");
                            // The started event is raised from the player's start notification,
                            // and the finally sets the wait handle even if a handler throws.
                            OnPlaybackStarted();
                        }
                        finally
                        {
                            isStarted.Set();
                        }
                    };
                    
                    _audioPlayer.PlaybackStopped += (object sender, EventArgs e) =>  { isStarted.Set(); };
                        
                    Logger.Log("OnPlaybackStarted canSelect " + canSelect);

                    if (canSelect)
                    {
                        Task.Factory.StartNew(_audioPlayer.Play);

                        // Highlighting only starts once the player reports it is playing, since it
                        // polls State and CurrentTime.
                        isStarted.WaitOne();
                        Highlight(reader, _audioPlayer, synthesis, sentence, highlightType, highlightOffset);
                    }
                    else
                    {
                        _audioPlayer.Play();
                    }
                }
            }
            finally
            {
                _audioPlayer = null;
            }
        }

        /// <summary>
        /// Moves the reader's selection or cursor along with the audio until the player leaves the
        /// Playing state, then places the cursor or collapses the selection for the next sentence.
        /// </summary>
        private void Highlight(Reader reader, AudioPlayer audioPlayer, TTSResult synthesis, Sentence sentence, HighlightType highlightType, int highlightOffset)
        {
            // A copy of the marks is consumed as they are highlighted so the synthesis keeps its
            // own list.
            var marks = new List<TTSMark>(synthesis.Marks);
            if (highlightType == HighlightType.Word)
            {
                // Every 50 ms, each mark whose audio time has been reached is selected in order,
                // which leaves the latest one selected; the first mark still in the future ends
                // the scan because marks are walked in order.
                while (audioPlayer.State == PlaybackState.Playing)
                {
                    var updateStart = DateTime.Now;
                    var removeList = new List<TTSMark>();
                    foreach (var mark in marks)
                    {
                        if (audioPlayer.CurrentTime < mark.AudioTime)
                        {
                            break;
                        }
                        else if (audioPlayer.IsCancelled)
                        {
                            break;
                        }
                        else
                        {
                            // Mark text indexes are relative to the sentence, so the sentence
                            // offset and the chunk offset are added to reach document positions.
                            var offset = sentence.Offset + highlightOffset;
                            reader.SelectText(offset + mark.TextIndex, mark.TextLength);
                            removeList.Add(mark);
                        }
                    }
                    // Reached marks are removed so they are not selected again; after a cancel all
                    // marks are dropped so nothing more is selected.
                    if (!audioPlayer.IsCancelled)
                    {
                        foreach (var mark in removeList)
                        {
                            marks.Remove(mark);
                        }
                    }
                    else
                    {
                        marks.Clear();
                    }

                    var interval = 50;
                    // The sleep takes off the time spent selecting, so if processing took 12 ms
                    // the loop sleeps 38 ms; if it took 50 ms or more it does not sleep.
                    var processDuration = (int)(DateTime.Now - updateStart).TotalMilliseconds;
                    if (interval - processDuration > 0)
                    {
                        Thread.Sleep(interval - processDuration);
                    }
                }
            }
            else if (highlightType == HighlightType.Sentence)
            {
                // The highlight ends where the last mark ends when there are marks, so a last mark
                // at index 40 with length 5 highlights 45 characters; without marks the whole
                // sentence text is used.
                var highlightLength = sentence.Text.Length;
                var lastTtsMark = synthesis.Marks.LastOrDefault();
                if (lastTtsMark != null)
                {
                    highlightLength = lastTtsMark.TextIndex + lastTtsMark.TextLength;
                }
                var offset = sentence.Offset + highlightOffset;
                reader.SelectText(offset, highlightLength);
                while (audioPlayer.State == PlaybackState.Playing)
                {
                    Thread.Sleep(50);
                }
            }
            else
            {
                // Neither word nor sentence highlighting: the cursor is placed at the sentence
                // start and playback is waited out.
                reader.SetCursorPosition(highlightOffset + sentence.Offset);
                while (audioPlayer.State == PlaybackState.Playing)
                {
                    Thread.Sleep(50);
                }
            }

            // After a cancel the selection collapses to its start; otherwise the cursor moves past
            // the sentence, which is where the next ReadWithReader pass resumes reading, or the
            // selection collapses to its end for readers without a cursor.
            if (audioPlayer.IsCancelled)
            {
                reader.ClearSelection(SelectionBoundary.Start);
            }
            else if (reader.HasCursor)
            {
                reader.SetCursorPosition(highlightOffset + sentence.Offset + sentence.Text.Length);
            }
            else
            {
                reader.ClearSelection(SelectionBoundary.End);
            }
        }


        /// <summary>
        /// Raised each time text starts loading or is waiting for synthesis.
        /// </summary>
        public event EventHandler<EventArgs> PlaybackLoading
        {
            add { Events.AddHandler(EventPlaybackLoading, value); }
            remove { Events.RemoveHandler(EventPlaybackLoading, value); }
        }

        /// <summary>
        /// Raised when audio actually begins, once per sentence when reading with a reader.
        /// </summary>
        public event EventHandler<EventArgs> PlaybackStarted
        {
            add { Events.AddHandler(EventPlaybackStarted, value); }
            remove { Events.RemoveHandler(EventPlaybackStarted, value); }
        }

        /// <summary>
        /// Raised once when a read operation ends, including after a cancel or an exception.
        /// </summary>
        public event EventHandler<EventArgs> PlaybackStopped
        {
            add { Events.AddHandler(EventPlaybackStopped, value); }
            remove { Events.RemoveHandler(EventPlaybackStopped, value); }
        }

        private void OnPlaybackLoading()
        {
            // Entering loading clears IsCancelled, so a Stop only affects the read in progress
            // until the next loading event.
            this.IsCancelled = false;
            this.State = PlaybackState.Loading;
            (Events[EventPlaybackLoading] as EventHandler<EventArgs>)?.Invoke(this, null);
        }

        private void OnPlaybackStarted()
        {
            this.IsCancelled = false;
            this.State = PlaybackState.Playing;
            (Events[EventPlaybackStarted] as EventHandler<EventArgs>)?.Invoke(this, null);
        }
        private void OnPlaybackStopped()
        {
            this.State = PlaybackState.Stopped;
            (Events[EventPlaybackStopped] as EventHandler<EventArgs>)?.Invoke(this, null);
        }

        /// <summary>
        /// Holds one sentence's synthesis: started at most once at a time in the background,
        /// restarted when cleared, then read through the player's ReadSentence and disposed with
        /// its audio.
        /// </summary>
        private class TtsTask : IDisposable
        {
            private bool _isCleared;

            private readonly Sentence _sentence;
            private readonly bool _withMarks;

            private Task _synthesizeTask;
            private TTSResult _synthesis;

            private readonly SynthesizeDelegate _synthesizeDelegate;
            private readonly ReadSynthesisDelegate _readSynthesisDelegate;

            public bool IsSynthesized { get; private set; }

            public TtsTask(Sentence sentence, bool withMarks, SynthesizeDelegate synthesizeDelegate, ReadSynthesisDelegate readDelegate)
            {
                _sentence = sentence;
                _withMarks = withMarks;
                _synthesizeDelegate = synthesizeDelegate;
                _readSynthesisDelegate = readDelegate;
            }

            private object _synthesizeLock = new object();

            /// <summary>
            /// Idempotent under the lock: while a synthesis task exists, the same task is returned
            /// instead of starting another.
            /// </summary>
            public Task Synthesize()
            {
                lock (_synthesizeLock)
                {
                    if (_synthesizeTask == null)
                    {
                        _synthesizeTask = Task.Run(() =>
                        {
                            // If ClearSynthesis runs while the delegate is working, _isCleared is
                            // still true when it returns, so the loop discards that result and
                            // synthesizes again with the current settings.
                            do
                            {
                                _isCleared = false;
                                IsSynthesized = false;
                                _synthesis?.Dispose();
                                _synthesis = null;
                                // allowStreaming is false, so online results are downloaded into
                                // memory before playback.
                                _synthesis = _synthesizeDelegate(_sentence.Text, _withMarks, false);
                                IsSynthesized = true;
                            }
                            while (_isCleared);
                        });
                    }
                }
                return _synthesizeTask;
            }

            /// <summary>
            /// Already synthesized: the task is dropped and a new synthesis starts; still running:
            /// the flag makes the running loop repeat; never started: the flag is reset when
            /// synthesis begins, so nothing extra happens.
            /// </summary>
            public void ClearSynthesis()
            {
                _isCleared = true;
                if (IsSynthesized)
                {
                    _synthesizeTask = null;
                    Synthesize();
                }
            }

            public void ReadSynthesis(Reader reader, bool canSelect, HighlightType highlightType, int highlightOffset)
            {
                // Reading requires finished audio; ReadSentences waits for synthesis before
                // calling this.
                if (!IsSynthesized)
                {
                    throw new Exception("Cannot read sentences that have not been synthesized.");
                }

                _readSynthesisDelegate(reader, _synthesis, _sentence, canSelect, highlightType, highlightOffset);
            }

            #region IDisposable Support
            private bool _isDisposed;

            /// <summary>
            /// Only the synthesized audio is owned and disposed here; later calls do nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _synthesis?.Dispose();
                    }

                    _isDisposed = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion

            /// <summary>
            /// Matches TTSPlayer.Synthesize, so that method is passed as the delegate; tasks call
            /// it with allowStreaming set to false.
            /// </summary>
            public delegate TTSResult SynthesizeDelegate(string text, bool withMarks, bool allowStreaming = false);
            /// <summary>
            /// Matches TTSPlayer.ReadSentence, which plays the synthesis and highlights the
            /// sentence.
            /// </summary>
            public delegate void ReadSynthesisDelegate(Reader reader, TTSResult ttsResult, Sentence sentence, bool canSelect, HighlightType highlightType, int highlightOffset);
        }
    }
}
