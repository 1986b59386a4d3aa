/*
 * Caches the main camera's position once per frame: the first TryGet in a frame looks the camera
 * up and stores its position and whether it exists, and later calls in that frame reuse both.
 */
using UnityEngine;

namespace PerformantWorld
{
    // One lookup of the main camera per frame serves every caller.
    internal static class CameraPosition
    {
        private static int cachedFrame = -1;
        private static Vector3 cachedPosition;
        private static bool hasCamera;

        // Looks again every frame, so it finds a camera the game sets up after the first reads.
        internal static bool TryGet(out Vector3 position)
        {
            if (cachedFrame != Time.frameCount)
            {
                cachedFrame = Time.frameCount;
                Camera camera = global::Utils.GetMainCamera();
                hasCamera = camera != null;
                if (hasCamera)
                {
                    cachedPosition = camera.transform.position;
                }
            }
            // When no camera was found this holds the last position seen, or zero before any, so
            // callers must check the return value.
            position = cachedPosition;
            return hasCamera;
        }
    }
}
