/*
 * Feeds an Uploader with files whose extensions match a given list. A recursive scan of the
 * directory tree first enqueues existing matches. A FileSystemWatcher on the top directory then
 * enqueues each matching file whose last-write time changes, once per event. stop only makes later
 * events be ignored, while Dispose releases the watcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace BelbeRix {
    public class FileWatcher : IDisposable {
        private readonly Uploader uploader;

        /// <summary>
        /// Stored lowercased and without a dot, e.g. "fit", so the same entry serves both the scan
        /// pattern "*.fit" and the event check.
        /// </summary>
        private readonly List<string> extensions = new List<string>();

        private readonly FileSystemWatcher watcher;

        private bool running = true;
        private static readonly ILog log = LogManager.GetLogger(typeof(FileWatcher));

        public FileWatcher(Uploader uploader, string path, IEnumerable<string> extensions) {
            this.uploader = uploader;
            foreach (var extension in extensions) {
                this.extensions.Add(extension.ToLower());
            }

            log.Info("Starting initial scan of " + path + "; queue size: " + uploader.queueLength());
            // The scan runs inside the constructor, so construction blocks until every existing
            // match is enqueued, and only afterwards does the watcher start.
            doInitialScan(path);
            log.Info("Completed initial scan of " + path + "; queue size: " + uploader.queueLength());

            watcher = new FileSystemWatcher();
            watcher.Path = path;
            // Only last-write changes raise events, and IncludeSubdirectories keeps its default of
            // false, so only the top directory is watched, unlike the recursive scan.
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.Filter = "*.*";
            watcher.Changed += OnChanged;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Each try/catch level logs and moves on, so one unreadable file, pattern or folder
        /// doesn't stop the rest of the tree being scanned.
        /// </summary>
        private void doInitialScan(string path) {
            foreach (var extension in extensions) {
                try {
                    foreach (var file in Directory.EnumerateFiles(path, "*." + extension)) {
                        try {
                            uploader.enqueue(file);
                        } catch (Exception e) {
                            log.Warn("Unable to enqueue " + extension, e);
                        }
                    }
                } catch (Exception e) {
                    log.Warn("Unable to enqueue (extension) " + extension, e);
                }
            }

            try {
                foreach (var dir in Directory.EnumerateDirectories(path)) {
                    try {
                        doInitialScan(dir);
                    } catch (Exception e) {
                        log.Warn("Unable to scan " + dir, e);
                    }
                }
            } catch (Exception e) {
                log.Warn("Unable to scan sub of " + path, e);
            }
        }

        // Define the event handlers.
        private void OnChanged(object source, FileSystemEventArgs e) {
            var path = e.FullPath;
            if (!running) {
                return;
            }

            if (path.LastIndexOf(".") == -1) {
                log.Debug("Skipping " + path + " as it has no extension");
                return;
            }

            // The extension is whatever follows the last dot in the full path, e.g.
            // "C:\in\Run.FIT" gives "fit".
            var ext = path.ToLower().Substring(path.LastIndexOf(".") + 1);
            if (extensions.Contains(ext)) {
                log.Debug("Adding " + path + " to the queue");
                uploader.enqueue(path);
            } else {
                log.Debug("Skipping " + path + " as it doesn't match a known extension: " + ext);
            }
        }

        /// <summary>
        /// This only gates OnChanged; the watcher keeps raising events until Dispose.
        /// </summary>
        public void stop() {
            running = false;
        }

        public void Dispose() {
            watcher.Dispose();
        }
    }
}
