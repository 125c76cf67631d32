/*
 * Runs xUnit checks of the temple mod against one shared Host, booted once after its BepInEx
 * config folder is deleted, so binding writes every default afresh. Each test edits the .cfg text,
 * reloads it, starts a new run and visits ring 2, then reads labels and button states off the
 * story screen. Tests that change Rings or OffsetY set them back at the end, because the host and
 * its config file outlive each test.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DivineTemplesTests
{
    private static readonly Host Host = Boot();
    private static readonly string[] Free = ["EngagePact", "PactOfFury", "PactOfWard", "Leave"];

    private static Host Boot()
    {
        string config = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        if (Directory.Exists(config)) Directory.Delete(config, true);
        return Host.SetUp();
    }

    /// <summary>
    /// Each call starts a new run, so gold, pyre health and the temple's visited state begin fresh.
    /// </summary>
    private static StoryEventScreen Visit(string currency, int gold = 300, int hp = 60, int seed = 1, string charge = "true")
    {
        Edit("Currency", currency);
        Edit("ChargeForChoices", charge);
        Host.Plugin.Config.Reload();
        Host.StartRun(seed, gold, hp);
        Host.Visit(2);
        return Host.Screens.StoryEventScreen;
    }

    private static void Edit(string key, string value)
    {
        string path = Host.Plugin.Config.ConfigFilePath;
        // (?m) makes ^ and $ match at each line, so only the "key = ..." line is replaced; a key
        // that is missing from the file leaves the file unchanged.
        File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), $"(?m)^{key} = .*$", $"{key} = {value}"));
    }

    private static string[] Labels(StoryEventScreen screen) => screen.Items.Select(item => item.Label + (item.Enabled ? "" : " [off]")).ToArray();

    [Fact]
    public void TemplesStandOnTheConfiguredRingsWithTheirOwnArt()
    {
        Edit("Rings", "1, 4");
        Visit("Gold");
        Assert.Equal([1, 4], Enumerable.Range(0, 8).Where(ring => Host.Temple(ring) != null));
        MapNodeUI temple = Host.Temple(4);
        Assert.Equal(new Vector3(150, 0, 0), temple.transform.localPosition);
        Image[] images = temple.GetComponentsInChildren<Image>(true);
        Assert.Equal("DivineTemple_Base.png", images[0].sprite.texture.name);
        Assert.Equal("DivineTemple_Sheen.png", images[1].material.GetTexture("_Layer3Mask").name);
        Assert.False(temple.transform.Find("RewardNodeIcon/Enabled FX").gameObject.activeSelf);
        Edit("Rings", "2");
    }

    [Fact]
    public void AVisitPricesTheAltarInGoldChargesOnceAndClaimsTheTemple()
    {
        StoryEventScreen screen = Visit("Gold", gold: 120);
        // With 120 gold the 150-gold pact is disabled and the 100-gold ones are not; choosing one
        // leaves 120 - 100 = 20.
        Assert.Equal(["EngagePact (150 gold) [off]", "PactOfFury (100 gold)", "PactOfWard (100 gold)", "Leave"], Labels(screen));
        Assert.False(screen.Choose(0));
        Assert.True(screen.Choose(1));
        Assert.Equal(20, Host.Save.GetGold());
        Assert.True(Host.Temple(2).Data.HasBeenVisited(Host.Temple(2).Location, Host.Save));
        // The temple now counts as visited, and a second visit opens no screen.
        Host.Visit(2);
        Assert.Null(Host.Screens.StoryEventScreen);
    }

    [Fact]
    public void PyreHealthIsTakenAtItsRateAndNeverTheLastOfIt()
    {
        StoryEventScreen screen = Visit("PyreHealth", hp: 12);
        Assert.Equal(["EngagePact (15 pyre health) [off]", "PactOfFury (10 pyre health)", "PactOfWard (10 pyre health)", "Leave"], Labels(screen));
        Assert.True(screen.Choose(2));
        Assert.Equal(2, Host.Save.GetTowerHP());
    }

    [Fact]
    public void RandomSettlesEachChoiceFromTheRunsSeed()
    {
        string[] first = Labels(Visit("Random", seed: 7));
        // Leave (index 3) closes each screen before the next visit.
        Host.Screens.StoryEventScreen.Choose(3);
        Assert.Equal(first, Labels(Visit("Random", seed: 7)));
        Host.Screens.StoryEventScreen.Choose(3);
        Assert.NotEqual(first, Labels(Visit("Random", seed: 8)));
        Host.Screens.StoryEventScreen.Choose(3);
    }

    [Fact]
    public void OtherStoryEventsAndAnUnchargedAltarStayFree()
    {
        Assert.Equal(Free, Labels(Visit("Gold", charge: "false")));
        Host.Screens.StoryEventScreen.Choose(1);
        Assert.Equal(300, Host.Save.GetGold());
        Visit("Gold").Choose(3);
        Host.Screens.ShowStoryEventScreen(Host.Altar, false, null);
        Assert.Equal(Free, Labels(Host.Screens.StoryEventScreen));
        Host.Screens.StoryEventScreen.Choose(3);
    }

    [Fact]
    public void EditingTheConfigMovesTheDrawnTemples()
    {
        Host.StartRun(2, 300, 60);
        // The second run destroys the first run's temples, and the drawn list drops them when the
        // new ones are drawn.
        Host.StartRun(1, 300, 60);
        Edit("OffsetY", "-40");
        // Wait drives Plugin.Update for a second; the assertion expects the edited offset to have
        // reached the drawn temple by then.
        Host.Wait(1);
        Assert.Equal(new Vector3(150, -40, 0), Host.Temple(2).transform.localPosition);
        Edit("OffsetY", "0");
        Host.Wait(1);
    }
}
