using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AppWriter.GarveTec_API;
using AppWriter.GarveTec_API.TTS;
using Xunit;
using ConfigurationManager = AppWriter.Core.ConfigurationManager;

namespace AppWriter.Tests
{
	/// <summary>
	/// The API client's jobs behind the sign-in, against the services stand-in, with a session id set
	/// here. (Sign-in, licences, profiles, OCR and session expiry go through the service: ServiceTests.)
	/// </summary>
	public class ApiTests : IDisposable
	{
		private readonly ApiRequests _api;

		public ApiTests()
		{
			ServiceTests.UseEmptyUserConfiguration();
			ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
			_api = new ApiRequests();
		}

		public void Dispose()
		{
			ServiceTests.UseEmptyUserConfiguration();
		}

		[Fact]
		public void PredictionsComeForAPrefixFromTheServiceEndpoint()
		{
			var endpoint = _api.GetPredictionEndpoint();
			var errorTypes = new ErrorTypes { new ErrorType("r", "wr", true, true) };

			var result = _api.GetPredictions(endpoint.Url, "I like to r", "en-GB", errorTypes);

			Assert.Equal(PredictionApi.WordPrediction, endpoint.Api);
			Assert.Contains(result.SpeechModelPredictions, p => p.Word == "read" && !p.IsSpellCorrected);
			Assert.Contains(result.SpeechModelPredictions, p => p.Word == "write" && p.IsSpellCorrected && p.ErrorTypes.Single().Correct == "wr");
			Assert.All(result.SpeechModelPredictions, p => Assert.True(p.Word.StartsWith("r") || p.Word.StartsWith("wr")));
		}

		[Fact]
		public void PredictionStatsGoThroughOneAfterAnother()
		{
			// As InsertPrediction sends them: an insertion's statistics, then its key presses, then the next
			// insertion's. A request whose response is left unread keeps its connection, and the third waits.
			var result = new PredictionResult("I like to r");
			result.GlossaryPredictions.Add("read");
			var sent = Task.Run(() =>
			{
				_api.SendWordPredictionStats(result.Text, "en-GB", result, PredictionType.Glossary, 0, false);
				_api.SendKeyPressStats(new List<long> { 1000, 1150, 1400 });
				_api.SendWordPredictionStats(result.Text, "en-GB", result, PredictionType.Glossary, 0, false);
			});

			Assert.True(sent.Wait(30000));
		}

		[Fact]
		public void ATtsJobReachesDoneAndItsFileDownloads()
		{
			var job = _api.StartTtsJob("en_gb_amy", "Save this text as an audio file.", 100, new List<string>());
			var statuses = new List<TtsJobStatus>();
			do
			{
				statuses.Add(_api.GetTtsJobStatus(job.JobKey));
			}
			while (statuses.Last() != TtsJobStatus.Done && statuses.Count < 20);

			Assert.Equal(TtsJobStatus.Done, statuses.Last());
			Assert.Contains(TtsJobStatus.Synthesizing, statuses);
			// As the audio file window fetches it: a plain download, no session.
			var mp3 = new WebClient().DownloadData(job.DownloadUrl);
			Assert.True(mp3.Length > 1000);
			Assert.Equal(new byte[] { 0xFF, 0xFB }, mp3.Take(2));
		}
	}
}
