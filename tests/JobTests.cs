using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// One test a job of the program, through the scene and frame loop of the start (example/),
/// against the stand-in Dify server started in-process.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Must equal the --key given to the server, or every request is refused with 401.
    /// </summary>
    const string Key = "test-key";
    static readonly string Url;
    static readonly HttpClient http = new HttpClient();
    /// <summary>
    /// A new id for each test instance, so conversations made by other tests on the shared server
    /// never show up in this test's lists.
    /// </summary>
    readonly string user = "u" + Guid.NewGuid().ToString("N")[..8];

    static JobTests()
    {
        // Saved agents and the log go under the current directory: a fresh one for each run.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        // Port 0 lets the system choose a free port. server.Urls gives the real address only after
        // StartAsync has finished, which is why that call is waited on first.
        var server = DifyServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--key", Key, "--name", "Test Agent" });
        server.StartAsync().Wait();
        Url = server.Urls.First() + "/v1";
    }

    /// <summary>
    /// Fills the three settings fields of a fresh scene and clicks Save. An empty userId leaves the
    /// scene on the settings panel with an error, as the test of empty fields relies on.
    /// </summary>
    static Player AddAgent(string userId, string key = Key)
    {
        var player = Player.Load();
        Do(player, $"type BaseURL {Url}", $"type ApiKey {key}", $"type UserId {userId}", "click Save");
        return player;
    }

    /// <summary>
    /// The line itself is the assertion message, so a failure names the command that was not
    /// understood or had no target.
    /// </summary>
    static void Do(Player player, params string[] lines)
    {
        foreach (var line in lines) Assert.True(player.Execute(line), line);
    }

    // Any object of the scene, shown or not.
    static T Get<T>(Player player, string name) where T : Component
    {
        // Objects() without arguments includes hidden objects, and this GetComponentInChildren
        // also reaches inactive children. For ConvItem_<id>, the first TextMeshProUGUI found depth
        // first is the one on Open/Name, the conversation's title.
        return player.Objects().First(o => o.go.name == name).go.GetComponentInChildren<T>();
    }

    static string[] Bubbles(Player player)
    {
        // Only visible message objects count. Each message prefab holds one child named Text, so
        // this gives one string per bubble, in order.
        return player.Objects(true).Where(o => o.path.StartsWith("MainPanel/ChatHistory/Content/") && o.go.name == "Text")
            .Select(o => o.go.GetComponent<TextMeshProUGUI>().text).ToArray();
    }

    // What the server holds, asked over its API.
    static JToken Call(HttpMethod method, string path, object body = null)
    {
        var request = new HttpRequestMessage(method, Url + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Key);
        if (body != null) request.Content = JsonContent.Create(body);
        // Sends synchronously and blocks on the body, so the test reads the server's state only
        // after the request has finished.
        return JToken.Parse(http.Send(request).Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// The server lists newest first, so index 0 is the conversation made most recently for this
    /// user.
    /// </summary>
    JArray Conversations() => (JArray)Call(HttpMethod.Get, $"/conversations?user={user}")["data"];

    /// <summary>
    /// The child's working directory is the given folder, so its saved agents and log live there
    /// and a second run in the same folder sees the first run's data. Reading stdout starts before
    /// input is written, so a full pipe cannot stall the child. Closing stdin makes ReadLine return
    /// null, which ends the command loop in Main.
    /// </summary>
    static (string output, bool exited) RunStart(string folder, string input, bool closeInput)
    {
        var start = new ProcessStartInfo("dotnet", new[] { "exec", Path.Combine(AppContext.BaseDirectory, "example.dll") })
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Flush();
        if (closeInput) process.StandardInput.Close();
        // Gives up after 60 seconds and kills the child; exited tells the caller whether it ended
        // by itself.
        bool exited = process.WaitForExit(60000);
        if (!exited) process.Kill();
        return (output.Result, exited);
    }

    [Fact]
    public void AddAgent_StoresItUnderTheAppsNameAndOpensItsConversations()
    {
        // Made before the agent exists, so the list must come from the server when the agent
        // opens, not from this session.
        Call(HttpMethod.Post, "/chat-messages", new { inputs = new { }, query = "earlier", conversation_id = "", user });
        var player = AddAgent(user);

        var agent = AgentManager.Instance.GetSavedAgents().Last();
        var dropdown = Get<TMP_Dropdown>(player, "Agent");
        Assert.Equal(("Test Agent", user, Key), (agent.name, agent.userId, agent.apiKey));
        Assert.Equal($"Test Agent ({agent.id})", dropdown.options[dropdown.value].text);
        Assert.Null(player.Find("LoginPanel"));
        // Index 0 is the only conversation of this user, the one named after its first query,
        // earlier.
        Assert.Equal("earlier", Get<TextMeshProUGUI>(player, $"ConvItem_{Conversations()[0]["id"]}").text);
    }

    [Fact]
    public void AddAgent_EmptyFieldOrRefusedKeyStoresNothing()
    {
        int saved = AgentManager.Instance.GetSavedAgents().Count;
        // With UserId left empty, Save stops at the empty-field check before any request is sent.
        var player = AddAgent("");
        Assert.Equal("输入信息不能为空!", Get<TextMeshProUGUI>(player, "ErrorPrompt").text);

        Do(player, "type UserId bob", "type ApiKey wrong", "click Save");
        Assert.Equal("输入信息不正确，无法获取智能体!", Get<TextMeshProUGUI>(player, "ErrorPrompt").text);
        Assert.Equal(saved, AgentManager.Instance.GetSavedAgents().Count);
        Assert.NotNull(player.Find("LoginPanel"));
        // The client's failed request is in the log.
        Assert.Contains("[Error]: Dify GET /info failed: 401", File.ReadLines(Path.Combine(Application.streamingAssetsPath, "log", "log.txt")).Last());

        // Where the log folder cannot be made, the refusal is still shown.
        string folder = Directory.CreateTempSubdirectory().FullName;
        // A file at the StreamingAssets path means no log folder can be created beneath it.
        File.WriteAllText(Path.Combine(folder, "StreamingAssets"), "");
        Assert.Contains("ErrorPrompt: 输入信息不正确", RunStart(folder, $"type BaseURL {Url}\ntype ApiKey wrong\ntype UserId bob\nclick Save\n", true).output);
    }

    [Fact]
    public void EditAgent_LoadsItsFieldsAndStoresChecked()
    {
        var player = AddAgent(user);
        // The selected option of the agent just saved.
        int index = Get<TMP_Dropdown>(player, "Agent").value;
        // Picking option 0 and then the agent again forces a change of value, since the dropdown
        // raises onValueChanged only when the index differs; this reloads the agent's fields.
        Do(player, "click Reselect", "pick Agent 0", $"pick Agent {index}");
        Assert.Equal(user, Get<TMP_InputField>(player, "UserId").text);
        Assert.True(Get<Button>(player, "DeleteAgent").interactable);

        Do(player, "type ApiKey wrong", "click Save");
        Assert.Equal("输入信息不正确，无法获取智能体!", Get<TextMeshProUGUI>(player, "ErrorPrompt").text);
        Do(player, $"type ApiKey {Key}", "type UserId edited", "click Save");
        // This takes dropdown option i to be saved agent i - 1, with option 0 being the one
        // selected after a deletion.
        Assert.Equal("edited", AgentManager.Instance.GetSavedAgents()[index - 1].userId);
        Assert.NotNull(player.Find("MainPanel"));
    }

    [Fact]
    public void DeleteAgent_RemovesItAndSelectsTheAddOption()
    {
        var player = AddAgent(user);
        string id = AgentManager.Instance.GetSavedAgents().Last().id;
        Do(player, "click Reselect", "click DeleteAgent");

        var dropdown = Get<TMP_Dropdown>(player, "Agent");
        Assert.DoesNotContain(AgentManager.Instance.GetSavedAgents(), a => a.id == id);
        Assert.DoesNotContain(dropdown.options, o => o.text.Contains(id));
        Assert.Equal((0, ""), (dropdown.value, Get<TMP_InputField>(player, "UserId").text));
    }

    [Fact]
    public void SavedAgents_ComeBackOnTheNextStart()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        RunStart(folder, $"type BaseURL {Url}\ntype ApiKey {Key}\ntype UserId bob\nclick Save\n", true);
        // The second run gets no commands and only prints its first screen. The pattern wants
        // option 1 with a 36-character id and preceded only by spaces, that is, not marked with *.
        Assert.Matches(@"\n +1 Test Agent \([0-9a-f-]{36}\)\n", RunStart(folder, "", true).output);
    }

    [Fact]
    public void Chat_ShowsBothBubblesAndContinuesTheNewConversation()
    {
        var player = AddAgent(user);
        Do(player, "type Message hello there", "click Send");
        string id = (string)Conversations().Single()["id"];
        Assert.Equal(new[] { $"{user}:hello there", "AI:Echo: hello there" }, Bubbles(player));
        Assert.Equal("hello there", Get<TextMeshProUGUI>(player, "Header").text);
        Assert.NotNull(player.Find($"ConvItem_{id}"));

        // Split on the first two spaces leaves a single space as the text. That blank send adds no
        // bubble, so the four bubbles are hello there, its echo, again, and its echo; the server
        // likewise holds two messages.
        Do(player, "type Message  ", "enter Message", "type Message again", "enter Message");
        Assert.Equal(4, Bubbles(player).Length);
        Assert.Equal(2, Call(HttpMethod.Get, $"/messages?user={user}&conversation_id={id}")["data"].Count());
    }

    [Fact]
    public void OpenConversation_ShowsItsNameAndHistory()
    {
        var player = AddAgent(user);
        // Both messages go to the same conversation. NewChat then leaves it, so opening it must
        // load the history from the server.
        Do(player, "type Message first", "click Send", "type Message second", "click Send", "click NewChat");
        Do(player, $"click ConvItem_{Conversations()[0]["id"]}/Open");
        Assert.Equal("first", Get<TextMeshProUGUI>(player, "Header").text);
        Assert.Equal(new[] { $"{user}:first", "AI:Echo: first", $"{user}:second", "AI:Echo: second" }, Bubbles(player));
    }

    [Fact]
    public void NewChat_ClearsTheChatAndStartsAnotherConversation()
    {
        var player = AddAgent(user);
        // The draft is typed but never sent, so NewChat must also empty the message field.
        Do(player, "type Message one", "click Send", "type Message draft", "click NewChat");
        Assert.Equal(("New Chat", ""), (Get<TextMeshProUGUI>(player, "Header").text, Get<TMP_InputField>(player, "Message").text));
        Assert.Empty(Bubbles(player));

        Do(player, "type Message two", "click Send");
        // two after NewChat: the first conversation plus the one started after NewChat.
        Assert.Equal(2, Conversations().Count);
    }

    [Fact]
    public void RenameConversation_ConfirmRenamesBlankOrCancelOnlyClose()
    {
        var player = AddAgent(user);
        Do(player, "type Message hi", "click Send", "click Rename");
        Assert.Equal("hi", Get<TMP_InputField>(player, "RenameInput").text);
        Do(player, "type RenameInput Renamed", "click Confirm");
        string id = (string)Conversations().Single()["id"];
        Assert.Equal("Renamed", (string)Conversations()[0]["name"]);
        Assert.Equal(("Renamed", "Renamed"), (Get<TextMeshProUGUI>(player, "Header").text, Get<TextMeshProUGUI>(player, $"ConvItem_{id}").text));
        Assert.Null(player.Find("RenamePopup"));

        // A one-space name counts as blank: Confirm closes the popup without renaming, which the
        // check after Cancel confirms.
        Do(player, "click Rename", "type RenameInput  ", "click Confirm");
        Assert.Null(player.Find("RenamePopup"));
        Do(player, "click Rename", "click Cancel");
        Assert.Null(player.Find("RenamePopup"));
        Assert.Equal("Renamed", (string)Conversations()[0]["name"]);
    }

    [Fact]
    public void DeleteConversation_RemovesItAndResetsTheOpenChat()
    {
        var player = AddAgent(user);
        Do(player, "type Message bye", "click Send");
        string id = (string)Conversations().Single()["id"];
        // Find matches on the end of the path, so this reaches the Delete button under the
        // conversation's item.
        Do(player, $"click ConvItem_{id}/Delete");
        Assert.Empty(Conversations());
        Assert.Null(player.Find($"ConvItem_{id}"));
        Assert.Equal("New Chat", Get<TextMeshProUGUI>(player, "Header").text);
        Assert.Empty(Bubbles(player));
    }

    [Fact]
    public void ReselectAgent_ShowsTheSettingsPanel()
    {
        var player = AddAgent(user);
        Do(player, "click Reselect");
        Assert.NotNull(player.Find("LoginPanel"));
        Assert.Null(player.Find("MainPanel"));
    }

    [Fact]
    public void Exit_QuitsTheProgram()
    {
        // Stdin stays open, so the child can only end through Exit: Application.Quit sets the quit
        // flag and the loop in Main stops before reading again.
        Assert.True(RunStart(Directory.CreateTempSubdirectory().FullName, "click Exit\n", false).exited);
    }

    [Fact]
    public void CustomLogger_AppendsTimestampedLevelLines()
    {
        CustomLogger.LogWarning("disk almost full");
        string last = File.ReadLines(Path.Combine(Application.streamingAssetsPath, "log", "log.txt")).Last();
        // Each line is a bracketed local timestamp to the second, then the bracketed level, a
        // colon and the message.
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \[Warning\]: disk almost full$", last);
    }
}
