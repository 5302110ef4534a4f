// Stand-in for the AppWriter services server (services.<host>), the download server
// (downloads.example/get.php) and the stats server (stats.appwriterlog.example), which cannot be had
// here. It serves HTTPS on 127.0.0.1:443 and answers by Host header; <host> itself is the cookie
// domain of the MID cookie and serves the speech-to-text stream (wss). scripts/stand-ins.sh makes and
// trusts the certificate, maps the names to 127.0.0.1 and starts it:
//   dotnet ServicesServer.dll --host appwriter.test --cert server.crt --key server.key
// Sign-in and licences always refuse. Everything behind them needs a non-empty session id and does
// plain work in memory: profiles per session, predictions by prefix from the word lists below, silent
// MP3 audio whose length follows the text, OCR documents made from the uploaded file.
// user/usernameAvailable: a name of 4 or more characters counts as taken (an existing account whose
// password was wrong), a shorter one as available. A session id that starts with "expired" counts as
// expired (USER_SID_INVALID, also when extending it), and no session is ever extended.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var builder = WebApplication.CreateBuilder(args);
string host = builder.Configuration["host"] ?? "appwriter.test", svc = "services." + host, svcUrl = "https://" + svc;
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443,
	l => l.UseHttps(X509Certificate2.CreateFromPemFile(builder.Configuration["cert"], builder.Configuration["key"]))));
var app = builder.Build();

// The secret and key are the placeholders the program has (OfflineContentHelper, DictionaryManager).
const string DownloadSecret = "DOWNLOAD_SECRET_PLACEHOLDER";
const string DictionaryKey = "REPLACE_WITH_DICTIONARY_KEY_32CH";
var words = new Dictionary<string, string[]>
{
	["da"] = ("og i at det en den til er som på de med han af for ikke der var mig sig men et har om vi min havde ham hun nu over da fra du ud "
		+ "sin dem os op man hans hvor eller hvad skal selv her alle vil blev kunne ind når være dog noget ville jo deres efter ned skulle denne "
		+ "end dette også under have dig anden hende meget mod disse hvis din nogle hos blive mange skole skrive læse ord ordbog sætning tekst bog").Split(' '),
	["en"] = ("the of and to a in is you that it he was for on are as with his they at be this have from or one had by word but not what all "
		+ "were we when your can said there use an each which she do how their if will up other about out many then them these so some her "
		+ "would make like him into time has look two more write go see number no way could people my than first water been call who oil "
		+ "now find long down day did get come made may part know phone photo school read reading writing dictionary sentence text book").Split(' '),
};
var abbreviations = new Dictionary<string, string[][]>
{
	["da"] = [["f.eks.", "for eksempel"], ["bl.a.", "blandt andet"], ["osv.", "og så videre"], ["dvs.", "det vil sige"]],
	["en"] = [["e.g.", "for example"], ["i.e.", "that is"], ["etc.", "et cetera"], ["Mr.", "Mister"]],
};
var spellings = new Dictionary<string, Spelling[]>
{
	["da"] = [new("k", "c", false, "consonant"), new("s", "c", false, "consonant"), new("v", "w", true, "consonant"), new("e", "æ", false, "vowel")],
	["en"] = [new("f", "ph", false, "consonant"), new("n", "kn", true, "consonant"), new("r", "wr", true, "consonant"), new("k", "c", false, "consonant")],
};
string Lang(string locale) => locale != null && locale.Length >= 2 && words.ContainsKey(locale[..2]) ? locale[..2] : "en";
var voices = Regex.Matches(new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("Globals.cs")).ReadToEnd(),
		@"new Voice\(""([^""]+)"",\s*""([^""]+)"",\s*""([^""]+)"",\s*(?:""([^""]*)""|null),\s*(?:""([^""]*)""|null)")
	.Select(m => (Locale: m.Groups[1].Value, Name: m.Groups[2].Value, Display: m.Groups[3].Value, LangFile: m.Groups[4].Value, VoxFile: m.Groups[5].Value)).ToList();

var profiles = new ConcurrentDictionary<string, JsonObject>();	// session id -> { profile name: profile }
var audio = new ConcurrentDictionary<string, byte[]>();
var ttsJobs = new ConcurrentDictionary<string, Job>();
var ocrFiles = new ConcurrentDictionary<string, Job>();
var ocrCounts = new ConcurrentDictionary<string, int>();
var packs = new ConcurrentDictionary<string, byte[]>();
var sttTokens = new ConcurrentDictionary<string, string>();

// A missing or empty machine id cookie is issued anew, as the program reads MID back after each reply.
app.Use(async (ctx, next) =>
{
	if (string.IsNullOrEmpty(ctx.Request.Cookies["MID"]) && ctx.Request.Host.Host.EndsWith(host))
		ctx.Response.Cookies.Append("MID", Guid.NewGuid().ToString("N"), new CookieOptions { Domain = host, Path = "/" });
	await next();
});

// Speech to text, on <host> itself: a token stt/getToken issued opens one stream, any other is refused.
// A plain stand-in of a recognizer: each piece of 16 kHz 16-bit mono audio is answered with the seconds
// heard so far, final at each full second.
app.UseWebSockets();
app.Map("/stt/recognize", async (HttpContext ctx) =>
{
	if (!ctx.WebSockets.IsWebSocketRequest || !sttTokens.TryRemove(ctx.Request.Query["accessToken"].ToString(), out _))
	{
		ctx.Response.StatusCode = 401;
		return;
	}
	using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
	var buffer = new byte[8192];
	long heard = 0;
	for (var r = await socket.ReceiveAsync(buffer, default); r.MessageType != WebSocketMessageType.Close; r = await socket.ReceiveAsync(buffer, default))
	{
		var isFinal = (heard + r.Count) / 32000 > heard / 32000;
		heard += r.Count;
		var result = new JsonObject { ["text"] = (heard / 32000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s", ["isFinal"] = isFinal };
		await socket.SendAsync(Encoding.UTF8.GetBytes(result.ToJsonString()), WebSocketMessageType.Text, true, default);
	}
	await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
}).RequireHost(host);

app.MapPost("/{service}/{action}", async (HttpContext ctx, string service, string action) =>
{
	var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
	var p = JsonNode.Parse(form?["parameters"].FirstOrDefault() is { Length: > 0 } json ? json : "{}").AsObject();
	switch (service + "/" + action)
	{
		case "user/login": return Err("USER_LOGIN_FAILED", "Wrong user name or password.");
		case "user/solmerixLogin":
		case "license/activateSolmerixLicense": return Err("LICENSE_LICENSE_KEY_INVALID", "The licence key is not valid.");
		case "user/usernameAvailable": return Ok(((string)p["username"] ?? "").Length < 4);
		case "user/getOpenIdLoginUrl": return Ok(svcUrl + "/user/getOpenIdLoginUrl?parameters=" + Uri.EscapeDataString(new JsonObject { ["provider"] = (string)p["provider"] }.ToJsonString()));
		case "user/getUserInfo": return Ok(new { username = "user", name = "User", email = "user@" + host, locale = "da-DK", extraInfo = new object[0] });
		case "user/validateSession": return Ok(false);
		case "user/extendSession": return ((string)p["sessionId"] ?? "").StartsWith("expired") ? Err("USER_SID_INVALID", "The session has expired.") : Ok(false);
		case "user/logout": return Ok("");
		case "user/forgotUsernameOrPassword":
			var email = (string)p["email"] ?? "";
			return email == "" ? Err("USER_EMAIL_NOT_SET", "No e-mail address given.")
				: !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? Err("USER_EMAIL_INVALID", "Not an e-mail address.") : Ok(null);
		case "misc/getLatestVersion": return Ok(builder.Configuration["latestVersion"] ?? "1.0.0.0");	// the update check
	}
	var sid = Sid(ctx);
	if (string.IsNullOrWhiteSpace(sid)) return Err("USER_SID_NOT_SET", "No session id given.");
	if (sid.StartsWith("expired")) return Err("USER_SID_INVALID", "The session has expired.");
	var mine = profiles.GetOrAdd(sid, _ => new JsonObject());
	var fileId = (string)p["fileId"] ?? "";
	ocrFiles.TryGetValue(fileId, out var ocr);
	switch (service + "/" + action)
	{
		case "user/associateLicenses": return Err("LICENSE_NO_LICENSE_AVAILABLE", "No licence available.");
		case "misc/getServiceEndpoints": return Ok(new { wordPredictionUrl = svcUrl, wordPredictionApi = "wordPrediction" });
		case "profile/copyProfile":
			lock (mine) mine[(string)p["name"]] = mine[(string)p["sourceProfile"] ?? ""]?.DeepClone() ?? NewProfile((string)p["name"]);
			return Ok(null);
		case "profile/getProfileSettings":
			lock (mine)
			{
				if (p["profile"] == null) return Ok(mine.DeepClone());
				var one = mine[(string)p["profile"]];
				return one == null ? Err("PROFILE_NOT_FOUND", "No such profile.") : Ok(one.DeepClone());
			}
		case "profile/setProfileSettings":
			lock (mine)
				foreach (var s in p["settings"]?.AsArray() ?? [])
				{
					// property is a path ("dictionaries.key1.entries"); action "add" appends to the array
					// there, "remove" takes the value out of it (or the property away), else it is set.
					// The prototype is not needed here.
					if (mine[(string)s["profile"] ?? ""] is not JsonObject parent) return Err("PROFILE_NOT_FOUND", "No such profile.");
					var path = ((string)s["property"] ?? "").Split('.');
					foreach (var part in path[..^1]) parent = (parent[part] ??= new JsonObject()).AsObject();
					var value = s["value"]?.DeepClone();
					if ((string)s["action"] == "add") (parent[path[^1]] ??= new JsonArray()).AsArray().Add(value);
					else if ((string)s["action"] == "remove" && parent[path[^1]] is JsonArray list && value != null) list.Remove(list.FirstOrDefault(n => JsonNode.DeepEquals(n, value)));
					else if ((string)s["action"] == "remove") parent.Remove(path[^1]);
					else parent[path[^1]] = value;
				}
			return Ok(null);
		case "prediction/getPredictions":
			return Ok(Predict(mine, (string)p["language"], (string)p["text"], p["transforms"]?.AsArray().Select(t => (string)t) ?? [], "isSpellCorrected"));
		case "prediction/getAbbreviations": return Ok(abbreviations[Lang((string)p["language"])].Select(a => a[0]));
		case "prediction/getPhoneticSpellings":
			return Ok(spellings[Lang((string)p["language"])].Select(s => new { from = s.Error, to = s.Correct, wordStart = s.WordStart, category = s.Category }));
		case "dictionary/lookup": return Ok(DictionaryPage((string)p["language"], (string)p["word"]));
		case "tts/getTtsReplacements":
			return Ok(abbreviations[Lang((string)p["language"])].Select(a => new { localeOrVoice = (string)p["language"], category = "General", searchText = a[0],
				replacement = a[1], type = "Text", isCaseSensitive = false, prependSpace = false, appendSpace = false }));
		case "tts/synthesize":
		case "tts/startJob":
		{
			var text = (string)p["text"] ?? "";
			if (text.Length > (action == "synthesize" ? 5000 : 500000)) return Err("TTS_TEXT_LENGTH_EXCEEDED", "The text is too long.");
			var key = Guid.NewGuid().ToString("N");
			var url = svcUrl + "/tts/audio/" + key + ".mp3";
			if (action == "startJob")
			{
				ttsJobs[key] = new Job { Text = text, Rate = (int?)p["prosodyRate"] ?? 100 };
				return Ok(new { jobKey = key, downloadUrl = url });
			}
			var (mp3, marks) = Speak(text, (int?)p["prosodyRate"] ?? 100);
			audio[key] = mp3;
			return Ok(new { url, marks = (string)p["marks"] == "1" ? marks : [] });
		}
		case "tts/getJobStatus":
		{
			if (!ttsJobs.TryGetValue((string)p["jobKey"] ?? "", out var job)) return Err("TTS_JOB_NOT_FOUND", "No such job.");
			string[] steps = ["Created", "Chunking", "Synthesizing", "Joining", "Done"];
			var status = steps[Math.Min(Interlocked.Increment(ref job.Step) - 1, steps.Length - 1)];
			if (status == "Done") audio.TryAdd((string)p["jobKey"], Speak(job.Text, job.Rate).Mp3);
			return Ok(new { status });
		}
		case "stt/getToken": return Ok(sttTokens.GetOrAdd(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), t => t));
		case "ocr/ocrFile":
		case "ocr/ocrPdf":
		{
			var file = form?.Files["file"];
			var ext = Path.GetExtension(file?.FileName ?? "").ToLowerInvariant();
			if (file == null || !(action == "ocrPdf" ? [".pdf"] : new[] { ".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif" }).Contains(ext))
				return Err("OCR_FILE_TYPE_INVALID", "The file type cannot be recognised.");
			var id = Guid.NewGuid().ToString("N");
			ocrFiles[id] = new Job { Format = action == "ocrPdf" ? "pdf" : (string)p["exportFormat"] ?? "text",
				Text = $"Recognised text of {file.FileName}\nSize: {file.Length} bytes\nLanguage: {(string)p["languages"]?[0]}\n" };
			ocrCounts.AddOrUpdate(sid, 1, (_, n) => n + 1);
			return Ok(id);
		}
		case "ocr/getOcrRequests": return Ok(new { used = ocrCounts.GetValueOrDefault(sid), total = 100 });
		case "ocr/getOcrPdfStatus":
		{
			if (ocr == null) return Err("OCR_FILE_NOT_FOUND", "No such file.");
			string[] steps = ["QUEUED", "OCR_50", "DONE"];
			return Ok(ocr.Cancelled ? "ABORTED" : steps[Math.Min(Interlocked.Increment(ref ocr.Step) - 1, steps.Length - 1)]);
		}
		case "ocr/cancelOcrPdf":
			if (ocr == null) return Err("OCR_FILE_NOT_FOUND", "No such file.");
			ocr.Cancelled = true;
			return Ok(null);
		case "ocr/getFile":
		case "ocr/getOcrPdf":
			if (ocr == null || (action == "getOcrPdf" && (ocr.Cancelled || ocr.Step < 3))) return Err("OCR_FILE_NOT_FOUND", "No such file, or not ready.");
			var lines = (ocr.Text + $"Format: {ocr.Format}").Split('\n');
			return ocr.Format == "pdf" ? Results.File(Pdf(lines), "application/pdf")
				: ocr.Format == "word" ? Results.File(Zip([("[Content_Types].xml", DocxTypes), ("_rels/.rels", DocxRels),
					("word/document.xml", Encoding.UTF8.GetBytes(DocxBody(lines)))]), "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
				: Results.Text(string.Join("\n", lines), "text/plain", Encoding.UTF8);
		case "ocr/removeFile":
		case "ocr/removeOcrPdf": return ocrFiles.TryRemove(fileId, out _) ? Ok(null) : Err("OCR_FILE_NOT_FOUND", "No such file.");
	}
	return Err("API_ACTION_INVALID", "Unknown action " + service + "/" + action + ".");
}).RequireHost(svc);

// The browser sign-in: the provider refuses, so the browser is sent back to the program's callback
// with an errorCode.
app.MapGet("/user/getOpenIdLoginUrl", (string parameters) =>
{
	var redirect = (string)JsonNode.Parse(parameters ?? "{}")?["redirect"];
	return redirect == null ? Results.Content("<html><body><p>Sign-in refused: LICENSE_NO_LICENSE_AVAILABLE</p></body></html>", "text/html")
		: Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "errorCode=LICENSE_NO_LICENSE_AVAILABLE");
}).RequireHost(svc);
app.MapGet("/dictionary/lookup", (HttpContext ctx, string parameters) =>
{
	var p = JsonNode.Parse(parameters ?? "{}");
	return string.IsNullOrWhiteSpace(Sid(ctx)) ? Results.Content("<html><body><p>USER_SID_NOT_SET</p></body></html>", "text/html", Encoding.UTF8, 401)
		: Results.Content(DictionaryPage((string)p?["language"], (string)p?["word"]), "text/html", Encoding.UTF8);
}).RequireHost(svc);
// The word prediction API that misc/getServiceEndpoints names: a bare object, no envelope.
app.MapGet("/getPredictions/{language}", (HttpContext ctx, string language, string text, string phoneticSpellings) =>
	string.IsNullOrWhiteSpace(Sid(ctx)) ? Results.StatusCode(401)
		: Results.Json(Predict(profiles.GetOrAdd(Sid(ctx), _ => new JsonObject()), language, text, (phoneticSpellings ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries), "isPermutation")))
	.RequireHost(svc);
app.MapGet("/tts/audio/{key}.mp3", (string key) => audio.TryGetValue(key, out var mp3) ? Results.File(mp3, "audio/mpeg", enableRangeProcessing: true) : Results.NotFound())
	.RequireHost(svc);

// Offline packs, laid out as DownloadItem.Unzip and the OfflineContentManager scan expect them.
app.MapMethods("/get.php", ["GET", "HEAD"], (string type, int? version, string file, string hash) =>
{
	if (type == null || file == null || version == null || !Regex.IsMatch(file, @"^[\p{L}\p{N}-]+$")) return Results.BadRequest();
	if (!string.Equals(hash, Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(type + file + DownloadSecret))), StringComparison.OrdinalIgnoreCase))
		return Results.StatusCode(403);
	var zip = packs.GetOrAdd(type + "|" + version + "|" + file, _ => Pack(type, version.Value, file) ?? []);
	return zip.Length == 0 ? Results.NotFound() : Results.File(zip, "application/zip", file + ".zip", enableRangeProcessing: true);
}).RequireHost("downloads.example");

app.MapPost("/stats/insert", async (HttpContext ctx) =>
{
	var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
	var data = JsonNode.Parse(form?["data"].FirstOrDefault() ?? "{}");
	return (string)data?["event"] is "keypress" or "insertPrediction" ? Ok(null) : Err("STATS_EVENT_INVALID", "Unknown event.");
}).RequireHost("stats.appwriterlog.example");

app.Run();

static IResult Ok(object data) => Results.Json(new { status = "success", data });
static IResult Err(string code, string message) => Results.Json(new { status = "error", errorCode = code, errorMessage = message });
static string Sid(HttpContext ctx) => ctx.Request.Headers["GarveTec-User-Session-ID"].FirstOrDefault() is { Length: > 0 } sid ? sid : ctx.Request.Query["sessionId"].FirstOrDefault();

JsonObject NewProfile(string name) => new()
{
	["wordPredictions"] = true, ["wordPredictionsLanguage"] = name, ["wordPredictionsContextIndependent"] = false, ["glossaryPredictions"] = false,
	["readerVoice"] = voices.FirstOrDefault(v => v.Locale == (name == "se-SE" ? "sv-SE" : name)).Name, ["highlightType"] = "word", ["readLetters"] = "off",
	["readWords"] = false, ["readSentences"] = false, ["readStopAfterSentence"] = false, ["readMath"] = false, ["readLatin"] = false, ["screenReader"] = false,
	["prosodyRate"] = 100, ["defaultErrorTypes"] = new JsonObject(spellings[Lang(name)].Select(s => KeyValuePair.Create(s.Error + ":" + s.Correct, (JsonNode)true))),
	["customErrorTypes"] = new JsonObject(), ["dictionaries"] = new JsonObject(),
};

// Words that begin with the last word of the text; then, for each transform "error:correct" asked
// for, the words that begin with the corrected prefix; and the entries of the session's glossaries of
// that language that begin with it.
JsonObject Predict(JsonObject mine, string language, string text, IEnumerable<string> transforms, string correctedFlag)
{
	var prefix = Regex.Match(text ?? "", @"\w*$").Value.ToLowerInvariant();
	var list = words[Lang(language)];
	var model = new JsonArray();
	void Add(IEnumerable<string> found, int count, string transform)
	{
		foreach (var w in found.Where(w => !model.Any(m => (string)m["word"] == w)).Take(count))
			model.Add(new JsonObject { ["word"] = w, ["transforms"] = transform == null ? new JsonArray() : new JsonArray(transform), [correctedFlag] = transform != null });
	}
	Add(list.Where(w => w.StartsWith(prefix)), 10, null);
	foreach (var t in transforms)
	{
		var et = t.Split(':');
		if (et.Length < 2 || et[0].Length == 0 || !prefix.Contains(et[0])) continue;
		bool wordStart = spellings[Lang(language)].FirstOrDefault(s => s.Error == et[0] && s.Correct == et[1])?.WordStart ?? true;
		if (wordStart && !prefix.StartsWith(et[0])) continue;
		var corrected = wordStart ? et[1] + prefix[et[0].Length..] : prefix.Replace(et[0], et[1]);
		Add(list.Where(w => w.StartsWith(corrected)), 3, et[0] + ":" + et[1]);
	}
	var glossary = new JsonArray();
	lock (mine)
		if (mine[language == "sv-SE" ? "se-SE" : language ?? ""]?["dictionaries"] is JsonObject glossaries)
			foreach (var g in glossaries.Where(g => (bool?)g.Value?["enabled"] != false && g.Value?["entries"] is JsonArray))
				foreach (var e in g.Value["entries"].AsArray().Select(e => (string)e).Where(e => e != null && e.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
					glossary.Add(e);
	return new JsonObject { ["glossary"] = glossary, ["speechModel"] = model };
}

string DictionaryPage(string language, string word)
{
	var w = SecurityElement.Escape(word ?? "");
	var known = words[Lang(language)].Contains((word ?? "").ToLowerInvariant());
	return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{w}</title></head><body><h1>{w}</h1><p>"
		+ (known ? $"{w}: a word of the {SecurityElement.Escape(language)} word list." : $"No entry for {w} in {SecurityElement.Escape(language)}.") + "</p></body></html>";
}

// Each word is spoken for a time that follows its length and the rate (100 = normal); the audio is
// MPEG-1 Layer III, 32 kbit/s, 44.1 kHz mono: 104-byte frames of 1152 samples whose side information
// is all zero, which decodes to silence.
static (byte[] Mp3, JsonArray Marks) Speak(string text, int rate)
{
	double perChar = 0.06 * 100 / Math.Clamp(rate, 20, 400), time = 0.1;
	var marks = new JsonArray();
	foreach (Match m in Regex.Matches(text, @"\w+"))
	{
		marks.Add(new JsonObject { ["textIndex"] = m.Index, ["textLength"] = m.Length, ["audioTime"] = Math.Round(time, 3), ["audioDuration"] = Math.Round(m.Length * perChar, 3) });
		time += (m.Length + 2) * perChar;
	}
	var mp3 = new byte[(int)Math.Ceiling((time + 0.1) * 44100 / 1152) * 104];
	for (int i = 0; i < mp3.Length; i += 104)
	{
		mp3[i] = 0xFF; mp3[i + 1] = 0xFB; mp3[i + 2] = 0x10; mp3[i + 3] = 0xC0;
	}
	return (mp3, marks);
}

byte[] Pack(string type, int version, string file)
{
	var v = Encoding.ASCII.GetBytes(version.ToString());
	byte[] Text(string s) => Encoding.UTF8.GetBytes(s);
	if (type == "voice")
	{
		// The lang and vox files sit in vox/, which the unzip moves up into the voice's folder.
		var voice = voices.FirstOrDefault(x => x.LangFile != "" && x.Locale + "-" + x.Display == file);
		return voice.Name == null ? null : Zip([("vox/" + voice.LangFile, Text("Stand-in language data " + voice.Locale)), ("vox/" + voice.VoxFile, Text("Stand-in voice " + voice.Name)),
			("x86-win/voice_" + voice.Name + ".dll", Text("Stand-in voice library " + voice.Name)), ("version.txt", v)]);
	}
	var list = words[Lang(file)];
	if (type == "dictionary")
	{
		// Word prediction data: dictionary.dat holds the words one a line, the n-gram files the
		// words, pairs and triples of the list with a count.
		string Grams(int n) => string.Concat(list.Take(list.Length - n + 1).Select((_, i) => string.Join(" ", list.Skip(i).Take(n)) + "\t" + (list.Length - i) + "\n"));
		return Zip([(file + "/1grams.dat", Text(Grams(1))), (file + "/2grams.dat", Text(Grams(2))), (file + "/3grams.dat", Text(Grams(3))),
			(file + "/abbreviations.txt", Text(string.Concat(abbreviations[Lang(file)].Select(a => a[0] + "\n")))), (file + "/constants.dat", Text("words\t" + list.Length + "\n")),
			(file + "/dictionary.dat", Text(string.Join("\n", list) + "\n")), (file + "/lower-dictionary.dat", Text(string.Join("\n", list.Select(w => w.ToLowerInvariant())) + "\n")),
			(file + "/version.txt", v)]);
	}
	if (type != "generalDictionary") return null;
	// The look-up dictionary: index.db rows point into dictionary.dat, each entry AES-CBC encrypted with
	// the dictionary key and the dictionary id padded to 16 digits as IV, as DictionaryManager reads it.
	var db = Path.GetTempFileName();
	var dat = new MemoryStream();
	using (var aes = Aes.Create())
	using (var connection = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
	{
		aes.Key = Encoding.ASCII.GetBytes(DictionaryKey);
		connection.Open();
		var command = connection.CreateCommand();
		command.CommandText = "CREATE TABLE `index` (id INTEGER PRIMARY KEY, lemma TEXT, inflection TEXT, variation TEXT, pos TEXT, dictionary_id INTEGER, offset INTEGER, length INTEGER)";
		command.ExecuteNonQuery();
		command.CommandText = "INSERT INTO `index` VALUES ($id, $word, $word, '', '', $id, $offset, $length)";
		for (int id = 1; id <= list.Length; id++)
		{
			var entry = aes.EncryptCbc(Text($"<p><b>{list[id - 1]}</b>: entry {id} of the stand-in {file} dictionary.</p>"), Encoding.ASCII.GetBytes(id.ToString().PadLeft(16, '0')));
			command.Parameters.Clear();
			command.Parameters.AddWithValue("$id", id);
			command.Parameters.AddWithValue("$word", list[id - 1]);
			command.Parameters.AddWithValue("$offset", dat.Length);
			command.Parameters.AddWithValue("$length", entry.Length);
			command.ExecuteNonQuery();
			dat.Write(entry);
		}
	}
	var index = File.ReadAllBytes(db);
	File.Delete(db);
	return Zip([(file + "/index.db", index), (file + "/dictionary.dat", dat.ToArray()), (file + "/version.txt", v)]);
}

// Fixed entry times, so the same pack is the same bytes on every request and a resumed download fits.
static byte[] Zip(IEnumerable<(string Name, byte[] Data)> entries)
{
	var ms = new MemoryStream();
	using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
		foreach (var (name, data) in entries)
		{
			var entry = zip.CreateEntry(name);
			entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
			using var s = entry.Open();
			s.Write(data);
		}
	return ms.ToArray();
}

static byte[] Pdf(string[] lines)
{
	var content = "BT /F1 12 Tf 72 720 Td 16 TL " + string.Concat(lines.Select(l => "(" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T* ")) + "ET";
	string[] objects = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
		"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
		"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"];
	var pdf = new StringBuilder("%PDF-1.4\n");
	var offsets = objects.Select((o, i) => { var at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return at; }).ToList();
	var xref = pdf.Length;
	pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
	pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
	return Encoding.Latin1.GetBytes(pdf.ToString());
}

static string DocxBody(string[] lines) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
	+ string.Concat(lines.Select(l => "<w:p><w:r><w:t>" + SecurityElement.Escape(l) + "</w:t></w:r></w:p>")) + "</w:body></w:document>";

class Job
{
	public int Step, Rate;
	public string Text, Format;
	public bool Cancelled;
}

record Spelling(string Error, string Correct, bool WordStart, string Category);

partial class Program
{
	static readonly byte[] DocxTypes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
		+ "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
		+ "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
	static readonly byte[] DocxRels = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
		+ "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
}
