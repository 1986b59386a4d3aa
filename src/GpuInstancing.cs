/*
 * Switches GPU instancing on for every material used by the mesh renderers of ZNetScene's prefabs,
 * and off again for just those materials. Sync compares the wanted state with applied and acts
 * only on a change. The set of materials it switched on is what TurnOffAgain walks, and Describe
 * reports its size.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PerformantWorld
{
    // GPU instancing lets the graphics card draw many copies of the same mesh and material in one draw.
    // This turns it on for the materials of the game's prefabs that don't have it yet, and turns it off
    // again on exactly those when the feature is switched off.
    internal static class GpuInstancing
    {
        internal static Feature Feature;

        /// <summary>
        /// Only materials this code switched on; materials that already had instancing are never
        /// added, so they're never switched off.
        /// </summary>
        private static readonly HashSet<Material> changedMaterials = new HashSet<Material>();
        /// <summary>
        /// What Sync last did; it stays false when the scene wasn't loaded, so a later Sync tries
        /// again.
        /// </summary>
        private static bool applied;

        private const string Section = "7 - Rendering";

        internal static void BindSettings(ConfigFile config)
        {
            ConfigEntry<bool> enabled = config.Bind(Section, "GpuInstancing", false,
                "Lets the graphics card draw identical objects, like rows of the same wall piece or rocks, " +
                    "together in one go. Results depend on your scene and graphics card, so measure it. If " +
                    "anything looks wrong while it's on, turn it off; it switches back right away.");
            Feature = Features.Register("instancing", "GPU instancing", enabled, Describe);
        }

        // Only the materials of the game's prefabs are changed.
        internal static void Sync()
        {
            bool wanted = Feature.IsActive;
            if (wanted == applied)
            {
                return;
            }
            if (wanted)
            {
                // the scene isn't loaded yet; a later call picks it up
                if (ZNetScene.instance == null)
                {
                    return;
                }
                TurnOnForWorldMaterials();
            }
            else
            {
                TurnOffAgain();
            }
            applied = wanted;
        }

        private static void TurnOnForWorldMaterials()
        {
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                // inactive children included
                foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        TurnOn(material);
                    }
                }
            }
        }

        private static void TurnOn(Material material)
        {
            if (material == null || material.enableInstancing)
            {
                return;
            }
            material.enableInstancing = true;
            changedMaterials.Add(material);
        }

        // Shared assets live as long as the game does, so it's turned back off rather than left on.
        private static void TurnOffAgain()
        {
            foreach (Material material in changedMaterials)
            {
                // A destroyed material compares equal to null and is skipped.
                if (material != null)
                {
                    material.enableInstancing = false;
                }
            }
            changedMaterials.Clear();
        }

        private static string Describe()
        {
            // Count of materials switched on, shown only while applied.
            return applied ? changedMaterials.Count + " materials" : "";
        }
    }
}
