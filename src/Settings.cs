/*
 * Reads every server option for the addon from a BepInEx config file once, in the constructor, and
 * keeps the results in readonly fields, so later edits to the file are not seen by an existing
 * instance. Each Bind call registers a key with its default, description and, where given, an
 * acceptable-value rule, then takes the current value. The constructor changes two results after
 * reading them: a 4-metre cell size upgrades the square pattern to a rounded one, and the
 * per-category switches are folded into one Groups flag set. Two static helpers supply the shared
 * delay binding and the per-category help texts.
 */
using BepInEx.Configuration;
namespace TooManyLagsDedicatedAddon;
sealed class Settings
{
	/// <summary>
	/// Stored only; nothing in this class acts on the master switch, so callers must check it
	/// themselves.
	/// </summary>
	internal readonly bool Enabled;
	internal readonly bool Keep;
	internal readonly bool Directional;
	internal readonly bool IncludeOuter;
	internal readonly bool RespectFireOwnership;
	internal readonly bool StaticGrid;
	internal readonly bool MobConeServerWhenMultiple;
	internal readonly bool MobAttackForecast;
	internal readonly bool MobOwnershipTest;
	/// <summary>
	/// Metres per grid cell; the entry's value list admits only 4, 6.4, 8 or 16.
	/// </summary>
	internal readonly float CellSize;
	internal readonly float CheckInterval;
	/// <summary>
	/// InnerDelay, ForwardDelay, OuterDelay, FullDelay and OverlapHold all come from Delay, so each
	/// lies between 0 and 30 seconds.
	/// </summary>
	internal readonly float InnerDelay;
	internal readonly float ForwardDelay;
	internal readonly float OuterDelay;
	internal readonly float FullDelay;
	internal readonly float OverlapHold;
	internal readonly float GraceMultiplier;
	internal readonly float MinimumGrace;
	internal readonly float FastMovementSpeed;
	internal readonly float RefillHold;
	internal readonly float MobConeRange;
	internal readonly float BossMobConeRange;
	internal readonly float MobTestInterval;
	/// <summary>
	/// Milliseconds, bound with a range of 0 to 5000; 0 is a valid setting rather than a missing
	/// value.
	/// </summary>
	internal readonly int AdaptivePing;
	/// <summary>
	/// Can differ from the value stored in the config file, because the constructor may replace
	/// Square3x3 for 4-metre cells.
	/// </summary>
	internal readonly GridCoveragePattern Pattern;
	/// <summary>
	/// Bitwise union of the enabled object categories; it is Groups.None when every category switch
	/// is false.
	/// </summary>
	internal readonly Groups Groups;
	/// <summary>
	/// Each Bind returns the entry for its section and key, creating it with the default shown when
	/// the file lacks it, so the order of steps here only matters for the pattern check, which must
	/// follow both CellSize and Pattern.
	/// </summary>
	internal Settings(ConfigFile config)
	{
		// "00 - General" and "00 - Simulation Settings" are separate sections despite the shared
		// prefix, so Enabled and UseGridForStaticBuildings appear under different headings.
		Enabled=config.Bind("00 - General","Enabled",true,"Server only. Restart required. Enable this experimental addon; Dedicated Simulation must be active. Public chests, boats and idle carts use guarded grid ownership and native inventory opening. Editing and unsupported custom actions stay native.").Value;
		StaticGrid=config.Bind("00 - Simulation Settings","UseGridForStaticBuildings",false,"Server only. Restart required. False keeps enabled eligible static building pieces on the server. True lets the normal grid share them with nearby players. Server-owned buildings can increase server CPU load. Does not add PUP collision support.").Value;
		Keep=config.Bind("01 - Grid","KeepOwnershipOnCellExit",false,"Server only. Restart required. False returns managed objects outside player fields to server simulation. True retains vacated ownership. Nearby pickup owners/requesters stay protected; live fish retain native pickup priority. Native region releases remain unchanged. Both modes keep the full rear grid.").Value;
		// The AcceptableValueList keeps CellSize to the four listed floats, which is what lets the
		// exact equality test on the next lines match 4f reliably.
		CellSize=config.Bind("01 - Grid","GridCellSizeMeters",4f,new ConfigDescription("Server only. Restart required. Cell size in metres. Four metres requires a rounded pattern.",new AcceptableValueList<float>(4f,6.4f,8f,16f))).Value;
		Pattern=config.Bind("01 - Grid","GridCoveragePattern",GridCoveragePattern.Rounded7x7,"Server only. Restart required. Player coverage shape.").Value;
		// A 4-metre cell is never left with the square pattern: Square3x3 becomes Rounded5x5 in
		// this field while the config file still holds Square3x3. Example: CellSize 4 with
		// Square3x3 gives Rounded5x5; CellSize 6.4 with Square3x3 keeps Square3x3; CellSize 4 with
		// Rounded7x7 is unchanged.
		if(CellSize==4f&&Pattern==GridCoveragePattern.Square3x3) Pattern=GridCoveragePattern.Rounded5x5;
		// Range 0.05 to 5 seconds; BepInEx clamps an out-of-range value into this range before it
		// is read.
		CheckInterval=config.Bind("01 - Grid","MovementRotationCheckIntervalSeconds",.1f,new ConfigDescription("Server only. Restart required. Check character cell and direction. Unchanged coverage creates no field/object updates. No camera data is available from vanilla clients.",new AcceptableValueRange<float>(.05f,5f))).Value;
		AdaptivePing=config.Bind("01 - Grid","LargeGridPingThresholdMs",200,new ConfigDescription("Server only. Restart required. Directional mode: expand poor-connection coverage to four red rows (3/5/5/3 cells) plus three orange cells. Ping is cached for one second. Shrinks below 75% of this threshold to avoid jitter; unknown ping retains current size. Zero disables automatic expansion.",new AcceptableValueRange<int>(0,5000))).Value;
		Directional=config.Bind("02 - Direction and Delays","DirectionalGridMode",true,"Server only. Restart required. Use character direction for the forward row. The inner 3x3 includes rear cells. False uses the full selected pattern with one uniform timer.").Value;
		IncludeOuter=config.Bind("02 - Direction and Delays","EnableOuterCells",false,"Server only. Restart required. Include yellow outer cells in directional mode. False keeps only the red 3x3 and, with rounded patterns, the orange forward row. Does not affect full-grid mode.").Value;
		// Range 0 to 30 m/s, so 0 passes validation and per its description switches the speed
		// override off instead of meaning an instant threshold.
		FastMovementSpeed=config.Bind("02 - Direction and Delays","FastMovementThresholdMetersPerSecond",4f,new ConfigDescription("Server only. Restart required. Horizontal native player speed at which orange cells use 0 seconds. Returns to the configured orange delay below 75% of this speed (default: below 3 m/s), preventing threshold jitter. Zero disables the speed override. No extra network messages.",new AcceptableValueRange<float>(0f,30f))).Value;
		// The four tier delays share one helper, so only the key, default and specific text
		// differ; all land in section 02 with the 0 to 30 second range.
		InnerDelay=Delay(config,"InnerTransitionDelaySeconds",0f,"Red: the inner 3x3, including rear cells.");
		ForwardDelay=Delay(config,"ForwardTransitionDelaySeconds",.2f,"Orange: one extra forward row with rounded grids. Fast movement can override this delay to 0.");
		OuterDelay=Delay(config,"OuterTransitionDelaySeconds",3f,"Yellow cells when enabled; also the grid retirement delay after a cell becomes empty.");
		FullDelay=Delay(config,"TransitionDelaySeconds",2f,"Used only with the full grid.");
		// Reusing Delay puts this hold in section 02 with the other delays, not in the handoff
		// protection section 03 below.
		OverlapHold=Delay(config,"ServerOverlapCooldownSeconds",1f,"Hold after shared cells move to the server. Zero disables. Only new movement/direction requests can take them again.");
		// Multiplier from 0 to 10; MinimumGrace on the next line is a separate floor in seconds,
		// range 0 to 5.
		GraceMultiplier=config.Bind("03 - Handoff Protection","ClientToServerGracePingMultiplier",2f,new ConfigDescription("Server only. Restart required. Pending player-to-server transfers for direct-state interactions wait this many native round-trip times. Incoming source-object updates cancel that transfer. Does not delay server-to-player acquisition; cannot guarantee delivery deadlines.",new AcceptableValueRange<float>(0f,10f))).Value;
		MinimumGrace=config.Bind("03 - Handoff Protection","MinimumClientToServerGraceSeconds",.1f,new ConfigDescription("Server only. Restart required. Minimum pending-transfer window. No extra window for native Pickable completion or purely local controls. Cancelled transfers require new grid activity. Zero disables this minimum.",new AcceptableValueRange<float>(0f,5f))).Value;
		// Seconds from 0 to 10; 0 is allowed and is described as disabling the extra window.
		RefillHold=config.Bind("03 - Handoff Protection","RefillOwnershipProtectionSeconds",1f,new ConfigDescription("Server only. Restart required. Reject automatic transfers after an observed fuel, material, cooking-slot or ammo increase. Repeated observed inserts restart this window. Expiry does not replay a transfer; fresh grid activity is required. Remote local actions are visible only after native replication. Zero disables this additional window.",new AcceptableValueRange<float>(0f,10f))).Value;
		RespectFireOwnership=config.Bind("04 - Backend Compatibility","RespectBackendFireOwnership",true,"Server only. Restart required. True keeps FireControl sources outside the grid. False lets enabled, eligible refill/fireplace objects use normal grid ownership and handoff protection; FireControl will not reclaim those objects. Other fires keep their backend policy. Server-only FireControl rules cannot be fully enforced on player-owned sources.").Value;
		// Ordinary and boss cone ranges are bound separately but share the 1 to 64 metre range, so
		// neither can be 0.
		MobConeRange=config.Bind("05 - Hostile Mobs","HostileMobConeRangeMeters",8f,new ConfigDescription("Server only. Restart required. Cone distance for ordinary Hostile Mobs in overlapping player fields; bosses use BossMobConeRangeMeters. Cone width is 90 degrees (45 each side). Player selection follows the setting below; no eligible player means server ownership. Attack guards remain active; the mob's actual target is unchanged.",new AcceptableValueRange<float>(1f,64f))).Value;
		BossMobConeRange=config.Bind("05 - Hostile Mobs","BossMobConeRangeMeters",10f,new ConfigDescription("Server only. Restart required. Cone distance for creatures marked as bosses by Valheim's native IsBoss flag. Uses the same angle, player-selection rules and attack guards as ordinary Hostile Mobs.",new AcceptableValueRange<float>(1f,64f))).Value;
		MobConeServerWhenMultiple=config.Bind("05 - Hostile Mobs","ServerOwnedWhenMultiplePlayersInMobCone",true,"Server only. Restart required. In overlapping fields, use the server when more than one living, eligible player is in the mob's cone. One player gets ownership; none uses the server. False always selects the nearest eligible cone player. Existing attack guards still apply.").Value;
		MobAttackForecast=config.Bind("05 - Hostile Mobs","EnableMobAttackForecast",true,"Server only. Restart required. Experimental additional handoff veto for player-owned Hostile Mobs. Native ability signals update cooldown timestamps; subtracts 0.1 seconds plus cached round-trip latency. Ready attacks use 5 degrees extra on each side and 0.5 metres extra range. Unknown/ambiguous abilities count as ready. Geometry runs only for a pending handoff after existing attack guards; blocked predictions wait for relevant events. No duplicate AI or client mod; observations are not an atomic safety guarantee.").Value;
		// Bound even when the test is off; MobTestInterval is likewise always read, with a 0.1 to
		// 10 second range.
		MobOwnershipTest=config.Bind("09 - Solo Mob Test","EnableMobOwnershipTest",false,"Server only. Restart required. Diagnostic test, not normal gameplay. With exactly one online player, selects one nearby grid-covered Hostile Mob within 20 metres and alternates requests between player and server. All normal attack/forecast/readiness guards remain active. Waits for each successful handoff before reversing. Stops on death, unload, departure, a second accepted player or after five minutes. Writes test events to the server log. Disable and restart after testing.").Value;
		MobTestInterval=config.Bind("09 - Solo Mob Test","MobOwnershipTestIntervalSeconds",1f,new ConfigDescription("Server only. Restart required. Minimum pause after a successful test handoff before requesting the opposite owner. Blocked requests wait for normal safeguards, without reversing or repeatedly issuing new requests. Only used when EnableMobOwnershipTest=true.",new AcceptableValueRange<float>(.1f,10f))).Value;
		// Starts from None and ORs in each category whose switch reads true; every switch defaults
		// to true, so a fresh file enables all twenty categories. The key is the member's ToString
		// name, so renaming a Groups member creates a new key and leaves the old one unread.
		Groups=Groups.None;foreach(Groups g in new[]{Groups.Doors,Groups.Seats,Groups.Beds,Groups.Workstations,Groups.Wards,Groups.Pickables,Groups.Collectors,Groups.Feasts,Groups.MapTables,Groups.RefillStations,Groups.ArcheryTargets,Groups.LocalMarkers,Groups.TamedAnimals,Groups.LooseItems,Groups.Fish,Groups.StaticBuildings,Groups.Containers,Groups.Ships,Groups.Carts,Groups.HostileMobs})
			if(config.Bind("10 - Object Categories",g.ToString(),true,Description(g)).Value)Groups|=g;
	}
	/// <summary>
	/// Picks the category's help text through a chain of conditionals: eight categories have their
	/// own text, Seats, Workstations and LocalMarkers share one, and the other nine fall through to
	/// the generic line. A member added to the loop without its own branch here gets that generic
	/// text.
	/// </summary>
	static string Description(Groups group)=>group==Groups.Containers?"Grid-manage public stationary chests. Nearby players acquire them automatically; shared or vacated fields use the server. Taking an available player's chest uses its native open-inventory check. Boat/cart cargo uses its own category; private chests, graves, incinerators and custom inventory controls stay native.":group==Groups.Ships?"Grid-manage native boats at their helm position. A sole nearby player owns the boat; overlapping fields use the server, including while steering. Open cargo blocks handoffs, even outside helm coverage. Blocked overlaps retry on the existing two-second boat timer; settled boats do not query cargo again. Unsupported/custom boats keep native handling.":group==Groups.Carts?"Grid-manage idle native carts. Native cargo and pulling checks block handoffs, including outside player fields. Remote hitch requests keep priority until observed attachment, native refusal or departure. Detaching resumes the grid; no extra cart polling timer. Unsupported carts keep native handling.":group==Groups.TamedAnimals?"Grid-manage idle tamed animals. Riding, following, combat and transported animals keep native ownership. Wild creatures use the separate HostileMobs category; friendly magic summons stay excluded.":group==Groups.HostileMobs?"Experimental grid ownership for untamed native MonsterAI/Humanoid creatures. Solo fields use that player; overlaps use the forward-cone rules in section 05. Transfers wait for attack completion. Remote attack observation is delayed and is not an atomic client acknowledgement. Friendly player summons and custom AI retain native handling.":group==Groups.LooseItems?"Grid-manage eligible loose drops. Client owners and native pickup requesters keep priority while their grid footprints cover the item. Leaving releases failed pickup protection; exit retention and native handoff safeguards still apply.":group==Groups.Fish?"Delegate eligible server-owned fish to nearby players. Native ownership, pickup grants and fishing retain priority until unload.":group==Groups.StaticBuildings?"Manage eligible stationary, noninteractive Piece/WearNTear buildings. Server-owned by default; UseGridForStaticBuildings enables sharing.":group is Groups.Seats or Groups.Workstations or Groups.LocalMarkers?"Keep these purely local controls outside the grid, with a server default. Native player-local use remains unchanged.":"Manage this native interaction group. See shared safeguards under Enabled.";
	/// <summary>
	/// Binds one delay in section 02 with a 0 to 30 second range and prefixes the shared
	/// server-only, restart and zero-allowed note to the given description.
	/// </summary>
	static float Delay(ConfigFile config,string key,float value,string description)=>config.Bind("02 - Direction and Delays",key,value,new ConfigDescription("Server only. Restart required. Seconds; 0 allowed. "+description,new AcceptableValueRange<float>(0,30))).Value;
}
