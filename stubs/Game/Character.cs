// Stand-in for the game's scout classes (Character, CharacterData, CharacterInput, CharacterRefs, CharacterRagdoll, Bodypart, CharacterSyncer, CharacterCarrying, IK weights), written for this project's build.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

public enum BodypartType { Hip, Torso, Head, Arm_L, Arm_R, Elbow_L, Elbow_R, Hand_L, Hand_R, Leg_L, Leg_R, Knee_L, Knee_R, Foot_L, Foot_R }

// One scout. Runs before the game's other components so input is sampled first.
[DefaultExecutionOrder(-100)]
public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new();

    public bool isBot, isZombie, infiniteStam;
    public bool stuck; // stand-in: held in place (webs and the like) until UnStick
    public CharacterRefs refs = new();
    public CharacterData data;
    public CharacterInput input;
    public Player player;

    private bool statusPassOut;
    private static readonly System.Random random = new(12345);

    public PhotonView photonView => refs.view;
    public bool IsLocal => refs.view != null && refs.view.IsMine;
    public Vector3 Center => GetBodypart(BodypartType.Torso).transform.position;

    // stand-in: builds a scout (see the design: one object, ragdoll under "Hip").
    public static Character Spawn(Vector3 position, bool local = true, Photon.Realtime.Player owner = null, bool isBot = false)
    {
        // Scouts pass through each other, held items and ropes; queries still see them.
        Physics.IgnoreLayerCollision(HelperFunctions.CharacterLayer, HelperFunctions.CharacterLayer, true);
        Physics.IgnoreLayerCollision(HelperFunctions.CharacterLayer, HelperFunctions.ItemLayer, true);
        Physics.IgnoreLayerCollision(HelperFunctions.CharacterLayer, HelperFunctions.RopeLayer, true);

        var go = new GameObject("Character");
        go.SetActive(false);
        go.transform.position = position;
        var view = go.AddComponent<PhotonView>();
        if (owner != null) view.Owner = owner;
        else if (!local) view.Owner = PhotonNetwork.AddRemotePlayer();
        var character = go.AddComponent<Character>();
        character.isBot = isBot;
        foreach (var type in new[] { typeof(CharacterData), typeof(CharacterInput), typeof(CharacterMovement), typeof(CharacterItems),
                     typeof(Player), typeof(CharacterAfflictions), typeof(CharacterClimbing), typeof(CharacterRopeHandling),
                     typeof(CharacterVineClimbing), typeof(CharacterAnimations), typeof(CharacterCarrying), typeof(CharacterBackpackHandler),
                     typeof(CharacterSyncer), typeof(CharacterInteractible), typeof(Animator) })
            go.AddComponent(type);
        go.AddComponent<CharacterRagdoll>().Build();
        go.SetActive(true);
        return character;
    }

    // The character set-up: fills refs and registers the scout.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        data = GetComponent<CharacterData>();
        input = GetComponent<CharacterInput>();
        player = GetComponent<Player>();
        var ragdoll = GetComponent<CharacterRagdoll>();
        ragdoll.Collect();
        var hip = ragdoll.Find(BodypartType.Hip);
        var animHip = hip.transform.Find("AnimationHip");
        refs = new CharacterRefs
        {
            ragdoll = ragdoll, hip = hip,
            animationHipTransform = animHip, animationLookTransform = hip.transform.Find("AnimationLook"),
            IKHandTargetLeft = animHip.Find("IKHandTargetLeft"), IKHandTargetRight = animHip.Find("IKHandTargetRight"),
        };
        // Every other link is this object's component of the field's type.
        foreach (var field in typeof(CharacterRefs).GetFields())
            if (field.GetValue(refs) == null && typeof(Component).IsAssignableFrom(field.FieldType) && field.FieldType != typeof(Transform))
                field.SetValue(refs, GetComponent(field.FieldType));
        RecalculateLookDirections();
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
        if (IsLocal && !isBot) localCharacter = this;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }

    // The look (stand-in input) is turned into directions first, so this frame's input sees it.
    private void Update()
    {
        RecalculateLookDirections();
        if (IsLocal && !isBot)
        {
            var blocked = GUIManager.instance != null && GUIManager.instance.windowBlockingInput;
            input.Sample(!blocked && data.fullyConscious && !data.dead);
        }
        var dt = Time.deltaTime;
        data.sinceGrabFriend += dt;
        data.overrideIKForSeconds = Mathf.Max(0f, data.overrideIKForSeconds - dt);
        UpdateStamina(dt);
        UpdateConsciousness();
    }

    // lookValues: x yaw, y pitch (degrees, up positive).
    public void RecalculateLookDirections()
    {
        data.lookValues.y = Mathf.Clamp(data.lookValues.y, -89f, 89f);
        var yaw = Quaternion.Euler(0f, data.lookValues.x, 0f);
        data.lookDirection = Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f) * Vector3.forward;
        data.lookDirection_Flat = yaw * Vector3.forward;
        data.lookDirection_Right = yaw * Vector3.right;
        data.lookDirection_Up = Vector3.Cross(data.lookDirection, data.lookDirection_Right);
    }

    // Sprinting drains stamina; standing on the ground refills it up to the maximum.
    private void UpdateStamina(float dt)
    {
        var max = GetMaxStamina();
        if (infiniteStam) { data.currentStamina = max; return; }
        if (data.isSprinting) data.currentStamina -= 0.15f * dt;
        else if (data.isGrounded) data.currentStamina += 0.2f * dt;
        data.currentStamina = Mathf.Clamp(data.currentStamina, 0f, max);
    }

    // Full status bars knock the scout out; once they drop again it wakes.
    private void UpdateConsciousness()
    {
        if (data.dead) return;
        var full = refs.afflictions.StatusSum() >= 1f;
        if (full && !data.passedOut) { PassOut(); statusPassOut = true; }
        else if (!full && data.passedOut && statusPassOut) WakeUp();
    }

    public float GetMaxStamina() => Mathf.Max(0f, 1f - refs.afflictions.StatusSum());

    public void AddExtraStamina(float add) => data.extraStamina = Mathf.Clamp01(data.extraStamina + add);

    public Bodypart GetBodypart(BodypartType type) => refs.ragdoll.Find(type);

    public Rigidbody GetBodypartRig(BodypartType type) => GetBodypart(type)?.Rig;

    public bool CanDoInput() => !data.dead && data.fullyConscious;

    public bool IsStuck() => stuck;

    public void UnStick() => stuck = false;

    // Keeps a held scout from building up a deadly fall.
    public void LimitFalling()
    {
        var hip = refs.hip.Rig;
        var v = hip.linearVelocity;
        if (v.y < -5f) hip.linearVelocity = new Vector3(v.x, -5f, v.z);
        data.sinceGrounded = Mathf.Min(data.sinceGrounded, 0.5f);
    }

    public void OnStartJump()
    {
        data.isJumping = true;
        data.sinceJump = 0f;
    }

    // A jump costs a little stamina.
    public void OnJump()
    {
        if (!infiniteStam) data.currentStamina = Mathf.Max(0f, data.currentStamina - 0.05f);
    }

    // A push applied as an acceleration over one physics step, with a random strength in the range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForce(Vector3 move, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        var scale = Mathf.Lerp(minRandomMultiplier, maxRandomMultiplier, (float)random.NextDouble());
        refs.hip.Rig.linearVelocity += move * scale * Time.fixedDeltaTime;
    }

    // An explosion-like impulse: full force within 10% of the radius, none at the radius, summed over the parts.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 point, float radius)
    {
        var net = Vector3.zero;
        var mass = 0f;
        foreach (var part in refs.ragdoll.partList)
        {
            net += force * Mathf.InverseLerp(radius, radius * 0.1f, Vector3.Distance(part.Rig.worldCenterOfMass, point));
            mass += part.Rig.mass;
        }
        if (mass > 0f) refs.hip.Rig.linearVelocity += net / mass;
    }

    // stand-in: knocks the scout out (the game does it from its status bars).
    // stand-in: the scout dies and drops everything it carries.
    public void Die()
    {
        PassOut();
        data.dead = true;
        refs.items.DropAllItems();
    }

    public void PassOut()
    {
        data.passedOut = data.fullyPassedOut = true;
        data.fullyConscious = false;
        data.isSprinting = false;
        data.currentRagdollControll = 0f;
        statusPassOut = false;
        if (data.carriedPlayer != null) refs.carriying.Drop(data.carriedPlayer);
    }

    // stand-in: the scout comes round.
    public void WakeUp()
    {
        data.passedOut = data.fullyPassedOut = false;
        data.fullyConscious = true;
        data.currentRagdollControll = 1f;
        statusPassOut = false;
    }
}

// Links to the scout's parts and components.
[Serializable]
public class CharacterRefs
{
    public PhotonView view;
    public CharacterRagdoll ragdoll;
    public Bodypart hip;
    public Animator animator;
    public CharacterMovement movement;
    public CharacterItems items;
    public CharacterAfflictions afflictions;
    public CharacterClimbing climbing;
    public CharacterRopeHandling ropeHandling;
    public CharacterVineClimbing vineClimbing;
    public CharacterAnimations animations;
    public CharacterCarrying carriying;
    public CharacterBackpackHandler backpackHandler;
    public IKWeight ikRig = new(), ikLeft = new(), ikRight = new();
    public Transform IKHandTargetLeft, IKHandTargetRight, animationLookTransform, animationHipTransform;
}

// Stand-in of an animation-rigging constraint: only its weight (0 off, 1 on).
[Serializable]
public class IKWeight
{
    public float weight;
}

// The scout's state.
public class CharacterData : MonoBehaviour
{
    public Vector2 lookValues; // stand-in input for look: yaw and pitch in degrees
    public Vector3 lookDirection = Vector3.forward, lookDirection_Flat = Vector3.forward;
    public Vector3 lookDirection_Right = Vector3.right, lookDirection_Up = Vector3.up;
    public Item currentItem;
    public float currentRagdollControll = 1f;
    public bool passedOut, fullyPassedOut, fullyConscious = true, dead;
    public bool isGrounded = true, isJumping, isCrouching, isSprinting;
    public float sinceGrounded, sinceJump = 10f;
    public Character carriedPlayer, carrier;
    public int climbingSpikeCount;
    public ClimbHandle currentClimbHandle;
    public bool isRopeClimbing, isVineClimbing, isClimbing;
    public float extraStamina, slippy, sinceGrabFriend = 10f;
    public Vector3 avarageVelocity, avarageLastFrameVelocity;
    public float overrideIKForSeconds, currentStamina = 1f;
}

// This frame's buttons, read from the game's own keys.
public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public bool jumpWasPressed, jumpIsPressed, crouchIsPressed, sprintIsPressed, emoteIsPressed;
    public bool interactWasPressed, interactIsPressed, interactWasReleased;
    public bool usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased;
    public bool useSecondaryWasPressed, useSecondaryIsPressed, useSecondaryWasReleased;
    public bool dropWasPressed, dropIsPressed, dropWasReleased;
    public bool scrollForwardWasPressed, scrollBackwardWasPressed, scrollForwardIsPressed, scrollBackwardIsPressed;
    public float scrollInput;

    private bool lastForward, lastBackward;
    private static Dictionary<string, InputAction> keys;

    // The game's bindings, built once: W A S D, jump, crouch, sprint, interact, use, drop, emote, stick and wheel.
    private static InputAction Key(string name)
    {
        if (keys == null)
        {
            keys = new();
            var map = new InputActionMap("Character");
            foreach (var path in new[] { "<Keyboard>/w", "<Keyboard>/a", "<Keyboard>/s", "<Keyboard>/d", "<Keyboard>/space", "<Keyboard>/c",
                         "<Keyboard>/leftShift", "<Keyboard>/f", "<Mouse>/leftButton", "<Mouse>/rightButton", "<Keyboard>/g", "<Keyboard>/r",
                         "<Gamepad>/leftStick", "<Mouse>/scroll" })
                (keys[path] = map.AddAction(path, path.EndsWith("Stick") || path.EndsWith("scroll") ? InputActionType.Value : InputActionType.Button)).AddBinding(path);
            map.Enable();
        }
        return keys[name];
    }

    private static float Held(string path) => Key(path).IsPressed() ? 1f : 0f;

    private static (bool, bool, bool) Button(string path) => (Key(path).WasPressedThisFrame(), Key(path).IsPressed(), Key(path).WasReleasedThisFrame());

    // Clears everything, then reads the keys when movement is allowed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive)
    {
        movementInput = Vector2.zero;
        jumpWasPressed = jumpIsPressed = crouchIsPressed = sprintIsPressed = emoteIsPressed = false;
        interactWasPressed = interactIsPressed = interactWasReleased = false;
        usePrimaryWasPressed = usePrimaryIsPressed = usePrimaryWasReleased = false;
        useSecondaryWasPressed = useSecondaryIsPressed = useSecondaryWasReleased = false;
        dropWasPressed = dropIsPressed = dropWasReleased = false;
        scrollForwardWasPressed = scrollBackwardWasPressed = scrollForwardIsPressed = scrollBackwardIsPressed = false;
        scrollInput = 0f;
        if (!playerMovementActive) { lastForward = lastBackward = false; return; }

        var walk = Key("<Gamepad>/leftStick").ReadValue<Vector2>() +
                   new Vector2(Held("<Keyboard>/d") - Held("<Keyboard>/a"), Held("<Keyboard>/w") - Held("<Keyboard>/s"));
        movementInput = walk.magnitude > 1f ? walk / walk.magnitude : walk;
        (jumpWasPressed, jumpIsPressed, _) = Button("<Keyboard>/space");
        crouchIsPressed = Held("<Keyboard>/c") > 0f;
        sprintIsPressed = Held("<Keyboard>/leftShift") > 0f;
        emoteIsPressed = Held("<Keyboard>/r") > 0f;
        (interactWasPressed, interactIsPressed, interactWasReleased) = Button("<Keyboard>/f");
        (usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased) = Button("<Mouse>/leftButton");
        (useSecondaryWasPressed, useSecondaryIsPressed, useSecondaryWasReleased) = Button("<Mouse>/rightButton");
        (dropWasPressed, dropIsPressed, dropWasReleased) = Button("<Keyboard>/g");

        // The wheel counts as pressed while it turns; "was pressed" on the first frame of a turn.
        scrollInput = Key("<Mouse>/scroll").ReadValue<Vector2>().y;
        scrollForwardIsPressed = scrollInput > 0f;
        scrollBackwardIsPressed = scrollInput < 0f;
        scrollForwardWasPressed = scrollForwardIsPressed && !lastForward;
        scrollBackwardWasPressed = scrollBackwardIsPressed && !lastBackward;
        (lastForward, lastBackward) = (scrollForwardIsPressed, scrollBackwardIsPressed);
    }
}

// The scout's body parts. Stand-in model: only the hip moves physically; the rest sit on it.
public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new();
    public List<Collider> colliderList = new();

    // Rest pose, relative to the hip (forward is +z; arms a little out in front).
    public static readonly Dictionary<BodypartType, Vector3> RestPose = new()
    {
        [BodypartType.Torso] = new(0f, 0.35f, 0f), [BodypartType.Head] = new(0f, 0.7f, 0f),
        [BodypartType.Arm_L] = new(-0.2f, 0.5f, 0f), [BodypartType.Arm_R] = new(0.2f, 0.5f, 0f),
        [BodypartType.Elbow_L] = new(-0.25f, 0.3f, 0.15f), [BodypartType.Elbow_R] = new(0.25f, 0.3f, 0.15f),
        [BodypartType.Hand_L] = new(-0.2f, 0.25f, 0.35f), [BodypartType.Hand_R] = new(0.2f, 0.25f, 0.35f),
        [BodypartType.Leg_L] = new(-0.1f, -0.1f, 0f), [BodypartType.Leg_R] = new(0.1f, -0.1f, 0f),
        [BodypartType.Knee_L] = new(-0.1f, -0.45f, 0.05f), [BodypartType.Knee_R] = new(0.1f, -0.45f, 0.05f),
        [BodypartType.Foot_L] = new(-0.1f, -0.8f, 0.05f), [BodypartType.Foot_R] = new(0.1f, -0.8f, 0.05f),
    };

    // stand-in: builds the parts under this object (called by Character.Spawn while inactive).
    public void Build()
    {
        var hip = Part(BodypartType.Hip, transform, new Vector3(0f, 0.9f, 0f), false, 10f);
        var capsule = hip.gameObject.AddComponent<CapsuleCollider>();
        capsule.radius = 0.3f;
        capsule.height = 1.7f;
        capsule.direction = 1;
        foreach (var (type, pos) in RestPose)
        {
            var part = Part(type, hip.transform, pos, true, 5f);
            if (type is not (BodypartType.Torso or BodypartType.Head)) continue;
            var sphere = part.gameObject.AddComponent<SphereCollider>();
            sphere.radius = type == BodypartType.Torso ? 0.2f : 0.12f;
        }
        // Animation targets: the hip, the look origin at the head, and the two hand IK targets.
        var animHip = Child("AnimationHip", hip.transform, Vector3.zero);
        Child("AnimationLook", hip.transform, RestPose[BodypartType.Head]);
        Child("IKHandTargetLeft", animHip, RestPose[BodypartType.Hand_L]);
        Child("IKHandTargetRight", animHip, RestPose[BodypartType.Hand_R]);
        partList.Clear();
        Collect();
    }

    private static Transform Child(string name, Transform parent, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go.transform;
    }

    private static Bodypart Part(BodypartType type, Transform parent, Vector3 local, bool kinematic, float mass)
    {
        var t = Child(type.ToString(), parent, local);
        t.gameObject.layer = HelperFunctions.CharacterLayer;
        var rig = t.gameObject.AddComponent<Rigidbody>();
        rig.isKinematic = kinematic;
        rig.useGravity = !kinematic;
        rig.mass = mass;
        var part = t.gameObject.AddComponent<Bodypart>();
        part.partType = type;
        return part;
    }

    // Fills the part and collider lists from the children (once).
    public void Collect()
    {
        if (partList.Count > 0) return;
        partList.AddRange(GetComponentsInChildren<Bodypart>(true));
        colliderList.Clear();
        colliderList.AddRange(GetComponentsInChildren<Collider>(true));
    }

    public Bodypart Find(BodypartType type)
    {
        foreach (var part in partList)
            if (part != null && part.partType == type) return part;
        return null;
    }

    // Moves the body as a whole (the top-level parts; the others ride along).
    public void MoveAllRigsInDirection(Vector3 delta)
    {
        foreach (var part in partList)
            if (part != null && part.transform.parent.GetComponent<Bodypart>() == null)
                part.transform.position += delta;
    }

    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider != null ? collider.GetComponentInParent<Character>() : null;
        return character != null;
    }
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    private Rigidbody rig;
    public Rigidbody Rig => rig != null ? rig : rig = GetComponent<Rigidbody>();
}

// Network state of a scout seen from another client: the owner's last hip position.
public class CharacterSyncer : MonoBehaviour
{
    public struct SyncData
    {
        public Vector3 hipLocation;
    }

    public Optionable<SyncData> RemoteValue = Optionable<SyncData>.None;
    public float sinceLastPackageUpdate;

    private void Update() => sinceLastPackageUpdate += Time.deltaTime;
}

// Carrying a knocked-out scout on the back (the carried scout's movement follows the carrier).
public class CharacterCarrying : MonoBehaviour
{
    public Character character;

    private void Awake() => character = GetComponent<Character>();

    public void StartCarry(Character target)
    {
        if (target == null || target == character || target.data.carrier != null) return;
        if (character.data.carriedPlayer != null) Drop(character.data.carriedPlayer);
        character.data.carriedPlayer = target;
        target.data.carrier = character;
    }

    // Puts the scout down in front of the carrier.
    public void Drop(Character target)
    {
        if (target == null) return;
        if (character.data.carriedPlayer == target) character.data.carriedPlayer = null;
        if (target.data.carrier != character) return;
        target.data.carrier = null;
        var hip = target.refs.hip.Rig;
        hip.position = character.refs.hip.Rig.position + character.data.lookDirection_Flat * 0.7f;
        hip.linearVelocity = Vector3.zero;
        hip.useGravity = true;
    }

    // A carried scout that is gone or woke up is let go.
    private void Update()
    {
        var carried = character.data.carriedPlayer;
        if (ReferenceEquals(carried, null)) return;
        if (carried == null) character.data.carriedPlayer = null;
        else if (carried.data.fullyConscious || character.data.dead) Drop(carried);
    }
}
