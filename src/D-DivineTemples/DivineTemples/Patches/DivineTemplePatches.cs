/*
 * Puts Divine Temple story events on the configured map rings when a run starts, draws a node for
 * each one, and prices and charges the choices shown inside. StartRun's postfix stores one story
 * event state per parsed ring in the run's save. MapSection.Initialize's postfix finds that state
 * by distance and builds the node, keeping it in a shared list that RepositionTemples moves when
 * the offsets change. Choice items show their cost and are disabled when unaffordable, and
 * MakeChoice's prefix pays before the choice runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DivineTemples.Patches
{
    [HarmonyPatch]
    public static class DivineTemplePatches
    {
        /// <summary>
        /// Read again on each StartRun, so an edit takes effect from the next run.
        /// </summary>
        internal static ConfigEntry<string> Rings;
        internal static ConfigEntry<float> OffsetX, OffsetY;

        internal static Sprite NodeBase;

        /// <summary>
        /// Temples drawn so far; destroyed ones are pruned before each use, since a destroyed Unity
        /// object converts to false.
        /// </summary>
        private static readonly List<MapNodeUI> drawn = new();

        /// <summary>
        /// Built on every read, so DrawTemple and RepositionTemples both use the current config
        /// values; z is always 0.
        /// </summary>
        private static Vector3 Offset => new(OffsetX.Value, OffsetY.Value, 0f);

        public static void Init(ConfigFile config)
        {
            Rings = config.Bind("Placement", "Rings", "2,5",
                "The rings of the map that hold a Divine Temple, comma-separated.");

            OffsetX = config.Bind("Placement", "OffsetX", 150f,
                "How far right of its ring's centre a temple stands.");

            OffsetY = config.Bind("Placement", "OffsetY", 0f,
                "How far up from its ring's centre a temple stands.");
        }

        public static void RepositionTemples()
        {
            drawn.RemoveAll(temple => !temple);
            foreach (MapNodeUI temple in drawn) temple.transform.localPosition = Offset;
            Plugin.Logger.LogInfo($"Moved {drawn.Count} Divine Temples to ({OffsetX.Value}, {OffsetY.Value}).");
        }

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.StartRun)), HarmonyPostfix]
        private static void PlaceTemples(SaveManager __instance)
        {
            if (DivineTempleNodeData.Event == null) return;

            // Example: "2,5" adds states at distances 2 and 5; "2,,x" adds only 2, because empty
            // parts are dropped and x fails to parse.
            foreach (string ring in Rings.Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(ring, out int distance))
                    DivineTempleNodeData.SaveDataOf(__instance).AddStoryEventState(new StoryEventState(DivineTempleNodeData.Event, distance, DivineTempleNodeData.TempleBranch));
        }

        [HarmonyPatch(typeof(MapSection), nameof(MapSection.Initialize)), HarmonyPostfix]
        private static void DrawTemple(MapSection __instance, SaveManager saveManager, int distance)
        {
            if (DivineTempleNodeData.Node == null || DivineTempleNodeData.FindState(saveManager, distance) == null) return;

            MapNodeUI temple = new GameObject("DivineTemple").AddComponent<MapNodeUI>();
            temple.transform.SetParent(__instance.transform);
            temple.transform.localPosition = Offset;
            if (NodeBase != null)
            {
                Image nodeBase = new GameObject("NodeBase").AddComponent<Image>();
                nodeBase.sprite = NodeBase;
                nodeBase.transform.SetParent(temple.transform);
            }

            TempleIcon.SetUp(DivineTempleNodeData.Node);
            temple.Set(DivineTempleNodeData.Node, new RewardState.Location { Distance = distance });
            TempleIcon.SetUpDrawn(temple);
            drawn.RemoveAll(temple => !temple);
            drawn.Add(temple);
        }

        [HarmonyPatch(typeof(StoryChoiceItem), nameof(StoryChoiceItem.Set)), HarmonyPostfix]
        private static void PriceChoice(StoryChoiceItem __instance, TMP_Text ___label, Button ___button)
        {
            // Items for which TempleCosts finds no cost are left as the game set them.
            if (TempleCosts.CostOf(__instance) is not TempleCost cost) return;

            ___label.text += $" ({TempleCosts.Describe(cost, ___label)})";
            // An unaffordable choice still shows its price but can't be picked.
            ___button.interactable = TempleCosts.CanPay(cost);
        }

        /// <summary>
        /// A prefix, so the cost is paid before MakeChoice grants the reward.
        /// </summary>
        [HarmonyPatch(typeof(StoryManager), nameof(StoryManager.MakeChoice)), HarmonyPrefix]
        private static void PayForChoice(StoryManager __instance, StoryChoiceItem item)
        {
            if (TempleCosts.CostOf(item) is TempleCost cost) TempleCosts.Pay(cost, __instance.saveManager, __instance);
        }

        [HarmonyPatch(typeof(StoryEventScreen), nameof(StoryEventScreen.Close)), HarmonyPostfix]
        private static void LeaveTemple() => TempleCosts.Leave();
    }
}
