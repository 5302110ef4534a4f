/*
 * Builds a multipart/form-data POST. Values and one file are collected and cookies and headers are
 * set first. Submit then writes every part into a memory buffer, sends it on the one request made
 * in the constructor and returns the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace AppWriter.Helpers
{
    /// <summary>
    /// A multipart/form-data POST with form values and one file.
    /// </summary>
    public class HttpFormUpload
    {
        private readonly HttpWebRequest _request;
        /// <summary>
        /// Values keep their order and duplicates; each becomes its own part, in the order added.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();
        private string _fileField;
        private string _filePath;

        public HttpFormUpload(string url)
        {
            _request = (HttpWebRequest)WebRequest.Create(url);
        }

        public CookieContainer CookieContainer
        {
            get => _request.CookieContainer;
            set => _request.CookieContainer = value;
        }

        public WebHeaderCollection Headers => _request.Headers;

        public void SetValue(string name, string value)
        {
            _values.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Only one file is kept; a later call replaces the earlier field and path.
        /// </summary>
        public void AttachFile(string field, string path)
        {
            _fileField = field;
            _filePath = path;
        }

        public HttpWebResponse Submit()
        {
            // A GUID in the boundary keeps it from turning up in the values or the file bytes.
            var boundary = "----------" + Guid.NewGuid().ToString("N");
            _request.Method = "POST";
            _request.ContentType = "multipart/form-data; boundary=" + boundary;
            using (var body = new MemoryStream())
            {
                foreach (var value in _values)
                {
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + value.Key + "\"\r\n\r\n" + value.Value + "\r\n");
                }
                if (_filePath != null)
                {
                    // Only the file name, not the directory, is sent as the filename.
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + _fileField + "\"; filename=\"" + Path.GetFileName(_filePath)
                        + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    var file = File.ReadAllBytes(_filePath);
                    body.Write(file, 0, file.Length);
                    // This CRLF ends the file data, so the following boundary starts on a line of
                    // its own.
                    Write(body, "\r\n");
                }
                // The closing boundary carries a trailing "--" to mark the end of the body.
                Write(body, "--" + boundary + "--\r\n");
                // The body is built in memory first so its length is known before sending; the
                // whole file is held in memory meanwhile.
                _request.ContentLength = body.Length;
                using (var requestStream = _request.GetRequestStream())
                {
                    body.WriteTo(requestStream);
                }
            }
            return (HttpWebResponse)_request.GetResponse();
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
