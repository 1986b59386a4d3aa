using System.Collections.Generic;
using UnityEngine;
using Time = UnityEngine.Time;

namespace PerformantWorld;

/// <summary>
/// Sits on an object the game loaded in as you moved around and hides its models by moving the
/// reference point of their LODGroups far away. If the object has no LODGroup, a temporary one is
/// made over the renderers that can fade. After a short random delay, so objects that load
/// together don't all turn up on the same frame, the reference points are put back and the models
/// cross fade in. When the fade is done it removes itself and any temporary LODGroup.
/// </summary>
internal sealed class FadingInObject : MonoBehaviour
{
    private const float ShortestDelaySeconds = 0.1f;

    private const float LongestDelaySeconds = 0.3f;

    private const float CleanupMarginSeconds = 0.1f;

    private const float SmallestVisibleScreenShare = 0.0001f;

    /// <summary>
    /// Moving the reference point this far away puts the group out of range of every LOD so nothing
    /// draws until it is restored.
    /// </summary>
    private static readonly Vector3 HiddenReferencePoint = new(987654f, 987654f, 987654f);

    private readonly List<HiddenGroup> hiddenGroups = new();

    private LODGroup temporaryGroup;

    private float showTime;

    private float finishTime;

    private bool shown;

    private void Awake()
    {
        LODGroup[] groups = GetComponentsInChildren<LODGroup>();

        if (groups.Length == 0)
        {
            temporaryGroup = CreateTemporaryGroup();

            if (temporaryGroup != null)
            {
                groups = new[] { temporaryGroup };
            }
        }

        foreach (LODGroup group in groups)
        {
            Hide(group);
        }

        // Nothing could be hidden, so the component removes itself and any temporary group
        // straight away.
        if (hiddenGroups.Count == 0)
        {
            RemoveTemporaryGroup();
            Destroy(this);
            return;
        }

        // A random 0.1 to 0.3 s delay spreads reveals of objects loaded on the same frame.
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

    private LODGroup CreateTemporaryGroup()
    {
        List<Renderer> renderers = new();

        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
        {
            if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                && ObjectFadeIn.CanFade(renderer))
            {
                renderers.Add(renderer);
            }
        }

        if (renderers.Count == 0)
        {
            return null;
        }

        LODGroup group = gameObject.AddComponent<LODGroup>();
        // One LOD visible down to a tiny screen share, so the temporary group only adds the cross
        // fade and never culls earlier than the game would.
        group.SetLODs(new[] { new LOD(SmallestVisibleScreenShare, renderers.ToArray()) });
        group.RecalculateBounds();
        return group;
    }

    private void Hide(LODGroup group)
    {
        // A group already at the hidden point belongs to another fader or this one; saving it
        // would record the hidden point as the original.
        if (group == null || group.localReferencePoint == HiddenReferencePoint)
        {
            return;
        }

        group.fadeMode = LODFadeMode.CrossFade;
        // Cross fade animation must be on so restoring the reference point fades the models in
        // rather than snapping.
        group.animateCrossFading = true;
        hiddenGroups.Add(new HiddenGroup
        {
            Group = group,
            OriginalReferencePoint = group.localReferencePoint,
        });
        group.localReferencePoint = HiddenReferencePoint;
    }

    private void Show()
    {
        foreach (HiddenGroup hidden in hiddenGroups)
        {
            // Restores only groups still hidden, leaving any that something else moved since.
            if (hidden.Group != null && hidden.Group.localReferencePoint == HiddenReferencePoint)
            {
                hidden.Group.localReferencePoint = hidden.OriginalReferencePoint;
            }
        }

        shown = true;
        // Cleanup waits the fade duration plus a margin so the temporary group is not destroyed
        // mid-fade.
        finishTime = Time.time + ObjectFadeIn.FadeSeconds + CleanupMarginSeconds;
    }

    private void RemoveTemporaryGroup()
    {
        if (temporaryGroup == null)
        {
            return;
        }

        Destroy(temporaryGroup);
        temporaryGroup = null;
    }

    private sealed class HiddenGroup
    {
        internal LODGroup Group;

        internal Vector3 OriginalReferencePoint;
    }
}
