using System;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// Where the near terrain reaches and what it covers; TerrainLod writes these and the shafts read
/// them.
/// </summary>
internal sealed class TerrainReach
{
    private static readonly AccessTools.FieldRef<TerrainLod, float> SizeField =
        GameFields.Ref<TerrainLod, float>("m_terrainSize");
    private static readonly AccessTools.FieldRef<TerrainLod, float> StepField =
        GameFields.Ref<TerrainLod, float>("m_updateStepDistance");
    private static readonly AccessTools.FieldRef<TerrainLod, Vector3> PointField =
        GameFields.Ref<TerrainLod, Vector3>("m_lastPoint");
    private static readonly AccessTools.FieldRef<TerrainLod, int> StateField =
        GameFields.Ref<TerrainLod, int>("m_heightmapState");
    private static readonly int? Done = GameFields.EnumValue<TerrainLod>("m_heightmapState", "Done");

    private TerrainLod _lod;
    private float _nextLook;

    public bool FarLands { get; private set; }

    public void Tick()
    {
        // FarLands' land is read in the game's place when it is there.
        FarLands = FarLandsBridge.TryRead(out var flX, out var flZ, out var flSize, out var flStep, out var flError);
        // While FarLands answers, the game's lod is not read at all.
        if (FarLands)
        {
            TerrainSize = flSize; UpdateStep = flStep; CenterX = flX; CenterZ = flZ;
            return;
        }
        // The error comes back only once per mismatch or failure, so this warns once, not every
        // tick.
        if (flError != null)
            WeatherOverhaulPlugin.Log?.LogWarning(
                "FarLands' land could not be read (" + flError + "); the air fades the land at the game's distant terrain.");

        // The lod is looked for while it is missing, at most every five seconds.
        if (_lod == null && Time.unscaledTime >= _nextLook)
        {
            // A scene-wide search, limited to once every five seconds while nothing is found.
            _lod = UnityEngine.Object.FindFirstObjectByType<TerrainLod>();
            _nextLook = Time.unscaledTime + 5f;
        }

        if (_lod == null) return;

        // A field that could not be resolved leaves the previous or default value standing.
        if (SizeField != null) TerrainSize = SizeField(_lod);
        if (StepField != null) UpdateStep = StepField(_lod);

        // The centre is the game's own read point, taken once its heightmap is done.
        if (StateField != null && Done != null && StateField(_lod) != Done.Value || PointField == null)
            return;
        // Reached when the point field exists and the state is Done or cannot be read. && binds
        // before ||, so a missing point field returns on its own.
        var p = PointField(_lod);
        CenterX = p.x;
        CenterZ = p.z;
    }

    public float TerrainSize { get; private set; } = 2400f;
    public float UpdateStep { get; private set; } = 256f;

    /// <summary>
    /// These hold until the first read.
    /// </summary>
    public float CenterX { get; private set; } = 99999f;
    public float CenterZ { get; private set; } = 99999f;
}
