using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using AppWriter.Core;
using AppWriter.Exceptions;
using AppWriter.GarveTec_API;
using AppWriter.Helpers;
using AppWriter.Login;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ConfigurationManager = AppWriter.Core.ConfigurationManager;

namespace AppWriter.Tests
{
	/// <summary>
	/// The service as MainWindow creates it, against the services stand-in (scripts/stand-ins.sh), which
	/// refuses every sign-in and licence: the tests behind it set a session id themselves.
	/// </summary>
	public class ServiceTests : IDisposable
	{
		private readonly AppWriterService _service;

		public ServiceTests()
		{
			UseEmptyUserConfiguration();
			_service = new AppWriterService(false, false);
		}

		public void Dispose()
		{
			_service.Close();
			UseEmptyUserConfiguration();
		}

		/// <summary>The user configuration MainWindow instantiates, emptied; a machine id, as the program always has one after its first reply.</summary>
		internal static void UseEmptyUserConfiguration()
		{
			var settings = (ApplicationSettingsBase)typeof(SettingsConfiguration).Assembly.GetType("AppWriter.Properties.Settings").GetProperty("Default").GetValue(null);
			try
			{
				settings.Reset();
			}
			catch (ConfigurationErrorsException e)
			{
				// As SettingsConfiguration does at the program's start: an unreadable user configuration is dropped.
				File.Delete(e.Filename);
				settings.Reload();
				settings.Reset();
			}
			ConfigurationManager.InstantiateConfiguration(ConfigurationManager.ConfigurationType.User);
			ConfigurationManager.Configuration.MachineId = "test-machine";
		}

		[Fact]
		public void SignInAndLicencesAreRefused()
		{
			var loggedIn = false;
			var failures = new List<string>();
			_service.LoggedIn += (sender, e) => loggedIn = true;
			_service.LoginFailed += (sender, e) => failures.Add(e.ErrorCode);

			Assert.True(_service.HasInternetConnection);
			Assert.False(_service.AutoLogin());

			_service.Login("someone", "wrong password");
			Assert.Equal(new[] { "USER_LOGIN_FAILED" }, failures);
			// The user name window marks the password of a name that is taken, else the name.
			Assert.False(_service.UsernameAvailable("someone"));
			Assert.True(_service.UsernameAvailable("abc"));

			var refused = Assert.ThrowsAny<Exception>(() => _service.ActivateSolmerixLicense("AAAA-BBBB-CCCC"));
			Assert.Equal("LICENSE_LICENSE_KEY_INVALID", refused.Message);
			Assert.True(string.IsNullOrEmpty(ConfigurationManager.Configuration.ApiKey));

			// A stored session whose user has no licence: the licence check refuses it and drops the session.
			ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
			Assert.Equal("NO_LICENSE", Assert.Throws<LicenseValidationException>(() => _service.AutoLogin()).Message);
			Assert.True(string.IsNullOrEmpty(ConfigurationManager.Configuration.SessionId));

			Assert.False(loggedIn);
			Assert.False(_service.IsLoggedIn);
			Assert.IsType<EmptyUserInfo>(_service.UserInfo);
		}

		/// <summary>The pages the login window gives the browser after a browser sign-in.</summary>
		private class HtmlResponse : IHtmlResponse
		{
			public string GetLoginSuccessHtml(string cultureName) => "signed in";
			public string GetLoginFailureHtml(string cultureName, string errorCode) => "refused: " + errorCode;
		}

		/// <summary>
		/// Starts a browser sign-in as the login window does; the failures it reports come in the collection.
		/// Mono here finds xdg-open but never runs it, so Process.Start throws and the test is the browser.
		/// </summary>
		private BlockingCollection<string> StartBrowserSignIn(double loginTimeout)
		{
			var failures = new BlockingCollection<string>();
			_service.LoginFailed += (sender, e) => failures.Add(e.ErrorCode);
			try
			{
				_service.BrowserLoginManager.Login(ThirdPartyLoginProvider.Google, new HtmlResponse(), loginTimeout);
			}
			catch (Win32Exception)
			{
			}
			return failures;
		}

		[Fact]
		public void TheBrowserSignInsCallbackCarriesTheRefusal()
		{
			// The test, as the browser, opens the sign-in page with the local callback.
			var failures = StartBrowserSignIn(60000);
			var listener = (HttpListener)typeof(BrowserLoginManager).GetField("_httpListener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_service.BrowserLoginManager);
			var parameters = new JObject { { "provider", "Google" }, { "redirect", listener.Prefixes.First() + "login" }, { "direct", true } };
			string page;
			using (var browser = new WebClient())
			{
				page = browser.DownloadString(AppWriterService.APPWRITER_SCHEME + "://services." + AppWriterService.APPWRITER_HOST
					+ "/user/getOpenIdLoginUrl?parameters=" + Uri.EscapeDataString(parameters.ToString(Formatting.None)) + "&application=appwriter_windows");
			}

			Assert.Equal("refused: LICENSE_NO_LICENSE_AVAILABLE", page);
			Assert.True(failures.TryTake(out var errorCode, 5000));
			Assert.Equal("BROWSER_LOGIN_UNEXPECTED", errorCode);
			Assert.False(_service.IsLoggedIn);
		}

		[Fact]
		public void AnUnfinishedBrowserSignInTimesOutOnce()
		{
			var failures = StartBrowserSignIn(200);

			Assert.True(failures.TryTake(out var errorCode, 5000));
			Assert.Equal("BROWSER_LOGIN_TIMEOUT", errorCode);
			Assert.False(failures.TryTake(out errorCode, 1000));
		}

		[Fact]
		public void AForgottenUserNameOrPasswordIsSentFor_AndAMissingOrWrongAddressRefused()
		{
			_service.ForgotUsernameOrPassword("user@appwriter.test", "da-DK");

			// The codes the login window matches its messages on.
			Assert.Equal("USER_EMAIL_NOT_SET", Assert.ThrowsAny<Exception>(() => _service.ForgotUsernameOrPassword("", "da-DK")).Message);
			Assert.Equal("USER_EMAIL_INVALID", Assert.ThrowsAny<Exception>(() => _service.ForgotUsernameOrPassword("user", "da-DK")).Message);
		}

		[Fact]
		public void LogoutEndsTheSession()
		{
			// Behind the sign-in: a session and a user the test sets itself, as a sign-in does.
			ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
			typeof(AppWriterService).GetMethod("SignIn", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(_service, new object[] { new UserInfo("user", "User", "user@appwriter.test", "da-DK"), true });
			LoggedOutEventArgs loggedOut = null;
			_service.LoggedOut += (sender, e) => loggedOut = e;

			_service.Logout();

			// The server's answer: no third-party logout page for this sign-in.
			Assert.Equal("", loggedOut.ThirdPartyLogoutUrl);
			Assert.False(_service.IsLoggedIn);
			Assert.IsType<EmptyUserInfo>(_service.UserInfo);
			Assert.True(string.IsNullOrEmpty(ConfigurationManager.Configuration.SessionId));
		}

		[Fact]
		public void AFailedRequestTellsALostConnectionAndReconnectARegainedOne()
		{
			ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
			var changes = new List<bool>();
			_service.InternetConnectionStatusChanged += (sender, e) => changes.Add(_service.HasInternetConnection);
			var proxy = WebRequest.DefaultWebProxy;
			try
			{
				// The way to the server is cut: requests go through a proxy that is not there.
				WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
				Assert.Throws<WebException>(() => _service.UpdateProfiles());
				Assert.Throws<NoInternetConnectionException>(() => _service.UpdateProfiles());
				_service.Reconnect();
			}
			finally
			{
				WebRequest.DefaultWebProxy = proxy;
			}
			// As the reconnect window, once the way is back.
			_service.Reconnect();
			_service.Reconnect();

			Assert.Equal(new[] { false, true }, changes);
		}

		[Fact]
		public void BehindTheSignInProfilesSettingsAndOcrReachTheServer()
		{
			ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
			var profileChanges = 0;
			_service.ProfileChanged += (sender, e) => profileChanges++;

			_service.CreateProfile("da-DK");
			_service.ChangeProfile("da-DK");

			Assert.Equal(1, profileChanges);
			Assert.Equal("da-DK", ConfigurationManager.Configuration.ProfileName);
			Assert.True(_service.IsProfileAvailable("da-DK"));
			Assert.False(_service.IsProfileAvailable("en-GB"));
			Assert.Equal("da_mads", _service.Profile.ReaderVoice);

			_service.SetHighlightType(HighlightType.Sentence);

			Assert.Equal(HighlightType.Sentence, _service.ApiRequests.GetProfile("da-DK").HighlightType);
			Assert.Equal(HighlightType.Sentence, ConfigurationManager.Configuration.Profiles["da-DK"].HighlightType);

			// As the OCR window: the user's pages, then a small file recognised into a PDF.
			_service.GetOCRRequests();
			Assert.True(_service.UserInfo.OCRRequests.Used < _service.UserInfo.OCRRequests.Total);
			var input = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
			var output = Path.ChangeExtension(input, ".pdf");
			File.WriteAllBytes(input, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
			try
			{
				_service.OCRForSingleFile("da-DK", input, output, "pdf", OCRProvider.ABBYY);
				Assert.StartsWith("%PDF-", File.ReadAllText(output));
			}
			finally
			{
				File.Delete(input);
				File.Delete(output);
			}
		}

		[Fact]
		public void APdfJobAsTheOcrWindowRunsIt_IsDoneDownloadedAndRemoved_OrCancelledAsAborted()
		{
			ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
			var api = _service.ApiRequests;
			var input = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
			var output = Path.ChangeExtension(input, ".ocr");
			File.WriteAllText(input, "%PDF-1.4\n%%EOF\n");
			try
			{
				var fileId = api.StartOcrPdf(input, "da-DK", new List<int>());
				var statuses = new List<string>();
				do
				{
					statuses.Add(api.GetOcrPdfStatus(fileId));
				}
				while (statuses[statuses.Count - 1] != "DONE" && statuses.Count < 10);
				Assert.Equal(new[] { "QUEUED", "OCR_50", "DONE" }, statuses);
				api.GetOcrPdf(fileId, output);
				Assert.StartsWith("%PDF-", File.ReadAllText(output));
				api.RemoveOcrPdf(fileId);
				Assert.Equal("OCR_FILE_NOT_FOUND", Assert.ThrowsAny<Exception>(() => api.GetOcrPdfStatus(fileId)).Message);

				// The window's Cancel: the job ends ABORTED, and there is nothing to download.
				fileId = api.StartOcrPdf(input, "da-DK", new List<int>());
				api.CancelOcrPdf(fileId);
				Assert.Equal("ABORTED", api.GetOcrPdfStatus(fileId));
				Assert.Equal("OCR_FILE_NOT_FOUND", Assert.ThrowsAny<Exception>(() => api.GetOcrPdf(fileId, output)).Message);
			}
			finally
			{
				File.Delete(input);
				File.Delete(output);
			}
		}

		[Fact]
		public void SpeechToText_GetsItsTokenBehindTheSignIn_ThenOpensTheRecognizerStream()
		{
			// As SpeechToTextWindow: the token, then the stream, then the microphone, which is not here
			// (no WASAPI under Mono), so the session ends there, past the token and the stream.
			ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
			var session = _service.SttManager.StreamingRecognizeAsync("da-DK", result => { });

			var error = Assert.Throws<AggregateException>(() => session.Wait(20000)).InnerException;
			Assert.IsNotAssignableFrom<System.Net.WebSockets.WebSocketException>(error);
			Assert.Contains("WasapiCapture", error.ToString());
		}

		[Fact]
		public void AnExpiredSessionReachesInvalidSessionIdError()
		{
			ConfigurationManager.Configuration.SessionId = "expired-" + Guid.NewGuid();
			var invalidSession = false;
			_service.InvalidSessionIdError += (sender, e) => invalidSession = true;

			Assert.Throws<InvalidSessionIdException>(() => _service.UpdateProfiles());

			Assert.True(invalidSession);
			Assert.True(string.IsNullOrEmpty(ConfigurationManager.Configuration.SessionId));
			Assert.True(_service.HasInternetConnection);
		}

		[Fact]
		public void TheUpdateCheckComparesWithTheServersVersion()
		{
			Assert.True(VersionControl.IsNewVersionAvailable("0.9"));
			Assert.False(VersionControl.IsNewVersionAvailable("1.0.0.0"));
		}
	}
}
