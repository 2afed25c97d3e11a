// Stand-in for Google's Gmail server, which can't be reached here. It serves a mailbox folder of
// .eml files on 127.0.0.1: a message's id is its file name without .eml, and the list runs
// newest first, by descending ordinal order of the ids. The folder is read at each request.
// Usage: GmailServer.exe <mailbox folder> <port> [page size]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GmailServer {
    public class GmailServer {
        readonly HttpListener listener = new HttpListener();
        readonly string mailboxFolder;
        readonly int pageSize;

        /// <summary>
        /// pageSize caps every list page, as Gmail's own limit of 500 does.
        /// </summary>
        public GmailServer(string mailboxFolder, int port, int pageSize = 500) {
            this.mailboxFolder = mailboxFolder;
            this.pageSize = pageSize;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        static void Main(string[] args) {
            var server = new GmailServer(args[0], int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 500);
            server.Start();
            Console.WriteLine("GmailServer: serving {0} on port {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start() {
            listener.Start();
            Task.Run(ServeAsync);
        }

        public void Stop() {
            listener.Close();
        }

        async Task ServeAsync() {
            while (true) {
                HttpListenerContext context;
                try {
                    context = await listener.GetContextAsync();
                } catch (Exception) {
                    return; // stopped
                }

                string path = context.Request.Url.AbsolutePath;
                string contentType = "application/json; charset=UTF-8";
                string body;
                // Gmail requires authorization, but this stub answers any request without checking
                // it. It also matches only the end of the path, so the user id in the path is
                // never checked.
                if (path.EndsWith("/messages") && context.Request.HttpMethod == "GET") {
                    body = List(context.Request.QueryString["maxResults"], context.Request.QueryString["pageToken"]);
                } else if (path.EndsWith("/batch/gmail/v1") && context.Request.HttpMethod == "POST") {
                    string boundary = "batch_" + Guid.NewGuid().ToString("N");
                    contentType = "multipart/mixed; boundary=" + boundary;
                    using (var reader = new StreamReader(context.Request.InputStream)) {
                        body = Batch(reader.ReadToEnd(), boundary);
                    }
                } else {
                    context.Response.StatusCode = 404;
                    body = Error(404, "Not found: " + path);
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        string List(string maxResults, string pageToken) {
            var ids = Directory.GetFiles(mailboxFolder, "*.eml").Select(Path.GetFileNameWithoutExtension)
                .OrderByDescending(id => id, StringComparer.Ordinal).ToList();
            // Here the page token is a plain decimal offset into the list, while Gmail's page
            // tokens are opaque strings. Each list entry carries only an id, without Gmail's
            // threadId, and the response has no resultSizeEstimate.
            int start = pageToken == null ? 0 : int.Parse(pageToken);
            int count = Math.Min(maxResults == null ? 100 : int.Parse(maxResults), pageSize);
            return JsonConvert.SerializeObject(new {
                messages = ids.Skip(start).Take(count).Select(id => new { id }),
                nextPageToken = start + count < ids.Count ? (start + count).ToString() : null
            }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Answers each "GET .../messages/{id}" part of a multipart/mixed batch, in order, with
        /// the raw message or a 404 error.
        /// </summary>
        string Batch(string request, string boundary) {
            var answer = new StringBuilder();
            foreach (Match get in Regex.Matches(request, @"^GET (\S+)", RegexOptions.Multiline)) {
                string id = Uri.UnescapeDataString(new Uri(get.Groups[1].Value).Segments.Last());
                string status = "200 OK";
                string json;
                try {
                    string raw = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(mailboxFolder, id + ".eml"))).Replace('+', '-').Replace('/', '_');
                    json = JsonConvert.SerializeObject(new { id, raw });
                } catch (IOException) {
                    status = "404 Not Found";
                    json = Error(404, "Requested entity was not found.");
                }
                answer.Append("--" + boundary + "\r\nContent-Type: application/http\r\n\r\n")
                    .Append("HTTP/1.1 " + status + "\r\nContent-Type: application/json; charset=UTF-8\r\n\r\n")
                    .Append(json + "\r\n");
            }
            return answer.Append("--" + boundary + "--\r\n").ToString();
        }

        static string Error(int code, string message) {
            return JsonConvert.SerializeObject(new { error = new { code, message, errors = new[] { new { message, domain = "global", reason = "notFound" } } } });
        }
    }
}
