/*
 * Prices Divine Temple story choices in gold or pyre health, but only while a temple visit is
 * open. The visit is opened by Enter from TriggerNode and cleared by Leave. With no open visit,
 * CostOf gives null (free) and CanPay gives true. A price comes from the choice's reward key: the
 * reward type picks a gold price, then the Currency setting, or a seeded roll when it is Random,
 * picks the currency, and a pyre-health cost is converted from the gold price. Pay takes the cost
 * from the save manager or the player manager. Describe renders the amount with a TextMeshPro
 * sprite tag when one is available.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DivineTemples
{
    internal enum Currency { Gold, PyreHealth }

    /// <summary>
    /// Like Currency, but adds Random, which is settled per choice by Roll.
    /// </summary>
    internal enum CurrencySetting { Random, Gold, PyreHealth }

    internal readonly struct TempleCost { internal TempleCost(Currency currency, int amount) { Currency = currency; Amount = amount; } internal Currency Currency { get; } internal int Amount { get; } }

    internal static class TempleCosts
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<CurrencySetting> PaidIn;
        /// <summary>
        /// Bound in Init and read at each pricing, so a config reload applies to the next choice
        /// priced.
        /// </summary>
        internal static ConfigEntry<int> UnitInfusionPrice, SpellUpgradePrice, PyreHealthPer100Gold;

        /// <summary>
        /// Direct accessor for InkWriter's _playerManager field, used to find who loses pyre
        /// health.
        /// </summary>
        private static readonly AccessTools.FieldRef<InkWriter, PlayerManager> InkWriterPlayerManager = AccessTools.FieldRefAccess<InkWriter, PlayerManager>("_playerManager");

        /// <summary>
        /// Non-null exactly while a visit is open; it also supplies gold, game data and the seed
        /// for pricing.
        /// </summary>
        private static SaveManager visiting;
        private static int visitingDistance;
        /// <summary>
        /// Fallback found by scene search and cached between calls.
        /// </summary>
        private static PlayerManager playerManager;

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind("Costs", "ChargeForChoices", true,
                "Whether a temple asks for payment. Off leaves the Divine Altar free, as More Events Reloaded serves it.");

            PaidIn = config.Bind("Costs", "Currency", CurrencySetting.Random,
                "What a temple charges in. Random gives each choice one of the two, settled when the run starts, from the run's seed.");

            UnitInfusionPrice = config.Bind("Costs", "UnitInfusionPrice", 150,
                "Gold price of fusing one unit's soul into another.");

            SpellUpgradePrice = config.Bind("Costs", "SpellUpgradePrice", 100,
                "Gold price of a spell upgrade, which is every pact the altar offers.");

            PyreHealthPer100Gold = config.Bind("Costs", "PyreHealthPer100Gold", 10,
                "How much pyre health stands in for 100 gold. At 10, a 100 gold price becomes 10 pyre health.");

            // Runs at bind time, so a broken Roll fails plugin loading instead of mispricing
            // choices.
            SelfCheck();
        }

        internal static void Enter(SaveManager saveManager, int distance)
        {
            // A new visit overwrites any earlier one; there is no nesting.
            visiting = saveManager;
            visitingDistance = distance;
        }

        internal static bool Visiting => visiting != null;

        internal static void Leave() => visiting = null;

        internal static TempleCost? CostOf(StoryChoiceItem item)
        {
            // Any failure in pricing makes the choice free instead of breaking the event screen.
            try { return PriceOf(item); }
            catch (System.Exception exception)
            {
                Plugin.Logger.LogWarning($"Could not price a Divine Temple choice, leaving it free: {exception}");
                return null;
            }
        }

        private static TempleCost? PriceOf(StoryChoiceItem item)
        {
            if (!Enabled.Value || visiting == null || item == null) return null;

            string rewardKey = RewardKeyOf(item);
            if (rewardKey == null) return null;

            int gold = GoldPriceOf(rewardKey);
            // Config prices of 0 or below are clamped to 0 in GoldPriceOf, which makes the choice
            // free.
            if (gold <= 0)
            {
                return null;
            }

            // Gold 150 at 10 per 100 gives 15 health. Gold 150 at 3 gives 4.5, which RoundToInt
            // rounds to 4. A rate of 0 would give 0, raised to 1.
            return PicksPyreHealth(rewardKey)
                ? new TempleCost(Currency.PyreHealth, Mathf.Max(1, Mathf.RoundToInt(gold * PyreHealthPer100Gold.Value / 100f)))
                : new TempleCost(Currency.Gold, gold);
        }

        internal static bool CanPay(TempleCost cost)
        {
            // Outside a visit, every cost counts as affordable.
            if (visiting == null) return true;
            // Gold may be spent down to exactly 0, but pyre health must stay above 0: with 10
            // health, a cost of 10 cannot be paid.
            return cost.Currency == Currency.Gold
                ? visiting.GetGold() >= cost.Amount
                : visiting.GetTowerHP() > cost.Amount;
        }

        internal static void Pay(TempleCost cost, SaveManager saveManager, StoryManager storyManager)
        {
            if (cost.Currency == Currency.Gold)
            {
                saveManager.AdjustGold(-cost.Amount, false, false);
                Plugin.Logger.LogDebug($"Divine Temple charged {cost.Amount} gold; {saveManager.GetGold()} left.");
                return;
            }

            // Gold comes off the save manager; pyre health goes through a PlayerManager.
            PlayerManager player = PlayerManagerFrom(storyManager);
            // Without a PlayerManager, nothing is taken and the reward is free.
            if (player == null) { Plugin.Logger.LogWarning("No PlayerManager to take pyre health with; the temple reward was free."); return; }

            player.AdjustTowerHP(-cost.Amount, true);
            Plugin.Logger.LogDebug($"Divine Temple charged {cost.Amount} pyre health; {saveManager.GetTowerHP()} left.");
        }

        internal static string Describe(TempleCost cost, TMP_Text label)
        {
            string sprite = cost.Currency == Currency.Gold ? "Gold" : "Health";
            string plain = cost.Currency == Currency.Gold ? "gold" : "pyre health";
            // For example, 150 gold renders as 150 followed by the Gold sprite tag if a sprite
            // asset holds "Gold", and otherwise as "150 gold".
            return HasSprite(label, sprite) ? $"{cost.Amount}<sprite name=\"{sprite}\">" : $"{cost.Amount} {plain}";
        }

        private static string RewardKeyOf(StoryChoiceItem item)
        {
            // A choice with no deck reward info, or one that throws, yields null and stays free.
            try { return item.GetDeckRewardInfo()?.dataKey; }
            catch (System.Exception exception) { Plugin.Logger.LogDebug($"No reward to price on this choice yet ({exception.Message}).");  return null; }
        }

        private static int GoldPriceOf(string rewardKey)
        {
            GrantableRewardData reward = visiting?.GetAllGameData()?.FindRewardDataByName(rewardKey);
            // Enhancer rewards cost the spell upgrade price. Any other reward, including a key
            // that doesn't resolve, costs the unit infusion price.
            return Mathf.Max(0, reward is EnhancerRewardData ? SpellUpgradePrice.Value : UnitInfusionPrice.Value);
        }

        private static bool PicksPyreHealth(string rewardKey)
        {
            switch (PaidIn.Value)
            {
                case CurrencySetting.Gold: return false;
                case CurrencySetting.PyreHealth: return true;
                // An even roll means pyre health. The roll is built from run seed, ring distance
                // and reward key, so the same choice at the same ring in the same run keeps its
                // currency. The seed falls back to 0 when there is no visit or save.
                default: return Roll(visiting == null ? 0 : DivineTempleNodeData.SaveDataOf(visiting)?.GetSeed() ?? 0, visitingDistance, rewardKey) % 2 == 0;
            }
        }

        /// <summary>
        /// A 32-bit FNV-1a hash over the seed's bytes, then the distance's bytes, then each
        /// character of the key.
        /// </summary>
        internal static int Roll(int seed, int distance, string rewardKey)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (byte b in System.BitConverter.GetBytes(seed).Concat(System.BitConverter.GetBytes(distance))) hash = (hash ^ b) * 16777619;
                // Only the low 8 bits of each char are hashed, so characters that differ only in
                // their high byte hash alike.
                foreach (char c in rewardKey) hash = (hash ^ (byte)c) * 16777619;
                // Clearing the sign bit makes the result non-negative, so % 2 gives only 0 or 1.
                return (int)(hash & 0x7fffffff);
            }
        }

        private static PlayerManager PlayerManagerFrom(StoryManager storyManager)
        {
            InkWriter writer = storyManager == null ? null : storyManager.InkWriter;
            if (writer != null)
            {
                PlayerManager fromWriter = InkWriterPlayerManager(writer);
                // The implicit bool check also rejects a Unity object that has been destroyed.
                if (fromWriter != null && fromWriter) return fromWriter;
            }

            // Unity's == treats a destroyed cached manager as null, so a new search replaces it.
            if (playerManager == null) playerManager = Object.FindObjectOfType<PlayerManager>();
            return playerManager;
        }

        private static bool HasSprite(TMP_Text label, string spriteName)
            => Holds(label == null ? null : label.spriteAsset, spriteName) || Holds(TMP_Settings.defaultSpriteAsset, spriteName);

        private static bool Holds(TMP_SpriteAsset asset, string spriteName)
        {
            if (asset == null) return false;
            if (asset.spriteCharacterTable?.Any(sprite => sprite.name == spriteName) == true) return true;
            // Fallbacks are searched one level deep only, not their own fallbacks.
            return asset.fallbackSpriteAssets?.Any(fallback => fallback != null && fallback.spriteCharacterTable?.Any(sprite => sprite.name == spriteName) == true) == true;
        }

        private static void SelfCheck()
        {
            // These fixed samples check that Roll is repeatable and that changing key, distance or
            // seed changes the result.
            Plugin.Check(Roll(7, 1, "PactReward") == Roll(7, 1, "PactReward"), "a choice keeps its currency across visits");
            Plugin.Check(Roll(7, 1, "PactReward") != Roll(7, 1, "OtherReward"), "two choices are priced apart");
            Plugin.Check(Roll(7, 1, "PactReward") != Roll(7, 2, "PactReward"), "two rings are priced apart");
            Plugin.Check(Roll(7, 1, "PactReward") != Roll(8, 1, "PactReward"), "two runs are priced apart");
        }
    }
}
