/*
 * Each test builds a fresh service, sets a session id in place of a sign-in, and creates and
 * switches to the da-DK profile before it drives the service. Tests that need a browser call
 * ConnectPeer, which opens a WebSocket client on the service's bridge; the client answers each
 * JSON-RPC request through a function the test supplies and records what was asked. The static
 * Connected event links the two sides: OnConnected raises the bridge's request timeout and
 * releases the wait in ConnectPeer. Tests check the requests, the playback events and the log, and
 * Dispose undoes all of this, the static handler included.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppWriter.GarveTec_API;
using AppWriter.Helpers;
using AppWriter.Readers;
using AppWriter.TTS;
using AppWriter.WebSockets;
using AppWriter.WebSockets.EventArgs;
using Newtonsoft.Json.Linq;
using Xunit;
using ConfigurationManager = AppWriter.Core.ConfigurationManager;

namespace AppWriter.Tests
{
    /// <summary>
    /// Reading (J9, J11, J13) and the language engine (J14) through the service as MainWindow and
    /// the toolbar drive it, behind the sign-in, against the services stand-in, with a browser
    /// add-in connected to the bridge the service starts (J22). There is no audio decoder or
    /// device here, so what reaches the AudioPlayer is checked up to its report.
    /// </summary>
    public class ReadingTests : IDisposable
    {
        /// <summary>
        /// Three sentences ended by ".", "!" and "."; the play test expects the log to report a
        /// count of 3.
        /// </summary>
        private const string Selection = "Det er en bog. Han skriver en tekst! Hun læser den.";

        private readonly AppWriterService _service;
        /// <summary>
        /// Set only by OnConnected, so ConnectPeer returns only once the server side has reported
        /// the connection, not merely once the client has connected.
        /// </summary>
        private readonly ManualResetEventSlim _connected = new ManualResetEventSlim();
        /// <summary>
        /// Null until a test calls ConnectPeer; Dispose closes it only when it was made.
        /// </summary>
        private WebSocketSharp.WebSocket _peer;

        public ReadingTests()
        {
            ServiceTests.UseEmptyUserConfiguration();
            // Connected is a static event, so each test instance attaches its own handler here and
            // takes it off in Dispose; a handler left attached would also be set by a later test's
            // connection.
            JsonRpcWebSocketServer.Connected += OnConnected;
            _service = new AppWriterService(false, false);
            _service.Initialize();
            // The session id takes the place of a sign-in, so CreateProfile and ChangeProfile,
            // which go to the server, run behind it.
            ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
            _service.CreateProfile("da-DK");
            _service.ChangeProfile("da-DK");
        }

        public void Dispose()
        {
            JsonRpcWebSocketServer.Connected -= OnConnected;
            _peer?.Close();
            _service.Close();
            ServiceTests.UseEmptyUserConfiguration();
        }

        private void OnConnected(object sender, ConnectedEventArgs e)
        {
            // A loaded test machine may be slower than the program's 250 ms.
            e.WebSocket.RequestTimeout = 5000;
            _connected.Set();
        }

        /// <summary>
        /// A browser add-in on the service's bridge (the appSetting WebSocketPort), answering the
        /// program's requests; it records their names, with their parameters when they have any.
        /// </summary>
        private ConcurrentQueue<string> ConnectPeer(Func<string, JToken> answer)
        {
            var requests = new ConcurrentQueue<string>();
            _peer = new WebSocketSharp.WebSocket("ws://127.0.0.1:" + System.Configuration.ConfigurationManager.AppSettings["WebSocketPort"] + "/");
            _peer.OnMessage += (s, e) =>
            {
                var msg = JObject.Parse(e.Data);
                // Each entry is the method name, followed by its parameters as compact JSON when
                // there are any, for example ReplaceText {"startIndex":11,...}; the prediction
                // test compares against exactly this text.
                requests.Enqueue((string)msg["method"] + (msg["params"] != null ? " " + msg["params"].ToString(Newtonsoft.Json.Formatting.None) : ""));
                // The reply echoes the request id so that the program can pair it with its
                // request; a method the answer function does not know gets a null result.
                _peer.Send(new JObject { { "jsonrpc", "2.0" }, { "id", msg["id"] }, { "result", answer((string)msg["method"]) } }.ToString());
            };
            _peer.Connect();
            // Fails the test if the bridge does not report the connection within 5 s.
            Assert.True(_connected.Wait(5000));
            return requests;
        }

        [Fact]
        public async Task ThePlayButton_ReadsTheSelectionOfTheBrowser_SentenceBySentence_UpToTheAudioPlayer()
        {
            var requests = ConnectPeer(method =>
            {
                switch (method)
                {
                    case "IsActive": case "CanSelect": case "HasSelection": return true;
                    case "ReadSelection": return Selection;
                    // This offset reappears in the log as highlightOffset 10.
                    case "GetSelectionStart": return 10;
                    default: return null;
                }
            });
            var playback = new ConcurrentQueue<string>();
            _service.PlaybackLoading += (s, e) => playback.Enqueue("Loading");
            _service.PlaybackStarted += (s, e) => playback.Enqueue("Started");
            _service.PlaybackStopped += (s, e) => playback.Enqueue("Stopped");
            var log = new ConcurrentQueue<string>();
            EventHandler<LogEventArgs> onLog = (s, e) => log.Enqueue(e.Message);
            Logger.OnLogEntryAdded += onLog;
            try
            {
                // As ToolbarWindow's Play button.
                var reader = await _service.GetLastNonIgnoredWindowReaderAsync();
                Assert.IsType<WebSocketReader>(reader);
                Assert.True(reader.CanSelect);
                await _service.ReadFromLastNonIgnoredWindowAsync(reader);
            }
            finally
            {
                Logger.OnLogEntryAdded -= onLog;
            }

            // Only the first six requests have a fixed order; requests made later during the
            // reading are not checked.
            Assert.Equal(new[] { "IsActive", "CanSelect", "CanSelect", "HasSelection", "ReadSelection", "GetSelectionStart" }, requests.Take(6));
            // The selection split into its three sentences, highlighted from its place in the page.
            Assert.Contains(log, entry => entry.EndsWith("ReadSentences count 3, highlightOffset 10"));
            // The first sentence, synthesized by the stand-in, reached the player; here the player
            // can't decode or play it and says so, and the reading ends.
            Assert.True(playback.Contains("Started") || log.Any(entry => entry.Contains("AppWriter.TTS.AudioPlayer")));
            // Whatever happens in between, playback must open with Loading and close with Stopped.
            Assert.Equal("Loading", playback.First());
            Assert.Equal("Stopped", playback.Last());
            Assert.False(_service.IsReading);
            Assert.False(_service.IsReadingFromWindow);
        }

        [Fact]
        public async Task ReadingFromTheCaret_ASentenceLongerThanAChunk_IsReadOnce()
        {
            // A single sentence of 1 + 2400 × 4 + 5 = 9606 characters, whose only full stop comes
            // at the end.
            var text = " " + string.Concat(Enumerable.Repeat("ord ", 2400)) + "slut.";
            // The cast on 0 gives the nested conditional the type JToken, to which true and the
            // string also convert.
            var requests = ConnectPeer(method => method == "IsActive" || method == "CanSelect" || method == "HasCursor" ? true
                : method == "ReadFromCaret" ? text : method == "GetCursorPosition" ? (JToken)0 : null);
            var reader = await _service.GetLastNonIgnoredWindowReaderAsync();

            // The 20 s bound keeps a reading that never ends from hanging the test, and the single
            // ReadFromCaret request shows that the long sentence was fetched once.
            Assert.True(_service.ReadFromLastNonIgnoredWindowAsync(reader).Wait(20000));
            Assert.Single(requests, r => r.StartsWith("ReadFromCaret"));
        }

        [Fact]
        public async Task ReadText_ReachesTheAudioPlayer_AndStopReadingWhileLoadingEndsIt()
        {
            // The predictions window's read button.
            var error = await Record.ExceptionAsync(() => _service.ReadTextAsync("Hun læser en bog,"));
            if (error != null)
            {
                // A failure is accepted only if it is thrown inside the AudioPlayer, which has no
                // audio device here.
                Assert.Contains("AppWriter.TTS.AudioPlayer", error.StackTrace);
            }

            // The toolbar's Stop button while the text is still being synthesized: no player.
            var stopped = 0;
            // Attached only after the first reading, so the stop comes at the second reading's
            // Loading, before anything reaches a player.
            _service.PlaybackLoading += (s, e) => _service.StopReading();
            _service.PlaybackStopped += (s, e) => stopped++;
            await _service.ReadTextAsync("Han skriver en tekst,");

            Assert.Equal(1, stopped);
            Assert.False(_service.IsReading);
        }

        [Fact]
        public void SynthesizeJob_ReturnsTheAudioOfTheFinishedJob_AfterAReadingWasStopped()
        {
            // A stopped reading must not cancel the audio file job that follows.
            _service.StopReading();

            using (var result = _service.SynthesizeJob(Selection, 600))
            {
                var uriResult = Assert.IsType<UriTTSResult>(result);
                Assert.Equal(Codec.MP3, result.SoundCodec);
                // The result carries a URI rather than audio, so the MP3 is fetched through the
                // API client's download request.
                var mp3 = _service.ApiRequests.DownloadRequest(uriResult.Uri);
                Assert.True(mp3.Length > 100);
            }
        }

        [Fact]
        public void TheLanguageEngine_SetUpForTheProfile_SplitsGeneratesSsmlMapsMarksAndPredictsOffline()
        {
            var nlp = _service.NlpManager;

            // The profile's abbreviations reached the engine: "f.eks." ends no sentence.
            var sentences = nlp.ParseText("Han så f.eks. en bog. Hun skriver!").Sentences;
            // "Han så f.eks. en bog. " is 22 characters long, so the second sentence starts at 22;
            // had "f.eks." ended a sentence, there would be three offsets.
            Assert.Equal(new[] { 0, 22 }, sentences.Select(s => s.Offset));
            Assert.Equal("Hun skriver!", sentences[1].Text);

            // So did its TTS replacements; a mark on a word of the SSML maps back to the text.
            const string text = "Se f.eks. bogen";
            var ssml = nlp.GenerateSsml("da_mads", text, 100, new List<string> { "General" });
            Assert.Contains("for eksempel bogen", ssml.Ssml);
            // The mark's index counts UTF-8 bytes of the SSML up to "bogen"; ConvertTtsMarks must
            // map it back to 10, the position of "bogen" in the text.
            var index = Encoding.UTF8.GetByteCount(ssml.Ssml.Substring(0, ssml.Ssml.IndexOf("bogen")));
            var marks = nlp.ConvertTtsMarks(new List<TTSMark> { new TTSMark { TextIndex = index, TextLength = 5, AudioTime = 1, AudioDuration = 0.5f } }, ssml);
            Assert.Equal(text.IndexOf("bogen"), marks.Single().TextIndex);
            Assert.Equal(5, marks.Single().TextLength);

            // A downloaded dictionary predicts offline.
            var folder = Path.Combine(AppWriterService.OfflineContentManager.DictionariesFolder, "da-DK");
            Directory.CreateDirectory(folder);
            try
            {
                // The other files of the pack only need to exist; dictionary.dat holds the words
                // and version.txt holds a numeric version, unlike the bad versions that
                // OfflineContentTests expects to be reported as deprecated.
                foreach (var file in new[] { "1grams.dat", "2grams.dat", "3grams.dat", "abbreviations.txt", "constants.dat", "lower-dictionary.dat" })
                    File.WriteAllText(Path.Combine(folder, file), "");
                File.WriteAllText(Path.Combine(folder, "dictionary.dat"), "bog\nbold\nskole\n");
                File.WriteAllText(Path.Combine(folder, "version.txt"), "6");
                // The manager finds the new pack only on a rescan.
                AppWriterService.OfflineContentManager.UpdateOfflineContent();

                var result = nlp.GetPredictions("Han har en bo", "da-DK", new Glossaries(), new ErrorTypes());

                Assert.Equal("bo", result.LastWord);
                // Only the words starting with the last word "bo" are offered, so "skole" is not.
                Assert.Equal(new[] { "bog", "bold" }, result.SpeechModelPredictions.Select(p => p.Word));
            }
            finally
            {
                // The engine is released before its folder is deleted, and the rescan that follows
                // drops the pack from the offline lists.
                _service.UninitializeNlpManager();
                Directory.Delete(folder, true);
                AppWriterService.OfflineContentManager.UpdateOfflineContent();
            }
        }

        [Fact]
        public void InsertPrediction_WritesTheWordOverTheTypedPartBeforeTheCaretOfTheBrowser()
        {
            // 13 is the length of "Han har en bo", so the caret sits at the end of the typed part.
            var requests = ConnectPeer(method => method == "IsActive" || method == "CanEdit" ? true : method == "GetCursorPosition" ? (JToken)13 : null);
            const string text = "Han har en bo";
            var result = _service.NlpManager.GetPredictions(text, _service.Profile.WordPredictionsLanguage, new Glossaries(), new ErrorTypes());
            result.GlossaryPredictions.Add("bogstav");

            // As the predictions window: a click on "bog", then one on the glossary word.
            _service.InsertPrediction(result, PredictionType.SpeechModel, result.SpeechModelPredictions.FindIndex(p => p.Word == "bog"), false);
            _service.InsertPrediction(result, PredictionType.Glossary, 0, false);

            var edits = requests.Where(r => r.StartsWith("ReplaceText") || r.StartsWith("SetCursorPosition"));
            // Both inserts replace the same range because the peer keeps answering 13: start 13 −
            // 2 = 11 for "bo", and the caret moves to 11 + 4 = 15 after "bog " and to 11 + 8 = 19
            // after "bogstav ".
            Assert.Equal(new[]
            {
                "ReplaceText {\"startIndex\":11,\"length\":2,\"replacement\":\"bog \"}", "SetCursorPosition {\"index\":15}",
                "ReplaceText {\"startIndex\":11,\"length\":2,\"replacement\":\"bogstav \"}", "SetCursorPosition {\"index\":19}",
            }, edits);
        }

        [Fact]
        public void ALetter_ReachesThePlayerWithItsEmbeddedSound_AndAVoiceWithoutSoundsHasNone()
        {
            var player = new TTSPlayer(_service, "da_mads", 100, false, false);
            player.Stop();
            var playback = new List<string>();
            player.PlaybackLoading += (s, e) => playback.Add("Loading");
            player.PlaybackStopped += (s, e) => playback.Add("Stopped");

            var error = Record.Exception(() => player.ReadLetter("da_mads", "Å", ReadLettersType.Sound));
            if (error != null)
            {
                // Even if the player fails, the letter's sound was found; only a missing sound
                // file would fail here.
                Assert.IsNotType<MissingLetterSoundFileException>(error);
                Assert.Contains("AppWriter.TTS.AudioPlayer", error.StackTrace);
            }
            Assert.Equal(new[] { "Loading", "Stopped" }, playback);

            // Reading a letter by its name with en_gb_amy throws MissingLetterSoundFileException,
            // as that voice has no letter sounds.
            Assert.Throws<MissingLetterSoundFileException>(() => player.ReadLetter("en_gb_amy", "a", ReadLettersType.Name));
        }
    }
}
