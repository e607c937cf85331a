/*
 * Turns world-change events into Bounds for the precipitation module. Attach subscribes five
 * guarded handlers and Detach removes them. Terrain rebuilds call Refresh, unloading terrain and
 * rebuilt rocks call Removed, and pieces built near the camera call Added. Shelters keeps each
 * such piece's box so its removal can report the same area.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul;

// ---------------------------------------------------------------------------
// World changes that move where snow settles: rebuilt or unloaded terrain,
// rebuilt rocks, and pieces built or removed near the camera. Each handler is
// guarded; a failure is raised on the module's next tick.
// ---------------------------------------------------------------------------
internal static class PrecipitationPatches
{
    /// <summary>
    /// A square half-extent in X and Z around the camera. Example: a piece 70 units off on both
    /// axes is near, although it is about 99 units away.
    /// </summary>
    private const float Reach = 72f;
    /// <summary>
    /// Edge of the cube refreshed for a removed piece whose box was never recorded.
    /// </summary>
    private const float UnknownExtent = 16f;

    /// <summary>
    /// Boxes of pieces reported through Added, keyed by piece.
    /// </summary>
    private static readonly Dictionary<Piece, Bounds> Shelters = new();
    private static readonly List<Collider> ColliderScratch = new();
    private static readonly List<Renderer> RendererScratch = new();

    internal static PrecipitationModule Module { get; private set; }

    private static bool Near(Vector3 position)
    {
        UnityEngine.Camera camera = UnityEngine.Camera.main;
        if (!camera) return true;
        Vector3 c = camera.transform.position;
        return Mathf.Abs(position.x - c.x) < Reach && Mathf.Abs(position.z - c.z) < Reach;
    }

    public static void Attach(PrecipitationModule module)
    {
        // Detaching first stops a second Attach from subscribing each handler twice.
        Detach();
        Module = module;
        Failure.Clear();
        WorldChanges.TerrainRebuilt += OnTerrainRebuilt;
        WorldChanges.TerrainUnloading += OnTerrainUnloading;
        WorldChanges.RockRebuilding += OnRockRebuilding;
        WorldChanges.PieceAdded += OnShelterAdded;
        WorldChanges.PieceRemoving += OnShelterRemoved;
    }

    public static void Detach()
    {
        Module = null;
        WorldChanges.TerrainRebuilt -= OnTerrainRebuilt;
        WorldChanges.TerrainUnloading -= OnTerrainUnloading;
        WorldChanges.RockRebuilding -= OnRockRebuilding;
        WorldChanges.PieceAdded -= OnShelterAdded;
        WorldChanges.PieceRemoving -= OnShelterRemoved;
    }

    public static void Clear() { Shelters.Clear(); }

    internal static readonly HandlerFailure Failure = new();
    /// <summary>
    /// The guarded delegates are built once, so -= in Detach removes the same instances that +=
    /// added.
    /// </summary>
    private static readonly Action<TerrainChange> OnTerrainRebuilt = Failure.Guard<TerrainChange>(TerrainRebuilt);
    private static readonly Action<Heightmap> OnTerrainUnloading = Failure.Guard<Heightmap>(TerrainUnloading);
    private static readonly Action<MineRock5> OnRockRebuilding = Failure.Guard<MineRock5>(RockRebuilding);
    private static readonly Action<Piece> OnShelterAdded = Failure.Guard<Piece>(ShelterAdded);
    private static readonly Action<Piece> OnShelterRemoved = Failure.Guard<Piece>(ShelterRemoved);

    private static void TerrainRebuilt(TerrainChange change)
    {
        // Only changes to terrain heights trigger a refresh.
        if (Module == null || !change.Heights) return;
        MeshRenderer mesh = change.Chunk.GetComponent<MeshRenderer>();
        if (mesh) Module.Refresh(mesh.bounds);
    }

    private static void TerrainUnloading(Heightmap chunk)
    {
        if (Module == null) return;
        MeshRenderer mesh = chunk.GetComponent<MeshRenderer>();
        if (mesh) Module.Removed(mesh.bounds);
    }
    private static void RockRebuilding(MineRock5 rock)
    {
        if (Module == null) return;
        MeshRenderer mesh = rock.GetComponent<MeshRenderer>();
        if (mesh) Module.Removed(mesh.bounds);
    }

    private static void ShelterAdded(Piece piece)
    {
        if (Module == null || !Near(piece.transform.position)) return;
        // Starts as a 1-unit cube at the piece, then grows to hold its enabled solid colliders and
        // every renderer.
        Bounds box = new(piece.transform.position, Vector3.one);
        piece.GetComponentsInChildren(ColliderScratch);
        foreach (Collider c in ColliderScratch)
            if (c && !c.isTrigger && c.enabled) box.Encapsulate(c.bounds);
        piece.GetComponentsInChildren(RendererScratch);
        foreach (Renderer r in RendererScratch) box.Encapsulate(r.bounds);
        // Empties the shared lists so they hold no references to components.
        ColliderScratch.Clear();
        RendererScratch.Clear();
        Shelters[piece] = box;
        Module.Added(box);
    }

    private static void ShelterRemoved(Piece piece)
    {
        // A recorded box is dropped even without a module. An unrecorded piece near the camera
        // refreshes a 16-unit cube around itself instead.
        if (Shelters.TryGetValue(piece, out Bounds box))
        { Shelters.Remove(piece); Module?.Removed(box); }
        else if (Module != null && piece && Near(piece.transform.position))
            Module.Refresh(new Bounds(piece.transform.position, Vector3.one * UnknownExtent));
    }
}
