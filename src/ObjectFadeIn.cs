using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PerformantWorld
{
    // Makes objects fade in instead of popping in as they load.
    //
    // The game's cross fading between LOD levels lasts LODGroup.crossFadeAnimationDuration, which
    // this sets from the FadeSeconds setting while the feature is on. Each object created farther
    // than MinimumDistance from the camera gets a FadingInObject, which hides its LOD groups for a
    // moment and then lets them fade in. An object without LOD groups gets a temporary one over
    // the renderers that can fade: a renderer fades only if every material it uses has a shader
    // with the cross fade keyword. Objects that already fade themselves in are left alone.
    // Off means the game's own behaviour.
    internal static class ObjectFadeIn
    {
        private const string Section = "12 - Fade In";

        private const float DefaultFadeSeconds = 0.5f;
        private const float MinFadeSeconds = 0.1f;
        private const float MaxFadeSeconds = 2f;
        private const float DefaultMinimumDistance = 20f;
        private const float MinMinimumDistance = 0f;
        private const float MaxMinimumDistance = 100f;

        // Shader keyword for LOD cross fading, so its presence means the shader can fade an
        // object made with it.
        private const string CrossFadeKeyword = "LOD_FADE_CROSSFADE";

        internal static Feature Feature;

        private static ConfigEntry<float> fadeSeconds;
        private static ConfigEntry<float> minimumDistance;

        /// <summary>
        /// Keyed by shader and never cleared, so each shader's keywords are looked up once.
        /// </summary>
        private static readonly Dictionary<Shader, bool> shaderCanFade = new();

        private static float gameFadeSeconds;

        // How long a fade takes with the current setting.
        internal static float FadeSeconds =>
            LODGroup.crossFadeAnimationDuration;

        internal static void BindSettings(ConfigFile config)
        {
            ConfigEntry<bool> enabled = config.Bind(
                Section, "Enabled", true,
                "Objects the game loads in as you move around, like body piles, trees, rocks,"
                + " buildings and creatures, fade in instead of popping in. Objects made of"
                + " materials that can't fade, mostly small items, still appear at once.");
            fadeSeconds = config.Bind(
                Section, "FadeSeconds", DefaultFadeSeconds,
                new ConfigDescription(
                    "How long the fade takes.",
                    new AcceptableValueRange<float>(MinFadeSeconds, MaxFadeSeconds)));
            minimumDistance = config.Bind(
                Section, "MinimumDistance", DefaultMinimumDistance,
                new ConfigDescription(
                    "Objects that load closer than this many metres appear at once, like the game"
                    + " does.",
                    new AcceptableValueRange<float>(MinMinimumDistance, MaxMinimumDistance)));
            Feature = Features.Register("fadein", "Fade in", enabled, Describe);
            // Taken before Sync ever writes the global, so it holds the game's value that Sync
            // puts back when the feature is off.
            gameFadeSeconds = LODGroup.crossFadeAnimationDuration;
        }

        internal static bool Patch(Harmony harmony)
        {
            MethodInfo createObject = AccessTools.Method(
                typeof(ZNetScene), nameof(ZNetScene.CreateObject), new[] { typeof(ZDO) });
            if (createObject == null || createObject.ReturnType != typeof(GameObject))
            {
                return false;
            }
            harmony.Patch(
                createObject,
                postfix: new HarmonyMethod(typeof(ObjectFadeIn), nameof(AfterCreateObject)));
            return true;
        }

        private static void AfterCreateObject(GameObject __result)
        {
            // Objects created while there's no player or during a teleport appear at once.
            if (!Feature.IsActive || __result == null || IsLoading)
            {
                return;
            }
            if (!CameraPosition.TryGet(out Vector3 fadePoint))
            {
                return;
            }
            float minimum = minimumDistance.Value;
            // Compares squared distances. With MinimumDistance 20 that means 400; with 0 every
            // object fades.
            if ((__result.transform.position - fadePoint).sqrMagnitude < minimum * minimum)
            {
                return;
            }
            // Objects with their own fade-in component would otherwise be faded twice.
            if (__result.GetComponentInChildren<LodFadeInOut>() != null)
            {
                return;
            }
            __result.AddComponent<FadingInObject>();
        }

        // Puts the fade length on the game's global cross fade duration, or the game's own value
        // back while the feature is off.
        internal static void Sync()
        {
            float desired = Feature.IsActive ? fadeSeconds.Value : gameFadeSeconds;
            // Written only when it differs, so calling this often leaves the global alone.
            if (!Mathf.Approximately(LODGroup.crossFadeAnimationDuration, desired))
            {
                LODGroup.crossFadeAnimationDuration = desired;
            }
        }

        // Whether every material of a renderer can fade, which decides whether a temporary group
        // takes it in.
        internal static bool CanFade(Renderer renderer)
        {
            // A renderer with no materials counts as able to fade. Any null material rules it out.
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null || !CanFade(material.shader))
                {
                    return false;
                }
            }
            return true;
        }

        // Whether a shader has the cross fade keyword, cached per shader.
        private static bool CanFade(Shader shader)
        {
            if (shader == null)
            {
                return false;
            }
            if (!shaderCanFade.TryGetValue(shader, out bool canFade))
            {
                // A shader is taken to fade when its keyword space has the cross fade keyword.
                canFade = shader.keywordSpace.FindKeyword(CrossFadeKeyword).isValid;
                shaderCanFade[shader] = canFade;
            }
            return canFade;
        }

        // Nothing fades while there's no local player or it's teleporting.
        private static bool IsLoading
        {
            get
            {
                Player self = Player.m_localPlayer;
                return self == null || self.IsTeleporting();
            }
        }

        private static string Describe()
        {
            // Scans the whole scene each time the status is asked for.
            int fading = Object.FindObjectsByType<FadingInObject>(FindObjectsSortMode.None).Length;
            return fading <= 0 ? "" : fading + " objects fading in";
        }
    }
}
