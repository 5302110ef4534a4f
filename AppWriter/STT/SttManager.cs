/*
 * Streams microphone audio to a speech-to-text WebSocket service and passes each recognition
 * message to a callback. StreamingRecognizeAsync runs one session on a long-running task. The task
 * fetches a token, opens the socket, attaches message, error and close handlers, and captures
 * audio whose buffers go straight to the socket. It then blocks on a shared ManualResetEvent.
 * Cancel sets that event, whether the caller invokes it or a handler does after a failure or a
 * close. The session then stops recording, closes the socket and rethrows any error it captured.
 */
using AppWriter.Helpers;
using AppWriter.WebSockets;
using AppWriter.WebSockets.EventArgs;
using Newtonsoft.Json.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Threading;
using System.Threading.Tasks;
using ErrorEventArgs = AppWriter.WebSockets.EventArgs.ErrorEventArgs;

namespace AppWriter.STT
{
    public class SttManager
    {
        private string _sttWebSocketUrl;
        private AppWriterService _service;
        /// <summary>
        /// Not used.
        /// </summary>
        private int _webSocketTimeout = 5000; // ms

        /// <summary>
        /// Manual-reset, so a single Set releases every session waiting on it, and the event stays
        /// set until the next StreamingRecognizeAsync resets it.
        /// </summary>
        private ManualResetEvent _mre = new ManualResetEvent(false);

        public SttManager(AppWriterService service)
        {
            _service = service;
            _sttWebSocketUrl = $"wss://{AppWriterService.APPWRITER_HOST}/stt/recognize";
        }

        public Task StreamingRecognizeAsync(string language, Action<SttResult> callback)
        {
            // Reset before the session's thread starts, so a Cancel left over from an earlier
            // session does not end this one at once, and a Cancel right after this call is kept.
            _mre.Reset();

            return Task.Factory.StartNew(() =>
            {
                // An exception from this call or from opening the socket faults the returned task
                // before any handler is attached or any recording starts.
                var accessToken = _service.ApiRequests.GetSttToken();

                // Written by the socket handlers on other threads and read only after the wait
                // returns; if several failures occur, the last write wins.
                Exception webSocketException = null;
                var sttWebSocket = StartSttWebSocket(accessToken, language);

                sttWebSocket.Message += (sender, e) =>
                {
                    try
                    {
                        // Each message must be a JSON object with a text string and an isFinal
                        // boolean; a missing or mistyped field throws, ends the session and is
                        // reported as a connection error.
                        var msgObj = JObject.Parse(e.Message);
                        var result = new SttResult
                        {
                            Text = (string)msgObj["text"],
                            IsFinal = (bool)msgObj["isFinal"]
                        };
                        
                        callback(result);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogExeption(ex, ex.Message);
                        webSocketException = ex;
                        Cancel();
                    }
                };

                sttWebSocket.Error += (sender, e) =>
                {
                    webSocketException = e.Exception;
                    Cancel();
                };

                sttWebSocket.Closed += (sender, e) => 
                {
                    // A normal closure or a close with no status ends the session quietly; any
                    // other code turns its Reason into the session's error, and every close
                    // cancels.
                    if (e.Code != (int)CloseCode.NormalClosure && e.Code != (int)CloseCode.NoStatusReceived)
                    {
                        webSocketException = new Exception(e.Reason);
                    }
                    Cancel();
                };                

                Exception recordException = null;

                var waveIn = new WasapiCapture();
                waveIn.ShareMode = AudioClientShareMode.Shared;
                // 16,000 samples a second × 2 bytes × 1 channel gives 32,000 bytes of raw PCM sent
                // each second.
                waveIn.WaveFormat = new WaveFormat(16000, 16, 1);

                waveIn.DataAvailable += (s, waveInEventArgs) =>
                {
                    try
                    {
                        // Only BytesRecorded bytes are valid, because the capture buffer can be
                        // larger than the data in it.
                        sttWebSocket.Send(waveInEventArgs.Buffer, 0, waveInEventArgs.BytesRecorded);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogExeption(ex, ex.Message);
                        recordException = ex;
                        Cancel();
                    }
                };

                waveIn.StartRecording();

                // Recording and sending continue on capture threads while this thread waits for
                // Cancel.
                _mre.WaitOne();

                waveIn.StopRecording();
                waveIn.Dispose();

                sttWebSocket.Close();

                // The socket error is checked first, so when both the socket and the recording
                // failed, only the connection error is thrown.
                if (webSocketException != null)
                {
                    throw new Exception("STT server connection error", webSocketException);
                }

                if (recordException != null)
                {
                    throw new Exception("STT recording failed", recordException);
                }

            }, TaskCreationOptions.LongRunning);
        }

        public void Cancel()
        {
            _mre.Set();
        }

        private DefaultWebSocketConnection StartSttWebSocket(string accessToken, string language)
        {
            // The token is escaped for the query string, while the language is appended exactly as
            // passed.
            var url = _sttWebSocketUrl + "?accessToken=" + UriHelper.EscapeDataString(accessToken) + "&language=" + language;

            var webSocketConnection = new DefaultWebSocketConnection(url);
            webSocketConnection.Open();

            return webSocketConnection;
        }

    }

    /// <summary>
    /// One parsed service message as handed to the session callback.
    /// </summary>
    public class SttResult
    {
        public string Text;
        public bool IsFinal;
    }
}
