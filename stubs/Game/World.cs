// Stand-in for the game's world classes (HelperFunctions, ClimbModifierSurface, CollisionModifier, ropes, vines, climb handles, MainCamera, MainCameraMovement), written for this project's build.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class HelperFunctions
{
    public enum LayerType { TerrainMap, AllPhysical, Terrain, Map, Character }

    // stand-in: the game's layer numbers.
    public const int DefaultLayer = 0, TerrainLayer = 6, MapLayer = 7, CharacterLayer = 8, ItemLayer = 9, RopeLayer = 10;

    public static int GetMask(LayerType layerType) => layerType switch
    {
        LayerType.TerrainMap => 1 << DefaultLayer | 1 << TerrainLayer | 1 << MapLayer,
        LayerType.AllPhysical => 1 << DefaultLayer | 1 << TerrainLayer | 1 << MapLayer | 1 << CharacterLayer | 1 << ItemLayer | 1 << RopeLayer,
        LayerType.Terrain => 1 << TerrainLayer,
        LayerType.Map => 1 << MapLayer,
        LayerType.Character => 1 << CharacterLayer,
        _ => 1 << ItemLayer,
    };

    // The first hit between two points (a sphere cast when radius > 0); a default hit when nothing is there.
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f,
        QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
    {
        var delta = to - from;
        var distance = delta.magnitude;
        if (distance <= 0f) return default;
        var direction = delta / distance;
        var mask = GetMask(layerType);
        var found = radius > 0f
            ? Physics.SphereCast(from, radius, direction, out var hit, distance, mask, triggerInteraction)
            : Physics.Raycast(from, direction, out hit, distance, mask, triggerInteraction);
        return found ? hit : default;
    }
}

// A surface with its own climbing rules.
public class ClimbModifierSurface : MonoBehaviour
{
    public float staminaUsageMultiplier = 1f;
    public bool onlySlideDown;
    public float slipModifier;
    public float speedMultiplier = 1f;

    public void OnClimb(Character character) { }
}

[Serializable]
public class StatusMod
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount;
}

// A hazard that hurts whoever touches it (thorns, spikes, stone that petrifies).
public class CollisionModifier : MonoBehaviour
{
    public bool applyEffects = true;
    public float cooldown = 1f;
    public float damage = 0.1f;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Injury;
    public bool applyPetrify;
    public StatusMod[] additionalMods = Array.Empty<StatusMod>();

    private float nextTime;

    // stand-in: the effect of a touch (the game runs it from its collision callbacks; here the ground check does).
    public void Apply(Character character)
    {
        if (!applyEffects || character == null || Time.time < nextTime) return;
        nextTime = Time.time + cooldown;
        var afflictions = character.refs.afflictions;
        if (applyPetrify) afflictions.AddPetrify(Mathf.RoundToInt(damage));
        else if (damage != 0f) afflictions.AddStatus(statusType, damage);
        foreach (var mod in additionalMods) afflictions.AddStatus(mod.statusType, mod.amount);
    }
}

// stand-in: shared base of the things a scout hangs from with the game's own interaction.
public abstract class HangPoint : MonoBehaviour, IInteractible
{
    public bool IsInteractible(Character interactor)
        => interactor != null && !interactor.data.isRopeClimbing && !interactor.data.isVineClimbing && interactor.data.currentClimbHandle == null;

    public void Interact(Character interactor)
    {
        if (!IsInteractible(interactor)) return;
        var collider = GetComponentInChildren<Collider>();
        var point = collider != null ? collider.ClosestPoint(interactor.Center) : transform.position;
        Grab(interactor.data);
        interactor.refs.movement.AttachTo(transform, point);
    }

    protected abstract void Grab(CharacterData data);
    public string GetInteractionText() => "grab";
    public abstract string GetName();

    protected static GameObject Make(string name, Vector3 position, Quaternion rotation, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetPositionAndRotation(position, rotation);
        return go;
    }
}

// A length of rope; its parent Rope swings it.
public class RopeSegment : HangPoint
{
    protected override void Grab(CharacterData data) => data.isRopeClimbing = true;
    public override string GetName() => "Rope";
}

// A hanging rope: segments under a root at the top that swings slowly like a pendulum.
public class Rope : MonoBehaviour
{
    public List<RopeSegment> segments = new();
    public float swingAngle = 4f, swingPeriod = 5f;
    private Quaternion baseRotation;
    private bool started;

    private void FixedUpdate()
    {
        if (!started) { baseRotation = transform.rotation; started = true; }
        var angle = swingAngle * Mathf.Sin(Time.fixedTime * 2f * Mathf.PI / swingPeriod);
        transform.rotation = baseRotation * Quaternion.Euler(angle, 0f, 0f);
    }

    // stand-in: a rope hanging down from a point.
    public static Rope Create(Vector3 top, float length, int segmentCount = 6)
    {
        var rope = new GameObject("Rope") { layer = HelperFunctions.RopeLayer }.AddComponent<Rope>();
        rope.transform.position = top;
        var step = length / segmentCount;
        for (var i = 0; i < segmentCount; i++)
        {
            var go = new GameObject("RopeSegment " + i) { layer = HelperFunctions.RopeLayer };
            go.transform.SetParent(rope.transform, false);
            go.transform.localPosition = Vector3.down * (step * (i + 0.5f));
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.05f;
            capsule.height = step;
            capsule.direction = 1;
            var segment = go.AddComponent<RopeSegment>();
            rope.segments.Add(segment);
        }
        return rope;
    }
}

// A vine strung between two points, swaying a little.
public class JungleVine : HangPoint
{
    public float swayAmount = 0.05f, swayPeriod = 4f;
    private Vector3 basePosition;
    private bool started;

    protected override void Grab(CharacterData data) => data.isVineClimbing = true;
    public override string GetName() => "Vine";

    private void FixedUpdate()
    {
        if (!started) { basePosition = transform.position; started = true; }
        transform.position = basePosition + Vector3.down * (swayAmount * Mathf.Sin(Time.fixedTime * 2f * Mathf.PI / swayPeriod));
    }

    // stand-in: a vine from one point to another.
    public static JungleVine Create(Vector3 from, Vector3 to)
    {
        var go = Make("JungleVine", (from + to) * 0.5f, Quaternion.FromToRotation(Vector3.up, to - from), HelperFunctions.RopeLayer);
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.06f;
        capsule.height = Vector3.Distance(from, to);
        capsule.direction = 1;
        return go.AddComponent<JungleVine>();
    }
}

// A piton stuck in a wall.
public class ClimbHandle : HangPoint
{
    protected override void Grab(CharacterData data) => data.currentClimbHandle = this;
    public override string GetName() => "Piton";

    // stand-in: a handle on a wall, sticking out along the normal.
    public static ClimbHandle Create(Vector3 position, Vector3 normal)
    {
        var go = Make("ClimbHandle", position, Quaternion.LookRotation(normal), HelperFunctions.DefaultLayer);
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.1f, 0.1f, 0.25f);
        return go.AddComponent<ClimbHandle>();
    }
}

// The game's camera holder.
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    // stand-in: the camera object with its movement.
    public static MainCamera Create()
    {
        var go = new GameObject("MainCamera") { tag = "MainCamera" };
        go.AddComponent<Camera>();
        go.AddComponent<MainCameraMovement>();
        return go.AddComponent<MainCamera>();
    }
}

// Puts the camera in the local scout's head, looking where it looks.
public class MainCameraMovement : MonoBehaviour
{
    private void LateUpdate() => CharacterCam();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CharacterCam()
    {
        var character = Character.localCharacter;
        if (character == null) return;
        var head = character.GetBodypart(BodypartType.Head);
        if (head == null) return;
        transform.SetPositionAndRotation(head.transform.position, Quaternion.LookRotation(character.data.lookDirection, Vector3.up));
    }
}
