using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using log4net;
using Newtonsoft.Json;

namespace BelbeRix {
	/// <summary>
	/// Uploads queued files one at a time on a background thread that never exits. Because the
	/// thread is a background thread, it does not keep the process alive.
	/// </summary>
	public class Uploader {
		public event UploadedFile uploadedFile;
		private static readonly ILog log = LogManager.GetLogger(typeof(Uploader));

		private ClientToken clientToken;
		private readonly string baseUrl;
		private readonly UploadQueue queue;
		private readonly RefreshToken refreshToken;

		public Uploader(SelveVelAPI api, string queueFile, ClientToken clientToken, RefreshToken refreshToken, string baseUrl, List<string> extensions) {
			// The token is kept up to date from the API. The field is also replaced on a 401
			// response in sendFile.
			api.TokenChanged += tokenChanged;
			this.queue = new UploadQueue(queueFile, extensions);
			this.clientToken = clientToken;
			this.baseUrl = baseUrl;
			this.refreshToken = refreshToken;
			Thread thr = new Thread(uploader)
			{
				IsBackground = true
			};
			thr.Start();
		}

		private bool tokenChanged(ClientToken token) {
			this.clientToken = token;
			return true;
		}

		public void enqueue(String path) {
			// Paths already queued or already completed are ignored, so a file is never uploaded
			// twice through this method.
			if (queue.containsFile(path)) {
				return;
			}

			queue.addFileToQueue(path);
		}

        public int queueLength()
        {
            return queue.queueLength();
        }

        public void clearQueue()
        {
            queue.clearQueue();
        }

		private void uploader() {
			while (true) {
				try {
					// Until a token exists, the thread polls every 300000 ms, which is 5 minutes.
					if (clientToken.AccessToken.Length == 0) {
						log.Info("No token yet available; sleeping for 5 minutes");
						Thread.Sleep(300000);
						continue;
					}
					// The path stays queued while its upload is in progress. It is removed only
					// after the attempt.
					String file = queue.getPathFromQueue();
					if (file == null) {
						log.Info("No file yet available; sleeping for 5 minutes");
						Thread.Sleep(300000);
						continue;
					}

					if (File.Exists(file)) {
						try {
                            log.Info("Starting processing " + file);
                            String id = sendFile(file);
                            log.Info("Finished processing " + file + "; id: " + id);
                            // The event fires only when the server returned an id.
                            if (uploadedFile != null && id != null) {
                                uploadedFile(file, id);
                            }
                        } catch (Exception e) {
							// The file stays queued for the next look, 5 minutes on, and is not
							// moved to completed.
							log.Warn("Failed uploading " + file + "; sleeping for 5 minutes", e);
							queue.pushToBack(file);
							Thread.Sleep(300000);
							continue;
						}
					} else {
                        log.Info("Not processing file because it no longer exists: " + file);
                    }
					// This runs after a success or a missing file. Each such path is moved to
					// completed.
					queue.removeFileFromQueue(file);
				} catch (Exception e) {
					log.Warn("Unknown exception uploading file", e);
				}
			}
		}

		/// <summary>
		/// Posts the file as multipart form data. It returns the server's id, or null if the JSON
		/// reply has an "error" key. A 401 refreshes the token and sends the file once more.
		/// </summary>
		private String sendFile(String filename, bool refreshed = false) {
		    try
		    {
		        WebServiceFormData data = new WebServiceFormData();
		        data.addFile("filename", File.ReadAllBytes(filename), "application/octet-stream", filename);
		    

		        Dictionary<String, List<String>> headers = new Dictionary<String, List<String>>();
		        headers.Add("Authorization", new List<String>(new String[] { "Bearer " + clientToken.AccessToken }));
		        

		        String response = WebServiceQuery.makePostRequest(baseUrl + "/notebook/upload?json", data.toByteArray(), data.getContentTypeHeaderValue(), headers);
                
                Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);
                if (dict.ContainsKey("error")) {
                    log.Error("Received an error uploading the content: " + response);
                    return null;
                }

                return dict["id"];
		    }
		    catch (WebServiceQueryException e)
		    {
		        if (e.getResponseCode() == 401 && !refreshed)
		        {
                    //request a new token and try that
                    log.Info("Refreshing token");
                    // On a first 401, the token is refreshed and the upload is sent again with
                    // the new token.
                    this.clientToken = refreshToken.refresh(clientToken);
		            return sendFile(filename, true);
		        }

		        // Any other web failure, and a 401 after the refresh, is passed up to the upload
		        // loop.
		        throw;
		    }
		}
	}
}
