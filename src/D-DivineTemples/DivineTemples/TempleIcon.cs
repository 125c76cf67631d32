/*
 * Adjusts the Divine Temple's map icon art. SetUp runs once per session on the node's icon prefab:
 * it copies missing animator controllers from another map node prefab, then puts the Rollover and
 * Sheen mask textures on the enabled icon's material. SetUpDrawn applies the same masks to a drawn
 * node and hides its glow objects. Plugin sets both mask sprites; if either is null, materials are
 * left as they are.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DivineTemples
{
    internal static class TempleIcon
    {
        /// <summary>
        /// Paths relative to a MapNodeIcon's transform.
        /// </summary>
        private const string EnabledIconPath = "Art root/IconSprite_Enabled";
        private const string GlowPath = "Enabled FX";

        internal static Sprite Rollover;
        internal static Sprite Sheen;

        /// <summary>
        /// Set before any check, so a failed setup is not retried during the session.
        /// </summary>
        private static bool done;

        internal static void SetUp(MapNodeData node)
        {
            if (done) return;
            done = true;

            MapNodeIcon icon = node.GetMapIconPrefab();
            if (icon == null) { Plugin.Logger.LogWarning("The Divine Temple has no map icon prefab; its art keeps the FX of the node it was copied from."); return; }

            RestoreAnimators(icon);
            Material material = EnabledMaterialOf(icon.transform);
            if (material == null) { Plugin.Logger.LogWarning("No enabled icon material on the Divine Temple prefab; its hover glow keeps the shape it was copied from."); return; }

            ApplyFxMasks(material);
        }

        internal static void SetUpDrawn(MapNodeUI node)
        {
            // Masks are applied again on the drawn node, whose Image may hold a different material
            // from the prefab's.
            Material drawn = EnabledMaterialOf(node.transform);
            if (drawn != null) ApplyFxMasks(drawn);

            foreach (MapNodeIcon icon in node.GetComponentsInChildren<MapNodeIcon>(true))
                icon.transform.Find(GlowPath)?.gameObject.SetActive(false);
        }

        private static Material EnabledMaterialOf(Transform root)
        {
            // Uses the first icon below root, including inactive ones, that has an Image at the
            // enabled path, and falls back to that path under root itself.
            Image image = root.GetComponentsInChildren<MapNodeIcon>(true)
                .Select(icon => icon.transform.Find(EnabledIconPath)?.GetComponent<Image>())
                .FirstOrDefault(candidate => candidate != null)
                ?? root.Find(EnabledIconPath)?.GetComponent<Image>();

            return image != null ? image.material : null;
        }

        private static void ApplyFxMasks(Material material)
        {
            // Both masks are needed; with either missing, the material is left untouched.
            if (Rollover == null || Sheen == null) { Plugin.Logger.LogWarning($"Divine Temple FX masks missing (rollover: {Rollover}, sheen: {Sheen}); its hover glow keeps the shape it was copied from."); return; }

            material.SetTexture("_Layer2Mask", Rollover.texture);
            material.SetTexture("_Layer3Mask", Sheen.texture);
            // Layers 2 and 3 get the temple masks, and layers 4 and 5 are switched off.
            material.SetFloat("_Layer4Enabled", 0f);
            material.SetFloat("_Layer5Enabled", 0f);
        }

        private static void RestoreAnimators(MapNodeIcon icon)
        {
            Animator[] animators = icon.GetComponentsInChildren<Animator>(true);
            // Nothing to restore when there are no animators or all already have controllers.
            if (animators.Length == 0 || animators.All(animator => animator.runtimeAnimatorController != null)) return;

            // Searches every loaded MapNodeData, including ones not in a scene, for the first
            // other prefab that has at least one controller.
            MapNodeIcon source = Resources.FindObjectsOfTypeAll<MapNodeData>()
                .Select(data => data.GetMapIconPrefab())
                .FirstOrDefault(candidate => candidate != null
                    && candidate != icon
                    && candidate.GetComponentsInChildren<Animator>(true).Any(animator => animator.runtimeAnimatorController != null));
            if (source == null) { Plugin.Logger.LogWarning("Found no vanilla map icon to take animator controllers from; the temple's FX layers stay as they are."); return; }

            foreach (Animator animator in animators)
            {
                if (animator.runtimeAnimatorController != null) continue;

                // Animators are matched by GameObject name; the first one with that name is used.
                Animator counterpart = source.GetComponentsInChildren<Animator>(true).FirstOrDefault(candidate => candidate.name == animator.name);

                if (counterpart?.runtimeAnimatorController == null) { Plugin.Logger.LogWarning($"'{animator.name}' has no counterpart on '{source.name}'; its FX stay as they are."); continue; }

                animator.runtimeAnimatorController = counterpart.runtimeAnimatorController;
                Plugin.Logger.LogDebug($"'{animator.name}' took its animator controller from '{source.name}'.");
            }
        }
    }
}
