namespace Peakle;

/// <summary>
/// The hands of a character, or null where it has none or they are disabled (bots, zombies), so
/// those characters keep vanilla behaviour.
/// </summary>
internal static class HandsOf
{
    public static PeakleHands Get(Character character)
    {
        if (character == null) return null;
        var hands = character.GetComponent<PeakleHands>();
        return hands != null && !hands.Disabled ? hands : null;
    }

    public static PeakleHands Get(CharacterAnimations animations) => animations != null ? Get(animations.character) : null;

    public static PeakleHands Get(CharacterMovement movement) => movement != null ? Get(movement.character) : null;
}
