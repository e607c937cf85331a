using System;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// The game's own methods the rest of the mod follows changes by, hooked once here; modules subscribe to these events
/// instead of hooking the game themselves.
/// </summary>
internal static class WorldChanges
{
    static ILog _log;
    static readonly AccessTools.FieldRef<Heightmap, int> RegenRequest = GameFields.Ref<Heightmap, int>("m_regenRequest");
    /// <summary>
    /// Null when the game has no such enum value. Then every regeneration counts as a height
    /// rebuild.
    /// </summary>
    static readonly int? PaintOnly = GameFields.EnumValue<Heightmap>("m_regenRequest", "PaintOnly");

    /// A terrain chunk was regenerated: its heights (Heights true) or only its paint (Heights false).
    internal static event Action<TerrainChange> TerrainRebuilt;
    /// A terrain chunk is being destroyed.
    internal static event Action<Heightmap> TerrainUnloading;
    /// A rock's mesh is about to be rebuilt.
    internal static event Action<MineRock5> RockRebuilding;
    /// A piece has woken up in the world.
    internal static event Action<Piece> PieceAdded;
    /// A piece is being destroyed.
    internal static event Action<Piece> PieceRemoving;
    /// A networked object was added to the scene, pieces among others: a module that should speak for pieces only asks
    /// for the Piece.
    internal static event Action<ZNetView> InstanceAdded;
    /// A networked object is being destroyed.
    internal static event Action<ZNetView> InstanceRemoving;

    public static void Install(Harmony harmony, ILog log)
    {
        _log = log;
        // Additions are postfixes, so handlers see the finished object. Removals and the rock
        // rebuild are prefixes, so handlers see the object before it is gone or changed.
        Patch(harmony, AccessTools.Method(typeof(Heightmap), "Regenerate"), nameof(AfterTerrainRebuild), true);
        Patch(harmony, AccessTools.Method(typeof(Heightmap), "OnDestroy"), nameof(BeforeTerrainUnload), false);
        Patch(harmony, AccessTools.Method(typeof(MineRock5), "UpdateMesh"), nameof(BeforeRockRebuild), false);
        Patch(harmony, AccessTools.Method(typeof(Piece), "Awake"), nameof(AfterPieceAdded), true);
        Patch(harmony, AccessTools.Method(typeof(Piece), "OnDestroy"), nameof(BeforePieceRemoved), false);
        Patch(harmony, AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.AddInstance)), nameof(AfterInstanceAdded), true);
        Patch(harmony, AccessTools.Method(typeof(ZNetView), "OnDestroy"), nameof(BeforeInstanceRemoved), false);
    }

    /// <summary>
    /// Patches one game method by hand: a method that moved or changed overload is logged, and the rest of the hooks
    /// still go in.
    /// </summary>
    static void Patch(Harmony harmony, System.Reflection.MethodBase target, string hook, bool postfix)
    {
        try
        {
            // Turned into an exception so that a missing method is logged by the same catch.
            if (target == null) throw new MissingMethodException(hook);
            var method = new HarmonyMethod(typeof(WorldChanges), hook);
            if (postfix) harmony.Patch(target, postfix: method);
            else harmony.Patch(target, prefix: method);
        }
        catch (Exception e)
        {
            _log?.Warn($"[core] the game's {hook} could not be hooked ({e.GetType().Name}: {e.Message}); the snow may lag behind what it changes until its next scan.");
        }
    }

    /// A handler that threw is dropped from its event and named in the log, so the other handlers keep working.
    static void Failed(Delegate handler, Exception e)
    {
        // The cast is null for other delegate types, and removing null does nothing. Only events
        // of the handler's own type lose it, but an Action<Piece> is dropped from both piece
        // events, and an Action<ZNetView> from both instance events.
        TerrainRebuilt -= handler as Action<TerrainChange>;
        TerrainUnloading -= handler as Action<Heightmap>;
        RockRebuilding -= handler as Action<MineRock5>;
        PieceAdded -= handler as Action<Piece>;
        PieceRemoving -= handler as Action<Piece>;
        InstanceAdded -= handler as Action<ZNetView>;
        InstanceRemoving -= handler as Action<ZNetView>;
        _log?.Error($"[core] a world change handler ({handler.Method.DeclaringType?.Name}.{handler.Method.Name}) threw {e.GetType().Name}: {e.Message}; it is dropped until its module is turned off and on again.");
    }

    static readonly HandlerList InstanceAddedList = new();
    static readonly HandlerList InstanceRemovingList = new();
    static readonly HandlerList PieceAddedList = new();
    static readonly HandlerList PieceRemovingList = new();

    // --- Hooks: one forwarding method per patched game method
    static void AfterTerrainRebuild(Heightmap __instance, bool __runOriginal)
    {
        // __runOriginal is false when another prefix skipped the regeneration. Distant LOD chunks
        // are left out of every terrain event.
        if (!__runOriginal || TerrainRebuilt == null || !__instance || __instance.IsDistantLod) return;
        // When the field or value cannot be read, the change is reported as heights, the case that
        // covers paint as well.
        var heights = RegenRequest == null || PaintOnly == null || RegenRequest(__instance) != PaintOnly.Value;
        SafeEvents.Raise(TerrainRebuilt, new TerrainChange(__instance, heights), Failed, null);
    }

    static void BeforeTerrainUnload(Heightmap __instance)
    {
        if (TerrainUnloading == null || !__instance || __instance.IsDistantLod) return;
        SafeEvents.Raise(TerrainUnloading, __instance, Failed, null); // One handler's failure must not cost the others theirs.
    }

    static void BeforeRockRebuild(MineRock5 __instance)
    {
        if (RockRebuilding != null && __instance) SafeEvents.Raise(RockRebuilding, __instance, Failed, null);
    }

    static void AfterPieceAdded(Piece __instance)
    {
        if (PieceAdded != null && __instance) SafeEvents.Raise(PieceAdded, __instance, Failed, PieceAddedList);
    }

    static void BeforePieceRemoved(Piece __instance)
    {
        if (PieceRemoving != null) SafeEvents.Raise(PieceRemoving, __instance, Failed, PieceRemovingList);
    }

    /// <summary>
    /// Harmony passes arguments by parameter name, so nview must keep the name of AddInstance's
    /// parameter.
    /// </summary>
    static void AfterInstanceAdded(ZNetView nview)
    {
        if (InstanceAdded != null) SafeEvents.Raise(InstanceAdded, nview, Failed, InstanceAddedList);
    }

    static void BeforeInstanceRemoved(ZNetView __instance)
    {
        if (InstanceRemoving != null) SafeEvents.Raise(InstanceRemoving, __instance, Failed, InstanceRemovingList);
    }
}
