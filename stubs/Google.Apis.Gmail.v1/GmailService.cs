// Stand-in for Google's Gmail API client (Google.Apis.Gmail.v1), which NuGet does not serve
// here: only the members that BeldaRo calls, on the served Google.Apis request and batch code.
// The server is Google's unless the environment variable GMAIL_API_URL names another.
using System;
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1 {
    public class GmailService : BaseClientService {
        public GmailService(Initializer initializer) : base(initializer) {
            Users = new UsersResource(this);
        }

        public UsersResource Users { get; }

        public override string Name => "gmail";
        public override string BaseUri => BaseUriOverride ?? Environment.GetEnvironmentVariable("GMAIL_API_URL") ?? "https://gmail.googleapis.com/";
        public override string BasePath => "";
        public override string BatchUri => BaseUri + "batch/gmail/v1";
        public override IList<string> Features => new string[0];

        public static class Scope {
            public const string GmailReadonly = "https://www.googleapis.com/auth/gmail.readonly";
        }
    }

    public class UsersResource {
        public UsersResource(GmailService service) {
            Messages = new MessagesResource(service);
        }

        public MessagesResource Messages { get; }

        public class MessagesResource {
            readonly GmailService service;

            public MessagesResource(GmailService service) {
                this.service = service;
            }

            public ListRequest List(string userId) {
                return new ListRequest(service) { UserId = userId };
            }

            public GetRequest Get(string userId, string id) {
                return new GetRequest(service) { UserId = userId, Id = id };
            }

            public abstract class MessagesRequest<TResponse> : ClientServiceRequest<TResponse> {
                protected MessagesRequest(GmailService service) : base(service) { }

                [RequestParameter("userId", RequestParameterType.Path)]
                public string UserId { get; set; }

                public override string HttpMethod => "GET";

                protected void AddParameter(string name, string type) {
                    RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = type == "path" });
                }

                protected override void InitParameters() {
                    base.InitParameters();
                    AddParameter("userId", "path");
                }
            }

            public class ListRequest : MessagesRequest<Data.ListMessagesResponse> {
                public ListRequest(GmailService service) : base(service) {
                    InitParameters();
                }

                /// <summary>
                /// Gmail's list request also takes q, labelIds and includeSpamTrash; this stub
                /// offers only paging.
                /// </summary>
                [RequestParameter("maxResults", RequestParameterType.Query)]
                public long? MaxResults { get; set; }

                [RequestParameter("pageToken", RequestParameterType.Query)]
                public string PageToken { get; set; }

                public override string MethodName => "list";
                public override string RestPath => "gmail/v1/users/{userId}/messages";

                protected override void InitParameters() {
                    base.InitParameters();
                    AddParameter("maxResults", "query");
                    AddParameter("pageToken", "query");
                }
            }

            public class GetRequest : MessagesRequest<Data.Message> {
                public GetRequest(GmailService service) : base(service) {
                    InitParameters();
                }

                [RequestParameter("id", RequestParameterType.Path)]
                public string Id { get; set; }

                [RequestParameter("format", RequestParameterType.Query)]
                public FormatEnum? Format { get; set; }

                public enum FormatEnum {
                    /// <summary>
                    /// Gmail's client also has the Minimal, Full and Metadata formats; this stub
                    /// has only Raw.
                    /// </summary>
                    [StringValue("raw")] Raw
                }

                public override string MethodName => "get";
                public override string RestPath => "gmail/v1/users/{userId}/messages/{id}";

                protected override void InitParameters() {
                    base.InitParameters();
                    AddParameter("id", "path");
                    AddParameter("format", "query");
                }
            }
        }
    }
}

namespace Google.Apis.Gmail.v1.Data {
    public class ListMessagesResponse {
        [JsonProperty("messages")]
        public IList<Message> Messages { get; set; }

        [JsonProperty("nextPageToken")]
        public string NextPageToken { get; set; }
    }

    /// <summary>
    /// Gmail's message resource also carries threadId, labelIds, snippet, payload and more; this
    /// stub keeps only id and raw from a response.
    /// </summary>
    public class Message {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>The whole message in base64url, when asked for with format raw.</summary>
        [JsonProperty("raw")]
        public string Raw { get; set; }
    }
}
