/*
 * Keeps a set of pending upload paths and a set of completed ones, written to a JSON file after
 * every change and read back from it on construction. When a path is added, paths with the same
 * base name and a listed extension compete: the extension earlier in the list is kept and the
 * other path is dropped. A new path is also dropped if its base name has already completed with a
 * listed extension. Every access locks the JsonQueue instance, and the Uploader's background loop
 * takes paths from here and moves them to completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Newtonsoft.Json;

namespace BelbeRix
{
    class UploadQueue {
        private static readonly ILog log = LogManager.GetLogger(typeof(UploadQueue));

        /// <summary>
        /// Order sets preference: a lower index wins a conflict. Entries are matched against the
        /// lowercased extension.
        /// </summary>
        private readonly List<string> extensions;
        private readonly string filename;
        private readonly JsonQueue queue;

        public UploadQueue(String filename, List<string> extensions) {
            this.extensions = extensions;
            this.filename = filename;
            if (File.Exists(filename)) {
                // A missing file gives empty sets, and an existing file is parsed as JsonQueue.
                queue = JsonConvert.DeserializeObject<JsonQueue>(File.ReadAllText(filename));
            } else 
                queue = new JsonQueue();
        }

        public bool containsFile(String file) {

            lock (queue) {
                // Completed paths count as well, so a path already uploaded is not queued again.
                return queue.queue.Contains(file) || this.queue.completed.Contains(file);
            }
        }

        private int extensionPreference(String file) {
            // With extensions [a, b], "run.B" gives "b" and index 1. An unlisted extension gives
            // -1.
            String extension = file.Substring(file.LastIndexOf(".") + 1);
            int fileType = this.extensions.IndexOf(extension.ToLower());

			if (fileType < 0) log.Warn("Unknown extension: " + extension);

            return fileType;
        }

        public void addFileToQueue(String file) {

            lock (queue) {
                // A path with no dot makes Substring throw here, before the sets or the file
                // change.
                String base_name = file.Substring(0, file.LastIndexOf("."));
                List<String> conflict_files = new List<string>();
                // match on rootname
                foreach (String existing_file in queue.queue) {
                    if (existing_file.StartsWith(base_name)) {
                        foreach (String extension in this.extensions) {
                            if (existing_file.ToLower().Equals((base_name + "." + extension).ToLower())) {
                                conflict_files.Add(existing_file);
                                break;
                            }
                        }
                    }
                }
                this.queue.queue.Add(file);
                bool validfile = true;
                if (conflict_files.Count > 0) {
                    // With extensions [a, b]: adding x.a while x.b is queued gives 0 < 1, so x.b
                    // is removed. Adding x.b while x.a is queued gives 1 >= 0, so the new path is
                    // dropped. A tie keeps the existing path.
                    int fileMatch = extensionPreference(file);
                    
                    foreach (String fileConflict in conflict_files) {
                        int fileConflictMatch = extensionPreference(fileConflict);
                        if (fileMatch >= fileConflictMatch) {
                            log.Info("Removing " + file + " in favor of " + fileConflict);
                            queue.queue.Remove(file);
                            fileMatch = this.extensions.Count + 5; // remove any other checks due to having removed it already
                            validfile = false;
                        } else {
                            queue.queue.Remove(fileConflict);
                            log.Info("Removing " + fileConflict + " in favor of " + file);
                        }
                    }
                }

                if (validfile) {
                    conflict_files.Clear();
                    // The completed set is checked only when the new path survived the pending
                    // conflicts.
                    foreach (String completed_file in queue.completed) 
                    {
	                    if (!validfile) 
	                    {
		                    break;
	                    }

	                    if (completed_file.StartsWith(base_name)) 
	                    {
		                    foreach (String extension in this.extensions) 
		                    {
			                    if (completed_file.ToLower().Equals((base_name + "." + extension).ToLower())) 
			                    {
				                    log.Info("Removing " + file + " as we've already completed " + completed_file);
				                    validfile = false;
				                    queue.queue.Remove(file);
				                    break;
			                    }
		                    }
	                    }
                    }
                }

                // The state is written even when the new path was dropped.
                this.serialize();
            }
        }

        public void clearQueue()
        {
            lock (queue)
            {
                // Only pending paths are cleared; completed ones still block re-adding.
                queue.queue.Clear();
                this.serialize();
            }
        }

        public void removeFileFromQueue(String file) {

            lock (queue) {
                this.queue.queue.Remove(file);
                // Moving the path to completed is what keeps containsFile true for it afterwards.
                this.queue.completed.Add(file);
                this.serialize();
            }
        }

        public void pushToBack(String file) {
            lock (queue) {
                this.queue.queue.Remove(file);
                this.queue.queue.Add(file);
                this.serialize();
            }
        }

        public String getPathFromQueue() {
            lock (queue) {
                if (queue.queue.Count == 0) {
                    return null;
                }

                // Returns the first path the set enumerates; HashSet does not promise insertion
                // order.
                foreach (var val in this.queue.queue) {
                    return val;
                }

                return null;
            }
        }

        private void serialize() {
            lock (queue) {
                // lock is re-entrant, so methods that already hold it can call this.
                File.WriteAllText(this.filename, JsonConvert.SerializeObject(queue));
            }
        }

        public int queueLength()
        {
            lock (queue)
            {
                return this.queue.queue.Count;
            }
        }
    }

    class JsonQueue {
        /// <summary>
        /// Both public fields are what JsonConvert writes to and reads from the file.
        /// </summary>
        public HashSet<String> queue = new HashSet<string>();
        public HashSet<String> completed = new HashSet<string>();
    }
}
