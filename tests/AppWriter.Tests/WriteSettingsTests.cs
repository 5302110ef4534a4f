/*
 * Checks that toggling word and glossary predictions and setting how letters are read reach two
 * places: the profile the API requests return and the profile kept in the local configuration.
 * Each test starts and ends with an empty user configuration. A random session id is set before
 * the profile calls.
 */
using System;
using AppWriter.GarveTec_API;
using Xunit;
using ConfigurationManager = AppWriter.Core.ConfigurationManager;

namespace AppWriter.Tests
{
    /// <summary>
    /// The write settings menu's profile settings, against the services stand-in (behind the sign-in:
    /// the test sets a session id itself).
    /// </summary>
    public class WriteSettingsTests : IDisposable
    {
        private readonly AppWriterService _service;

        public WriteSettingsTests()
        {
            ServiceTests.UseEmptyUserConfiguration();
            _service = new AppWriterService(false, false);
        }

        public void Dispose()
        {
            _service.Close();
            // Resetting again after Close keeps the changed da-DK profile and the session id out
            // of later tests.
            ServiceTests.UseEmptyUserConfiguration();
        }

        [Fact]
        public void WriteSettingsReachTheServerProfileAndTheLocalCopy()
        {
            ConfigurationManager.Configuration.SessionId = Guid.NewGuid().ToString();
            _service.CreateProfile("da-DK");
            _service.ChangeProfile("da-DK");
            // The starting values are read first, so each assertion only needs the toggle to have
            // flipped them, whatever the defaults are.
            var wordPredictions = _service.Profile.WordPredictions;
            var glossaryPredictions = _service.Profile.GlossaryPredictions;

            _service.ToggleWordPredictions();
            _service.ToggleGlossaryPredictions();
            _service.SetReadLetters(ReadLettersType.Sound);

            // The same three checks run against the profile fetched from the server and the local
            // copy.
            foreach (var profile in new[] { _service.ApiRequests.GetProfile("da-DK"), ConfigurationManager.Configuration.Profiles["da-DK"] })
            {
                Assert.Equal(!wordPredictions, profile.WordPredictions);
                Assert.Equal(!glossaryPredictions, profile.GlossaryPredictions);
                Assert.Equal(ReadLettersType.Sound, profile.ReadLetters);
            }
        }
    }
}
