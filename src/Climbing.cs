using HarmonyLib;
using UnityEngine;

namespace Peakle;

/// <summary>
/// The arm constraints' weights follow which hands want to reach, unless the body's
/// own reach IK is running.
/// </summary>
[HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.HandleIK))]
static class CharacterAnimations_HandleIK
{
    static void Postfix(CharacterAnimations __instance)
    {
        Character character = __instance.character;
        var hands = HandsOf.Get(__instance);
        if (hands == null || character.refs.ikRight == null) return;

        // While the body's own reach IK runs it keeps the constraints.
        bool left = HandIK.Wants(character, hands, hands.hands[0]);
        bool right = HandIK.Wants(character, hands, hands.hands[1]);
        if (__instance.ReachIK()) return;
        // The rig is on when either arm is, and off only when neither wants to reach.
        character.refs.ikRig.weight = (left || right) ? 1f : 0f;
        character.refs.ikLeft.weight = left ? 1f : 0f;
        character.refs.ikRight.weight = right ? 1f : 0f;
    }
}

/// <summary>
/// IK for both hands: each arm reaches for its hand's grab point, held item, backpack
/// or reach target.
/// </summary>
[HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.ConfigureIK))]
static class CharacterAnimations_ConfigureIK
{
    static void Postfix(CharacterAnimations __instance)
    {
        Character character = __instance.character;
        var hands = HandsOf.Get(__instance);
        if (hands == null || character.refs.IKHandTargetLeft == null) return;
        HandIK.SetTarget(character, hands, hands.hands[0], character.refs.IKHandTargetLeft);
        HandIK.SetTarget(character, hands, hands.hands[1], character.refs.IKHandTargetRight);
    }
}

/// <summary>
/// SetTarget's order is grab point, then item, then backpack, then reach; Wants lists the same
/// conditions, so every arm given weight also gets a target.
/// </summary>
static class HandIK
{
    /// <summary>Should this hand's arm reach for something?</summary>
    public static bool Wants(Character character, PeakleHands hands, PeakleHands.Hand hand)
        => hand.grabbing || hand.item != null || hand.reaching || hand == hands.backpackHand;

    /// <summary>Arm target: grab point, held item, the backpack, or the reach target.
    /// With none the target is left as it is.</summary>
    public static void SetTarget(Character character, PeakleHands hands, PeakleHands.Hand hand, Transform target)
    {
        Vector3 world;
        // Read once so both branches below compare against the same using hand.
        var usingHand = hands.UsingHand;
        // Pushed out along the surface normal so the hand sits off the wall instead of inside it.
        if (hand.grabbing) world = hand.point + hand.normal * Plugin.HandSurfaceOffset.Value;
        else if (hand.item != null)
        {
            // An open guidebook is held at its two sides, a little below its centre.
            if (hand.item is Guidebook open && open.isOpen && open.bookTransform != null)
                world = open.bookTransform.position
                    + character.data.lookDirection_Right * (hand.Side * 0.14f)
                    - character.data.lookDirection_Up * 0.04f;
            else
                world = hand == usingHand || hand.offUsing ? hands.UseTarget(hand, hand.item) : hands.ItemGripTarget(hand, hand.item);
        }
        else if (hand == hands.backpackHand) world = hands.BackpackGripPoint(hand);
        else if (hand.reaching) world = hands.ReachTarget(hand);
        else return;
        // Only the position is steered; the rotation copies the hand's current bodypart. ToAnim
        // example: rig hip (0,1,0), animated hip (0,1.2,0), world point (1,2,0) gives (1,2.2,0).
        target.SetPositionAndRotation(ToAnim(character, world), character.GetBodypart(hand.Bodypart).transform.rotation);
    }

    /// <summary>World point -> the hand's ConfigureIK target, relative to the animation origin at the hips.</summary>
    public static Vector3 ToAnim(Character character, Vector3 world)
        => world - character.refs.hip.Rig.position + character.GetBodypart(BodypartType.Hip).transform.position;

}
