using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Peakle;

/// <summary>
/// Gameplay settings every player shares: the host publishes its values in one room property,
/// the others read them from there.
/// </summary>
internal static class HostSettings
{
    private const string RoomKey = "peakle.settings";

    private static readonly List<HostSetting> settings = new();
    // What this client last published as host, and what it last read as a client.
    private static float[] published;
    private static float[] hostValues;

    public static HostSetting Add(ConfigEntry<float> entry)
    {
        var setting = new HostSetting(entry, settings.Count);
        settings.Add(setting);
        return setting;
    }

    public static void Update()
    {
        if (!PhotonNetwork.InRoom)
        {
            published = hostValues = null;
            return;
        }

        if (PhotonNetwork.IsMasterClient)
        {
            hostValues = null;
            // Published again only when a value changed.
            if (published != null && settings.TrueForAll(s => published[s.Index] == s.Entry.Value)) return;
            published = settings.Select(s => s.Entry.Value).ToArray();
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomKey] = published });
            return;
        }

        published = null;
        hostValues = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var held) ? held as float[] : null;
    }

    // The host's value once it has arrived in a room; otherwise the local one.
    public static float Get(HostSetting setting)
    {
        var values = PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient ? hostValues : null;
        return values != null && setting.Index < values.Length ? values[setting.Index] : setting.Entry.Value;
    }
}
