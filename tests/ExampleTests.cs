/*
 * Runs the example shell script as a child process against a temporary folder that holds one
 * queued file, plus a free port. It reads standard output until an "Uploaded" line appears,
 * keeping earlier lines so activity writes can be counted. A blank line on standard input then
 * lets the script exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelbeRix.Tests {
    public class ExampleTests {
        [Fact]
        public void TheReadmeCommandSyncsAndUploadsAQueuedFile() {
            // A new GUID folder for each run keeps repeated or parallel runs from sharing a queue
            // file.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var file = Path.Combine(folder, "run.fit");
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, "run");
            File.WriteAllText(Path.Combine(folder, "upload-queue.json"), new JObject { ["queue"] = new JArray(file) }.ToString());
            // The working directory climbs four levels from the test binary folder to the
            // repository root, so the relative script path resolves.
            var start = new ProcessStartInfo("bash", "examples/run.sh \"" + folder + "\" " + Stand.FreePort()) {
                WorkingDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..")),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(start)) {
                var lines = new List<string>();
                // Reading runs on a task so the wait below can time out instead of blocking
                // forever on ReadLine.
                var uploaded = Task.Run(() => {
                    string line;
                    // The loop stops at end of stream (null) or at the first Uploaded line, which
                    // is returned rather than added to lines.
                    while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Uploaded")) {
                        lines.Add(line);
                    }

                    return line;
                });
                // The newline is written even after a timeout, so the process can still exit
                // before the asserts run.
                var done = uploaded.Wait(180000);
                process.StandardInput.WriteLine();
                Assert.True(process.WaitForExit(60000));
                Assert.True(done);
                Assert.Equal(4, lines.Count(line => line.StartsWith("Writing Activity")));
                Assert.StartsWith("Uploaded " + file + " as upload", uploaded.Result);
            }
        }
    }
}
