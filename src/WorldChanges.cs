using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// One place where the game is hooked for the things the mod announces, so each
/// subsystem can ask "tell me when a piece comes into being" or "tell me when the
/// terrain has been rebuilt" without hooking the game itself. Nothing outside
/// this class patches the game, and nothing in the game is patched into changing
/// what it does.
///
/// Each announcement is delivered through SafeEvents, which catches and logs what
/// a subscriber throws so it cannot reach the game's own method. Rebuilds and
/// additions are announced after the game's method; removals and the rock's mesh
/// update are announced before it, while the old object and mesh still exist.
/// </summary>
internal static class WorldChanges {
    /// <summary>
    /// If this field cannot be found, or PaintOnly has no value, AfterTerrainRebuild reports every
    /// rebuild as reshaped.
    /// </summary>
    private static readonly AccessTools.FieldRef<Heightmap, int> RegenRequest =
        GameFields.Ref<Heightmap, int>("m_regenRequest");

    private static readonly int? PaintOnly = GameFields.EnumValue<Heightmap>("m_regenRequest", "PaintOnly");

    // Instance additions and removals are hot: they run for every ZNetView the
    // scene adds or removes. Their handler lists are built once and reused.
    private static readonly HandlerList InstanceAddedList = new HandlerList();
    private static readonly HandlerList InstanceRemovingList = new HandlerList();

    // A piece is built and broken often - every plank, every floor tile - so these
    // two are announced through the same reused-list path as the instances.
    private static readonly HandlerList PieceAddedList = new HandlerList();
    private static readonly HandlerList PieceRemovingList = new HandlerList();

    private static ILog _log;

    /// <summary>
    /// A handler that throws is removed from its event by Failed, so that subscriber stops hearing
    /// changes while the others keep going.
    /// </summary>
    internal static event Action<TerrainChange> TerrainRebuilt;
    internal static event Action<Heightmap> TerrainUnloading;
    internal static event Action<MineRock5> RockRebuilding;
    internal static event Action<Piece> PieceAdded;
    internal static event Action<Piece> PieceRemoving;
    internal static event Action<ZNetView> InstanceAdded;
    internal static event Action<ZNetView> InstanceRemoving;

    public static void Install(Harmony harmony, ILog log) {
        _log = log;
        // The last argument picks a postfix (announced after the game's method) or a prefix
        // (announced before it).
        Patch(harmony, AccessTools.Method(typeof(Heightmap), "Regenerate"), nameof(AfterTerrainRebuild), true);
        Patch(harmony, AccessTools.Method(typeof(Heightmap), "OnDestroy"), nameof(BeforeTerrainUnload), false);
        Patch(harmony, AccessTools.Method(typeof(MineRock5), "UpdateMesh"), nameof(BeforeRockRebuild), false);
        Patch(harmony, AccessTools.Method(typeof(Piece), "Awake"), nameof(AfterPieceAdded), true);
        Patch(harmony, AccessTools.Method(typeof(Piece), "OnDestroy"), nameof(BeforePieceRemoved), false);
        Patch(harmony, AccessTools.Method(typeof(ZNetScene), "AddInstance"), nameof(AfterInstanceAdded), true);
        Patch(harmony, AccessTools.Method(typeof(ZNetView), "OnDestroy"), nameof(BeforeInstanceRemoved), false);
    }

    // One patched method cannot take the others down with it: a method a game update
    // renamed is reported, and every other announcement keeps working. An
    // HarmonyMethod's declaring type and name are fixed at construction, so the hook
    // and its target are paired explicitly here.
    private static void Patch(Harmony harmony, MethodBase target, string hook, bool postfix) {
        try {
            // AccessTools returns null for a method it cannot find. Throwing here sends that case
            // through the same warning as a failed patch.
            if (target == null) throw new MissingMethodException(hook);
            HarmonyMethod patch = new HarmonyMethod(typeof(WorldChanges), hook);
            if (postfix) harmony.Patch(target, postfix: patch);
            else harmony.Patch(target, prefix: patch);
        } catch (Exception e) {
            _log?.Warn($"[core] the game's {hook} could not be hooked ({e.GetType().Name}: {e.Message}); the snow may lag behind what it changes until its next scan.");
        }
    }

    // A handler that throws is still in its subscriber's list; the next change would
    // raise it again. Remove it from whichever event holds it and say why once.
    private static void Failed(Delegate handler, Exception e) {
        // `as` gives null for any other delegate type, and removing null or an absent handler
        // leaves an event unchanged. An Action<Piece> is tried on both piece events, and an
        // Action<ZNetView> on both instance events.
        TerrainRebuilt -= handler as Action<TerrainChange>;
        TerrainUnloading -= handler as Action<Heightmap>;
        RockRebuilding -= handler as Action<MineRock5>;
        PieceAdded -= handler as Action<Piece>;
        PieceRemoving -= handler as Action<Piece>;
        InstanceAdded -= handler as Action<ZNetView>;
        InstanceRemoving -= handler as Action<ZNetView>;
        _log?.Error($"[core] a world change handler ({handler.Method.DeclaringType?.Name}.{handler.Method.Name}) threw {e.GetType().Name}: {e.Message}; it is dropped until its module is turned off and on again.");
    }

    // What the game just finished, and whether its regeneration request was more
    // than a repaint. A distant-LOD heightmap is skipped.
    private static void AfterTerrainRebuild(Heightmap __instance, bool __runOriginal) {
        if (!__runOriginal) return;                       // another patch skipped this rebuild
        // The subscriber check comes first, so no TerrainChange is built when nobody listens.
        // Unity's null test also rejects a destroyed heightmap.
        if (TerrainRebuilt is null || !__instance || __instance.IsDistantLod) return;
        // Only a request equal to PaintOnly counts as a repaint. Any other value, or a failed
        // lookup, means the shape changed.
        bool reshaped = RegenRequest is null || !PaintOnly.HasValue
            || RegenRequest(__instance) != PaintOnly.Value;
        SafeEvents.Raise(TerrainRebuilt, new TerrainChange(__instance, reshaped), Failed);
    }

    // The game is about to destroy this heightmap and its mesh: subscribers see it
    // while it still exists.
    private static void BeforeTerrainUnload(Heightmap __instance) {
        // Distant-LOD heightmaps are skipped here as they are after a rebuild, so subscribers
        // never hear of one.
        if (TerrainUnloading is null || !__instance || __instance.IsDistantLod) return;
        SafeEvents.Raise(TerrainUnloading, __instance, Failed);
    }

    // The game is about to rewrite the rock's mesh: the last moment its old one is
    // still there.
    private static void BeforeRockRebuild(MineRock5 __instance) {
        if (RockRebuilding is null || !__instance) return;
        SafeEvents.Raise(RockRebuilding, __instance, Failed);
    }

    private static void AfterPieceAdded(Piece __instance) {
        // The reused lists are passed only for the piece and instance events, which are raised for
        // every object.
        if (PieceAdded is not null && __instance) SafeEvents.Raise(PieceAdded, __instance, Failed, PieceAddedList);
    }
    private static void BeforePieceRemoved(Piece __instance) { if (PieceRemoving is not null) SafeEvents.Raise(PieceRemoving, __instance, Failed, PieceRemovingList); }
    /// <summary>
    /// Harmony binds this parameter to AddInstance's argument by its name, so renaming it breaks
    /// the binding.
    /// </summary>
    private static void AfterInstanceAdded(ZNetView nview) { if (InstanceAdded is not null) SafeEvents.Raise(InstanceAdded, nview, Failed, InstanceAddedList); }
    private static void BeforeInstanceRemoved(ZNetView __instance) { if (InstanceRemoving is not null) SafeEvents.Raise(InstanceRemoving, __instance, Failed, InstanceRemovingList); }
}
