using System;

/// <summary>
/// One saved agent: the settings of a Dify app and the name the service gave it.
/// </summary>
[Serializable]
public class AgentConfig
{
    public string id;
    public string name;
    public string description;
    public string[] tags;
    public string apiKey;
    public string baseURL;
    public string userId;
    public long lastUsed; // Unix 秒
}
