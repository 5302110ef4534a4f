using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace AppWriter.Helpers
{
    /// <summary>
    /// The update check: asks the services server (misc/getLatestVersion) for the latest version of
    /// the program.
    /// </summary>
    public static class VersionControl
    {
        /// <summary>True when the server's latest version is newer than the given one; throws on a server error.</summary>
        public static bool IsNewVersionAvailable(string version)
        {
            var request = WebRequestFactory.CreateWebRequest(AppWriterService.APPWRITER_SCHEME + "://services." + AppWriterService.APPWRITER_HOST + "/misc/getLatestVersion");
            request.Method = "POST";
            request.Timeout = 10000;
            request.ContentLength = 0;

            JObject response;
            using (var resp = request.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                response = JObject.Parse(reader.ReadToEnd());
            }
            if ((string)response["status"] != "success")
            {
                throw new Exception((string)response["errorCode"]);
            }
            return new Version((string)response["data"]) > new Version(version);
        }
    }
}
