/*
 * Shortens the main camera's per-layer cull distances, and optionally the shadow distance, to just
 * past where the current fog hides everything. Sync is the entry point: it notices a change of
 * main camera and restores everything when the feature is off or there is no camera. Otherwise,
 * every 0.1 s, it computes the fog's solid distance, scales it by the margin, and applies it
 * through CullBeyond and LimitShadows or undoes it through RestoreCamera and RestoreShadows. The
 * camera's original cull settings and the game's own shadow distance are captured so they can be
 * put back.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PerformantWorld
{
    // Anything wholly inside the fog contributes nothing the player can see, yet the game still draws it.
    // Objects on the listed layers, and optionally shadows, are cut off a margin past the distance where
    // the fog becomes solid. Sky, terrain and water are never cut.
    internal static class FogCulling
    {
        internal static Feature Feature;

        private static ConfigEntry<float> margin;
        private static ConfigEntry<float> minimumDistance;
        private static ConfigEntry<bool> cullShadows;

        /// <summary>
        /// The camera whose original settings were captured; compared on each Sync with the current
        /// main camera.
        /// </summary>
        private static Camera culledCamera;
        private static float[] cameraOriginalDistances;
        private static bool cameraOriginalSpherical;
        /// <summary>
        /// True only while this code's distances are written to culledCamera, so RestoreCamera
        /// writes back at most once.
        /// </summary>
        private static bool cameraCulled;
        private static float nextRefresh;

        private const string Section = "11 - Fog Culling";

        // A layer cull distance of zero means the camera's far clip plane.
        private const float UseFarClipPlane = 0f;
        private const int LayerCount = 32;

        private const float DefaultMargin = 1.25f;
        private const float MinMargin = 1f;
        private const float MaxMargin = 3f;
        private const float DefaultMinimumDistance = 40f;
        private const float MinMinimumDistance = 10f;
        private const float MaxMinimumDistance = 200f;
        // The share of the scene that still shows through fog counted as solid.
        private const float FullyFoggedTransmittance = 0.01f;

        private const float RefreshSeconds = 0.1f;

        // Marks the game's shadow distance as not captured.
        private const float NotCaptured = -1f;

        private static readonly string[] CulledLayerNames =
        {
            "Default",
            "Default_small",
            "static_solid",
            "piece",
            "piece_nonsolid",
            "item",
            "vehicle",
            "character",
            "character_net",
            "character_noenv",
            "effect",
        };
        /// <summary>
        /// Reusable buffer for the distances written to the camera, so no array is allocated per
        /// refresh.
        /// </summary>
        private static readonly float[] cullDistances = new float[LayerCount];
        private static readonly List<int> culledLayers = new List<int>();
        /// <summary>
        /// The game's shadow distance and the value last written here; NotCaptured in both means
        /// none of this code's shadow changes are in effect.
        /// </summary>
        private static float gameShadowDistance = NotCaptured;
        private static float appliedShadowDistance = NotCaptured;
        private static float visibleDistance = float.PositiveInfinity;
        private static float cullDistance = float.PositiveInfinity;

        internal static void BindSettings(ConfigFile config)
        {
            ConfigEntry<bool> enabled = config.Bind(Section, "Enabled", true,
                "Objects and shadows the fog completely hides aren't drawn, so the graphics card does less in the " +
                "swamp, in storms, at night and in Mistlands fog. Sky, terrain and water are always drawn, and " +
                "everything comes back as the fog clears.");
            margin = config.Bind(Section, "Margin", DefaultMargin,
                new ConfigDescription(
                    "How far past the point where fog becomes solid things are still drawn, as a multiple of " +
                        "that distance. Raise it if big objects vanish before the fog covers them.",
                    new AcceptableValueRange<float>(MinMargin, MaxMargin)));
            minimumDistance = config.Bind(Section, "MinimumDistance", DefaultMinimumDistance,
                new ConfigDescription(
                    "Nothing closer than this many metres is ever hidden, however thick the fog.",
                    new AcceptableValueRange<float>(MinMinimumDistance, MaxMinimumDistance)));
            cullShadows = config.Bind(Section, "CullShadows", true,
                "Also stop drawing sun and moon shadows beyond the same distance.");
            Feature = Features.Register("fog", "Fog culling", enabled, Describe);
            foreach (string layerName in CulledLayerNames)
            {
                // Layer names that aren't defined return -1 and are left out.
                int layer = LayerMask.NameToLayer(layerName);
                if (layer >= 0)
                {
                    culledLayers.Add(layer);
                }
            }
        }

        internal static void Sync()
        {
            Camera camera = global::Utils.GetMainCamera();
            if (camera != culledCamera)
            {
                // Restores the previous camera before capturing the new one's originals.
                SwitchCamera(camera);
            }
            // no camera in menus and on a dedicated server: restore instead
            if (!Feature.IsActive || camera == null)
            {
                RestoreCamera();
                RestoreShadows();
                visibleDistance = float.PositiveInfinity;
                return;
            }
            // Unscaled time, so refreshing continues while the game's time scale is slowed or
            // zero.
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }
            nextRefresh = Time.unscaledTime + RefreshSeconds;

            visibleDistance = FogVisibleDistance();
            // Example: fog solid at 30 m with margin 1.25 gives 37.5 m, raised to the 40 m
            // minimum; with no fog visibleDistance is infinite, so culling below is false.
            cullDistance = Mathf.Max(minimumDistance.Value, visibleDistance * margin.Value);
            // nothing would be cut short of the far plane the game already draws to, so restore rather
            // than write values that change nothing
            bool culling = cullDistance < camera.farClipPlane;
            if (culling)
            {
                CullBeyond(camera, cullDistance);
            }
            else
            {
                RestoreCamera();
            }
            if (culling && cullShadows.Value)
            {
                LimitShadows(cullDistance);
            }
            else
            {
                RestoreShadows();
            }
        }

        // Distance at which no more than FullyFoggedTransmittance of the scene shows through the fog.
        private static float FogVisibleDistance()
        {
            if (!RenderSettings.fog)
            {
                return float.PositiveInfinity;
            }
            float density = RenderSettings.fogDensity;
            // -ln(0.01), about 4.6: the optical depth at which 1% of the scene still shows.
            float exponent = -Mathf.Log(FullyFoggedTransmittance);
            switch (RenderSettings.fogMode)
            {
                case FogMode.Linear:
                    // Linear fog is fully solid at its end distance.
                    return RenderSettings.fogEndDistance;
                case FogMode.Exponential:
                    // Exponential fog lets e^(-density·d) through, so d = 4.6 / density; density
                    // 0.02 gives about 230 m.
                    return density > 0f ? exponent / density : float.PositiveInfinity;
                case FogMode.ExponentialSquared:
                    // Squared fog lets e^(-(density·d)²) through, so d = √4.6 / density, about
                    // 2.15 / density; density 0.02 gives about 107 m.
                    return density > 0f ? Mathf.Sqrt(exponent) / density : float.PositiveInfinity;
                default:
                    // Any other fog mode is treated as no fog.
                    return float.PositiveInfinity;
            }
        }

        private static void SwitchCamera(Camera camera)
        {
            RestoreCamera();
            culledCamera = camera;
            if (camera == null)
            {
                return;
            }
            cameraOriginalDistances = camera.layerCullDistances;
            cameraOriginalSpherical = camera.layerCullSpherical;
        }

        private static void CullBeyond(Camera camera, float distance)
        {
            // Starts from the captured originals on each refresh, so thinning fog can raise
            // distances again.
            System.Array.Copy(cameraOriginalDistances, cullDistances, LayerCount);
            foreach (int layer in culledLayers)
            {
                float current = cullDistances[layer];
                // A layer already culled nearer keeps its own distance, and one using the far
                // plane (0) gets the fog distance. Example: with distance 60, 0 becomes 60 and 30
                // stays 30.
                cullDistances[layer] = current == UseFarClipPlane ? distance : Mathf.Min(current, distance);
            }
            // Spherical culling measures straight-line distance from the camera rather than depth
            // along its view direction.
            camera.layerCullSpherical = true;
            camera.layerCullDistances = cullDistances;
            cameraCulled = true;
        }

        private static void RestoreCamera()
        {
            if (!cameraCulled)
            {
                return;
            }
            cameraCulled = false;
            // A destroyed or never-captured camera is only marked unculled.
            if (culledCamera == null || cameraOriginalDistances == null)
            {
                return;
            }
            culledCamera.layerCullDistances = cameraOriginalDistances;
            culledCamera.layerCullSpherical = cameraOriginalSpherical;
        }

        // Keeps the game's own shadow distance, taking it again when something else has changed it since
        // the last refresh.
        private static void LimitShadows(float distance)
        {
            bool otherWriterSinceLastRefresh =
                !Mathf.Approximately(QualitySettings.shadowDistance, appliedShadowDistance);
            // Example: the game uses 150 m and fog culls at 60 m, so 60 is applied; if something
            // else later sets 200, it differs from the 60 applied and is taken as the new game
            // value.
            if (gameShadowDistance == NotCaptured || otherWriterSinceLastRefresh)
            {
                gameShadowDistance = QualitySettings.shadowDistance;
            }
            appliedShadowDistance = Mathf.Min(gameShadowDistance, distance);
            QualitySettings.shadowDistance = appliedShadowDistance;
        }

        private static void RestoreShadows()
        {
            if (gameShadowDistance == NotCaptured)
            {
                return;
            }
            // Writes back only if the value is still the one applied here, so a value set by
            // something else is kept.
            if (Mathf.Approximately(QualitySettings.shadowDistance, appliedShadowDistance))
            {
                QualitySettings.shadowDistance = gameShadowDistance;
            }
            gameShadowDistance = NotCaptured;
            appliedShadowDistance = NotCaptured;
        }

        private static string Describe()
        {
            if (float.IsInfinity(visibleDistance))
            {
                return "no fog";
            }
            // A distance was computed but lies at or past the far plane, so Sync restored the
            // camera instead of culling.
            if (culledCamera != null && cullDistance >= culledCamera.farClipPlane)
            {
                return $"fog solid at {visibleDistance:0} m, nothing hidden";
            }
            return $"fog solid at {visibleDistance:0} m, hiding past {cullDistance:0} m";
        }
    }
}
