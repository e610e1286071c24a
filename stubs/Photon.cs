// Stand-in for Photon PUN 2 (views, RPCs, rooms, network instantiate) and Photon's Hashtable, written for this project's build.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ExitGames.Client.Photon
{
    // A missing key reads as null instead of throwing.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }
}

namespace Photon.Realtime
{
    public class Player(int actorNumber, bool isLocal)
    {
        public int ActorNumber { get; internal set; } = actorNumber;
        public readonly bool IsLocal = isLocal;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new();

        // Merged and readable at once; a null value removes the key.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null) return false;
            foreach (var (key, value) in propertiesToSet)
                if (value == null) CustomProperties.Remove(key);
                else CustomProperties[key] = value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    // Inside the namespace so Photon's Player wins over the game's global Player.
    using Photon.Realtime;

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, OthersBuffered }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new();
        static readonly Dictionary<Type, MethodInfo[]> rpcMethods = new();
        static int lastId;
        int viewId;
        Player owner;

        public int ViewID
        {
            get => viewId;
            set { Unregister(); viewId = value; lastId = Math.Max(lastId, value); if (value != 0) views[value] = this; }
        }

        // No owner set means the local player. stand-in: settable.
        public Player Owner { get => owner ?? PhotonNetwork.LocalPlayer; set => owner = value; }
        public bool IsMine => Owner.IsLocal;

        void Awake()
        {
            // A copy made by Object.Instantiate carries the original's id; it gets its own.
            if (viewId != 0 && views.TryGetValue(viewId, out var other) && !ReferenceEquals(other, this) && other != null) viewId = 0;
            ViewID = viewId == 0 ? AllocateViewID() : viewId;
        }

        internal static int AllocateViewID() => lastId + 1;
        void OnDestroy() => Unregister();
        void Unregister() { if (views.TryGetValue(viewId, out var v) && ReferenceEquals(v, this)) views.Remove(viewId); }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v != null ? v : null;

        // Only this client exists: Others reach nobody; MasterClient only when we are master.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target is RpcTarget.Others or RpcTarget.OthersBuffered) return;
            if (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            // Each component's [PunRPC] method of that name taking these arguments runs.
            var args = parameters ?? Array.Empty<object>();
            var found = false;
            foreach (var component in GetComponents<MonoBehaviour>())
            {
                if (component == null) continue;
                foreach (var method in RpcMethods(component.GetType()))
                {
                    var ps = method.GetParameters();
                    var call = new object[args.Length];
                    if (method.Name != methodName || ps.Length != args.Length) continue;
                    if (Enumerable.Range(0, ps.Length).Any(i => !TryConvert(args[i], ps[i].ParameterType, out call[i]))) continue;
                    found = true;
                    try { method.Invoke(component, call); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    break;
                }
            }
            if (!found) Console.Error.WriteLine($"PhotonView {viewId} ({name}): no [PunRPC] {methodName} taking {args.Length} argument(s)");
        }

        // [PunRPC] methods of the type and its bases.
        static MethodInfo[] RpcMethods(Type type) =>
            rpcMethods.TryGetValue(type, out var cached) ? cached : rpcMethods[type] = Engine.Methods(type).Where(m => m.IsDefined(typeof(PunRPC), true)).ToArray();

        // Numbers convert to numeric or enum parameters (e.g. int -> byte).
        static bool TryConvert(object value, Type type, out object result)
        {
            result = value;
            if (value == null) return !type.IsValueType;
            if (type.IsInstanceOfType(value)) return true;
            if (value is not IConvertible || value is string) return false;
            try
            {
                if (type.IsEnum) { result = Enum.ToObject(type, value); return true; }
                if (!type.IsPrimitive && type != typeof(decimal)) return false;
                result = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is InvalidCastException or OverflowException or ArgumentException) { return false; }
        }
    }

    public static class PhotonNetwork
    {
        static readonly Player local = new(1, true);
        static readonly List<Player> remotes = new();
        static readonly Dictionary<string, GameObject> prefabs = new();
        static Player master;

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer => local;
        // Outside a room we count as master.
        public static Player MasterClient => master ?? local;
        public static bool IsMasterClient => MasterClient == local;

        // stand-in: the rooms made so far, by name; a room stays, with its properties, when we leave it.
        static readonly Dictionary<string, Room> rooms = new();

        // stand-in: a new room under that name (we are master, actor 1).
        public static bool CreateRoom(string roomName) => Enter(rooms[roomName] = new Room(), false);

        // stand-in: the room of that name, made by someone else: actor 1 is master, we are actor 2.
        public static bool JoinRoom(string roomName) => rooms.TryGetValue(roomName, out var room) && Enter(room, true);

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            (CurrentRoom, master, local.ActorNumber) = (null, null, 1);
            remotes.Clear();
            return true;
        }

        static bool Enter(Room room, bool joined)
        {
            LeaveRoom();
            local.ActorNumber = joined ? 2 : 1;
            master = joined ? Remote(1) : null;
            CurrentRoom = room;
            return true;
        }

        // stand-in: another client's player.
        public static Player AddRemotePlayer() => Remote(remotes.Select(p => p.ActorNumber).Append(local.ActorNumber).Max() + 1);

        static Player Remote(int actorNumber)
        {
            var player = new Player(actorNumber, false);
            remotes.Add(player);
            return player;
        }

        // stand-in: makes a prefab spawnable by name.
        public static void RegisterPrefab(string name, GameObject prefab) => prefabs[name] = prefab;

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!prefabs.TryGetValue(prefabName, out var prefab) || prefab == null)
                throw new ArgumentException($"PhotonNetwork.Instantiate: no prefab registered as '{prefabName}'");
            // Copied inactive so its views get new ids and us as owner before Awake.
            var wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            var go = Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true)) (view.ViewID, view.Owner) = (PhotonView.AllocateViewID(), local);
            go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject targetGo) => Object.Destroy(targetGo);
        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);
    }
}
