// Stands in for the network library and the game's room server: one client in one process, its rooms, players and prefab pool.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;

        public int ActorNumber { get; }
        public bool IsInactive { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var property in propertiesToSet)
            {
                CustomProperties[property.Key] = property.Value;
            }
            return true;
        }
    }

    public sealed class Room
    {
        public Room(string name) => Name = name;

        public string Name { get; }
        public bool IsOpen { get; set; } = true;
        public int MasterClientId { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
    }
}

namespace Photon.Pun
{
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// A prefab id not in ResourceCache gives null in this stub, whereas Photon's DefaultPool
        /// falls back to Resources.Load for it.
        /// </summary>
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation) =>
            ResourceCache.TryGetValue(prefabId, out var prefab) ? Object.Instantiate(prefab, position, rotation) : null;
    }

    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; } = new Player(1);
        public static bool IsMasterClient => CurrentRoom?.MasterClientId == LocalPlayer.ActorNumber;
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        // The local player makes the room and is its master client until the host says otherwise.
        public static bool CreateRoom(string roomName)
        {
            // This stub joins the room at once, online too; Photon, when online, only sends the
            // request and joins after the server answers.
            CurrentRoom = new Room(roomName) { MasterClientId = LocalPlayer.ActorNumber };
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            return true;
        }

        public static bool LeaveRoom()
        {
            CurrentRoom = null;
            return true;
        }

        // The game keeps its item prefabs under "0_Items/" and activates the copy that the pool gives.
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation)
        {
            var instance = PrefabPool.Instantiate("0_Items/" + prefabName, position, rotation);
            instance?.SetActive(true);
            return instance;
        }
    }
}
