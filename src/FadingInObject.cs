using System.Collections.Generic;
using UnityEngine;
using Time = UnityEngine.Time;

namespace PerformantWorld
{
    // Fades a freshly loaded object in. Its LOD groups are put out of sight by moving their
    // reference point far away, and after a short random delay the point is put back with cross
    // fading on, so they fade in. An object without a LOD group gets a temporary one over the
    // renderers whose materials can fade, removed once the fade is done.
    internal sealed class FadingInObject : MonoBehaviour
    {
        private const float ShortestDelaySeconds = 0.1f;

        // The temporary group's only level, so its renderers draw at any size on screen.
        private const float SmallestVisibleScreenShare = 0.0001f;
        private const float CleanupMarginSeconds = 0.1f;

        private const float LongestDelaySeconds = 0.3f;

        // Far outside the world, so a group measured from it is culled.
        private static readonly Vector3 HiddenReferencePoint = new(987654f, 987654f, 987654f);

        private readonly List<HiddenGroup> hiddenGroups = new();

        private LODGroup temporaryGroup;
        private float showTime;
        private float finishTime;
        private bool shown;

        private void Awake()
        {
            // Unity leaves out inactive children here, so their groups aren't hidden.
            LODGroup[] ownGroups = GetComponentsInChildren<LODGroup>();
            if (ownGroups.Length == 0)
            {
                temporaryGroup = CreateTemporaryGroup();
                if (temporaryGroup != null)
                {
                    ownGroups = new[] { temporaryGroup };
                }
            }
            foreach (LODGroup group in ownGroups)
            {
                Hide(group);
            }
            // Nothing could be hidden, for example when no renderer can fade. The object then
            // shows at once and the component removes itself.
            if (hiddenGroups.Count == 0)
            {
                RemoveTemporaryGroup();
                // Destroys only this component, not the object.
                Destroy(this);
                return;
            }
            // A random delay of 0.1 to 0.3 s spreads out the reveals of objects loaded in the same
            // frame.
            showTime = Time.time + Random.Range(ShortestDelaySeconds, LongestDelaySeconds);
        }

        private void Update()
        {
            if (!shown)
            {
                if (Time.time < showTime)
                {
                    return;
                }
                Show();
                return;
            }
            if (Time.time < finishTime)
            {
                return;
            }
            RemoveTemporaryGroup();
            Destroy(this);
        }

        // A group over the mesh renderers whose shared materials can all fade, since one that
        // can't would pop instead.
        private LODGroup CreateTemporaryGroup()
        {
            var probes = new List<Renderer>();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                // Only mesh and skinned mesh renderers go in the group.
                if (renderer is (MeshRenderer or SkinnedMeshRenderer)
                    && ObjectFadeIn.CanFade(renderer))
                {
                    probes.Add(renderer);
                }
            }
            if (probes.Count == 0)
            {
                return null;
            }
            LODGroup group = gameObject.AddComponent<LODGroup>();
            group.SetLODs(new LOD[] { new(SmallestVisibleScreenShare, probes.ToArray()) });
            // Bounds are fitted to the chosen renderers, since culling uses them.
            group.RecalculateBounds();
            return group;
        }

        // Remembers the point culling measures distance from and sets one far outside the world,
        // so the renderers are out of sight. A group already carrying that point isn't touched,
        // so the hidden point is never taken as its own to write back later.
        private void Hide(LODGroup group)
        {
            if (group == null || group.localReferencePoint == HiddenReferencePoint)
            {
                return;
            }
            // Cross fading is switched on before hiding, so putting the point back fades instead
            // of popping.
            group.fadeMode = LODFadeMode.CrossFade;
            group.animateCrossFading = true;
            hiddenGroups.Add(new HiddenGroup
            {
                Group = group,
                OriginalReferencePoint = group.localReferencePoint,
            });
            group.localReferencePoint = HiddenReferencePoint;
        }

        // Puts back only the points still hidden, so a group whose point was changed meanwhile
        // keeps it.
        private void Show()
        {
            foreach (HiddenGroup hidden in hiddenGroups)
            {
                if (hidden.Group != null
                    && hidden.Group.localReferencePoint == HiddenReferencePoint)
                {
                    hidden.Group.localReferencePoint = hidden.OriginalReferencePoint;
                }
            }
            shown = true;
            // The component waits out the fade plus a margin: with 0.5 s fades, 0.6 s after
            // showing.
            finishTime = Time.time + ObjectFadeIn.FadeSeconds + CleanupMarginSeconds;
        }

        private void RemoveTemporaryGroup()
        {
            if (temporaryGroup == null)
            {
                return;
            }
            // Unity destroys the component at the end of the frame, and the field is cleared so it
            // isn't destroyed twice.
            Destroy(temporaryGroup);
            temporaryGroup = null;
        }

        private sealed class HiddenGroup
        {
            internal LODGroup Group;
            internal Vector3 OriginalReferencePoint;
        }
    }
}
