// Stand-in for the Dedicated Simulation fork (Valheim_Serverside), the plug-in that makes the
// server simulate the world: the server takes objects near players, keeps boats nobody steers,
// hands the helm to its steerer and reclaims fire sources. Only the parts the add-on binds to.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Valheim_Serverside
{
    [BepInPlugin("MVP.Valheim_Serverside_Simulations", "Valheim_Serverside", "1.0.0")]
    public class ServersidePlugin : BaseUnityPlugin
    {
        static bool installed;
        Harmony harmony;

        void Awake()
        {
            harmony = new Harmony("MVP.Valheim_Serverside_Simulations");
            harmony.PatchAll(typeof(ServersidePlugin).Assembly);
            installed = true;
            Logger.LogInfo("Server-side simulation active.");
        }

        void OnDestroy()
        {
            installed = false;
            harmony.UnpatchSelf();
        }
    }
}

namespace Valheim_Serverside.Features
{
    public static class Core
    {
        /// <summary>The server takes unowned objects near a peer, and those whose owner is gone.</summary>
        [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
        public static class ZDOMan_ReleaseNearbyZDOS_Patch
        {
            public static bool Prefix(ZDOMan __instance, Vector3 refPosition, long uid)
            {
                long server = ZDOMan.GetSessionID();
                foreach (ZDO zdo in __instance.GetZDOsInArea(refPosition))
                {
                    if (!zdo.Persistent || zdo.GetOwner() == server) continue;
                    if (!zdo.HasOwner()) zdo.SetOwner(server);
                    else if (!ZNet.instance.IsConnected(zdo.GetOwner())) zdo.SetOwner(server);
                }
                return false;
            }
        }

        /// <summary>A boat belongs to its steerer while one holds the helm, else to the server.</summary>
        [HarmonyPatch(typeof(Ship), "UpdateOwner")]
        public static class Ship_UpdateOwner_Patch
        {
            public static bool Prefix(ref Ship __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return false;
                ZDO zdo = view.GetZDO();
                long user = zdo.GetLong(ZDOVars.s_user);
                zdo.SetOwner(user != 0L && ZNet.instance.IsConnected(user) ? user : ZDOMan.GetSessionID());
                return false;
            }
        }

        /// <summary>A granted helm reply makes the steering player the boat's owner.</summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
        public static class ZRoutedRpc_RouteRPC_Patch
        {
            static readonly int reply = "RequestRespons".GetStableHashCode();

            public static void Prefix(ZRoutedRpc.RoutedRPCData rpcData)
            {
                if (rpcData.m_methodHash != reply) return;
                ZDO zdo = ZDOMan.instance.GetZDO(rpcData.m_targetZDO);
                GameObject prefab = zdo == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (!prefab || !prefab.GetComponent<Ship>()) return;
                if (new ZPackage(rpcData.m_parameters.GetArray()).ReadBool()) zdo.SetOwner(rpcData.m_targetPeerID);
            }
        }
    }

    public static class FireControl
    {
        /// <summary>Fuel burners are fire sources; fire is set for one that burns without fuel.</summary>
        public static bool IsSource(int prefab, out bool fire)
        {
            fire = false;
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (!found) return false;
            Fireplace fireplace = found.GetComponent<Fireplace>();
            if (fireplace)
            {
                fire = fireplace.m_infiniteFuel;
                return true;
            }
            return found.GetComponent<Smelter>() || found.GetComponent<CookingStation>();
        }

        /// <summary>Every fire source a player owns goes back to the server.</summary>
        public static void TakeOver()
        {
            if (ZDOMan.instance == null) return;
            long server = ZDOMan.GetSessionID();
            foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            {
                if (zdo.GetOwner() == 0L || zdo.GetOwner() == server || !IsSource(zdo.GetPrefab(), out bool fire)) continue;
                zdo.SetOwner(server);
            }
        }

        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
        public static class ZDO_SetOwnerInternal_Patch
        {
            static bool busy;

            static void Postfix(long uid)
            {
                if (busy || uid == 0L || uid == ZDOMan.GetSessionID()) return;
                busy = true;
                try { TakeOver(); }
                finally { busy = false; }
            }
        }
    }
}
