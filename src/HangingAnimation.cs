using HarmonyLib;

namespace Peakle;

/// <summary>While hanging in the air the walk and sprint animation inputs are zeroed.</summary>
[HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.Update))]
static class CharacterAnimations_Update
{
    /// <summary>
    /// Runs after vanilla has written the animator inputs, so the zeros win for this frame.
    /// </summary>
    static void Postfix(CharacterAnimations __instance)
    {
        var hands = HandsOf.Get(__instance);
        if (hands == null || !hands.HangingAirborne) return;
        var anim = __instance.character.refs.animator;
        anim.SetFloat(InputX, 0f);
        anim.SetFloat(InputY, 0f);
        anim.SetFloat(Sprint, 0f);
    }

    /// <summary>
    /// Parameter hashes are computed once rather than per frame.
    /// </summary>
    static readonly int InputX = UnityEngine.Animator.StringToHash("Input X");
    static readonly int InputY = UnityEngine.Animator.StringToHash("Input Y");
    static readonly int Sprint = UnityEngine.Animator.StringToHash("Sprint");
}

/// <summary>While hanging in the air the crouch follows the crouch button or the crouch toggle.</summary>
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.SetMovementState))]
static class CharacterMovement_SetMovementState
{
    static void Postfix(CharacterMovement __instance)
    {
        var hands = HandsOf.Get(__instance);
        // Only the owner's own input is read; other clients' copies are left alone.
        if (hands != null && hands.HangingAirborne && __instance.character.refs.view.IsMine)
            __instance.SetCrouch(__instance.character.input.crouchIsPressed || __instance.crouchToggleEnabled);
    }
}
