// Stand-in for the game's movement classes (CharacterMovement, CharacterAnimations, CharacterClimbing, CharacterRopeHandling, CharacterVineClimbing), written for this project's build.
using System.Runtime.CompilerServices;
using UnityEngine;

// Walking, jumping, landing and the ground check, done on the hip rigidbody.
public class CharacterMovement : MonoBehaviour
{
    public Character character;
    public bool crouchToggleEnabled;
    public float movementSpeed = 4f, sprintSpeed = 6f, crouchSpeed = 2f, jumpSpeed = 6f;
    public float groundAcceleration = 30f; // how fast the walking speed is reached (and pushes wear off)
    public int landCount; // stand-in: times Land ran

    private bool jumpQueued;
    private Transform hangAnchor;
    private Vector3 hangLocal;

    private void Awake() => character = GetComponent<Character>();

    // A jump press (per frame) waits for the next physics step.
    private void Update()
    {
        if (character.IsLocal && character.input.jumpWasPressed) jumpQueued = true;
    }

    private void FixedUpdate()
    {
        var data = character.data;
        var hip = character.refs.hip.Rig;
        var dt = Time.fixedDeltaTime;
        data.avarageLastFrameVelocity = data.avarageVelocity;
        data.avarageVelocity = hip.linearVelocity;
        data.sinceJump += dt;
        hip.useGravity = data.carrier == null && ReferenceEquals(hangAnchor, null);
        var jump = jumpQueued;
        jumpQueued = false;

        if (data.carrier != null) { FollowCarrier(hip); return; }
        if (!ReferenceEquals(hangAnchor, null)) { Hang(hip, jump, dt); return; } // a destroyed anchor still runs Hang, which lets go

        var mine = character.refs.view.IsMine;
        if (data.fullyConscious) hip.rotation = Quaternion.LookRotation(data.lookDirection_Flat, Vector3.up);
        SetMovementState();
        data.isGrounded = CheckGround(out var ground);
        if (!data.isGrounded)
        {
            data.isSprinting = false;
            data.sinceGrounded += dt;
            return;
        }

        // Landing after a moment airborne (a landing handled elsewhere already reset the timer).
        if (mine && data.sinceGrounded > 0.1f) Land();
        data.sinceGrounded = 0f;
        if (ground.collider != null) ground.collider.GetComponentInParent<CollisionModifier>()?.Apply(character);

        // Only on the ground is the hip's horizontal speed steered (toward the input, or to rest).
        var control = mine && character.CanDoInput() && !character.IsStuck();
        var input = control ? character.input.movementInput : Vector2.zero;
        data.isSprinting = control && character.input.sprintIsPressed && input.y > 0f && data.currentStamina > 0f && !data.isCrouching;
        var speed = data.isCrouching ? crouchSpeed : data.isSprinting ? sprintSpeed : movementSpeed;
        var target = (data.lookDirection_Flat * input.y + data.lookDirection_Right * input.x) * speed;
        var v = hip.linearVelocity;
        var flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), target, groundAcceleration * dt);
        if (character.IsStuck()) flat = Vector3.zero;
        if (control && jump)
        {
            v.y = jumpSpeed;
            data.isGrounded = false;
            character.OnStartJump();
            character.OnJump();
        }
        hip.linearVelocity = new Vector3(flat.x, v.y, flat.z);
    }

    // A short sphere cast below the capsule on the terrain layers; steep faces are not ground.
    private bool CheckGround(out RaycastHit hit)
    {
        var origin = character.refs.hip.Rig.position;
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        if (!Physics.SphereCast(origin, 0.25f, Vector3.down, out hit, 0.85f - 0.25f + 0.1f, mask, QueryTriggerInteraction.Ignore)) return false;
        if (hit.distance > 0f && hit.normal.y < 0.5f) return false;
        return !(character.data.isJumping && character.data.sinceJump < 0.2f);
    }

    // A carried scout rides on the carrier's back.
    private void FollowCarrier(Rigidbody hip)
    {
        var carrier = character.data.carrier;
        var back = carrier.refs.hip.Rig;
        hip.position = back.position - carrier.data.lookDirection_Flat * 0.35f + Vector3.up * 0.3f;
        hip.rotation = back.rotation;
        hip.linearVelocity = Vector3.zero;
        character.data.isGrounded = false;
        character.data.sinceGrounded = 0f;
    }

    // stand-in: hangs the scout from a point on a rope, vine or handle (the caller sets the data flag).
    public void AttachTo(Transform anchor, Vector3 point)
    {
        hangAnchor = anchor;
        hangLocal = anchor.InverseTransformPoint(point);
    }

    // stand-in: lets go of the rope, vine or handle.
    public void Detach()
    {
        hangAnchor = null;
        var data = character.data;
        data.isRopeClimbing = data.isVineClimbing = false;
        data.currentClimbHandle = null;
        character.refs.hip.Rig.useGravity = true;
    }

    // Hanging under the grip point; costs stamina on ropes and vines; jump lets go.
    private void Hang(Rigidbody hip, bool jump, float dt)
    {
        var data = character.data;
        if (hangAnchor == null || !hangAnchor.gameObject.activeInHierarchy || !character.CanDoInput()) { Detach(); return; }
        hip.position = hangAnchor.TransformPoint(hangLocal) - Vector3.up * 1.1f;
        hip.linearVelocity = Vector3.zero;
        data.isGrounded = false;
        data.sinceGrounded = 0f;
        if (!character.infiniteStam && data.currentClimbHandle == null)
        {
            var usage = data.isRopeClimbing ? character.refs.ropeHandling.staminaUsageUp : character.refs.vineClimbing.staminaUsage;
            data.currentStamina -= usage * dt;
            if (data.currentStamina <= 0f) { Detach(); return; }
        }
        if (!jump || !character.refs.view.IsMine) return;
        Detach();
        hip.linearVelocity = data.lookDirection_Flat * 3f + Vector3.up * 5f;
        character.OnStartJump();
        character.OnJump();
    }

    // The landing: ends the jump and hurts on a hard impact (beyond 10 m/s).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Land()
    {
        var data = character.data;
        landCount++;
        data.isJumping = false;
        data.sinceGrounded = 0f;
        var speed = Mathf.Abs(data.avarageLastFrameVelocity.y);
        if (speed > 10f) character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, (speed - 10f) * 0.04f);
    }

    // Crouching is a ground stance: in the air the scout stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMovementState() => SetCrouch(character.data.isGrounded && (character.input.crouchIsPressed || crouchToggleEnabled));

    public void SetCrouch(bool crouch) => character.data.isCrouching = crouch;
}

// Animator inputs and the two-arm IK: the arms reach for their targets by the rig weights.
public class CharacterAnimations : MonoBehaviour
{
    public Character character;
    public float throwTime;
    public bool reaching; // stand-in: the game's own reach IK is running

    private static readonly int InputX = Animator.StringToHash("Input X");
    private static readonly int InputY = Animator.StringToHash("Input Y");
    private static readonly int Sprint = Animator.StringToHash("Sprint");

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var refs = character.refs;
        var data = character.data;
        refs.animator.SetFloat(InputX, character.input.movementInput.x);
        refs.animator.SetFloat(InputY, character.input.movementInput.y);
        refs.animator.SetFloat(Sprint, data.isSprinting ? 1f : 0f);
        throwTime = Mathf.Max(0f, throwTime - Time.deltaTime);
        if (refs.animationLookTransform != null)
            refs.animationLookTransform.rotation = Quaternion.LookRotation(data.lookDirection, Vector3.up);
        HandleIK();
        ConfigureIK();
        PoseArm(BodypartType.Arm_L, BodypartType.Elbow_L, BodypartType.Hand_L, refs.IKHandTargetLeft, refs.ikLeft.weight);
        PoseArm(BodypartType.Arm_R, BodypartType.Elbow_R, BodypartType.Hand_R, refs.IKHandTargetRight, refs.ikRight.weight);
    }

    // The game's own rule: both arms hold the current item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleIK()
    {
        var on = character.data.currentItem != null ? 1f : 0f;
        character.refs.ikRig.weight = character.refs.ikLeft.weight = character.refs.ikRight.weight = on;
    }

    // The game's own targets: the current item's grip points.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfigureIK()
    {
        var item = character.data.currentItem;
        if (item == null) return;
        Aim(character.refs.IKHandTargetLeft, item.transform.Find("Hand_L"));
        Aim(character.refs.IKHandTargetRight, item.transform.Find("Hand_R"));
    }

    private static void Aim(Transform target, Transform grip)
    {
        if (target != null && grip != null) target.position = grip.position;
    }

    public bool ReachIK() => reaching;

    // Rest pose blended toward the IK target, as far as the arm reaches: the hand goes there, the elbow bends between.
    private void PoseArm(BodypartType shoulderType, BodypartType elbowType, BodypartType handType, Transform target, float weight)
    {
        var hip = character.refs.hip;
        var hand = character.GetBodypart(handType);
        var elbow = character.GetBodypart(elbowType);
        if (hip == null || hand == null || elbow == null || target == null) return;
        var rest = CharacterRagdoll.RestPose;
        weight *= character.refs.ikRig.weight;
        var goal = hip.transform.InverseTransformPoint(target.position);
        goal = rest[shoulderType] + Vector3.ClampMagnitude(goal - rest[shoulderType], 0.6f); // an arm reaches 0.6 m
        var handLocal = Vector3.Lerp(rest[handType], goal, weight);
        var bent = Vector3.Lerp(rest[shoulderType], handLocal, 0.5f) + Vector3.down * 0.1f;
        // The ragdoll hand goes halfway there each frame (the game's ragdoll follows its animation by force),
        // so a pull on it still shows.
        hand.transform.localPosition = Vector3.Lerp(hand.transform.localPosition, handLocal, 0.5f);
        elbow.transform.localPosition = Vector3.Lerp(rest[elbowType], bent, weight);
    }
}

// The game's climbing settings and its grab rule.
public class CharacterClimbing : MonoBehaviour
{
    public float maxStaminaUsage = 0.2f, climbSpeedMod = 1f, climbingStamMinimumMultiplier = 1f;

    // Walls and overhangs can be held (40 degrees or more from up); flat ground cannot. Special surfaces always can.
    public bool AcceptableGrabAngle(Vector3 normal, Collider collider)
    {
        if (collider != null && (collider.GetComponentInParent<ClimbModifierSurface>() != null ||
                                 collider.GetComponentInParent<CollisionModifier>() != null)) return true;
        return Vector3.Angle(normal, Vector3.up) >= 40f;
    }
}

public class CharacterRopeHandling : MonoBehaviour
{
    public float staminaUsageUp = 0.1f;
}

public class CharacterVineClimbing : MonoBehaviour
{
    public float staminaUsage = 0.1f;
}
