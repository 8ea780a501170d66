// Stand-in for the network (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon) on one machine,
// the host: a room, views, RPCs run here when their target includes this machine, instantiate by
// name from the game's prefab table, and a console trace of every instantiate, destroy, RPC and
// raised event. It is not the network library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; }
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; UserId = "user-" + actorNumber; }
        public override string ToString() => "#" + ActorNumber + " '" + NickName + "'";
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    public class PhotonView : MonoBehaviour
    {
        private static int _nextId = 1000;
        private static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        public int ViewID { get; private set; }
        public Player Owner { get; private set; }
        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;
        public List<Component> ObservedComponents = new List<Component>();

        private void Awake()
        {
            ViewID = ++_nextId;
            _views[ViewID] = this;
            Owner = PhotonNetwork.LocalPlayer;
        }

        private void OnDestroy() => _views.Remove(ViewID);

        public static PhotonView Find(int viewID) => _views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;

        public void TransferOwnership(Player newOwner) => Owner = newOwner;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Trace("RPC " + methodName + " -> " + target + " on " + this + PhotonNetwork.Args(parameters));
            bool here = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            if (here) Run(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            PhotonNetwork.Trace("RPC " + methodName + " -> " + targetPlayer + " on " + this + PhotonNetwork.Args(parameters));
            if (targetPlayer == PhotonNetwork.LocalPlayer) Run(methodName, parameters);
        }

        /// <summary>
        /// This stub runs the first method with a matching name and argument count, marked with
        /// PunRPC or not. PUN calls only methods marked with that attribute and also matches
        /// argument types.
        /// </summary>
        private void Run(string methodName, object[] parameters)
        {
            int n = parameters == null ? 0 : parameters.Length;
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                MethodInfo m = Loop.Find(mb.GetType(), methodName);
                if (m == null || m.GetParameters().Length != n) continue;
                try { m.Invoke(mb, parameters); }
                catch (TargetInvocationException e) { UnityEngine.Debug.LogError("RPC " + methodName + ": " + e.InnerException); }
                return;
            }
            UnityEngine.Debug.LogError("PhotonView with ID " + ViewID + ": RPC method '" + methodName + "(" + n + " args)' not found on object '" + name + "'");
        }

        public override string ToString() => "'" + (this ? name : "destroyed") + "' (view " + ViewID + ")";
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; private set; }
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient { get; private set; }
        public static string NickName = "Player";

        // This machine makes the room, so it is its master client, as actor 1.
        public static bool CreateRoom(string roomName)
        {
            LocalPlayer = MasterClient = new Player(1, NickName);
            InRoom = true;
            Trace("joined room '" + roomName + "' as " + LocalPlayer + ", master client");
            return true;
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            MasterClient = masterClientPlayer;
            Trace("master client is now " + masterClientPlayer);
            return true;
        }

        /// <summary>
        /// The data argument is dropped here, so no view gets instantiation data. This stub also
        /// instantiates outside a room, whereas PUN refuses unless it is in offline mode.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject go = PrefabTable.Create(prefabName, position, rotation);
            if (go == null)
            {
                UnityEngine.Debug.LogError("Failed to Load \"" + prefabName + "\": no such prefab in the game's prefab table.");
                return null;
            }
            Trace("instantiate " + prefabName + " at " + position + " -> " + go.GetComponent<PhotonView>());
            return go;
        }

        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool isRoomObject = true) => Instantiate(itemName, position, rotation);

        /// <summary>
        /// This stub destroys any object, whereas PUN refuses to network-destroy an object that the
        /// local client neither owns nor controls as master client.
        /// </summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            Trace("destroy " + targetGo.GetComponent<PhotonView>());
            UnityEngine.Object.Destroy(targetGo);
        }

        /// <summary>
        /// The event is only traced and never delivered here, even to this machine for
        /// ReceiverGroup.All, whereas PUN also raises it locally.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, ExitGames.Client.Photon.SendOptions sendOptions)
        {
            Trace("event " + eventCode + " -> " + (raiseEventOptions != null ? raiseEventOptions.Receivers : ReceiverGroup.Others) + Args(eventContent as object[] ?? new[] { eventContent }));
            return InRoom;
        }

        internal static void Trace(string line) => Console.WriteLine("[photon] " + line);

        internal static string Args(object[] args)
        {
            if (args == null || args.Length == 0) return "";
            return " (" + string.Join(", ", args.Select(a => a is float[] f ? "[" + string.Join(" ", f) + "]" : a is float x ? x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture))) + ")";
        }
    }
}
