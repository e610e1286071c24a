// Stand-in for the game's status classes (CharacterAfflictions, Peak.Afflictions.Affliction and two afflictions, RunSettings), written for this project's build.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using UnityEngine;

// The status bars (each 0..1); together they shrink the stamina maximum.
public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web }

    public Character character;
    public List<Affliction> afflictionList = new();
    public int petrify; // stand-in: stacks added by AddPetrify (no visuals here)
    public float hungerPerSecond = 0.0005f; // stand-in: slow natural hunger
    public float naturalDecay = 0.02f; // stand-in: Cold, Hot and Drowsy wear off at this rate

    private readonly float[] status = new float[12];

    private void Awake() => character = GetComponent<Character>();

    public float GetCurrentStatus(STATUSTYPE type) => status[(int)type];

    public float StatusSum()
    {
        var sum = 0f;
        foreach (var value in status) sum += value;
        return sum;
    }

    public void SetStatus(STATUSTYPE type, float amount, bool pushStatus = true) => status[(int)type] = Mathf.Clamp01(amount);

    public bool AddStatus(STATUSTYPE type, float amount, bool fromRPC = false, bool playEffects = true)
    {
        if (amount <= 0f || (character != null && character.data.dead)) return false;
        SetStatus(type, GetCurrentStatus(type) + amount);
        return true;
    }

    public void SubtractStatus(STATUSTYPE type, float amount, bool fromRPC = false, bool decreasedNaturally = false)
        => SetStatus(type, GetCurrentStatus(type) - amount);

    public void AddPetrify(int amount) => petrify += amount;

    public void AddAffliction(Affliction affliction)
    {
        affliction.character = character;
        affliction.timeElapsed = 0f;
        afflictionList.Add(affliction);
        affliction.OnApplied();
    }

    private void Update()
    {
        if (character == null || character.data.dead) return;
        var dt = Time.deltaTime;
        AddStatus(STATUSTYPE.Hunger, hungerPerSecond * dt);
        foreach (var type in new[] { STATUSTYPE.Cold, STATUSTYPE.Hot, STATUSTYPE.Drowsy })
            if (GetCurrentStatus(type) > 0f) SubtractStatus(type, naturalDecay * dt, false, true);
        UpdateWeight();

        // Timed afflictions run their effect each frame and end after their time.
        for (var i = afflictionList.Count - 1; i >= 0; i--)
        {
            var affliction = afflictionList[i];
            affliction.timeElapsed += dt;
            affliction.UpdateEffect();
            if (affliction.timeElapsed < affliction.totalTime) continue;
            afflictionList.RemoveAt(i);
            affliction.OnRemoved();
        }
    }

    // Weight comes from what is carried: hand/pocket slots, the temp slot, the worn backpack and its contents.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeight()
    {
        var player = character != null ? character.player : null;
        if (player == null) return;
        var total = 0;
        foreach (var slot in player.itemSlots) total += Weight(slot);
        total += Weight(player.tempFullSlot);
        var pack = player.backpackSlot;
        total += Weight(pack);
        if (pack != null && !pack.IsEmpty() && pack.data != null &&
            pack.data.TryGetDataEntry<BackpackData>(DataEntryKey.ItemSlots, out var inside) && inside.itemSlots != null)
            foreach (var slot in inside.itemSlots) total += Weight(slot);
        SetStatus(STATUSTYPE.Weight, 0.025f * total, true);
    }

    private static int Weight(ItemSlot slot) => slot != null && !slot.IsEmpty() && slot.prefab != null ? slot.prefab.CarryWeight : 0;
}

// Run options chosen for the ascent.
public static class RunSettings
{
    public enum SETTINGTYPE { DefenceMulti }

    private static readonly Dictionary<SETTINGTYPE, int> values = new();

    public static int GetValue(SETTINGTYPE type, bool useDefault)
        => !useDefault && values.TryGetValue(type, out var value) ? value : 1;
}

namespace Peak.Afflictions
{
    // A timed effect on a character.
    public abstract class Affliction
    {
        public Character character;
        public float timeElapsed;
        public float totalTime = 10f;

        public virtual void OnApplied() { }
        public virtual void UpdateEffect() { }
        public virtual void OnRemoved() { }
    }

    // Faster climbing while it lasts.
    // The climb delay and bonus time that the speed and stamina afflictions keep while they last.
    public abstract class ClimbAffliction : Affliction
    {
        public float climbDelay;
        public float bonusTime;

        protected void DelayClimbing()
        {
            climbDelay = 1f;
            bonusTime = Mathf.Max(totalTime - timeElapsed, 0f);
        }
    }

    public class Affliction_FasterBoi : ClimbAffliction
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateEffect()
        {
            DelayClimbing();
            if (character != null) character.refs.climbing.climbSpeedMod = 2f;
        }

        public override void OnRemoved()
        {
            if (character != null) character.refs.climbing.climbSpeedMod = 1f;
        }
    }

    // Stamina does not run out while it lasts.
    public class Affliction_InfiniteStamina : ClimbAffliction
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateEffect()
        {
            DelayClimbing();
            if (character != null) character.infiniteStam = true;
        }

        public override void OnRemoved()
        {
            if (character != null) character.infiniteStam = false;
        }
    }
}
