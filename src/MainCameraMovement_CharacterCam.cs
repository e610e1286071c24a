using HarmonyLib;
using UnityEngine;

namespace Peakle;

/// <summary>
/// While hanging or grab jumping the camera looks from the hands' eyes, blending in and out.
/// </summary>
[HarmonyPatch(typeof(MainCameraMovement), nameof(MainCameraMovement.CharacterCam))]
static class MainCameraMovement_CharacterCam
{
    /// <summary>
    /// Runs after vanilla has placed the camera, so it only shifts the result, and only for the
    /// local character.
    /// </summary>
    static void Postfix(MainCameraMovement __instance)
    {
        Character character = Character.localCharacter;
        var hands = character != null ? HandsOf.Get(character) : null;
        if (hands == null) return;

        // Eye position to look from, if any; only taken over while the body is mostly under control.
        Vector3? eye = character.data.currentRagdollControll > 0.9f ? hands.WkEyePosition : null;
        Vector3 hip = character.refs.hip.Rig.transform.position;
        Vector3 target;
        if (eye != null)
        {
            target = eye.Value;
            // The offset from the hip is remembered so that while the eye fades out the camera
            // trails the moving body rather than a fixed world point.
            hands.camOffsetFromHip = target - hip;
        }
        else
        {
            // No eye this frame: the last remembered offset is reused for the fade-out.
            target = hip + hands.camOffsetFromHip;
        }

        // Blend in/out over 0.3s instead of snapping.
        hands.camWeight = Mathf.MoveTowards(hands.camWeight, eye != null ? 1f : 0f, Time.deltaTime / 0.3f);
        // At weight 0 the vanilla camera position is left untouched.
        if (hands.camWeight > 0)
        {
            var camTransform = __instance.transform;
            camTransform.position = Vector3.Lerp(camTransform.position, target, Mathf.SmoothStep(0f, 1f, hands.camWeight));
        }
    }
}
