// The start: BepInEx, Monster Train 2, More Events Reloaded and EssenceData around the plug-in; a run from typed commands.
using DivineTemples;
using TrainworksReloaded.Base.Extensions;
using TrainworksReloaded.Core;
using TrainworksReloaded.Core.Interfaces;
using UnityEngine;
using UnityEngine.UI;

Host host = Host.SetUp();
int[] run = args.Select(int.Parse).Concat(new[] { 1, 300, 60 }.Skip(args.Length)).ToArray();
host.StartRun(run[0], run[1], run[2]);
Console.WriteLine($"Config: {host.Plugin.Config.ConfigFilePath}\nCommands: map, visit RING, choose N, wait SECONDS, quit");
host.Map();
for (string[] words; (words = Console.ReadLine()?.Split(' ', StringSplitOptions.RemoveEmptyEntries)) != null && words.FirstOrDefault() != "quit";)
{
    double number = words.Length > 1 && double.TryParse(words[1], out double value) ? value : 0;
    if (words.FirstOrDefault() == "map") host.Map();
    if (words.FirstOrDefault() == "visit") host.Visit((int)number);
    if (words.FirstOrDefault() == "choose") host.Choose((int)number);
    if (words.FirstOrDefault() == "wait") host.Wait(number);
}

public class Host
{
    public readonly SaveManager Save = new GameObject("SaveManager").AddComponent<SaveManager>();
    public readonly StoryManager Story = new GameObject("StoryManager").AddComponent<StoryManager>();
    public readonly ScreenManager Screens = new GameObject("ScreenManager").AddComponent<ScreenManager>();
    public readonly StoryEventData Altar = ScriptableObject.CreateInstance<StoryEventData>();
    public readonly List<MapSection> Rings = new();
    public Plugin Plugin;

    public static Host SetUp()
    {
        Host host = new();

        // The game's own data: a vanilla reward node with its icon prefab, the altar's rewards, its managers joined.
        MapNodeIcon icon = new GameObject("RewardNodeIcon").AddComponent<MapNodeIcon>();
        GameObject art = Child(icon.transform, "Art root");
        Child(art.transform, "IconSprite_Enabled").AddComponent<Image>().material = new Material();
        art.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
        Child(icon.transform, "Enabled FX");
        ScriptableObject.CreateInstance<MapNodeData>().mapIconPrefab = icon;
        host.Save.allGameData = ScriptableObject.CreateInstance<AllGameData>();
        host.Save.allGameData.rewards.AddRange([new GrantableRewardData { name = "UnitSynthesisReward" }, new EnhancerRewardData { name = "PactOfFury" }, new EnhancerRewardData { name = "PactOfWard" }]);
        PlayerManager player = new GameObject("PlayerManager").AddComponent<PlayerManager>();
        (player.saveManager, host.Story.saveManager, host.Story.InkWriter, host.Screens.storyManager) = (host.Save, host.Save, new InkWriter(player), host.Story);

        // More Events Reloaded's part: the Divine Altar, registered by a plug-in that loads first.
        foreach (string[] choice in new[] { ["EngagePact", "UnitSynthesisReward"], ["PactOfFury", "PactOfFury"], ["PactOfWard", "PactOfWard"], new[] { "Leave" } })
            host.Altar.choices.Add(new StoryChoiceData { text = choice[0], reward = choice.Length > 1 ? new RewardInfo { dataKey = choice[1] } : null });
        Railend.ConfigurePostAction(c => c.GetInstance<IRegister<StoryEventData>>().Add(Plugin.MoreEventsGuid.GetId("StoryEvent", "DivineAltar"), host.Altar));

        // BepInEx's part, then the game, once its assets are loaded.
        host.Plugin = new GameObject("BepInEx").AddComponent<Plugin>();
        Railend.GetContainer();
        return host;
    }

    private static GameObject Child(Transform parent, string name)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent);
        return child;
    }

    public void StartRun(int seed, int gold, int towerHP)
    {
        this.Save.StartRun(seed, gold, towerHP);
        this.Rings.ForEach(ring => GameObject.Destroy(ring.gameObject));
        this.Rings.Clear();
        for (int ring = 0; ring < 8; ring++)
        {
            this.Rings.Add(new GameObject($"Ring {ring}").AddComponent<MapSection>());
            this.Rings[ring].Initialize(this.Save, ring);
        }
    }

    public MapNodeUI Temple(int ring) => this.Rings.ElementAtOrDefault(ring)?.GetComponentsInChildren<MapNodeUI>(true).FirstOrDefault();

    public void Map()
    {
        foreach (MapNodeUI temple in Enumerable.Range(0, 8).Select(this.Temple).Where(temple => temple != null))
            Console.WriteLine($"Ring {temple.Location.Distance}: Divine Temple at {temple.transform.localPosition}{(temple.Data.HasBeenVisited(temple.Location, this.Save) ? ", visited" : "")}");
    }

    public void Visit(int ring)
    {
        if (this.Temple(ring) is not MapNodeUI temple) { Console.WriteLine("No temple there."); return; }
        temple.Data.TriggerNode(temple.Location, this.Save, this.Screens, () => Console.WriteLine("Nothing opens."));
        foreach (var (item, i) in this.Screens.StoryEventScreen?.Items.Select((item, i) => (item, i)) ?? [])
            Console.WriteLine($"{i}: {item.Label}{(item.Enabled ? "" : " (can't be chosen)")}");
    }

    public void Choose(int index)
    {
        bool chosen = this.Screens.StoryEventScreen?.Choose(index) == true;
        Console.WriteLine($"{(chosen ? "Chose " + this.Story.Granted?.name : "That can't be chosen")}. Gold: {this.Save.GetGold()}, pyre health: {this.Save.GetTowerHP()}");
    }

    public void Wait(double seconds)
    {
        // Unity calls Update on its own once per frame; here this loop calls Plugin.Update
        // directly, about every 16 ms, so nothing is polled between typed commands.
        for (float end = Time.unscaledTime + (float)seconds; Time.unscaledTime < end; Thread.Sleep(16)) this.Plugin.Update();
    }
}
