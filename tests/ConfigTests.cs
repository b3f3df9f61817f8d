/*
 * Tests Config and Logging against real files. Each Config test goes through saved, which applies
 * changes to one Config, saves it, and reads the result back through a new instance, so every
 * assertion checks what reached storage. Random Guid values and keys keep the tests from passing
 * on data left by earlier runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Xunit;

namespace BelbeRix.Tests {
    public class ConfigTests {
        /// <summary>
        /// The returned Config is not the one that was changed, so only saved values can show up in
        /// it.
        /// </summary>
        private static Config saved(Action<Config> change) {
            var config = new Config();
            change(config);
            config.Save();
            return new Config();
        }

        [Fact]
        public void SettingsSurviveARestart() {
            var value = Guid.NewGuid().ToString();
            var config = saved(c => {
                c.Set("first", value);
                c.Set("second", "2");
            });
            Assert.Equal(value, config.Get("first", null));
            Assert.Equal("2", config.Get("second", null));
            // The Guid suffix makes the key one that no earlier run set, so only the default can
            // come back.
            Assert.Equal("none", config.Get("unknown" + value, "none"));
        }

        [Fact]
        public void AShorterSectionReplacesALongerOne() {
            // Three entries are saved first, so the one-entry save must remove the last two rather
            // than overwrite only the first.
            saved(c => c.SetSection("ext", new List<string> { "fit", "tcx", "gpx" }));
            var config = saved(c => c.SetSection("ext", new List<string> { "fit" }));
            Assert.Equal(new[] { "fit" }, config.GetSection("ext"));
            Assert.Empty(config.GetSection("unknown"));
        }

        [Fact]
        public void ADeletedSettingGivesTheDefault() {
            saved(c => c.Set("gone", "here"));
            Assert.Equal("none", saved(c => c.Delete("gone")).Get("gone", "none"));
        }

        [Fact]
        public void TheFileHoldsNoValueInPlainText() {
            var value = Guid.NewGuid().ToString();
            Assert.Equal(value, saved(c => c.Set("secret", value)).Get("secret", null));
            // Every user.config under local application data is searched, because the test does
            // not know which folder Config picks.
            var files = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "user.config", SearchOption.AllDirectories);
            Assert.NotEmpty(files);
            Assert.All(files, f => Assert.DoesNotContain(value, File.ReadAllText(f)));
        }

        [Fact]
        public void LoggingWritesToTheApplicationLog() {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Logging.initialize(path, "test");
            var line = Guid.NewGuid().ToString();
            LogManager.GetLogger(typeof(ConfigTests)).Info(line);
            // FileShare.ReadWrite lets the log be read even while another handle still holds it
            // open for writing.
            using (var reader = new StreamReader(new FileStream(Path.Combine(path, "Logs", "test.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                Assert.Contains(line, reader.ReadToEnd());
            }
        }
    }
}
