/*
 * A map node that opens the Divine Altar story event only while an unclaimed temple event state
 * exists at the node's ring distance. FindState looks up that state in the active save, using the
 * statics that Plugin's post-configure action fills in. CanBeTriggered and HasBeenVisited are both
 * derived from FindState. TriggerNode calls TempleCosts.Enter before showing the event screen, so
 * choices can be priced during the visit; when the screen closes, it marks the state seen and
 * saves.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TrainworksReloaded.Core.Interfaces;

namespace DivineTemples
{
    public sealed class DivineTempleNodeData : MapNodeData
    {
        /// <summary>
        /// Temple event states are told apart by this branch value, which FindState matches
        /// together with Event.
        /// </summary>
        public const int TempleBranch = -1;

        /// <summary>
        /// Resolved once by reflection and reused on every SaveDataOf call.
        /// </summary>
        private static readonly MethodInfo ActiveSaveDataGetter = AccessTools.PropertyGetter(typeof(SaveManager), "ActiveSaveData");

        /// <summary>
        /// Set by Plugin after the container is built. While Event is null, FindState returns null
        /// and no temple can be triggered.
        /// </summary>
        internal static DivineTempleNodeData Node;
        internal static StoryEventData Event;

        internal static SaveData SaveDataOf(SaveManager saveManager) => (SaveData)ActiveSaveDataGetter.Invoke(saveManager, null);

        public static StoryEventState FindState(SaveManager saveManager, int distance)
        {
            // The type pattern also rejects a null save, so a missing save behaves like a missing
            // state.
            if (Event == null || SaveDataOf(saveManager) is not SaveData save) return null;

            foreach (StoryEventState state in save.GetActiveStoryEventStates(distance))
                if (state.GetBranch() == TempleBranch && state.StoryEventData == Event) return state;
            return null;
        }

        public override bool CanBeTriggered(RewardState.Location location, SaveManager saveManager)
            => FindState(saveManager, location.Distance) is StoryEventState state && !state.Claimed;

        public override bool HasBeenVisited(RewardState.Location location, SaveManager saveManager)
            => !CanBeTriggered(location, saveManager);

        public override void TriggerNode(RewardState.Location location, SaveManager saveManager, ScreenManager screenManager, Action callback = null)
        {
            base.TriggerNode(location, saveManager, screenManager, callback);

            StoryEventState state = FindState(saveManager, location.Distance);
            // With nothing to show, the callback runs at once so the caller can continue.
            if (state == null || state.Claimed)
            {
                callback?.Invoke();
                return;
            }

            // Records the save manager and distance first, because TempleCosts prices choices only
            // while a visit is recorded.
            TempleCosts.Enter(saveManager, location.Distance);

            screenManager.ShowStoryEventScreen(state.StoryEventData, saveManager.IsRegionRun, () =>
            {
                // Runs when the event screen closes: the state is marked seen and the game saved.
                state.MarkSeen(saveManager);
                saveManager.Save(true, false);
            });
        }

        public sealed class Factory : IFactory<MapNodeData>
        {
            /// <summary>
            /// The key under which this factory builds DivineTempleNodeData.
            /// </summary>
            public string FactoryKey => "divine_temple";

            /// <summary>
            /// Each call creates a new ScriptableObject instance.
            /// </summary>
            public MapNodeData GetValue() => ScriptableObject.CreateInstance<DivineTempleNodeData>();
        }
    }
}
