/*
 * Reflection and Harmony glue around native ships and networking: stamping a ship's private
 * water-impact time, reporting ZDO rotation changes to the running plugin, and reading a peer's
 * ping from Steam or generic sockets, plus small enums and a state struct. Reflection targets are
 * resolved once into static fields. A missing Steam field only disables the Steam path, while a
 * changed ship field makes Validate throw.
 */
using System;using System.Reflection;using HarmonyLib;using UnityEngine;
namespace TooManyLagsDedicatedAddon;
static class ShipOwnership
{
	internal static void Validate()
	{
		// Requires an instance float field; Prepare relies on this check having passed.
		if(impact==null||impact.FieldType!=typeof(float)||impact.IsStatic)
			throw new NotSupportedException("Native ship water-impact protection changed.");
	}
	internal static void Prepare(Ship ship)=>impact.SetValue(ship,Time.time);
	static readonly FieldInfo impact=AccessTools.Field(typeof(Ship),"m_lastWaterImpactTime");
}
[HarmonyPatch(typeof(ZDO),"SetRotation",new Type[]{typeof(Quaternion)})]
static class ShipRotationChanged
{
	// Native ZDO equality defines the boat turn threshold; do not add a mod-side angle constant.
	[HarmonyPrefix]static void Prefix(ZDO __instance,out Quaternion? __state)=>__state=Plugin.Current!=null&&Plugin.Current.WatchesForecastTurn(__instance)?__instance.GetRotation():(Quaternion?)null;
	// Always reports the rotation call, then signals a forecast turn only when the prefix captured
	// a prior rotation that differs from the new one; exceptions go to Plugin.Fault instead of the
	// game's caller.
	[HarmonyPostfix]static void Postfix(ZDO __instance,Quaternion? __state)
	{
		try
		{
			if(Plugin.Current==null)return;
			Plugin.Current.ShipRotated(__instance);
			if(__state!=null&&!__state.Value.Equals(__instance.GetRotation()))Plugin.Current.ForecastMobTurned(__instance);
		}catch(Exception e){Plugin.Fault(e);}
	}
}
static class SocketLatency
{
	static readonly Func<ZSteamSocket,Steamworks.HSteamNetConnection>? steamConnection=BindConnection();
	internal static bool HasSteamReader=>steamConnection!=null;
	/// <summary>
	/// Ping in milliseconds, never negative; 0 also stands for any failed or unavailable read.
	/// </summary>
	internal static int Read(ISocket? socket)
	{
		if(socket is ZSteamSocket steam)
		{
			if(steamConnection==null)return 0;
			Steamworks.HSteamNetConnection conn=steamConnection(steam);
			if(conn==Steamworks.HSteamNetConnection.Invalid)return 0;
			Steamworks.SteamNetConnectionRealTimeStatus_t realtime=default;
			Steamworks.SteamNetConnectionRealTimeLaneStatus_t ignoreLanes=default;
			return Steamworks.SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(conn,ref realtime,0,ref ignoreLanes)==Steamworks.EResult.k_EResultOK?Math.Max(0,realtime.m_nPing):0;
		}
		socket!.GetConnectionQuality(out float localQuality,out float remoteQuality,out int ping,out float outRate,out float inRate);
		return Math.Max(0,ping);
	}
	static Func<ZSteamSocket,Steamworks.HSteamNetConnection>? BindConnection()
	{
		try
		{
			var field=typeof(ZSteamSocket).GetField("m_con",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
			if(field==null||field.FieldType!=typeof(Steamworks.HSteamNetConnection))return null;
			// Emits a small method that loads m_con directly; skipVisibility lets it read the
			// non-public field, and any failure leaves the Steam path disabled.
			var method=new System.Reflection.Emit.DynamicMethod("TooManyLagsServerSteamConnection",typeof(Steamworks.HSteamNetConnection),new[]{typeof(ZSteamSocket)},typeof(SocketLatency).Module,true);
			var il=method.GetILGenerator();
			il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
			il.Emit(System.Reflection.Emit.OpCodes.Ldfld,field);
			il.Emit(System.Reflection.Emit.OpCodes.Ret);
			return (Func<ZSteamSocket,Steamworks.HSteamNetConnection>)method.CreateDelegate(typeof(Func<ZSteamSocket,Steamworks.HSteamNetConnection>));
		}
		catch(Exception){return null;}
	}
}
enum FieldTier:byte{Outer,Inner,Forward,ImmediateForward}
enum ApplyResult{Done,Pending,Dropped}
struct ForecastReceiveState
{
	internal bool Tracked;
	internal bool TrackRotation;
	internal Quaternion Rotation;
	internal bool Living;
	internal bool Tamed;
	internal bool Aggravated;
}
enum GridCoveragePattern{Square3x3=0,Rounded5x5=1,Rounded7x7=2}
/// <summary>
/// Each member is a distinct bit, so Settings can OR the enabled categories into one value.
/// </summary>
[Flags]enum Groups{None=0,Doors=1,Seats=2,Beds=4,Workstations=8,Wards=16,Pickables=32,Collectors=64,Feasts=128,MapTables=256,RefillStations=512,ArcheryTargets=1024,LocalMarkers=2048,TamedAnimals=4096,LooseItems=8192,Fish=16384,StaticBuildings=32768,Containers=65536,Ships=131072,Carts=262144,HostileMobs=524288}
