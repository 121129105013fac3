// The host: does the dedicated server's part around the add-on. It boots the stand-in server,
// loads the Dedicated Simulation fork and the add-on through the stand-in chainloader, and runs
// scenario commands, one a line (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;
using Valheim_Serverside;

namespace Example
{
    public sealed class ServerHost : IDisposable
    {
        public const float FrameSeconds = .02f;
        readonly Dictionary<string, ZDOID> named = new Dictionary<string, ZDOID>();
        readonly Dictionary<long, PlayerClient> clients = new Dictionary<long, PlayerClient>();
        GameObject server;

        /// <summary>Boots the server in root (its BepInEx folder holds the config), with or without the fork.</summary>
        public ServerHost(string root = ".", bool fork = true)
        {
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            server = new GameObject("_NetworkingServer");
            server.AddComponent<ZNet>();
            server.AddComponent<ZNetScene>();
            server.AddComponent<Terminal>();
            Engine.Start(server);
            PlayerClient.Names = id => named.FirstOrDefault(pair => pair.Value == id).Key ?? id.ToString();
            if (fork) Chainloader.Load(typeof(ServersidePlugin));
            Chainloader.Load(typeof(TooManyLagsDedicatedAddon.Plugin));
        }

        public long Server => ZDOMan.GetSessionID();
        /// <summary>A named object, or the character of the player whose uid is given.</summary>
        public ZDO Object(string name) => ZDOMan.instance.GetZDO(named.TryGetValue(name, out ZDOID id) ? id : clients[Uid(name)].Character);
        public long Owner(string name) => Object(name).GetOwner();

        /// <summary>Runs one scenario line; a line the host does not know goes to the server console.</summary>
        public void Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            switch (words[0])
            {
                case "join": Join(Uid(words[1]), Point(words[2], words[3]), Yaw(words, 4), words.Length > 5 ? int.Parse(words[5]) : 50); break;
                case "move": clients[Uid(words[1])].Move(Point(words[2], words[3]), Yaw(words, 4)); break;
                case "leave": Leave(Uid(words[1])); break;
                case "spawn": Spawn(words[1], words[2], Point(words[3], words[4]), words.Length > 5 ? Uid(words[5]) : 0L); break;
                case "set": Set(words[1], words[2], Value(words[3], words.Length > 4 ? words[4] : "")); break;
                case "place": Place(words[1], Point(words[2], words[3]), Yaw(words, 4)); break;
                case "rpc": Rpc(Uid(words[1]), Uid(words[2]), words[3], words[4], words.Skip(5).Select(Argument).ToArray()); break;
                case "call": Call(words[1], words[2], words.Skip(3).ToArray()); break;
                case "wait": Wait(Number(words[1])); break;
                case "owners": Console.WriteLine("owners: " + string.Join(" ", named.Keys.Select(name => name + "=" + Who(Owner(name))))); break;
                default: server.GetComponent<Terminal>().TryRunCommand(line); break;
            }
        }

        public void Join(long uid, Vector3 position, float? yaw = null, int pingMs = 50)
        {
            ISocket socket = new ZSteamSocket(SteamGameServerNetworkingSockets.Accept(pingMs));
            ZNetPeer peer = new ZNetPeer(socket, new ZRpc(socket), uid) { m_refPos = position };
            clients[uid] = new PlayerClient(uid, peer.m_rpc);
            ZNet.instance.AddPeer(peer);
            clients[uid].Spawn(position, yaw ?? 0f);
        }

        public void Leave(long uid)
        {
            ZNet.instance.Disconnect(ZNet.instance.GetPeer(uid));
            clients.Remove(uid);
        }

        public void Spawn(string name, string prefab, Vector3 position, long owner = 0L)
        {
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            if (!template) throw new ArgumentException("Unknown prefab " + prefab);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            zdo.Persistent = template.GetComponent<ZNetView>().m_persistent;
            if (owner != 0L) zdo.SetOwner(owner);
            named[name] = zdo.m_uid;
        }

        /// <summary>The object's owner writes: a player through its client's ZDO data, the server directly.</summary>
        public void Set(string name, string key, object value)
        {
            ZDO zdo = Object(name);
            int hash = ZDOVars.Key(key);
            if (clients.TryGetValue(zdo.GetOwner(), out PlayerClient client)) client.Write(zdo.m_uid, hash, value);
            else PlayerClient.SetValue(zdo, hash, value);
        }

        public void Place(string name, Vector3 position, float? yaw = null)
        {
            ZDO zdo = Object(name);
            if (clients.TryGetValue(zdo.GetOwner(), out PlayerClient client)) { client.Place(zdo.m_uid, position, yaw); return; }
            zdo.SetPosition(position);
            if (yaw.HasValue) zdo.SetRotation(Quaternion.Euler(0f, yaw.Value, 0f));
        }

        /// <summary>A routed RPC for an object from a player or the server to a peer (0: everybody).</summary>
        public void Rpc(long from, long to, string name, string method, params object[] arguments)
        {
            if (from == Server) ZRoutedRpc.instance.InvokeRoutedRPC(to, named[name], method, arguments);
            else clients[from].Route(to, named[name], method, arguments);
        }

        /// <summary>The game calls Component.Method on the server's instance of the object.</summary>
        public object Call(string name, string target, params string[] arguments)
        {
            ZNetView view = ZNetScene.instance.FindInstance(Object(name));
            string[] parts = target.Split('.');
            Component component = view.GetComponentsInChildren<Component>(true).First(item => item.GetType().Name == parts[0]);
            MethodInfo method = component.GetType().GetMethod(parts[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object[] values = method.GetParameters().Select((parameter, index) =>
                Convert.ChangeType(arguments[index], parameter.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            return method.Invoke(component, values);
        }

        /// <summary>The server runs frames for that many seconds.</summary>
        public void Wait(float seconds)
        {
            for (float left = seconds; left > FrameSeconds / 2; left -= FrameSeconds) Engine.Frame(FrameSeconds);
        }

        public string Who(long uid) => uid == Server ? "server" : uid == 0L ? "none" : uid.ToString();

        /// <summary>Stops the server: plug-ins unload (their patches go) and every object is destroyed.</summary>
        public void Dispose()
        {
            Chainloader.Unload();
            ZNet.instance.Shutdown();
            foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs()) ZDOMan.instance.DestroyZDO(zdo);
            Engine.Frame(0f);
            UnityEngine.Object.Destroy(server);
        }

        long Uid(string word) => word == "server" ? Server : long.Parse(word);
        static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
        static Vector3 Point(string x, string z) => new Vector3(Number(x), 0f, Number(z));
        static Vector3 Vec3(string[] parts) => new Vector3(Number(parts[0]), Number(parts[1]), Number(parts[2]));
        static float? Yaw(string[] words, int index) => words.Length > index ? Number(words[index]) : null;

        static object Value(string type, string text) => type switch
        {
            "int" => int.Parse(text),
            "long" => long.Parse(text),
            "float" => Number(text),
            "bool" => bool.Parse(text),
            "vec3" => Vec3(text.Split(',')),
            _ => text
        };

        /// <summary>An RPC argument by its look: true/false, a whole number (long), a number (float) or text.</summary>
        static object Argument(string text) =>
            bool.TryParse(text, out bool flag) ? flag
            : long.TryParse(text, out long whole) ? whole
            : float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number
            : (object)text;
    }
}
