// Stand-in for a Dify app's service API (not Dify): the six requests that src/DifyAPIService.cs
// makes, served under /v1 and kept in memory. No language model: the answer echoes the query.
// dotnet run --project stubs/DifyServer -- --urls http://127.0.0.1:5001 [--key app-test] [--name "Echo Agent"]
using Microsoft.AspNetCore.Mvc;

public static class DifyServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        string key = app.Configuration["key"] ?? "app-test", name = app.Configuration["name"] ?? "Echo Agent";
        var conversations = new List<Conversation>(); // newest last

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + key)
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(new { code = "unauthorized", message = "Access token is invalid", status = 401 });
                return;
            }
            await next();
        });

        Conversation Find(string id, string user) => conversations.Find(c => c.id == id && c.user == user);
        IResult Locked(Func<IResult> handle)
        {
            lock (conversations) return handle();
        }
        IResult NotFound() => Results.NotFound(new { code = "not_found", message = "Conversation Not Exists.", status = 404 });
        long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        var v1 = app.MapGroup("/v1");
        v1.MapGet("/info", () => new { name, description = "Stand-in app that echoes each query", tags = new string[0] });

        v1.MapPost("/chat-messages", (ChatRequest request) => Locked(() =>
        {
            Conversation conversation;
            if (string.IsNullOrEmpty(request.conversation_id))
            {
                // Named after the start of its first query.
                string title = request.query.Length > 20 ? request.query[..20] : request.query;
                conversations.Add(conversation = new Conversation { id = Guid.NewGuid().ToString(), name = title, user = request.user, created_at = Now() });
            }
            else if ((conversation = Find(request.conversation_id, request.user)) == null) return NotFound();
            var message = new Message(Guid.NewGuid().ToString(), conversation.id, request.query, "Echo: " + request.query, Now());
            conversation.messages.Add(message);
            return Results.Ok(new { @event = "message", message_id = message.id, message.conversation_id, message.answer, message.created_at });
        }));

        v1.MapGet("/conversations", (string user, string last_id, int? limit) => Locked(() =>
        {
            // Orders by creation, newest first, so a new message does not move its conversation
            // up. Dify orders by last update unless asked otherwise.
            var list = Enumerable.Reverse(conversations).Where(c => c.user == user).ToList();
            int start = string.IsNullOrEmpty(last_id) ? 0 : list.FindIndex(c => c.id == last_id) + 1;
            var page = list.Skip(start).Take(limit ?? 20).ToList();
            return Results.Ok(new { limit = limit ?? 20, has_more = start + page.Count < list.Count, data = page });
        }));

        v1.MapGet("/messages", (string user, string conversation_id) => Locked(() =>
        {
            var conversation = Find(conversation_id, user);
            // Returns every message and reports has_more false whatever their number, where Dify
            // pages them, 20 by default.
            return conversation == null ? NotFound() : Results.Ok(new { limit = 20, has_more = false, data = conversation.messages.ToList() });
        }));

        v1.MapPost("/conversations/{id}/name", (string id, RenameRequest request) => Locked(() =>
        {
            var conversation = Find(id, request.user);
            if (conversation == null) return NotFound();
            conversation.name = request.name;
            return Results.Ok(conversation);
        }));

        v1.MapDelete("/conversations/{id}", (string id, [FromBody] UserRequest request) => Locked(() =>
        {
            var conversation = Find(id, request.user);
            if (conversation == null) return NotFound();
            conversations.Remove(conversation);
            return Results.Ok(new { result = "success" });
        }));
        return app;
    }

    public record ChatRequest(string query, string conversation_id, string user, Dictionary<string, object> inputs);
    public record RenameRequest(string name, string user);
    public record UserRequest(string user);
    public record Message(string id, string conversation_id, string query, string answer, long created_at);

    public class Conversation
    {
        public string id { get; set; }
        public string name { get; set; }
        public long created_at { get; set; }
        [System.Text.Json.Serialization.JsonIgnore] public string user;
        [System.Text.Json.Serialization.JsonIgnore] public List<Message> messages = new List<Message>();
    }
}
