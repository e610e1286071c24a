/*
 * Harmony patches give every Character a PeakleHands component on Awake and forward the game's
 * external forces to those hands. A plain shove is passed on scaled by the mean of its random
 * multipliers and by the fixed timestep. A positional blast is weighted per ragdoll part by
 * distance, then divided by the ragdoll's total mass.
 */
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;

namespace Peakle;

/// <summary>Shoves (AddForce) and blasts (AddForceAtPosition) also push hanging or grab-jumping players.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.AddForce), new[] { typeof(Vector3), typeof(float), typeof(float) })]
static class Character_AddForce
{
    // Example: move (0,10,0) with multipliers 1 and 3 averages to 2, so the push is (0,20,0) ×
    // fixedDeltaTime, which is (0,0.4,0) at a 0.02 s step.
    static void Prefix(Character __instance, Vector3 move, float minRandomMultiplier, float maxRandomMultiplier)
        => HandsOf.Get(__instance)?.AddWorldPush(move * ((minRandomMultiplier + maxRandomMultiplier) * 0.5f) * Time.fixedDeltaTime);
}

[HarmonyPatch(typeof(Character), nameof(Character.RPCA_AddForceAtPosition))]
static class Character_AddForceAtPosition
{
    static void Prefix(Character __instance, Vector3 force, Vector3 point, float radius)
    {
        var hands = HandsOf.Get(__instance);
        if (hands == null) return;
        Vector3 net = Vector3.zero;
        float mass = 0f;
        foreach (var part in __instance.refs.ragdoll.partList)
        {
            // InverseLerp gives 0 at or beyond radius and 1 within a tenth of it. With radius 10,
            // a part 5.5 m away gets 0.5.
            float proximity = Mathf.InverseLerp(radius, radius * 0.1f, Vector3.Distance(part.Rig.worldCenterOfMass, point));
            net += force * proximity;
            mass += part.Rig.mass;
        }
        // With no parts or zero total mass the push is skipped, which avoids dividing by zero.
        if (mass > 0) hands.AddWorldPush(net / mass);
    }
}

/// <summary>Every character gets hands, on the GameObject that holds its Character and PhotonView.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
static class Character_Awake
{
    static void Postfix(Character __instance)
    {
        // The check stops a repeated Awake from adding a second PeakleHands.
        if (__instance.GetComponent<PeakleHands>() == null) __instance.gameObject.AddComponent<PeakleHands>();
    }
}
