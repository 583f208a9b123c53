using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Keeps the saved agents and the last selected agent's id in one JSON file under
/// persistentDataPath; loaded on first use, written on each change.
/// </summary>
public class AgentManager
{
    private static AgentManager _instance;
    public static AgentManager Instance => _instance ??= Load();

    [JsonProperty] private List<AgentConfig> agents = new List<AgentConfig>();
    [JsonProperty] private string lastSelectedAgentId;

    private static string FilePath => Path.Combine(Application.persistentDataPath, "agents.json");

    private static AgentManager Load()
    {
        return File.Exists(FilePath) ? JsonConvert.DeserializeObject<AgentManager>(File.ReadAllText(FilePath)) : new AgentManager();
    }

    /// <summary>
    /// A new list holding the stored objects, so the caller's adds do not reach the store.
    /// </summary>
    public List<AgentConfig> GetSavedAgents() => new List<AgentConfig>(agents);

    public void SaveAgent(AgentConfig agent)
    {
        agents.Add(agent);
        Write();
    }

    // 智能体已在原处修改，只需写入
    public void UpdateAgents() => Write();

    public void DeleteAgent(string id)
    {
        agents.RemoveAll(a => a.id == id);
        Write();
    }

    public void SetLastSelectedAgent(string id)
    {
        lastSelectedAgentId = id;
        Write();
    }

    private void Write()
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
