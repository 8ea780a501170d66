// The host's part: joins a room as its master client, loads the plug-in as the loader does, builds
// a small run scene on the stand-ins and runs frames, 60 a second, for the seconds given (120 when
// none). Everything the plug-in does shows on the console.
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WELDETEC.Example
{
    public static class Host
    {
        public static readonly Player Sam = new Player(2, "Sam"), Alex = new Player(3, "Alex");

        public static void Main(string[] args)
        {
            float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 120f;
            JoinRoom();
            LoadPlugin();
            BuildScene("Run");
            Loop.Run(seconds);
        }

        public static void JoinRoom()
        {
            PhotonNetwork.NickName = "Host";
            PhotonNetwork.CreateRoom("chaos");
        }

        // As the loader does: a manager object, kept across scenes, gets the plug-in component.
        public static Plugin LoadPlugin()
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<Plugin>();
        }

        // Host and Sam stand together, Alex some 60 m off; the campfires are far up the slope.
        public static MapHandler BuildScene(string sceneName)
        {
            SceneManager.LoadScene(sceneName);
            MapHandler map = new GameObject("Map").AddComponent<MapHandler>();
            map.segments = new MapSegment[7];
            for (int i = 0; i < map.segments.Length; i++)
            {
                GameObject fire = Prop<Campfire>("Campfire " + i, new Vector3(0f, 0f, 300f + 400f * i)).gameObject;
                map.segments[i] = new MapSegment { segmentCampfire = fire };
            }
            Character.localCharacter = Scout("Host", null, new Vector3(0f, 0f, 0f));
            Scout("Sam", Sam, new Vector3(2f, 0f, 0f));
            Scout("Alex", Alex, new Vector3(60f, 0f, 0f));

            Character her = Prop<Character>("Scoutmaster", new Vector3(-40f, 0f, -40f));
            her.isScoutmaster = true;
            her.gameObject.AddComponent<Scoutmaster>();
            Prop<EruptionSpawner>("EruptionSpawner", new Vector3(0f, 0f, 150f)).gameObject.AddComponent<PhotonView>();
            Prop<BreakableBridge>("Vine Bridge", new Vector3(30f, 0f, 30f)).gameObject.AddComponent<PhotonView>();
            Prop<Luggage>("Luggage A", new Vector3(-20f, 0f, 20f));
            Prop<Luggage>("Luggage B", new Vector3(25f, 0f, -30f));
            Prop<EndgameFlareSpawner>("EndgameFlareSpawner", new Vector3(0f, 0f, 2700f));
            return map;
        }

        public static Character Scout(string name, Player owner, Vector3 at)
        {
            Character c = Prop<Character>(name, at);
            if (owner != null) c.photonView.TransferOwnership(owner);
            return c;
        }

        private static T Prop<T>(string name, Vector3 at) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = at;
            return go.AddComponent<T>();
        }
    }
}
