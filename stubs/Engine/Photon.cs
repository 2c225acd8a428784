// Stand-in of Photon (PUN 2 and its realtime client), which is not served here: one room held in
// this process, its players with their custom properties, and the PhotonView that names an
// object's owner. Nothing goes over a network.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal { get { return this == Photon.Pun.PhotonNetwork.LocalPlayer; } }

        /// <summary>
        /// Merges the given keys into this player's properties, which every peer of the room reads.
        /// </summary>
        public bool SetCustomProperties(Hashtable props)
        {
            foreach (KeyValuePair<object, object> kv in props) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static readonly List<Player> room = new List<Player>();

        public static bool InRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player();
        public static Player[] PlayerList { get { return room.ToArray(); } }

        /// <summary>
        /// Stand-in only: the local player and the given others are in the room, numbered from 1
        /// in that order.
        /// </summary>
        public static void JoinRoom(params Player[] others)
        {
            room.Clear();
            room.Add(LocalPlayer);
            room.AddRange(others);
            for (int i = 0; i < room.Count; i++) room[i].ActorNumber = i + 1;
            InRoom = true;
        }

        // Stand-in only: out of any room, with a new local player.
        public static void Reset()
        {
            room.Clear();
            InRoom = false;
            LocalPlayer = new Player();
        }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public Player Owner { get; set; }
        public bool IsMine { get { return Owner != null && Owner.IsLocal; } }
    }
}
