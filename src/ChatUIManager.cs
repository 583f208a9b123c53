/*
 * Drives a two-panel chat front end through DifyAPIService. The settings panel lets the user pick,
 * add, edit or delete an agent config from a dropdown, and a save only succeeds after
 * GetAgentInfoAsync accepts it, which then switches to the chat panel. The apiService baseURL,
 * apiKey and userId fields are the shared connection state: saves write them, and every later
 * list, send, rename and delete call reads them. Conversation rows are rebuilt from the server
 * into localConversations, and selecting a row loads its messages. When currentConversationId is
 * null, the next send starts a new conversation, and its id is taken from the reply.
 */
using System.Collections;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Dify;
using System.Net.Http;
using System.Threading.Tasks;


public class ChatUIManager : MonoBehaviour
{
    [Header("API Service")]
    public DifyAPIService apiService;

    [Header("Settings UI")]
    public GameObject loginPanel; // 整个设置面板的根对象
    public TMP_Dropdown selectAgent;
    public TMP_InputField baseURLInputField; // BaseURL
    public TMP_InputField apiKeyInputField;
    public TMP_InputField userIdInputField; // 用户ID
    public TextMeshProUGUI errorPrompt;
    public Button saveSettingsButton;
    public Button deleteAgentButton;
    public Button exitProjectButton;


    [Header("Conversation List UI")]
    public GameObject mainPanel; // 整个聊天界面的根对象
    public Button newChatButton;
    public Transform conversationListContent; // Scroll View Content
    public GameObject conversationItemPrefab; // ConversationItemPrefab

    [Header("Chat Area UI")]
    public TextMeshProUGUI currentConversationNameText;
    public Button renameConversationButton;
    public Button reselectButton;
    public RectTransform chatHistoryContent; // ChatHistory > Viewport > Content
    public GameObject userMessagePrefab;
    public GameObject aiMessagePrefab;
    public TMP_InputField messageInputField;
    public Button sendMessageButton;
    public ScrollRect chatHistoryScrollRect; // ScrollView 组件的引用
    [Header("数据")]
    private List<ConversationData> localConversations = new List<ConversationData>();
    private string currentConversationId; // 当前选中的对话ID，null表示为新对话
    private List<AgentConfig> agents = new List<AgentConfig>();
    /// <summary>
    /// Holds -1 until the dropdown first changes. Option 0 is the add-new entry, so agent k sits at
    /// option k+1.
    /// </summary>
    private int currentSelectedIndex = -1; // 当前 Dropdown 选中的索引
    /// <summary>
    /// Set by OnDropdownValueChanged. OnSaveButtonClicked reads it to choose create or update, and
    /// OnDeleteButtonClicked reads it to decide whether deletion is allowed.
    /// </summary>
    private bool isAddingNew = true; // 标记是否为新增模式
    private bool isAddingConversation = true;

    [Header("Rename Popup UI (Optional)")]
    public GameObject renamePopupPanel;
    public TMP_InputField renameInputField;
    public Button confirmRenameButton;
    public Button cancelRenameButton;
    /// <summary>
    /// Captured when the rename popup opens, so confirming renames that conversation even if
    /// another one was selected meanwhile; it is cleared after each confirm.
    /// </summary>
    private string _conversationIdToRename;

    /// <summary>
    /// Always option 0 of selectAgent; the index arithmetic elsewhere depends on it staying first.
    /// </summary>
    private const string ADD_NEW_OPTION = "新增智能体...";


    void Start()
    {
        if (apiService == null)
        {
            // Falls back to a scene search when the inspector field is empty.
            apiService = FindObjectOfType<DifyAPIService>();
        }
        if (apiService == null)
        {
            Debug.LogError("DifyAPIService not found!");
            // The component is disabled and returns before any listener is added, so no handler
            // can later run against a null apiService.
            enabled = false;
            return;
        }

        // Agents must be loaded before RefreshDropdown builds the options from them.
        InitializeUI();
        RefreshDropdown();

        // 按钮事件
        errorPrompt.text = string.Empty; // 初始化错误提示为空
        newChatButton.onClick.AddListener(OnNewChatClicked);
        sendMessageButton.onClick.AddListener(OnSendMessageClicked);
        // onSubmit fires on Enter. The submitted text is ignored because OnSendMessageClicked
        // reads the field itself.
        messageInputField.onSubmit.AddListener(delegate (string text) { OnSendMessageClicked(); }); // Enter to send

        renameConversationButton.onClick.AddListener(OnRenameConversationClicked);
        reselectButton.onClick.AddListener(ReselectAgent);

        if (renamePopupPanel) renamePopupPanel.SetActive(false);
        if (confirmRenameButton) confirmRenameButton.onClick.AddListener(OnConfirmRename);
        if (cancelRenameButton) cancelRenameButton.onClick.AddListener(() => renamePopupPanel.SetActive(false));

        if (selectAgent)
        {
            selectAgent.onValueChanged.AddListener(
            delegate
            {
                OnDropdownValueChanged(
                    selectAgent.value
                );
            }
        );
        }

        saveSettingsButton.onClick.AddListener(OnSaveButtonClicked);
        deleteAgentButton.onClick.AddListener(OnDeleteButtonClicked);
        exitProjectButton.onClick.AddListener(ExitProject);

        // 初始状态隐藏聊天界面
        mainPanel.SetActive(false);
    }
    void InitializeUI()
    {
        // Replaces the in-memory agents list with what AgentManager returns. Dropdown index
        // arithmetic assumes this list keeps the same order as the options built from it.
        agents = AgentManager.Instance.GetSavedAgents(); // 读取已保存的智能体
        ClearInputFields();
        // Nothing is selected yet, so deletion starts disabled.
        deleteAgentButton.interactable = false;
    }
    /// <summary>
    /// 刷新下拉框选项
    /// </summary>
    void RefreshDropdown()
    {
        selectAgent.ClearOptions();              // 清除旧选项
        List<string> options = new List<string>();

        // Inserted before the agents so that option index = agent index + 1. For example, with
        // agents A and B the options are [add, A, B], and option 2 maps to agents[1].
        options.Add(ADD_NEW_OPTION);
        foreach (var agent in agents)
        {
            options.Add($"{agent.name} ({agent.id})"); // 显示名称和ID
        }

        selectAgent.AddOptions(options);

        // Keeps the selection in range when the list shrank. For example, after deleting the last
        // of three agents, the old value 3 is not below the new count 3 and falls back to 0.
        if (selectAgent.value >= selectAgent.options.Count)
        {
            selectAgent.value = 0;          // 重置为“新增智能体...”
        }
    }

    /// <summary>
    /// Dropdown 切换回调
    /// </summary>
    void OnDropdownValueChanged(int index)
    {
        currentSelectedIndex = index;

        if (index == 0)
        {
            // 新增模式
            isAddingNew = true;
            ClearInputFields();
            deleteAgentButton.interactable = false; // 禁用删除按钮
            saveSettingsButton.interactable = true; // 重置保存按钮状态
        }
        else
        {
            // 编辑模式（跳过第0项）
            isAddingNew = false;
            int agentIndex = index - 1; // 跳过新增选项，修正数组下标

            // Out-of-range indices leave the fields and buttons untouched, even though isAddingNew
            // has already been set to false.
            if (agentIndex >= 0 && agentIndex < agents.Count)
            {
                LoadAgentToInputFields(agents[agentIndex]);
                deleteAgentButton.interactable = true; // 启用删除按钮
                saveSettingsButton.interactable = true; // 重置保存按钮状态
            }
        }
    }

    /// <summary>
    /// 载入智能体配置到输入框
    /// </summary>
    void LoadAgentToInputFields(AgentConfig agent)
    {
        // Null config fields become empty text, so the input fields never receive null.
        apiKeyInputField.text = agent.apiKey ?? "";
        baseURLInputField.text = agent.baseURL ?? "";
        userIdInputField.text = agent.userId ?? "";
    }

    /// <summary>
    /// 清空输入框
    /// </summary>
    void ClearInputFields()
    {
        apiKeyInputField.text = "";
        baseURLInputField.text = "";
        userIdInputField.text = "";
    }

    /// <summary>
    /// 保存按钮：新增或更新
    /// </summary>
    void OnSaveButtonClicked()
    {
        // With no saved agents there is nothing to update, so a save always creates.
        if (isAddingNew || agents.Count == 0)
        {
            CreateNewAgent();
        }
        else
        {
            UpdateExistingAgent();
        }
    }

    /// <summary>
    /// 更新已有智能体
    /// </summary>
    async void UpdateExistingAgent()
    {
        // Valid edit indices run from 1 to agents.Count; 0 is the add-new entry and -1 means
        // nothing has been selected yet.
        if (currentSelectedIndex <= 0 || currentSelectedIndex > agents.Count)
        {
            return;
        }

        // The service is pointed at the edited values before validation, and it keeps them even
        // when the check below fails.
        apiService.baseURL = baseURLInputField.text.Trim();
        apiService.apiKey = apiKeyInputField.text.Trim();
        apiService.userId = userIdInputField.text.Trim();

        var info = await apiService.GetAgentInfoAsync(); // 获取智能体信息，确认配置有效
        // A null result stops the save, so the stored agent stays unchanged.
        if (info == null)
        {
            isAddingConversation = false;
            Debug.Log(isAddingConversation);
            errorPrompt.text = "输入信息不正确，无法获取智能体!";
            Debug.LogWarning("输入信息不正确，无法获取智能体！");
            return; // 获取智能体信息失败，停止保存
        }

        int agentIndex = currentSelectedIndex - 1;
        AgentConfig agent = agents[agentIndex];

        // Edits the AgentConfig object held in agents in place; UpdateAgents is then called with
        // no arguments.
        agent.apiKey = apiKeyInputField.text.Trim();
        agent.baseURL = baseURLInputField.text.Trim();
        agent.userId = userIdInputField.text.Trim();
        agent.lastUsed = DateTimeOffset.Now.ToUnixTimeSeconds();

        AgentManager.Instance.UpdateAgents();
        isAddingConversation = true;
        Debug.Log($"更新智能体: {agent.name} ({agent.id})");
        // RefreshConversationList is async void, so the panels switch before the list has finished
        // loading.
        RefreshConversationList();                            // 刷新对话列表
        errorPrompt.text = String.Empty;
        mainPanel.SetActive(true);
        loginPanel.SetActive(false);
    }

    /// <summary>
    /// 删除按钮逻辑
    /// </summary>
    void OnDeleteButtonClicked()
    {
        // 检查是否处于编辑模式
        if (isAddingNew || currentSelectedIndex <= 0 || currentSelectedIndex > agents.Count)
        {
            return;
        }

        int agentIndex = currentSelectedIndex - 1;
        AgentConfig agent = agents[agentIndex];

        // The agent is removed from AgentManager by id, then from the local list at the same
        // index, so the remaining dropdown positions stay aligned with agents.
        AgentManager.Instance.DeleteAgent(agent.id); // 从 AgentManager 中删除
        agents.RemoveAt(agentIndex);       // 从列表中移除

        RefreshDropdown();                // 刷新下拉框
        selectAgent.value = 0;            // 返回新增选项
        // Called directly because assigning a value the dropdown already holds does not raise
        // onValueChanged, yet the fields and buttons must still be reset.
        OnDropdownValueChanged(0);        // 清空输入框

        Debug.Log($"删除智能体: {agent.name} ({agent.id})");
    }

    /// <summary>
    /// 新增智能体
    /// </summary>
    async void CreateNewAgent()
    {
        // Fields are trimmed, so whitespace-only input counts as empty in the check below.
        string apiKey = apiKeyInputField.text.Trim();
        string baseURL = baseURLInputField.text.Trim();
        string userId = userIdInputField.text.Trim();

        if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(baseURL))
        {
            isAddingConversation = false; // 如果没有输入，则不允许保存
            errorPrompt.text = "输入信息不能为空!";
            Debug.LogWarning("输入信息不能为空!");
            return;
        }

        // A fresh GUID becomes the local id. The name is a placeholder until the server supplies
        // one.
        AgentConfig newAgent = new AgentConfig
        {
            id = Guid.NewGuid().ToString(),
            apiKey = apiKey,
            baseURL = baseURL,
            userId = userId,
            lastUsed = DateTimeOffset.Now.ToUnixTimeSeconds(),
            tags = new string[] { },
            description = "",
            name = "获取中...",
        };

        apiService.baseURL = baseURL;
        apiService.apiKey = apiKey;
        apiService.userId = userId;

        var info = await apiService.GetAgentInfoAsync(); // 获取智能体信息，确认配置有效

        if (info != null)
        {
            newAgent.name = info.name; // 使用获取的名称
        }
        else
        {
            isAddingConversation = false;
            errorPrompt.text = "输入信息不正确，无法获取智能体!";
            Debug.LogWarning("输入信息不正确，无法获取智能体！");
            return; // 获取智能体信息失败，停止保存
        }

        // The agent is recorded and saved only after validation succeeds, so a failed check
        // persists nothing.
        AgentManager.Instance.SetLastSelectedAgent(newAgent.id); // 保存最后选择的智能体ID
        agents.Add(newAgent);
        AgentManager.Instance.SaveAgent(newAgent);

        RefreshDropdown();
        // The new agent is last in agents, so its option index equals agents.Count (for example, a
        // third agent is option 3). If the value changes, onValueChanged routes to
        // OnDropdownValueChanged, which switches the form into edit mode.
        selectAgent.value = agents.Count; // 切换到新添加的智能体
        isAddingConversation = true;
        Debug.Log($"新增智能体: {newAgent.id}");
        RefreshConversationList();
        errorPrompt.text = String.Empty;
        mainPanel.SetActive(true);
        loginPanel.SetActive(false);
    }

    async void RefreshConversationList()
    {
        // The literal default key is treated like a missing one: the list is cleared instead of
        // calling the server.
        if (string.IsNullOrEmpty(apiService.apiKey) || apiService.apiKey == "YOUR_DEFAULT_API_KEY" || string.IsNullOrEmpty(apiService.baseURL))
        {
            Debug.LogWarning("Cannot refresh conversation list: API Key or Base URL is not configured.");
            // 清空现有列表以防显示旧数据
            foreach (Transform child in conversationListContent)
            {
                Destroy(child.gameObject);
            }
            localConversations.Clear();
            return;
        }

        // Unity destroys objects at the end of the frame, so destroying children while iterating
        // over them works, and the old rows disappear by the next frame.
        foreach (Transform child in conversationListContent)
        {
            Destroy(child.gameObject);
        }
        localConversations.Clear();

        // The list shows whatever this single call, with arguments "" and 20, returns; nothing
        // fetches further pages.
        var conversationsList = await apiService.GetConversationsAsync("", 20);
        if (conversationsList != null && conversationsList.data != null)
        {
            localConversations.AddRange(conversationsList.data);
            foreach (var conv in localConversations)
            {
                GameObject itemGO = Instantiate(conversationItemPrefab, conversationListContent);
                itemGO.name = "ConvItem_" + conv.id;

                // The prefab needs at least two children: child 0 holds the name text and the
                // select button, and child 1 the delete button.
                TextMeshProUGUI nameText = itemGO.transform.GetChild(0).GetComponentInChildren<TextMeshProUGUI>();
                if (nameText)
                {
                    // Unnamed conversations show the first 8 characters of their id, for example
                    // "abcdefgh1234" becomes "abcdefgh...". The next line strips U+FE0F variation
                    // selectors.
                    nameText.text = string.IsNullOrEmpty(conv.name) ? conv.id.Substring(0, 8) + "..." : conv.name;
                    nameText.text = nameText.text.Replace("\uFE0F", "");
                }

                Button itemButton = itemGO.transform.GetChild(0).GetComponent<Button>();
                // Makes the text itself clickable when child 0 has no Button.
                if (itemButton == null && nameText != null) itemButton = nameText.gameObject.AddComponent<Button>(); // Add button to text if no specific button component

                if (itemButton)
                {
                    // Clears listeners that came with the prefab, so each row triggers only its
                    // own selection.
                    itemButton.onClick.RemoveAllListeners();
                    // Each foreach iteration gets its own conv variable, so every lambda keeps its
                    // own row's id and name.
                    itemButton.onClick.AddListener(() => OnConversationSelected(conv.id, conv.name));
                }

                Button deleteButton = itemGO.transform.GetChild(1).GetComponent<Button>();

                if (deleteButton)
                {
                    deleteButton.onClick.RemoveAllListeners();
                    deleteButton.onClick.AddListener(() => DeleteConversation(conv.id)); // conv.id 是捕获的局部变量
                }
            }
        }
        else
        {
            Debug.LogWarning("Failed to load conversations or no conversations found (possibly due to invalid settings or network).");
        }
    }


    void OnNewChatClicked()
    {
        currentConversationId = null; // 新对话时清空当前对话ID
        currentConversationNameText.text = "New Chat";
        ClearChatHistory(); // 清空聊天记录
        messageInputField.text = ""; // 清空输入框
        // Focuses the input so the user can type right away.
        messageInputField.ActivateInputField();
    }

    async void OnSendMessageClicked()
    {
        string query = messageInputField.text;
        // Whitespace-only input is ignored and left in the field.
        if (string.IsNullOrWhiteSpace(query)) return;

        // 检查API Key是否已设置（非默认值）
        if (string.IsNullOrEmpty(apiService.apiKey) || apiService.apiKey == "YOUR_DEFAULT_API_KEY" || string.IsNullOrEmpty(apiService.baseURL))
        {
            Debug.LogError("Cannot send message: API Key or Base URL is not configured. Please check settings.");
            // The error is shown in the chat area as an AI-side message, and nothing is sent.
            AddMessageToUI("Configuration Error: API Key or Base URL missing.", false, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return;
        }

        messageInputField.text = ""; // 清空输入框
        // The user's message appears before the request, timestamped locally in UTC seconds.
        AddMessageToUI(query, true, DateTimeOffset.UtcNow.ToUnixTimeSeconds()); // 先显示用户输入

        string sentConversationId = currentConversationId;
        var response = await apiService.SendMessageAsync(query, currentConversationId, null);
        if (currentConversationId != sentConversationId) return; // Another conversation was opened meanwhile.

        if (response != null && !string.IsNullOrEmpty(response.answer))
        {
            AddMessageToUI(response.answer, false, response.created_at);

            // 如果是新对话，更新 currentConversationId 并刷新对话列表
            if (string.IsNullOrEmpty(currentConversationId) && !string.IsNullOrEmpty(response.conversation_id))
            {
                // For a new chat the server assigns the id. It becomes current, so the next send
                // continues this conversation.
                currentConversationId = response.conversation_id;
                // Fallback title: answers longer than 15 characters are cut to their first 15
                // characters plus "...". A 40-character answer therefore shows 15 characters and
                // the dots.
                string titleCandidate = response.answer.Length > 15 ? response.answer.Substring(0, 15) + "..." : response.answer;

                bool listJustRefreshed = false;
                // Only an id missing from the cached list triggers the awaited refresh.
                if (localConversations.Find(c => c.id == currentConversationId) == null)
                {
                    // Awaited, so the lookup below runs against the refreshed list.
                    await RefreshConversationListAsync(); // 新对话，先刷新列表
                    listJustRefreshed = true;
                }
                ConversationData currentConv = localConversations.Find(c => c.id == currentConversationId);
                if (currentConv != null)
                {
                    currentConversationNameText.text = string.IsNullOrEmpty(currentConv.name) ? currentConv.id.Substring(0, 8) + "..." : currentConv.name;
                    currentConversationNameText.text = currentConversationNameText.text.Replace("\uFE0F", "");

                }
                else
                {
                    // 如果仍然找不到，则使用临时标题
                    currentConversationNameText.text = "Chat: " + (string.IsNullOrEmpty(response.answer) ? currentConversationId.Substring(0, 8) + "..." : titleCandidate);
                }

                // Skips a second fetch when the awaited refresh already ran; otherwise the list
                // refreshes without being awaited.
                if (!listJustRefreshed)
                {
                    RefreshConversationList(); // 如果之前没刷新，现在刷新以确保列表最新
                }
            }
        }
        else
        {
            AddMessageToUI("Error: No response or empty answer from AI.", false, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Debug.LogError("Failed to get AI response or answer was empty.");
        }
        // Runs after both successful and error replies.
        StartCoroutine(ScrollToBottomCoroutine());

        // 聚焦回输入框
        messageInputField.ActivateInputField();
        messageInputField.Select();
    }
    /// <summary>
    /// Rebuilds the list the same way as RefreshConversationList, but without the configuration
    /// check, and returns a Task so OnSendMessageClicked can await it before looking up the new
    /// conversation.
    /// </summary>
    async Task RefreshConversationListAsync()
    {
        foreach (Transform child in conversationListContent)
        {
            Destroy(child.gameObject);
        }
        localConversations.Clear();

        var conversationsList = await apiService.GetConversationsAsync("", 20);
        // If the fetch fails, the list is left empty and nothing is logged.
        if (conversationsList != null && conversationsList.data != null)
        {
            localConversations.AddRange(conversationsList.data);
            foreach (var conv in localConversations)
            {
                GameObject itemGO = Instantiate(conversationItemPrefab, conversationListContent);
                itemGO.name = "ConvItem_" + conv.id;

                TextMeshProUGUI nameText = itemGO.transform.GetChild(0).GetComponentInChildren<TextMeshProUGUI>();
                if (nameText)
                {
                    nameText.text = string.IsNullOrEmpty(conv.name) ? conv.id.Substring(0, 8) + "..." : conv.name;
                    nameText.text = nameText.text.Replace("\uFE0F", "");
                }

                Button itemButton = itemGO.transform.GetChild(0).GetComponent<Button>();
                if (itemButton == null && nameText != null) itemButton = nameText.gameObject.AddComponent<Button>(); // Add button to text if no specific button component

                if (itemButton)
                {
                    itemButton.onClick.RemoveAllListeners();
                    itemButton.onClick.AddListener(() => OnConversationSelected(conv.id, conv.name));
                }
                Button deleteButton = itemGO.transform.GetChild(1).GetComponent<Button>();

                if (deleteButton)
                {
                    deleteButton.onClick.RemoveAllListeners();
                    deleteButton.onClick.AddListener(() => DeleteConversation(conv.id));
                }
            }
        }
    }
    async void OnConversationSelected(string conversationId, string conversationName)
    {
        // Set before the await, so the check after it can detect a newer selection.
        currentConversationId = conversationId;
        currentConversationNameText.text = string.IsNullOrEmpty(conversationName) ? conversationId.Substring(0, 8) + "..." : conversationName;
        currentConversationNameText.text = currentConversationNameText.text.Replace("\uFE0F", "");

        // Old messages are cleared before fetching, so the area stays empty while loading.
        ClearChatHistory();
        var messagesResponse = await apiService.GetConversationMessagesAsync(conversationId);
        if (currentConversationId != conversationId) return; // Another conversation was opened meanwhile.
        if (messagesResponse != null && messagesResponse.data != null)
        {
            // Each record may hold both a user query and an AI answer. The query is added first,
            // and both use the record's created_at.
            foreach (var msg in messagesResponse.data)
            {
                if (!string.IsNullOrEmpty(msg.query)) // query 是用户发的
                {
                    AddMessageToUI(msg.query, true, msg.created_at);
                }
                if (!string.IsNullOrEmpty(msg.answer)) // answer 是 AI 的回复
                {
                    AddMessageToUI(msg.answer, false, msg.created_at);
                }
            }
        }
        StartCoroutine(ScrollToBottomCoroutine());
    }
    void ClearChatHistory()
    {
        foreach (Transform child in chatHistoryContent)
        {
            Destroy(child.gameObject);
        }
    }

    void AddMessageToUI(string text, bool isUser, long timestamp)
    {
        // The prefab is picked by sender, and the text gets the userId or "AI:" as a prefix.
        GameObject prefab = isUser ? userMessagePrefab : aiMessagePrefab;
        GameObject messageGO = Instantiate(prefab, chatHistoryContent);

        // Only the first TextMeshProUGUI under the prefab receives the text.
        TextMeshProUGUI messageText = messageGO.GetComponentInChildren<TextMeshProUGUI>();
        if (messageText != null)
        {
            if (isUser)
            {
                messageText.text = apiService.userId + ":" +text.Replace("\uFE0F", "");
            }
            else
            {
                messageText.text = "AI:" +text.Replace("\uFE0F", "");
            }
        }

        RectTransform messageRect = messageGO.GetComponent<RectTransform>();
        if (messageRect != null)
        {
            // Rebuilds the new message's layout at once, so its size is settled before the scroll
            // coroutine rebuilds the container.
            LayoutRebuilder.ForceRebuildLayoutImmediate(messageRect);
        }

        // 触发滚动更新
        StartCoroutine(ScrollToBottomCoroutine());
    }


    /// <summary>
    /// Waits for the end of the frame so pending layout work is done, then rebuilds the content and
    /// sets verticalNormalizedPosition to 0, which is the bottom of a vertical ScrollRect.
    /// </summary>
    IEnumerator ScrollToBottomCoroutine()
    {
        // 等待一帧，让布局更新
        yield return new WaitForEndOfFrame();

        // 确保布局系统已经更新
        LayoutRebuilder.ForceRebuildLayoutImmediate(chatHistoryContent);

        // 滚动到最底部
        if (chatHistoryScrollRect != null)
        {
            chatHistoryScrollRect.verticalNormalizedPosition = 0f;
        }
    }
/// <summary>
    /// 测试按钮方法，确保 ScrollView 正确更新。
    /// </summary>
    public void Test()
    {
        LayoutRebuilder.ForceRebuildLayoutImmediate(chatHistoryContent);
    }
    void OnRenameConversationClicked()
    {
        // A new chat has no id yet, so there is nothing on the server to rename.
        if (string.IsNullOrEmpty(currentConversationId))
        {
            Debug.LogWarning("No conversation selected to rename.");
            return;
        }

        if (renamePopupPanel)
        {
            _conversationIdToRename = currentConversationId;
            var conv = localConversations.Find(c => c.id == _conversationIdToRename);
            // Prefilled with the cached name, or left empty if the conversation is not in
            // localConversations.
            renameInputField.text = conv != null ? conv.name : "";
            renamePopupPanel.SetActive(true);
        }
        else
        {
            Debug.Log("Rename popup not set up.");
        }
    }

    async void OnConfirmRename()
    {
        string newName = renameInputField.text;
        // A blank name closes the popup without sending a request.
        if (string.IsNullOrWhiteSpace(newName) || string.IsNullOrEmpty(_conversationIdToRename))
        {
            Debug.LogWarning("New name is empty or no conversation selected for rename.");
            if (renamePopupPanel) renamePopupPanel.SetActive(false);
            return;
        }

        var response = await apiService.RenameConversationAsync(_conversationIdToRename, newName);
        // Counts as success only when the reply echoes the same id.
        if (response != null && response.id == _conversationIdToRename)
        {
            Debug.Log($"Conversation {response.id} renamed to {response.name}");
            // The header updates only if the renamed conversation is still the one open.
            if (_conversationIdToRename == currentConversationId)
            {
                currentConversationNameText.text = response.name.Replace("\uFE0F", "");
            }
            RefreshConversationList();
        }
        else
        {
            Debug.LogError($"Failed to rename conversation {_conversationIdToRename}");
        }

        if (renamePopupPanel) renamePopupPanel.SetActive(false);
        // Cleared after both success and failure, so a stale id cannot be reused.
        _conversationIdToRename = null;
    }
    void ReselectAgent()
    {
        // Only swaps panels; apiService keeps the current agent's settings until another save.
        mainPanel.SetActive(false);
        loginPanel.SetActive(true);
    }
    async void DeleteConversation(string conversationId)
    {
        var response = await apiService.DeleteConversationAsync(conversationId);
        // Success requires the reply's result to equal "success"; otherwise nothing changes
        // locally.
        if (response != null && response.result == "success")
        {
            Debug.Log($"Conversation {conversationId} deleted.");
            if (currentConversationId == conversationId)
            {
                OnNewChatClicked(); // 如果删除的是当前对话，则重置
            }
            RefreshConversationList(); // 刷新列表
        }
        else
        {
            Debug.LogError($"Failed to delete conversation {conversationId}. Response: {response?.result}");
        }
    }

    void ExitProject()
    {
        // Application.Quit has no effect when running inside the Unity Editor.
        Application.Quit();
    }
}
