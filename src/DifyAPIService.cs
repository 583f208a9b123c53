/*
 * Talks to a Dify app's service API over HTTP. Each public method builds a path, with query values
 * escaped, and an optional body, then hands both to the generic SendAsync. SendAsync adds the
 * bearer key, sends the body as JSON and turns the reply into one of the small data classes at the
 * end of the file. baseURL, apiKey and userId are read on every call, so changing them on the
 * component changes the next request. A bad URL, an error status and unreadable JSON all end in
 * the same catch, so the caller only ever sees a result or null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace Dify
{
    /// <summary>
    /// Client of a Dify app's service API at baseURL. Every call returns null when the request
    /// fails; the failure goes to the console and to CustomLogger.
    /// </summary>
    public class DifyAPIService : MonoBehaviour
    {
        /// <summary>
        /// Must be the API root. SendAsync trims trailing slashes and appends paths such as /info
        /// straight after it. A null value makes every call fail and return null.
        /// </summary>
        public string baseURL; // e.g. http://127.0.0.1:5001/v1
        public string apiKey = "YOUR_DEFAULT_API_KEY";
        public string userId;

        /// <summary>
        /// One client is shared by every instance and every call. The key is set on each request,
        /// not on the client's default headers, so instances holding different keys can share it.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public Task<AgentInfo> GetAgentInfoAsync()
        {
            return SendAsync<AgentInfo>(HttpMethod.Get, "/info", null);
        }

        public Task<ConversationList> GetConversationsAsync(string lastId, int limit)
        {
            // A null lastId is escaped as an empty string, so the query carries last_id= with
            // nothing after it; limit is passed on unchecked.
            return SendAsync<ConversationList>(HttpMethod.Get, $"/conversations?user={Escape(userId)}&last_id={Escape(lastId)}&limit={limit}", null);
        }

        /// <summary>
        /// Blocking mode; an empty conversation id starts a new conversation.
        /// </summary>
        public Task<ChatResponse> SendMessageAsync(string query, string conversationId, Dictionary<string, object> inputs)
        {
            // Newtonsoft writes the anonymous object's member names as JSON keys, so they are
            // spelled as the API expects. A null conversationId goes out as an empty string, which
            // starts a new conversation.
            var body = new
            {
                inputs = inputs ?? new Dictionary<string, object>(),
                query,
                response_mode = "blocking",
                conversation_id = conversationId ?? "",
                user = userId,
            };
            return SendAsync<ChatResponse>(HttpMethod.Post, "/chat-messages", body);
        }

        public Task<MessageList> GetConversationMessagesAsync(string conversationId)
        {
            return SendAsync<MessageList>(HttpMethod.Get, $"/messages?user={Escape(userId)}&conversation_id={Escape(conversationId)}", null);
        }

        public Task<ConversationData> RenameConversationAsync(string conversationId, string name)
        {
            return SendAsync<ConversationData>(HttpMethod.Post, $"/conversations/{Escape(conversationId)}/name", new { name, user = userId });
        }

        public Task<DeleteResult> DeleteConversationAsync(string conversationId)
        {
            // This DELETE carries the user in a JSON body rather than in the query.
            return SendAsync<DeleteResult>(HttpMethod.Delete, $"/conversations/{Escape(conversationId)}", new { user = userId });
        }

        private static string Escape(string value) => Uri.EscapeDataString(value ?? "");

        /// <summary>
        /// The class constraint is what lets a failed call return null for any result type.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body) where T : class
        {
            try
            {
                using (var request = new HttpRequestMessage(method, baseURL.TrimEnd('/') + path))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    if (body != null)
                    {
                        request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    }
                    using (var response = await client.SendAsync(request))
                    {
                        string text = await response.Content.ReadAsStringAsync();
                        // The body is read before the status is checked so that the error can
                        // carry it. For example, a refused key gives the message 401 followed by
                        // the server's JSON, and the log line then starts with Dify GET /info
                        // failed: 401.
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new HttpRequestException($"{(int)response.StatusCode} {text}");
                        }
                        // Unknown JSON keys are ignored and missing ones leave fields at their
                        // defaults; an empty body gives null.
                        return JsonConvert.DeserializeObject<T>(text);
                    }
                }
            }
            catch (Exception ex)
            {
                string error = $"Dify {method} {path} failed: {ex.Message}";
                Debug.LogError(error);
                CustomLogger.LogError(error);
                return null;
            }
        }
    }

    /// <summary>
    /// Field names are the API's JSON keys as they stand, for example conversation_id, since no
    /// name mapping is declared.
    /// </summary>
    public class AgentInfo
    {
        public string name;
    }

    public class ConversationData
    {
        public string id;
        public string name;
    }

    public class ConversationList
    {
        public List<ConversationData> data;
    }

    public class ChatResponse
    {
        public string conversation_id;
        public string answer;
        public long created_at; // Unix 秒
    }

    public class MessageData
    {
        public string query;
        public string answer;
        public long created_at;
    }

    public class MessageList
    {
        public List<MessageData> data;
    }

    public class DeleteResult
    {
        public string result;
    }
}
