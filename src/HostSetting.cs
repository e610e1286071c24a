/*
 * Pairs a float config entry with an index, and reads its value by passing this object to
 * HostSettings.Get rather than from the entry.
 */
using BepInEx.Configuration;

namespace Peakle;

internal class HostSetting
{
    public readonly ConfigEntry<float> Entry;
    public readonly int Index;
    public HostSetting(ConfigEntry<float> entry, int index)
    {
        Entry = entry;
        Index = index;
    }

    public float Value => HostSettings.Get(this);
}
