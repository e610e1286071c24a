// Stand-in for the game's interaction classes (IInteractible, IInteractibleConstant, Interaction, CharacterInteractible, Campfire), written for this project's build.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    string GetInteractionText();
    string GetName();
}

// Interactions that take a held cast: Interact on press, then Interact_CastFinished after interactTime of holding.
public interface IInteractibleConstant : IInteractible
{
    bool IsConstantlyInteractable(Character interactor);
    float interactTime { get; }
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor); // stand-in: the hold ended early
}

// Finds what the local scout looks at and runs its interaction from the interact input.
public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public IInteractible bestInteractable;
    public bool hasValidTargetCharacter;
    public Character bestCharacter;           // stand-in: the scout that hasValidTargetCharacter refers to
    public IInteractibleConstant castTarget;  // stand-in: the held cast under way
    public float castProgress;                // stand-in: 0..1 of that cast
    public float range = 3f, radius = 0.1f;

    private readonly RaycastHit[] hits = new RaycastHit[32];

    protected void Awake() => instance = this;
    protected void OnDestroy() { if (instance == this) instance = null; }

    protected void Update()
    {
        var local = Character.localCharacter;
        bestInteractable = local != null && !local.data.dead ? FindBest(local) : null;
        var friend = bestInteractable as CharacterInteractible;
        hasValidTargetCharacter = friend != null && friend.HasItemCanUseOnFriend(out _);
        bestCharacter = hasValidTargetCharacter ? friend.character : null;
        var cast = castTarget;
        if (local == null || cast == null) (castTarget, castProgress) = (null, 0f);
        if (local == null) return;

        // A cast goes on while held on the same target, and ends with the finish call (or is cancelled).
        var input = local.input;
        if (cast != null && (!input.interactIsPressed || cast != bestInteractable || !cast.IsConstantlyInteractable(local)))
        {
            (castTarget, castProgress) = (null, 0f);
            cast.CancelCast(local);
        }
        else if (cast != null && (castProgress += Time.deltaTime / Mathf.Max(cast.interactTime, 0.01f)) >= 1f)
        {
            (castTarget, castProgress) = (null, 0f);
            cast.Interact_CastFinished(local);
        }
        var best = bestInteractable;
        if (!input.interactWasPressed || best == null) return;
        best.Interact(local);
        if (best is IInteractibleConstant constant && constant.IsConstantlyInteractable(local)) (castTarget, castProgress) = (constant, 0f);
    }

    // A thin sphere cast along the look: the nearest hit whose parents hold an interactible that accepts the scout.
    // The scout's own body and held items are looked through; solid things without one block the view.
    private IInteractible FindBest(Character local)
    {
        var cam = MainCamera.instance;
        var head = local.GetBodypart(BodypartType.Head);
        var origin = cam != null ? cam.transform.position : head != null ? head.transform.position : local.Center;
        var count = Physics.SphereCastNonAlloc(origin, radius, local.data.lookDirection, hits, range,
            HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical), QueryTriggerInteraction.Collide);
        Array.Sort(hits, 0, count, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
        for (var i = 0; i < count; i++)
        {
            var collider = hits[i].collider;
            if (collider == null || collider.transform.IsChildOf(local.transform) || local.refs.ragdoll.colliderList.Contains(collider)) continue;
            var item = collider.GetComponentInParent<Item>();
            if (item != null && item.itemState == ItemState.Held) continue;
            var target = collider.GetComponentInParent<IInteractible>();
            if (target != null && target.IsInteractible(local)) return target;
            if (!collider.isTrigger) return null;
        }
        return null;
    }
}

// The scout as an interaction target: carried when passed out, fed by a friend holding food.
public class CharacterInteractible : MonoBehaviour, IInteractible
{
    public Character character;

    protected void Awake() => character = GetComponent<Character>();

    // Vanilla: the looking scout's current item can be used on a friend.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasItemCanUseOnFriend(out Item currentItem)
    {
        var local = Character.localCharacter;
        currentItem = local != null && local != character ? local.data.currentItem : null;
        if (currentItem != null && currentItem.canUseOnFriend) return true;
        currentItem = null;
        return false;
    }

    public bool IsInteractible(Character interactor)
        => interactor != null && interactor != character && !character.data.dead &&
           (character.data.fullyPassedOut || HasItemCanUseOnFriend(out _));

    public void Interact(Character interactor) { }
    public string GetInteractionText() => character.data.fullyPassedOut ? "carry" : "feed";
    public string GetName() => "Scout";
}

// A fire that cooks the interactor's current item over a held cast.
public class Campfire : MonoBehaviour, IInteractibleConstant
{
    public bool Lit = true;
    public Item currentlyCookingItem;
    public float cookTime = 2f;

    public float interactTime => cookTime;

    // stand-in: a fire with a solid box on the Map layer.
    public static Campfire Create(Vector3 position, bool lit = true)
    {
        var go = new GameObject("Campfire") { layer = 7 };
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.4f, 1f);
        var fire = go.AddComponent<Campfire>();
        fire.Lit = lit;
        return fire;
    }

    private static bool CanCook(Character interactor)
        => interactor != null && interactor.data.currentItem is { cooking: { canBeCooked: true } };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor) => Lit && CanCook(interactor);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsConstantlyInteractable(Character interactor) => Lit && CanCook(interactor);

    public void Interact(Character interactor)
    {
        if (!Lit || !CanCook(interactor)) return;
        currentlyCookingItem = interactor.data.currentItem;
        currentlyCookingItem.cooking.StartCookingVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        var item = currentlyCookingItem;
        currentlyCookingItem = null;
        if (item != null && item.cooking != null) item.cooking.FinishCooking();
    }

    public void CancelCast(Character interactor)
    {
        if (currentlyCookingItem != null && currentlyCookingItem.cooking != null) currentlyCookingItem.cooking.CancelCookingVisuals();
        currentlyCookingItem = null;
    }

    public string GetInteractionText() => "cook";
    public string GetName() => "Campfire";
}
