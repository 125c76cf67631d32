// Stand-in for Monster Train 2: the map, the run's save, story events and their screen, rewards.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MapNodeData : ScriptableObject
{
    public MapNodeIcon mapIconPrefab;

    public MapNodeIcon GetMapIconPrefab() => this.mapIconPrefab;
    public virtual bool CanBeTriggered(RewardState.Location location, SaveManager saveManager) => true;
    public virtual bool HasBeenVisited(RewardState.Location location, SaveManager saveManager) => false;
    public virtual void TriggerNode(RewardState.Location location, SaveManager saveManager, ScreenManager screenManager, Action callback = null) { }
}

public class MapNodeIcon : MonoBehaviour { }

public class MapNodeUI : MonoBehaviour
{
    public MapNodeData Data { get; private set; }
    public RewardState.Location Location { get; private set; }

    public void Set(MapNodeData data, RewardState.Location location)
    {
        (this.Data, this.Location) = (data, location);
        if (data.GetMapIconPrefab() != null) Instantiate(data.GetMapIconPrefab()).transform.SetParent(this.transform);
    }
}

public class MapSection : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(SaveManager saveManager, int distance) { }
}

public class RewardState
{
    public class Location { public int Distance; }
}

public class SaveManager : MonoBehaviour
{
    public AllGameData allGameData;

    internal SaveData ActiveSaveData { get; private set; }
    public bool IsRegionRun => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun(int seed, int gold, int towerHP) => this.ActiveSaveData = new SaveData { seed = seed, gold = gold, towerHP = towerHP };

    public int GetGold() => this.ActiveSaveData.gold;
    public int GetTowerHP() => this.ActiveSaveData.towerHP;
    public void AdjustGold(int amount, bool isReward, bool countsTowardScore) => this.ActiveSaveData.gold += amount;
    public void Save(bool runEnded, bool force) { }
    public AllGameData GetAllGameData() => this.allGameData;
}

public class SaveData
{
    internal int seed, gold, towerHP;
    private readonly List<StoryEventState> storyEventStates = new();

    public int GetSeed() => this.seed;
    public List<StoryEventState> GetActiveStoryEventStates(int distance) => this.storyEventStates.FindAll(state => state.Distance == distance);
    public void AddStoryEventState(StoryEventState state) => this.storyEventStates.Add(state);
}

public class StoryEventState(StoryEventData data, int distance, int branch)
{
    public StoryEventData StoryEventData => data;
    public int Distance => distance;
    public bool Claimed { get; private set; }

    public int GetBranch() => branch;
    public void MarkSeen(SaveManager saveManager) => this.Claimed = true;
}

public class StoryEventData : ScriptableObject { public List<StoryChoiceData> choices = new(); }

public class StoryChoiceData { public string text; public RewardInfo reward; }

public class RewardInfo { public string dataKey; }

public class StoryChoiceItem : MonoBehaviour
{
    private readonly TMP_Text label = new();
    private readonly Button button = new();
    private StoryChoiceData choice;

    public string Label => this.label.text;
    public bool Enabled => this.button.interactable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(StoryChoiceData choice) => (this.choice, this.label.text) = (choice, choice.text);

    public RewardInfo GetDeckRewardInfo() => this.choice.reward;
}

public class StoryEventScreen : MonoBehaviour
{
    internal StoryManager storyManager;
    internal Action onClosed;

    public List<StoryChoiceItem> Items { get; } = new();

    public bool Choose(int index)
    {
        if (this.Items.ElementAtOrDefault(index) is not StoryChoiceItem item || !item.Enabled) return false;
        this.storyManager.MakeChoice(item);
        this.Close();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close() => this.onClosed();
}

public class ScreenManager : MonoBehaviour
{
    public StoryManager storyManager;

    public StoryEventScreen StoryEventScreen { get; private set; }

    public void ShowStoryEventScreen(StoryEventData data, bool isRegionRun, Action onClosed)
    {
        StoryEventScreen screen = new GameObject("StoryEventScreen").AddComponent<StoryEventScreen>();
        (screen.storyManager, screen.onClosed, this.StoryEventScreen) = (this.storyManager, () => { this.StoryEventScreen = null; onClosed?.Invoke(); }, screen);
        foreach (StoryChoiceData choice in data.choices)
        {
            StoryChoiceItem item = new GameObject(choice.text).AddComponent<StoryChoiceItem>();
            item.Set(choice);
            screen.Items.Add(item);
        }
    }
}

public class StoryManager : MonoBehaviour
{
    public SaveManager saveManager;

    public InkWriter InkWriter { get; set; }
    public GrantableRewardData Granted { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakeChoice(StoryChoiceItem item) => this.Granted = this.saveManager.GetAllGameData().FindRewardDataByName(item.GetDeckRewardInfo()?.dataKey);
}

public class InkWriter(PlayerManager playerManager)
{
    private PlayerManager _playerManager = playerManager;
}

public class PlayerManager : MonoBehaviour
{
    public SaveManager saveManager;

    public void AdjustTowerHP(int amount, bool canKill) => this.saveManager.ActiveSaveData.towerHP += amount;
}

public class AllGameData : ScriptableObject
{
    public List<GrantableRewardData> rewards = new();

    public GrantableRewardData FindRewardDataByName(string name) => this.rewards.Find(reward => reward.name == name);
}

public class GrantableRewardData : ScriptableObject { }

public class EnhancerRewardData : GrantableRewardData { }
