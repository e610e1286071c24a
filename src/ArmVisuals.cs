using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Peakle;

/// <summary>Moves a grabbing hand onto its wall, but only for the draw: the bone transforms are saved and
/// <see cref="RenderPipelineManager.endContextRendering"/> restores them before the next Update can read them.</summary>
internal static class ArmVisuals
{
    public static void Stretch(Character character, PeakleHands hands)
    {
        if (!Plugin.StretchArms.Value) return;
        Hook();

        // Only gripping hands are moved. The target is the grip point pushed out along the surface
        // normal by HandSurfaceOffset, so the hand rests on the wall face.
        foreach (var h in hands.hands) if (h.grabbing) StretchArm(character, h, h.point + h.normal * Plugin.HandSurfaceOffset.Value);
    }

    /// <summary>Keeps the arm's bend: the elbow keeps its offset from the middle of shoulder and hand, now measured
    /// from the middle of shoulder and target, the upper arm turns toward it, and the hand is placed on the target
    /// with its own rotation.</summary>
    private static void StretchArm(Character character, PeakleHands.Hand hand, Vector3 target)
    {
        bool left = hand.id == PeakleHands.Left;
        Transform shoulder = character.GetBodypartRig(left ? BodypartType.Arm_L : BodypartType.Arm_R).transform;
        Transform elbow = character.GetBodypartRig(left ? BodypartType.Elbow_L : BodypartType.Elbow_R).transform;
        Transform hold = character.GetBodypartRig(left ? BodypartType.Hand_L : BodypartType.Hand_R).transform;

        Vector3 s = shoulder.position, e = elbow.position, h = hold.position;
        // 0.0004 is 0.02 squared, so a hand already within 2 cm of its target is neither saved nor
        // moved.
        if ((h - target).sqrMagnitude < 0.0004f) return;

        // Every pose is read before any bone is written, because each write below is worked out
        // from the unchanged pose.
        Quaternion rs = shoulder.rotation, re = elbow.rotation, rh = hold.rotation;
        // Saved before the first write, so the restore puts back the pose the game itself set.
        Save(shoulder); Save(elbow); Save(hold);

        // With the shoulder at (0,0,0), hand at (0.6,0,0) and elbow at (0.3,-0.1,0), the bend is
        // (0,-0.1,0). A target at (0.8,0,0) then gives an elbow at (0.4,-0.1,0).
        Vector3 bend = e - Vector3.Lerp(s, h, 0.5f);
        Vector3 mid = Vector3.Lerp(s, target, 0.5f) + bend;

        // Applied on top of the old rotation, this turns the upper arm by just the swing from the
        // old elbow direction to the new one.
        shoulder.rotation = Quaternion.FromToRotation(e - s, mid - s) * rs;
        elbow.SetPositionAndRotation(mid, Quaternion.FromToRotation(h - e, target - mid) * re);
        hold.SetPositionAndRotation(target, rh);
    }

    /// <summary>Remembers a transform for the restore that runs once this frame has been drawn.</summary>
    internal static void SaveForRender(Transform t)
    {
        Hook();
        Save(t);
    }

    private struct Saved
    {
        public Transform t;
        public Vector3 pos;
        public Quaternion rot;
    }

    private static readonly List<Saved> saved = new();
    private static bool hooked;

    private static void Save(Transform t) => saved.Add(new Saved { t = t, pos = t.position, rot = t.rotation });

    private static void Hook()
    {
        if (hooked) return;
        hooked = true;
        // Runs after the cameras of a render context have been drawn. The hook is never removed.
        RenderPipelineManager.endContextRendering += (_, _) => Restore();
    }

    private static void Restore()
    {
        for (int i = 0; i < saved.Count; i++)
        {
            var s = saved[i];
            // A despawned character (unload, host change) can take the transform with it before this runs.
            if (s.t != null) s.t.SetPositionAndRotation(s.pos, s.rot);
        }
        // Emptied so that each saved pose is put back once only.
        saved.Clear();
    }
}
