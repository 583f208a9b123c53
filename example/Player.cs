// Does Unity's part for the scripts in src/: builds the scene that the scene file would hold,
// calls Start, runs the frame loop on one main thread, takes typed commands as input and prints
// the active objects as the screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Dify;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Player
{
    public readonly List<GameObject> roots = new List<GameObject>();
    private readonly MainThreadContext context = new MainThreadContext();

    public static void Main()
    {
        var player = Load();
        bool quit = false;
        Application.quitting += () => quit = true;
        Console.WriteLine(player.Screen());
        string line;
        while (!quit && (line = Console.ReadLine()) != null)
        {
            Console.WriteLine(player.Execute(line) ? player.Screen() : $"? {line}\n  type <object> <text> | click <object> | pick <object> <index> | enter <object>");
        }
    }

    /// <summary>
    /// Builds the scene, sets ChatUIManager's fields as the inspector would, and calls Start.
    /// </summary>
    public static Player Load()
    {
        var player = new Player();
        var manager = player.Root("ChatUIManager").AddComponent<ChatUIManager>();
        manager.apiService = player.Root("DifyAPIService").AddComponent<DifyAPIService>();

        var login = player.Root("LoginPanel");
        manager.loginPanel = login;
        manager.selectAgent = Add<TMP_Dropdown>("Agent", login);
        manager.baseURLInputField = Add<TMP_InputField>("BaseURL", login);
        manager.apiKeyInputField = Add<TMP_InputField>("ApiKey", login);
        manager.userIdInputField = Add<TMP_InputField>("UserId", login);
        manager.errorPrompt = Add<TextMeshProUGUI>("ErrorPrompt", login);
        manager.saveSettingsButton = Add<Button>("Save", login);
        manager.deleteAgentButton = Add<Button>("DeleteAgent", login);
        manager.exitProjectButton = Add<Button>("Exit", login);

        var main = player.Root("MainPanel");
        manager.mainPanel = main;
        manager.newChatButton = Add<Button>("NewChat", main);
        manager.conversationListContent = Add<RectTransform>("Conversations", main);
        manager.currentConversationNameText = Add<TextMeshProUGUI>("Header", main);
        manager.currentConversationNameText.text = "New Chat";
        manager.renameConversationButton = Add<Button>("Rename", main);
        manager.reselectButton = Add<Button>("Reselect", main);
        manager.chatHistoryScrollRect = Add<ScrollRect>("ChatHistory", main);
        manager.chatHistoryContent = Add<RectTransform>("Content", manager.chatHistoryScrollRect.gameObject);
        manager.messageInputField = Add<TMP_InputField>("Message", main);
        manager.sendMessageButton = Add<Button>("Send", main);

        var popup = player.Root("RenamePopup");
        manager.renamePopupPanel = popup;
        manager.renameInputField = Add<TMP_InputField>("RenameInput", popup);
        manager.confirmRenameButton = Add<Button>("Confirm", popup);
        manager.cancelRenameButton = Add<Button>("Cancel", popup);

        // Prefabs are assets, not part of the scene.
        var item = new GameObject("ConversationItem");
        Add<TextMeshProUGUI>("Name", Add<Button>("Open", item).gameObject);
        Add<Button>("Delete", item);
        manager.conversationItemPrefab = item;
        manager.userMessagePrefab = new GameObject("UserMessage");
        Add<TextMeshProUGUI>("Text", manager.userMessagePrefab);
        manager.aiMessagePrefab = new GameObject("AIMessage");
        Add<TextMeshProUGUI>("Text", manager.aiMessagePrefab);

        player.Run(() =>
        {
            foreach (var behaviour in player.Objects().Select(o => o.go.GetComponent<MonoBehaviour>()).Where(b => b != null))
            {
                behaviour.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
        });
        return player;
    }

    private GameObject Root(string name)
    {
        var go = new GameObject(name);
        roots.Add(go);
        return go;
    }

    private static T Add<T>(string name, GameObject parent) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    /// <summary>
    /// Runs one input on the main thread, then its queued continuations until no async void
    /// handler is pending.
    /// </summary>
    public void Run(Action input)
    {
        SynchronizationContext.SetSynchronizationContext(context);
        input();
        context.RunUntilIdle(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Every object with its path, depth first; only active ones unless asked.
    /// </summary>
    public IEnumerable<(GameObject go, string path, int depth)> Objects(bool activeOnly = false)
    {
        IEnumerable<(GameObject, string, int)> Walk(GameObject go, string path, int depth)
        {
            if (activeOnly && !go.activeSelf) yield break;
            yield return (go, path, depth);
            foreach (Transform child in go.transform)
            {
                foreach (var o in Walk(child.gameObject, path + "/" + child.gameObject.name, depth + 1)) yield return o;
            }
        }
        return roots.SelectMany(r => Walk(r, r.name, 0));
    }

    /// <summary>
    /// The active object named so, or whose path ends so.
    /// </summary>
    public GameObject Find(string name)
    {
        return Objects(true).FirstOrDefault(o => o.path == name || o.path.EndsWith("/" + name)).go;
    }

    /// <summary>
    /// type &lt;object&gt; &lt;text&gt;, click &lt;object&gt;, pick &lt;object&gt; &lt;index&gt;, enter &lt;object&gt;.
    /// False when the command or its object is not known.
    /// </summary>
    public bool Execute(string line)
    {
        var words = line.Split(' ', 3);
        var go = words.Length > 1 ? Find(words[1]) : null;
        string rest = words.Length > 2 ? words[2] : "";
        Action input = null;
        if (go == null) return false;
        if (words[0] == "type" && go.GetComponent<TMP_InputField>() is TMP_InputField field) input = () => field.text = rest;
        if (words[0] == "enter" && go.GetComponent<TMP_InputField>() is TMP_InputField submitted) input = () => submitted.onSubmit.Invoke(submitted.text);
        if (words[0] == "click" && go.GetComponent<Button>() is Button button && button.interactable) input = button.onClick.Invoke;
        if (words[0] == "pick" && go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown && int.TryParse(rest, out int index)) input = () => dropdown.value = index;
        if (input == null) return false;
        Run(input);
        return true;
    }

    /// <summary>
    /// The active objects, one a line, with texts, field values, options and buttons.
    /// </summary>
    public string Screen()
    {
        var screen = new StringBuilder();
        foreach (var (go, path, depth) in Objects(true))
        {
            screen.Append(new string(' ', 2 * depth)).Append(go.name);
            if (go.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text) screen.Append($": {text.text}");
            if (go.GetComponent<TMP_InputField>() is TMP_InputField field) screen.Append($" [{field.text}]");
            if (go.GetComponent<Button>() is Button button) screen.Append(button.interactable ? " (button)" : " (button, disabled)");
            if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
            {
                screen.Append(string.Concat(dropdown.options.Select((o, i) => $"\n{new string(' ', 2 * depth + 2)}{(i == dropdown.value ? "*" : " ")}{i} {o.text}")));
            }
            screen.AppendLine();
        }
        return screen.ToString();
    }
}

/// <summary>
/// Unity's main-thread SynchronizationContext: continuations are queued and run by the frame
/// loop, and async void handlers are counted while they are pending.
/// </summary>
public class MainThreadContext : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
    private int pending;

    public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));
    public override void OperationStarted() => Interlocked.Increment(ref pending);
    public override void OperationCompleted() => Interlocked.Decrement(ref pending);
    public override SynchronizationContext CreateCopy() => this;

    public void RunUntilIdle(TimeSpan bound)
    {
        var deadline = DateTime.UtcNow + bound;
        while (queue.Count > 0 || Volatile.Read(ref pending) > 0)
        {
            var wait = deadline - DateTime.UtcNow;
            if (wait < TimeSpan.Zero || !queue.TryTake(out var work, wait)) return;
            try
            {
                work.Item1(work.Item2);
            }
            catch (Exception ex)
            {
                // Unity logs an exception of a handler and goes on.
                Debug.LogError(ex);
            }
        }
    }
}
