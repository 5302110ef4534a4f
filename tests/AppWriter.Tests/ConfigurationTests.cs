/*
 * Checks that both configuration kinds give back, from a fresh instance, the values written
 * through IConfiguration. SetValues writes a fixed set of values and AssertValues expects exactly
 * those back, so the two must be changed together. The user kind keeps its values in the
 * application settings of the assembly that holds SettingsConfiguration. The portable kind keeps
 * them in a settings.json inside the folder it is given, and an unreadable copy of that file is
 * deleted so the configuration starts empty.
 */
using System;
using ApplicationSettingsBase = System.Configuration.ApplicationSettingsBase;
using System.IO;
using System.Windows;
using AppWriter.Core;
using AppWriter.GarveTec_API;
using Xunit;

namespace AppWriter.Tests
{
	public class ConfigurationTests
	{
		private static void SetValues(IConfiguration configuration)
		{
			configuration.SessionId = "session-1";
			configuration.ProfileName = "da-DK";
			configuration.UserInfo = new UserInfo("user", "Name", "user@example.org", "da-DK");
			configuration.UpdateRemindDate = new DateTime(2030, 5, 6, 7, 8, 9);
			configuration.IsToolbarDocked = true;
			configuration.ToolbarLocation = new Point(12.5, 34);
			configuration.ShowPredictionsAtCaret = true;
			configuration.PredictionsLocation = new Point(-5, 600);
		}

		private static void AssertValues(IConfiguration configuration)
		{
			Assert.Equal("session-1", configuration.SessionId);
			Assert.Equal("da-DK", configuration.ProfileName);
			Assert.Equal("user@example.org", configuration.UserInfo.Email);
			Assert.Equal(new DateTime(2030, 5, 6, 7, 8, 9), configuration.UpdateRemindDate);
			Assert.True(configuration.IsToolbarDocked);
			Assert.Equal(new Point(12.5, 34), configuration.ToolbarLocation);
			Assert.True(configuration.ShowPredictionsAtCaret);
			// SetValues never sets ReadPredictions, so this checks that it comes back false after
			// the values above are stored and read again.
			Assert.False(configuration.ReadPredictions);
			Assert.Equal(new Point(-5, 600), configuration.PredictionsLocation);
		}

		[Fact]
		public void UserConfigurationKeepsWhatIsSetAcrossANewInstance()
		{
			// The settings object is fetched by reflection from the static Default property of the
			// assembly's Settings type, so that the test can Reload and Reset it directly.
			var settings = (ApplicationSettingsBase)typeof(SettingsConfiguration).Assembly.GetType("AppWriter.Properties.Settings").GetProperty("Default").GetValue(null);
			try
			{
				ConfigurationManager.InstantiateConfiguration(ConfigurationManager.ConfigurationType.User);
				SetValues(ConfigurationManager.Configuration);
				// Saves a profile list whose single key matches the ProfileName set above; that
				// key list is checked after the reload.
				new Profiles { { "da-DK", new Profile() } }.Save();

				// Forget what is in memory: the new instance reads the saved user settings.
				settings.Reload();
				// Instantiating again after Reload makes the manager build a new configuration
				// from what was stored, not from the values still held in memory.
				ConfigurationManager.InstantiateConfiguration(ConfigurationManager.ConfigurationType.User);

				AssertValues(ConfigurationManager.Configuration);
				Assert.Equal(new[] { "da-DK" }, ConfigurationManager.Configuration.Profiles.Keys);
			}
			finally
			{
				// Leave no session behind for other tests.
				settings.Reset();
			}
		}

		[Fact]
		public void PortableConfigurationKeepsWhatIsSetAcrossANewInstance()
		{
			// A folder named by a fresh GUID keeps each run apart; it is deleted with all its
			// contents in finally.
			var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			try
			{
				// Two separate instances over one folder: the second can show the values only if
				// the first one wrote them to disk.
				SetValues(new PortableConfiguration(directory));

				AssertValues(new PortableConfiguration(directory));
			}
			finally
			{
				Directory.Delete(directory, true);
			}
		}

		[Fact]
		public void PortableConfigurationDeletesAnUnreadableFileAndStartsEmpty()
		{
			var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			try
			{
				File.WriteAllText(Path.Combine(directory, "settings.json"), "{ not json");

				var configuration = new PortableConfiguration(directory);

				Assert.False(File.Exists(Path.Combine(directory, "settings.json")));
				// Once the file is dropped, the empty configuration gives an empty SessionId and a
				// null UserInfo.
				Assert.Equal("", configuration.SessionId);
				Assert.Null(configuration.UserInfo);
			}
			finally
			{
				Directory.Delete(directory, true);
			}
		}
	}
}
