/*
 * Checks that a value written by Save comes back from a later Load, with settings kept in a fresh
 * temporary folder.
 */
using System.IO;
using WriterApp;
using Xunit;

namespace Writer.Tests
{
    public class StartTests
    {
        [Fact]
        public void SettingsSurviveASaveAndLoad()
        {
            AppSettings.TestFolder = Path.Combine(Path.GetTempPath(), "wp-settings-" + System.Guid.NewGuid().ToString("N"));
            var settings = AppSettings.Load();
            settings.darkMode = true;
            settings.Save();
            Assert.True(AppSettings.Load().darkMode);
        }
    }
}
