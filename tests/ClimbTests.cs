using System;
using Peak.Afflictions;
using Peakle;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Hold = Peakle.PeakleHands.HoldKind;

// Climbing: the hands' holds, the simulated body (WkBody) and the rules of grip (J3-J7, J17, J18, J19's climbing part).
[Collection("host")]
public class ClimbTests
{
    private const string L = "<Mouse>/leftButton", R = "<Mouse>/rightButton", Jump = "<Keyboard>/space", Still = "<Keyboard>/leftCtrl";

    private static Vector3 Hip(World w) => w.Scout.refs.hip.Rig.position;

    // The scout 1.5 m from the wall, holding it 40 degrees up with the given buttons, off the ground.
    private static World Hanging(params string[] buttons)
    {
        var w = new World(new Vector3(0f, 0f, 2f));
        w.Look(0f, 40f);
        foreach (var button in buttons.Length > 0 ? buttons : [L]) w.Press(button);
        w.Run(1f);
        return w;
    }

    // Grip gained over a second.
    private static float Rate(World w, PeakleHands.Hand hand)
    {
        var grip = hand.grip;
        w.Run(1f);
        return hand.grip - grip;
    }

    // Looks from the camera at a point.
    private static void LookAt(World w, Vector3 point)
    {
        var to = point - MainCamera.instance.transform.position;
        w.Look(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg);
    }

    private static void Near(Vector3 expected, Vector3 actual, float within = 0.01f)
        => Assert.True(Vector3.Distance(expected, actual) < within, $"{actual} is not near {expected}");

    // J3
    [Fact]
    public void GrabHangsClimbsHoldsStillAndFallsOnRelease()
    {
        using var w = Hanging();
        var hand = w.Hands.hands[0];
        Assert.True(hand.grabbing && hand.kind == Hold.Surface && Math.Abs(hand.point.z - 3.5f) < 0.01f);
        Assert.False(w.Scout.data.isGrounded);
        Near(w.Hands.WkEyePosition.Value, MainCamera.instance.transform.position);

        var (y, grip) = (Hip(w).y, hand.grip);
        w.Move(0f, 1f);
        w.Run(2f);
        w.Move(0f, 0f);
        Assert.True(Hip(w).y > y + 0.3f, "climbs");
        Assert.True(hand.grip < grip - 1.5f, "drains in the air");

        w.Press(Still);
        w.Run(0.3f);
        var still = Hip(w).y;
        w.Run(1f);
        Assert.InRange(Hip(w).y - still, -0.03f, 0.03f);
        w.Release(Still);

        w.Release(L);
        w.Run(1.5f);
        Assert.False(hand.grabbing);
        Assert.True(w.Scout.data.isGrounded);
        Assert.Null(w.Hands.WkEyePosition);

        // Nothing in reach: the hand stays empty.
        w.Look(180f, 20f);
        w.Press(R);
        w.Run(0.3f);
        Assert.False(w.Hands.hands[1].grabbing);
    }

    // J4 and the catch slide's start speed: falling fast, the hold slides, costs grip per metre, slows and stops.
    [Fact]
    public void GrabbingWhileFallingFastSlidesDownAndStops()
    {
        using var w = new World(new Vector3(0f, 6f, 2.5f));
        w.Run(0.3f);
        var fall = -w.Scout.refs.hip.Rig.linearVelocity.y;
        w.Press(L);
        Engine.Frame();
        var hand = w.Hands.hands[0];
        Assert.True(hand.grabbing);
        Assert.InRange(hand.slide, fall - Plugin.SlideMinFallSpeed.Value - 0.3f, fall - Plugin.SlideMinFallSpeed.Value + 0.3f);

        var (top, grip) = (hand.point.y, hand.grip);
        w.Run(1.5f);
        Assert.Equal(0f, hand.slide);
        var slid = top - hand.point.y;
        Assert.True(slid > 0.3f);
        Assert.True(grip - hand.grip > slid * Plugin.SlideGripPerMetre.Value + 1f, "per metre slid, on top of hanging");
    }

    // The catch slide's other starts and its end: wet holds and slide-only surfaces slide, and let go where the wall ends.
    [Fact]
    public void WetAndSlideOnlyHoldsSlideAndLetGoWhereTheWallEnds()
    {
        using var w = new World(wall: false);
        var ledge = World.Box("Ledge", new Vector3(0f, 2f, 4f), new Vector3(8f, 1f, 1f));
        w.Look(0f, 40f);
        w.Scout.data.slippy = 1f;
        w.Press(L);
        w.Run(0.2f);
        w.Look(180f, 0f);
        var hand = w.Hands.hands[0];
        Assert.Equal(Plugin.WetSlideSpeed.Value, hand.slide, 2);
        w.Run(2f);
        Assert.False(hand.grabbing);

        w.Scout.data.slippy = 0f;
        ledge.AddComponent<ClimbModifierSurface>().onlySlideDown = true;
        LookAt(w, new Vector3(Hip(w).x, 2.3f, 3.5f));
        w.Run(0.5f);
        Assert.True(hand.grabbing);
        Assert.Equal(Plugin.SlideOnlySpeed.Value, hand.slide, 2);
    }

    // J5
    [Fact]
    public void RopesAndVinesAreHeldAsTheirKindFollowTheirSwingAndCostTheirRate()
    {
        using var w = new World(wall: false);
        var rope = Rope.Create(new Vector3(0f, 6f, 3.5f), 5.8f);
        w.Look(0f, 60f);
        w.Press(L);
        w.Run(1.5f);
        var hand = w.Hands.hands[0];
        Assert.Equal(Hold.Rope, hand.kind);
        var grabbed = hand.anchor.TransformPoint(hand.anchorLocal);
        Assert.InRange(Rate(w, hand), -0.55f, -0.45f); // 0.1 of the game's rope rate over its 0.2 climbing rate
        Near(hand.anchor.TransformPoint(hand.anchorLocal), hand.point);
        Assert.NotEqual(grabbed, hand.point);
        Assert.True(w.Scout.refs.hip.Rig.linearVelocity.magnitude < 1f, "the swing is damped");

        w.Release(L);
        UnityEngine.Object.Destroy(rope.gameObject);
        JungleVine.Create(new Vector3(-2f, 2.6f, 3.5f), new Vector3(2f, 2.6f, 3.5f));
        w.Run(1.5f);
        LookAt(w, new Vector3(Hip(w).x, 2.6f, 3.5f));
        w.Press(R);
        w.Run(2f);
        var right = w.Hands.hands[1];
        Assert.Equal(Hold.Vine, right.kind);
        Near(right.anchor.TransformPoint(right.anchorLocal), right.point);
        Assert.InRange(Rate(w, right), -0.55f, -0.45f); // the game's vine rate, 0.1 as well
    }

    // J6: both hands let go, grip is spent, the body rises along the wall and lands; under an overhang it drops and
    // lands within the game's 0.2 s jump window, where only the hands' call of the game's landing counts it.
    [Fact]
    public void GrabJumpLaunchesUpTheWallLandsAndDropsUnderAnOverhang()
    {
        using var w = Hanging(L, R);
        var (y, grip) = (Hip(w).y, w.Hands.hands[0].grip);
        w.Press(Jump);
        Engine.Frame();
        w.Release(L);
        w.Release(R);
        w.Release(Jump);
        Assert.False(w.Hands.hands[0].grabbing || w.Hands.hands[1].grabbing);
        Assert.InRange(grip - w.Hands.hands[0].grip, 0.45f, 0.52f);
        w.Run(0.3f);
        Assert.True(Hip(w).y > y + 0.3f);
        w.Run(1.5f);
        Assert.True(w.Scout.data.isGrounded);

        World.Box("Overhang", new Vector3(0f, 2f, 2.5f), new Vector3(8f, 0.4f, 2f));
        w.Look(0f, 30f);
        w.Press(L);
        w.Move(0f, 1f);
        w.Run(3f);
        var lands = w.Scout.refs.movement.landCount;
        w.Press(Jump);
        Engine.Frame();
        w.Release(L);
        w.Move(0f, 0f);
        w.Run(0.1f);
        Assert.True(w.Scout.refs.hip.Rig.linearVelocity.y < 0f);
        w.Run(0.1f);
        Assert.Equal(lands + 1, w.Scout.refs.movement.landCount);
    }

    // J7: the hold follows the scout's body part, pulls them toward a spot in front (on their own client),
    // and lets go when they are too far or die.
    [Fact]
    public void AHandHoldsAndDragsAScoutAndLetsGoWhenTooFarOrDead()
    {
        using var w = new World(wall: false);
        var friend = Character.Spawn(new Vector3(1.5f, 0f, 2.5f), local: false);
        friend.photonView.Owner = PhotonNetwork.LocalPlayer;
        friend.PassOut();
        w.Look(90f, -10f);
        w.Press(L);
        w.Run(0.1f);
        var hand = w.Hands.hands[0];
        Assert.True(hand.kind == Hold.Scout && hand.target == friend);

        w.Look(0f, -10f);
        w.Run(1.5f);
        Near(hand.targetPart.transform.TransformPoint(hand.targetLocal), hand.point);
        var spot = w.Scout.GetBodypart(BodypartType.Torso).Rig.position + w.Scout.data.lookDirection * (Plugin.DragHoldDistance.Value * Plugin.WkScale.Value);
        Near(spot, hand.point, 0.6f);

        friend.refs.ragdoll.MoveAllRigsInDirection(Vector3.forward * 4f);
        w.Run(0.1f);
        Assert.False(hand.grabbing);
        friend.refs.ragdoll.MoveAllRigsInDirection(Vector3.back * 4f);
        w.Run(0.5f);
        Assert.True(hand.grabbing);
        friend.data.dead = true;
        w.Run(0.1f);
        Assert.False(hand.grabbing);
    }

    // J17: the arm reaches for its hold, stretches onto it only while drawn, and its part is pulled toward it;
    // hanging in the air the walk animation is zeroed and the crouch follows Hold Still.
    [Fact]
    public void ArmsReachForHoldsStretchOnlyWhileDrawnAndHangingStillCrouches()
    {
        using var w = Hanging();
        var (refs, hand) = (w.Scout.refs, w.Hands.hands[0]);
        var onWall = hand.point + hand.normal * Plugin.HandSurfaceOffset.Value;
        Assert.Equal((1f, 1f, 0f), (refs.ikRig.weight, refs.ikLeft.weight, refs.ikRight.weight));
        Near(HandIK.ToAnim(w.Scout, onWall), refs.IKHandTargetLeft.position);

        var bone = w.Scout.GetBodypart(BodypartType.Hand_L).transform;
        var drawn = Vector3.zero;
        Canvas.WillRenderCanvases record = () => drawn = bone.position;
        Canvas.willRenderCanvases += record;
        Engine.Frame();
        Canvas.willRenderCanvases -= record;
        Near(onWall, drawn);
        Assert.True(Vector3.Distance(drawn, bone.position) > 0.2f, "restored after drawing");
        float Gap() { w.Run(0.3f); return Vector3.Distance(onWall, bone.position); }
        var pulled = Gap();
        Plugin.HandPullForce.Value = 0f;
        try { Assert.True(Gap() > pulled + 0.01f, "the hand's part is pulled toward its hold"); }
        finally { Plugin.HandPullForce.Value = (float)Plugin.HandPullForce.DefaultValue; }

        w.Move(0f, 1f);
        w.Press(Still);
        w.Run(0.2f);
        Assert.Equal(0f, refs.animator.GetFloat("Input Y"));
        Assert.True(w.Scout.data.isCrouching);
    }

    // J18
    [Fact]
    public void ShovesAndBlastsPushTheHangingAndJumpingBodyScaledByWorldPushStrength()
    {
        using var w = Hanging();
        float Shove()
        {
            var x = Hip(w).x;
            w.Scout.AddForce(new Vector3(300f, 0f, 0f), 0.8f, 1.2f);
            w.Run(0.1f);
            return Hip(w).x - x;
        }
        Plugin.WorldPushStrength.Entry.Value = 0f;
        try { Assert.InRange(Shove(), -0.02f, 0.02f); }
        finally { Plugin.WorldPushStrength.Entry.Value = 1f; }
        Assert.True(Shove() > 0.15f);

        w.Press(Jump);
        Engine.Frame();
        w.Release(L);
        var z = Hip(w).z;
        w.Scout.photonView.RPC("RPCA_AddForceAtPosition", RpcTarget.All, Vector3.back * 1000f, Hip(w) + Vector3.forward, 10f);
        w.Run(0.1f);
        Assert.True(Hip(w).z < z - 0.1f);
    }

    // J19's climbing rules: the speed afflictions add no climb delay while hanging; surfaces hurt and tire the hand.
    [Fact]
    public void AfflictionsAddNoClimbDelayWhileHangingAndSurfacesHurtAndTireTheHand()
    {
        using var w = new World(new Vector3(0f, 0f, 2f), wall: false);
        var wall = World.Box("Wall", new Vector3(0f, 5f, 4f), new Vector3(8f, 10f, 1f));
        wall.AddComponent<ClimbModifierSurface>().staminaUsageMultiplier = 2f;
        wall.AddComponent<CollisionModifier>().damage = 0.05f;
        w.Look(0f, 40f);
        w.Press(L);
        w.Run(1f);
        Assert.InRange(Rate(w, w.Hands.hands[0]), -2.1f, -1.9f);
        Assert.InRange(w.Scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 0.09f, 0.16f);

        var (faster, infinite) = (new Affliction_FasterBoi(), new Affliction_InfiniteStamina());
        w.Scout.refs.afflictions.AddAffliction(faster);
        w.Scout.refs.afflictions.AddAffliction(infinite);
        w.Run(0.1f);
        Assert.Equal((0f, 0f, 0f, 0f), (faster.climbDelay, faster.bonusTime, infinite.climbDelay, infinite.bonusTime));
        w.Release(L);
        w.Run(0.1f);
        Assert.Equal((1f, 1f), (faster.climbDelay, infinite.climbDelay));
    }

    // Grip: one hand, both hands, on the ground, on a handle, and topped up by extra stamina.
    [Fact]
    public void GripDrainsPerHangingHandAndRegrows()
    {
        using var w = Hanging(L, R);
        var (left, right) = (w.Hands.hands[0], w.Hands.hands[1]);
        Assert.InRange(Rate(w, left), -0.52f, -0.48f);
        w.Release(R);
        w.Run(0.2f);
        right.grip = 5f;
        Assert.InRange(Rate(w, left), -1.02f, -0.98f);
        Assert.InRange(Rate(w, right), 0.73f, 0.77f);

        left.grip = 0.12f;
        w.Scout.data.extraStamina = 0.5f;
        Engine.Frame();
        Assert.True(left.grip >= 0.15f && w.Scout.data.extraStamina < 0.5f);

        w.Release(L);
        w.Run(1.5f);
        left.grip = 5f;
        w.Look(0f, 0f);
        w.Press(L);
        w.Run(0.2f);
        Assert.True(left.grabbing && w.Scout.data.isGrounded);
        Assert.InRange(Rate(w, left), 0.73f, 0.77f);
        w.Release(L);
        w.Run(0.5f);

        LookAt(w, ClimbHandle.Create(Hip(w) + new Vector3(0f, 2.2f, 3.45f - Hip(w).z), Vector3.back).transform.position);
        right.grip = 5f;
        w.Press(R);
        w.Run(1f);
        Assert.True(right.kind == Hold.Piton && !w.Scout.data.isGrounded);
        Assert.InRange(Rate(w, right), 0.73f, 0.77f);
    }

    // Forced release: out of grip, carried, knocked out.
    [Fact]
    public void HoldsLetGoWhenOutOfGripCarriedOrKnockedOut()
    {
        using var w = Hanging();
        var hand = w.Hands.hands[0];
        hand.grip = 0.15f;
        w.Run(0.2f);
        Assert.False(hand.grabbing);
        hand.grip = 5f;
        w.Run(1.5f);
        Assert.True(hand.grabbing);

        w.Scout.PassOut();
        Engine.Frame();
        Assert.False(hand.grabbing);
        w.Scout.WakeUp();
        w.Run(0.5f);
        Assert.True(hand.grabbing);

        Character.Spawn(new Vector3(2f, 0f, 0f), local: false).refs.carriying.StartCarry(w.Scout);
        Engine.Frame();
        Assert.False(hand.grabbing);
    }
}
