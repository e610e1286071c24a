using UnityEngine;

namespace Peakle;

/// <summary>
/// The simulated climbing body the hands hang on: a capsule moved by <see cref="vel"/> in the
/// climbing model's own units (model metres per model step), colliding with the world's solid
/// colliders. The game's ragdoll follows it while it is active.
/// </summary>
internal class WkBody
{
    // The model's fixed step rate, and its capsule in model metres.
    private const float StepRate = 50f;
    private const float Radius = 0.4f;
    private const float StandHeight = 2f;
    private const float CrouchHeight = 1.4f;
    // Kept between the capsule and what it touches, and how long a touch counts as "just now".
    private const float Skin = 0.01f;
    private const float TouchTime = 0.1f;
    // Ground this flat (normal.y, about 50 degrees) can be stood on.
    private const float Walkable = 0.64f;

    private readonly Character character;
    private Vector3 position;
    private float height = StandHeight;

    public Vector3 vel;
    public bool hasHit;
    public Vector3 hitNormal = Vector3.up;
    public float hitTime;

    public bool Active { get; private set; }
    public bool IsGrounded { get; private set; }

    public WkBody(Character character) => this.character = character;

    /// <summary>Game metres per second that one unit of vel is: the step rate, World Scale and Pace.</summary>
    public static float Metres => StepRate * Plugin.WkScale.Value * Plugin.Pace.Value;

    public Vector3 VelocityMetres => vel * Metres;

    public Vector3 Position => position;

    private static float Scale => Plugin.WkScale.Value;

    private static int Mask => HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);

    // velocity: the game's metres per second.
    public void Enter(Vector3 velocity)
    {
        position = character.GetBodypart(BodypartType.Hip).Rig.position;
        vel = velocity / Metres;
        hasHit = false;
        hitNormal = Vector3.up;
        hitTime = 0f;
        IsGrounded = false;
        Active = true;
    }

    public void Exit() => Active = false;

    // Nothing is left in the scene; the body only stops.
    public void Destroy() => Exit();

    public void SetCrouched(bool crouched) => height = crouched ? CrouchHeight : StandHeight;

    // The head: the top of the capsule, a little toward where the body faces.
    public Vector3 EyePosition(Vector3 lookFlat)
        => position + Vector3.up * ((height * 0.5f - Radius * 0.5f) * Scale) + lookFlat.normalized * (Radius * 0.25f * Scale);

    /// <summary>Moves by vel over <paramref name="frames"/> of model time, sliding along what it hits.</summary>
    public void Move(float frames)
    {
        if (!Active) return;
        hitTime -= frames;
        Depenetrate();

        var motion = vel * (StepRate * frames * Scale);
        IsGrounded = false;
        for (var i = 0; i < 4 && motion.sqrMagnitude > 1e-10f; i++)
        {
            Ends(out var a, out var b);
            var distance = motion.magnitude;
            var direction = motion / distance;
            if (!Physics.CapsuleCast(a, b, Radius * Scale, direction, out var hit, distance + Skin, Mask, QueryTriggerInteraction.Ignore)
                || hit.distance <= 0f)
            {
                position += motion;
                break;
            }

            var travel = Mathf.Max(hit.distance - Skin, 0f);
            position += direction * travel;
            Touch(hit.normal);
            // The rest of the way goes along the surface; the velocity into it is lost.
            motion = Vector3.ProjectOnPlane(motion - direction * travel, hit.normal);
            if (Vector3.Dot(vel, hit.normal) < 0f) vel = Vector3.ProjectOnPlane(vel, hit.normal);
        }

        Depenetrate();

        // Standing: walkable ground just below.
        Ends(out var top, out var bottom);
        if (Physics.CapsuleCast(top, bottom, Radius * Scale, Vector3.down, out var ground, 0.05f * Scale + Skin, Mask, QueryTriggerInteraction.Ignore)
            && ground.normal.y >= Walkable)
        {
            IsGrounded = true;
            Touch(ground.normal);
        }
    }

    /// <summary>The game's ragdoll follows the body: its hip to Position, its parts at the body's velocity,
    /// and each holding hand's part pulled gently onto where that hand rests on its hold.</summary>
    public void DriveRagdoll(float dt)
    {
        var ragdoll = character.refs.ragdoll;
        ragdoll.MoveAllRigsInDirection(position - character.GetBodypart(BodypartType.Hip).Rig.position);
        var velocity = VelocityMetres;
        foreach (var part in ragdoll.partList)
            if (!part.Rig.isKinematic) part.Rig.linearVelocity = velocity;

        foreach (var hand in character.GetComponent<PeakleHands>().hands)
        {
            if (!hand.grabbing) continue;
            var rig = character.GetBodypartRig(hand.Bodypart);
            var rest = hand.point + hand.normal * Plugin.HandSurfaceOffset.Value;
            rig.MovePosition(Vector3.Lerp(rig.position, rest, Plugin.HandPullForce.Value * dt));
        }
    }

    private void Touch(Vector3 normal)
    {
        hasHit = true;
        hitNormal = normal;
        hitTime = TouchTime;
    }

    // The centres of the capsule's two end spheres.
    private void Ends(out Vector3 top, out Vector3 bottom)
    {
        var half = Mathf.Max(height * 0.5f - Radius, 0f) * Scale;
        top = position + Vector3.up * half;
        bottom = position - Vector3.up * half;
    }

    // Pushes the capsule out of anything it overlaps, from the nearest point of its axis, to the skin's gap.
    private void Depenetrate()
    {
        var radius = Radius * Scale + Skin;
        Ends(out var top, out var bottom);
        foreach (var collider in Physics.OverlapCapsule(top, bottom, radius, Mask, QueryTriggerInteraction.Ignore))
        {
            Ends(out top, out bottom);
            var best = Vector3.zero;
            var depth = 0f;
            for (var i = 0; i <= 4; i++)
            {
                var axis = Vector3.Lerp(bottom, top, i / 4f);
                var away = axis - collider.ClosestPoint(axis);
                var gap = away.magnitude;
                if (gap <= 1e-5f || radius - gap <= depth) continue;
                depth = radius - gap;
                best = away / gap;
            }
            if (depth <= 0f) continue;
            position += best * depth;
            Touch(best);
            if (Vector3.Dot(vel, best) < 0f) vel = Vector3.ProjectOnPlane(vel, best);
        }
    }
}
