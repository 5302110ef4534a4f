/*
 * Serves HTML dictionary pages over HTTP on a loopback port chosen when the server is built. The
 * constructor starts the listener and a background loop. For each request, the loop passes the
 * cultureCode and word query values to GetPage and writes back the resulting UTF-8 page. GetPage
 * asks the manager for entries by inflection and falls back to lemma and variation. Close shuts
 * the listener, which makes the loop return.
 */
using AppWriter.Helpers;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AppWriter.Dictionary
{
    /// <summary>
    /// The local HTTP server the dictionary window is pointed at for installed dictionaries: it answers
    /// /?cultureCode=..&amp;word=.. with an HTML page of the entries the manager finds for the word.
    /// </summary>
    public class DictionaryServer
    {
        private readonly DictionaryManager _dictionaryManager;
        private readonly HttpListener _httpListener = new HttpListener();

        public int Port { get; }

        public DictionaryServer(DictionaryManager dictionaryManager)
        {
            _dictionaryManager = dictionaryManager;

            // Port 0 has the system pick a free loopback port; the TCP listener is stopped at once
            // so the HttpListener can take that port.
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            Port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();

            _httpListener.Prefixes.Add(string.Format("http://localhost:{0}/", Port));
            _httpListener.Start();
            // LongRunning hints that the blocking GetContext loop should get a thread of its own
            // instead of holding a pool thread.
            Task.Factory.StartNew(HandleRequests, TaskCreationOptions.LongRunning);
        }

        public void Close()
        {
            // A GetContext call still waiting then throws, and HandleRequests returns.
            _httpListener.Close();
        }

        private void HandleRequests()
        {
            while (_httpListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _httpListener.GetContext();
                }
                catch (Exception exception) when (exception is HttpListenerException || exception is ObjectDisposedException || exception is InvalidOperationException)
                {
                    // These are the exceptions a closed or stopped listener raises, so the loop
                    // ends instead of logging them.
                    return;
                }

                try
                {
                    // A parameter missing from the query comes through as null.
                    var page = GetPage(context.Request.QueryString["cultureCode"], context.Request.QueryString["word"]);
                    var bytes = Encoding.UTF8.GetBytes(page);
                    context.Response.ContentType = "text/html; charset=utf-8";
                    // The length is the byte count, not the character count: "é" is one character
                    // but two UTF-8 bytes.
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception exception)
                {
                    Logger.LogExeption(exception, exception.Message);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    // Closing in finally ends every response, failed ones included, so the client
                    // is never left waiting.
                    context.Response.Close();
                }
            }
        }

        /// <summary>
        /// The entries whose inflection is the word, or else those whose lemma is the word.
        /// </summary>
        private string GetPage(string cultureCode, string word)
        {
            var results = _dictionaryManager.SearchByInflection(cultureCode, word);
            if (results.Count == 0)
            {
                results = _dictionaryManager.SearchByLemmaAndVariation(cultureCode, word);
            }

            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
                .Append(WebUtility.HtmlEncode(word)).Append("</title></head><body>");
            foreach (var result in results)
            {
                // The small text joins the non-empty Variation and PartOfSpeech with a space: a
                // null variation and "noun" give "noun", and two empty values give an empty tag.
                html.Append("<div class=\"entry\"><h2>").Append(WebUtility.HtmlEncode(result.Lemma))
                    .Append(" <small>").Append(WebUtility.HtmlEncode(string.Join(" ", new[] { result.Variation, result.PartOfSpeech }.Where(s => !string.IsNullOrEmpty(s)))))
                    .Append("</small></h2>").Append(result.Content).Append("</div>");
            }
            return html.Append("</body></html>").ToString();
        }
    }
}
