/*
 * Backs up a Gmail mailbox to disk as .eml files, with one timestamped folder per run. RunAsync
 * signs in with a read-only scope and asks GetSyncMode whether to list every message id or only
 * those newer than the ids stored in BeldaRoConfigProvider. It then hands the chosen ids to
 * DownloadEmailsAsync. That method fetches raw messages in batches of 200 and writes each one
 * through MimeKit. After each batch succeeds, it appends that batch's newest ids to the stored
 * list, capped at 100, and the next incremental run scans the mailbox listing against that list.
 */
using Container;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using GoogleHelper;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BeldaRo {
    class BackupController : BackupControllerBase {
        #region private fields
        /// <summary>
        /// Full lists every message id in the mailbox; Inc stops listing at the first id already in
        /// the stored list.
        /// </summary>
        public enum SyncMode {
            Full = 0,
            Inc = 1
        };

        private string CredentialsResourceName = "BeldaRo.credentials.json";
        private string UserToAuthorize = "BeldaRo";
        private string ApplicationName = "BeldaRo";
        /// <summary>
        /// The credential is requested for reading mail only.
        /// </summary>
        private string[] Scopes = { GmailService.Scope.GmailReadonly };
        #endregion private fields

        public BackupController(BackupExceptionDetector customExceptionDetector) : base(customExceptionDetector) { }

        /// <summary>
        /// The per-run folder name comes from local time: four-digit year, full month name
        /// (culture-dependent), day, then hour, minute and second in 24-hour form, so runs started
        /// in different seconds get separate folders.
        /// </summary>
        string backupDirectoryNameFormat = "yyyy_MMMM_dd-HH_mm_ss";

        /// <summary>
        /// Wraps RunAsync only to log failures; the exception is always rethrown so the caller
        /// still sees it.
        /// </summary>
        public override async Task MakeBackupAsync() {
            try {
                await RunAsync();
            } catch (Exception ex) {
                Utils.Logger.Error("BackupController.MakeBackup: exception: {0}", ex.ToString());
                // This exception type carries the server response as ResponseString, which is
                // logged on its own line.
                if (ex is Google.GData.Client.GDataRequestException) {
                    Utils.Logger.Error("BackupController.MakeBackup: GDataRequestException ResponseString: {0}", ((Google.GData.Client.GDataRequestException)ex).ResponseString);
                }
                throw;
            }
        }

        /// <summary>
        /// The flow is credentials, Gmail service, sync mode, then id listing and download.
        /// GetSyncMode must run before the Inc branch reads LatestDownloadedMessageIds, because
        /// that getter throws when the list is unset and GetSyncMode is what seeds it from
        /// NewestMessageId.
        /// </summary>
        public async Task RunAsync() {
            Utils.Logger.Trace("BackupController.RunAsync begin");

            // get gmail credentials
            UserCredential credential = await GoogleHelper.GoogleHelper.GetCredentialsAsync(CredentialsResourceName, UserToAuthorize, Scopes);

            // Create Gmail API service.
            var service = new GmailService(new BaseClientService.Initializer() {
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName,
            });

            SyncMode syncMode = GetSyncMode();

            // "me" addresses the signed-in account; the same request object is reused for every
            // page by setting PageToken, and each page asks for up to 1000 ids.
            var request = service.Users.Messages.List("me");
            request.MaxResults = 1000;

            var listMessagesResponse = await request.ExecuteAsync();

            if (syncMode == SyncMode.Full) {
                var messageIds = new List<string>();

                // Pages are gathered until one is empty or has no next token; an empty mailbox
                // gives an empty id list, and DownloadEmailsAsync still creates the backup folder
                // for it.
                while (listMessagesResponse.Messages != null && listMessagesResponse.Messages.Count > 0) {
                    Utils.Logger.Trace("BackupController.RunAsync: extracted {0} messages", listMessagesResponse.Messages.Count);

                    messageIds.AddRange(listMessagesResponse.Messages.Select(m => m.Id));

                    if (listMessagesResponse.NextPageToken != null) {
                        request.PageToken = listMessagesResponse.NextPageToken;
                        listMessagesResponse = await request.ExecuteAsync();
                    } else {
                        Utils.Logger.Trace("BackupController.RunAsync: next page token is null");
                        break;
                    }
                }

                Utils.Logger.Trace("BackupController.RunAsync: total message ids: {0}", messageIds.Count);

                await DownloadEmailsAsync(service, messageIds);
            } else if (syncMode == SyncMode.Inc) {
                // GetSyncMode has made sure this list is non-empty before this branch runs.
                List<string> latestDownloadedMessageIds = BeldaRoConfigProvider.Instance.LatestDownloadedMessageIds;

                Utils.Logger.Trace("BackupController.RunAsync: latestDownloadedMessageIds count: {0}", latestDownloadedMessageIds.Count);

                var newMessageIds = new List<string>();

                while (listMessagesResponse.Messages != null && listMessagesResponse.Messages.Count > 0) {
                    Utils.Logger.Trace("BackupController.RunAsync: extracted {0} messages", listMessagesResponse.Messages.Count);

                    List<string> latestOnlineIds = listMessagesResponse.Messages.Select(m => m.Id).ToList();

                    bool latestDownloadedMessageIdFound = false;

                    // Each listed id, in listing order, is looked up in the stored list from its
                    // end backwards, and ids listed before the first match are new. Example: with
                    // stored ids x, y, z and a listing n1, n2, y, n1 and n2 go into newMessageIds,
                    // y matches at index 1, z is removed, and the shortened list is saved with one
                    // email logged as deleted.
                    foreach (var id in latestOnlineIds) {
                        for (int i = latestDownloadedMessageIds.Count - 1; i >= 0; i--) {
                            if (latestDownloadedMessageIds[i] == id) {
                                latestDownloadedMessageIdFound = true;

                                // A match on the last stored id means the stored list needs no
                                // trimming, so it is not saved again here.
                                if (i == latestDownloadedMessageIds.Count - 1) { // if last then just break
                                    break;
                                }

                                // new emails found
                                // we should remove all emails (not found in the index i) from latestDownloadedMessageIds
                                Utils.Logger.Trace("BackupController.RunAsync: {0} emails were deleted", (latestDownloadedMessageIds.Count - 1) - i);

                                latestDownloadedMessageIds.RemoveRange(i + 1, latestDownloadedMessageIds.Count - (i + 1));

                                Utils.Logger.Trace("BackupController.RunAsync: new ids count to save: {0}", latestDownloadedMessageIds.Count);
                                BeldaRoConfigProvider.Instance.LatestDownloadedMessageIds = latestDownloadedMessageIds;
                                break;
                            }
                        }

                        if (latestDownloadedMessageIdFound) {
                            break;
                        } else {
                            // this email is new, as it is not found in the latestDownloadedMessageIds
                            newMessageIds.Add(id);
                        }
                    }

                    // A match ends the scan and stops paging; if no page holds a match, every
                    // listed id counts as new, just as in a full sync.
                    if (latestDownloadedMessageIdFound) {
                        break;
                    } else {
                        if (listMessagesResponse.NextPageToken != null) {
                            request.PageToken = listMessagesResponse.NextPageToken;
                            listMessagesResponse = await request.ExecuteAsync();
                        } else {
                            Utils.Logger.Trace("BackupController.RunAsync: next page token is null");
                            break;
                        }

                    }
                }

                Utils.Logger.Trace("BackupController.RunAsync: detected {0} new messages", newMessageIds.Count);

                await DownloadEmailsAsync(service, newMessageIds);
            } else {
                throw new InvalidOperationException("BackupController.RunAsync: Unknown syncMode: " + syncMode);
            }

            Utils.Logger.Trace("BackupController.RunAsync end");
        }

        /// <summary>
        /// Reversing the caller's list in place puts the last-listed id first, so within each chunk
        /// the ids nearest the top of the listing come last and are the ones TakeLast keeps below.
        /// </summary>
        private async Task DownloadEmailsAsync(GmailService service, List<string> ids) {
            Utils.Logger.Trace("BackupController.DownloadEmailsAsync begin; ids count: {0}", ids.Count);

            ids.Reverse();

            string currentBackupDirectoryName = Path.Combine(settingsModel.BackupDestination, DateTime.Now.ToString(backupDirectoryNameFormat));
            if (!Directory.Exists(currentBackupDirectoryName)) {
                Directory.CreateDirectory(currentBackupDirectoryName);
            }

            Utils.Logger.Trace("BackupController.DownloadEmailsAsync: creating directory: {0}", currentBackupDirectoryName);

            // For example, 450 ids give chunks of 200, 200 and 50, and each chunk is sent as one
            // batch request.
            var chunks = ids.ChunkBy(200);

            Utils.Logger.Trace("BackupController.DownloadEmailsAsync: created {0} chunks", chunks.Count);

            int chunkCounter = 0;

            foreach (var chunk in chunks) {
                Utils.Logger.Trace("BackupController.DownloadEmailsAsync: batching chunk: {0}/{1}", chunkCounter, chunks.Count);

                BatchRequest batchRequest = new BatchRequest(service);

                foreach (var id in chunk) {
                    Utils.Logger.Trace("BackupController.DownloadEmailsAsync: batching request of email with id: {0}", id);

                    var r = service.Users.Messages.Get("me", id);
                    r.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Raw;

                    // The callback runs once per queued Get when the batch executes. Error and msg
                    // are checked separately, so a failed item with no message logs both its error
                    // and the null-message line.
                    batchRequest.Queue<Google.Apis.Gmail.v1.Data.Message>(r, (msg, error, i, httpResponseMessage) => {
                        Utils.Logger.Trace("BackupController.DownloadEmailsAsync: batch num {0} finished", i);
                        if (error != null) {
                            Utils.Logger.Error("BackupController.DownloadEmailsAsync: error code is {0}", error.Code);

                            if (error.Errors != null) {
                                Utils.Logger.Error("BackupController.DownloadEmailsAsync: error count is {0}", error.Errors.Count);
                            }

                            if (!String.IsNullOrEmpty(error.Message)) {
                                Utils.Logger.Error("BackupController.DownloadEmailsAsync: error message: {0}", error.Message);
                            }
                        }

                        if (msg != null) {
                            var base64EncodedValue = msg.Raw;
                            // Gmail's raw field uses the URL-safe Base64 alphabet; swapping '-'
                            // and '_' back to '+' and '/' lets Convert.FromBase64String decode it,
                            // after NUL characters at either end are trimmed.
                            base64EncodedValue = base64EncodedValue.Trim('\0').Replace('-', '+').Replace('_', '/');

                            byte[] bytes = Convert.FromBase64String(base64EncodedValue);

                            MimeParser mimeParser = new MimeParser(new MemoryStream(bytes), false);

                            MimeMessage mimeMessage = mimeParser.ParseMessage();

                            string messageSubject = String.Empty;

                            if (mimeMessage != null && mimeMessage.Subject != null) {
                                // The filtered subject becomes part of the file name; a missing
                                // subject leaves it empty.
                                messageSubject = RemoveSpecialCharacters(mimeMessage.Subject);
                            }

                            var subjectFilePath = Path.Combine(currentBackupDirectoryName, messageSubject);

                            try {
                                int maxFilePathLen = 230;

                                // This trims the subject so the folder and subject fit in 230
                                // characters, leaving room for "_", the id and ".eml". For
                                // example, a 250-character path loses 20 characters. If the folder
                                // path alone is longer than 230, the whole subject is dropped.
                                if (subjectFilePath.Length > maxFilePathLen) {
                                    var diff = subjectFilePath.Length - maxFilePathLen;
                                    messageSubject = messageSubject.Substring(0, Math.Max(0, messageSubject.Length - diff));
                                }

                                // The id suffix keeps messages with the same filtered subject from
                                // overwriting each other. For example, subject "Re: Hi!" becomes
                                // "ReHi", so the file is ReHi, an underscore, the id, then .eml;
                                // an empty subject gives an underscore, the id and .eml.
                                var emailToSaveFileName = messageSubject + "_" + id + ".eml";
                                var fullPathForSave = Path.Combine(currentBackupDirectoryName, emailToSaveFileName);

                                using (var fileStream = File.Create(fullPathForSave)) {
                                    mimeMessage.WriteTo(fileStream);
                                }

                                Utils.Logger.Trace("BackupController.DownloadEmailsAsync: saved parsed message to: {0}", fullPathForSave);
                            } catch (System.IO.PathTooLongException) {
                                Utils.Logger.Warn("BackupController.DownloadEmailsAsync: path too long");
                            }
                        } else {
                            Utils.Logger.Error("BackupController.DownloadEmailsAsync: msg is null!");
                        }
                    });
                }

                Utils.Logger.Trace("BackupController.DownloadEmailsAsync: count of batched requests: {0}", batchRequest.Count);

                Utils.Logger.Trace("BackupController.DownloadEmailsAsync: begin execution of batch request {0}/{1}", chunkCounter, chunks.Count);

                try {
                    // A failing batch is logged and rethrown, so this chunk's ids are not recorded
                    // as downloaded and the next run gets them again.
                    await batchRequest.ExecuteAsync();
                } catch (Exception ex) {
                    Utils.Logger.Warn("BackupController.DownloadEmailsAsync: exception: {0}", ex.ToString());
                    throw;
                }

                Utils.Logger.Trace("BackupController.DownloadEmailsAsync: end execution of batch request  {0}/{1}", chunkCounter, chunks.Count);

                // Ids are recorded only after the batch succeeds. The last 100 of this chunk,
                // which are nearest the top of the listing, are appended to the stored list, and
                // the result is capped at its last 100. Example: 80 stored ids plus 100 from a
                // 200-id chunk give 180, and the last 100 of those are saved.
                List<string> latestNDownloadedMessageIds = chunk.TakeLast(100).ToList();

                Utils.Logger.Trace("BackupController.DownloadEmailsAsync: latestNDownloadedMessageIds count: {0}", latestNDownloadedMessageIds.Count);

                List<string> latestDownloadedMessageIdsFromConfig = new List<string>();

                // In a full sync with nothing stored yet, this starts from an empty list.
                if (BeldaRoConfigProvider.Instance.LatestDownloadedMessageIds_IsSet()) {
                    latestDownloadedMessageIdsFromConfig = BeldaRoConfigProvider.Instance.LatestDownloadedMessageIds;
                }

                Utils.Logger.Trace("BackupController.DownloadEmailsAsync: latestDownloadedMessageIdsFromConfig count: {0}", latestDownloadedMessageIdsFromConfig.Count);

                latestDownloadedMessageIdsFromConfig.AddRange(latestNDownloadedMessageIds);

                List<string> latestDownloadedMessageIdsToSave = latestDownloadedMessageIdsFromConfig.TakeLast(100).ToList();

                Utils.Logger.Trace("BackupController.DownloadEmailsAsync: latestDownloadedMessageIdsToSave count: {0};", latestDownloadedMessageIdsToSave.Count);

                BeldaRoConfigProvider.Instance.LatestDownloadedMessageIds = latestDownloadedMessageIdsToSave;

                int secondsToSleep = 2;

                Utils.Logger.Trace("BackupController.DownloadEmailsAsync: sleeping for {0} seconds...", secondsToSleep);

                // Spaces out batch requests by two seconds, including after the last chunk.
                await Task.Delay(secondsToSleep * 1000);

                chunkCounter++;
            }

            Utils.Logger.Trace("BackupController.DownloadEmailsAsync end");
        }

        /// <summary>
        /// Drops every character that is not an ASCII letter, digit, '.' or '_', including spaces
        /// and non-Latin letters. A subject made only of such characters gives an empty string.
        /// </summary>
        private string RemoveSpecialCharacters(string str) {
            StringBuilder sb = new StringBuilder();

            foreach (char c in str) {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '_') {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        public override string GetOldestBackupFile() {
            return string.Empty;
        }

        /// <summary>
        /// The result is Inc when ids are stored. If no ids are stored, a stored NewestMessageId
        /// seeds the list with that single id, also gives Inc, and becomes the point the listing is
        /// scanned down to. Only with neither set is the result Full, and the seeding writes to
        /// config as a side effect.
        /// </summary>
        public SyncMode GetSyncMode() {
            SyncMode syncMode = SyncMode.Full;

            if (BeldaRoConfigProvider.Instance.LatestDownloadedMessageIds_IsSet()) {
                syncMode = SyncMode.Inc;
            } else {
                if (BeldaRoConfigProvider.Instance.NewestMessageId_IsSet()) {
                    BeldaRoConfigProvider.Instance.LatestDownloadedMessageIds = new List<string>() { BeldaRoConfigProvider.Instance.NewestMessageId };
                    syncMode = SyncMode.Inc;
                } else {
                    syncMode = SyncMode.Full;
                }
            }

            Utils.Logger.Trace("BackupController.GetSyncMode: {0}", syncMode);

            return syncMode;
        }
    }
}
