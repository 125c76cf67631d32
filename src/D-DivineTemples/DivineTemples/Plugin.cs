/*
 * A BepInEx plugin that binds the config, adds the temple node factory to the container, looks up
 * the registered node, event and sprites once the container is built, and applies the Harmony
 * patches. The looked-up assets go into statics on DivineTempleNodeData, the patches class and
 * TempleIcon, where the rest of the mod reads them. After loading, Update polls the config file's
 * write time every half second of unscaled time. When the write time changes, it reloads the
 * config and moves the temples again.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Microsoft.Extensions.Configuration;
using SimpleInjector;
using TrainworksReloaded.Base.Extensions;
using TrainworksReloaded.Core;
using TrainworksReloaded.Core.Extensions;
using TrainworksReloaded.Core.Interfaces;
using UnityEngine;

namespace DivineTemples
{
    [BepInPlugin("ValviVio.DivineTemples", "DivineTemples", "0.2.0")]
    [BepInDependency("TrainworksReloaded.Plugin", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(MoreEventsGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("EssenceData", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// A standalone source so static code has a logger before Awake. Awake replaces it with
        /// BepInEx's own logger.
        /// </summary>
        internal static ManualLogSource Logger = new("ValviVio.DivineTemples");

        /// <summary>
        /// A const so it can also be used in the dependency attribute above.
        /// </summary>
        public const string MoreEventsGuid = "MoreEvents_Reloaded.Plugin";

        private const float ConfigPollSeconds = 0.5f;

        /// <summary>
        /// Unscaled time of the next poll; starts at 0, so the first Update checks the file.
        /// </summary>
        private float nextConfigCheck;
        /// <summary>
        /// Last write time seen. default means the file was absent, or a reload failed and must be
        /// retried.
        /// </summary>
        private DateTime configWrittenAt;

        public void Awake()
        {
            Logger = base.Logger;
            DivineTemples.Patches.DivineTemplePatches.Init(Config);
            // TempleCosts.Init runs a self-check that throws on failure, which aborts Awake before
            // anything is registered or patched.
            TempleCosts.Init(Config);

            Railhead.GetBuilder().Configure(
                "ValviVio.DivineTemples",
                (IConfigurationBuilder c) => c.AddMergedJsonFile(new() { "json/plugin.json" })
            );

            Railend.ConfigurePreAction((Container c) =>
            {
                // Added before the container is built, so the "divine_temple" factory key can be
                // resolved when node data is registered.
                c.Collection.Append<IFactory<MapNodeData>, DivineTempleNodeData.Factory>(Lifestyle.Singleton);
            });

            Railend.ConfigurePostAction((Container c) =>
            {
                // Lookup results are ignored; a missing entry leaves the out variable null, which
                // is checked below.
                _ = c.GetInstance<IRegister<MapNodeData>>().TryGetValue("ValviVio.DivineTemples".GetId("MapNode", "DivineTemple"), out var data);
                _ = c.GetInstance<IRegister<StoryEventData>>().TryGetValue(MoreEventsGuid.GetId("StoryEvent", "DivineAltar"), out var @event);

                IRegister<Sprite> sprites = c.GetInstance<IRegister<Sprite>>();
                _ = sprites.TryGetValue("ValviVio.DivineTemples".GetId("Sprite", "DivineTemple_Base"), out Sprite spriteBase);
                DivineTemples.Patches.DivineTemplePatches.NodeBase = spriteBase;
                // The base sprite is stored even when null; a missing sprite only logs a warning.
                if (spriteBase == null) Logger.LogWarning("Divine Temple node base sprite missing; temples will stand on bare ground.");

                // The as cast yields null if the registered node is some other MapNodeData type.
                DivineTempleNodeData.Node = data as DivineTempleNodeData;
                DivineTempleNodeData.Event = @event;

                if (DivineTempleNodeData.Node == null || DivineTempleNodeData.Event == null)
                {
                    Logger.LogError($"Divine Temple node or Divine Altar event missing (node: {data}, event: {@event}); no temples will be placed.");
                    // Returning here skips the rollover and sheen sprites, so TempleIcon keeps
                    // null masks and leaves the glow unchanged.
                    return;
                }

                _ = sprites.TryGetValue("ValviVio.DivineTemples".GetId("Sprite", "DivineTemple_Rollover"), out Sprite rollover);
                _ = sprites.TryGetValue("ValviVio.DivineTemples".GetId("Sprite", "DivineTemple_Sheen"), out Sprite sheen);
                TempleIcon.Rollover = rollover;
                TempleIcon.Sheen = sheen;
            });

            new Harmony("ValviVio.DivineTemples").PatchAll();
            // Baseline taken after setup, so an unchanged file is not reloaded on the first poll.
            this.configWrittenAt = this.LastWrittenAt();
            Logger.LogInfo("Plugin ValviVio.DivineTemples is loaded!");
        }

        public void Update()
        {
            // Unscaled time keeps polling going while the game's time scale is 0.
            if (Time.unscaledTime < this.nextConfigCheck) return;

            this.nextConfigCheck = Time.unscaledTime + ConfigPollSeconds;

            DateTime writtenAt = this.LastWrittenAt();
            if (writtenAt == this.configWrittenAt) return;

            // Stored before reloading, so a successful reload is not repeated on the next poll.
            this.configWrittenAt = writtenAt;

            try
            {
                this.Config.Reload();
            }
            catch (Exception exception)
            {
                Logger.LogDebug($"Could not reload the config yet ({exception.Message}); retrying.");
                // Forces a mismatch on the next poll, so a file that was still being written is
                // retried half a second later. If the file has vanished, its write time is also
                // default and no retry happens.
                this.configWrittenAt = default;
                return;
            }

            // Runs only after a successful reload, so temples move according to the new values.
            DivineTemples.Patches.DivineTemplePatches.RepositionTemples();
        }

        /// <summary>
        /// A missing file gives default, so a missing file compares equal to the failed-reload
        /// marker.
        /// </summary>
        private DateTime LastWrittenAt() => File.Exists(this.Config.ConfigFilePath) ? File.GetLastWriteTimeUtc(this.Config.ConfigFilePath) : default;

        internal static void Check(bool ok, string what)
        {
            // Used by self-checks; throwing here stops plugin loading with the given description.
            if (!ok) throw new InvalidOperationException($"DivineTemples self-check failed: {what}");
        }
    }
}
