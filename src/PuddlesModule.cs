/*
 * Fills terrain pits with puddle water while it rains. Each Tick resolves the quality profile,
 * advances the single shared water level, and either hides the surface or searches for pits and
 * draws them. Search runs at most one background pit scan at a time over a captured terrain
 * snapshot. A scan is started only when the snapshot version or the config version differs from
 * those of the last finished scan. Finish then runs on the ticking thread, filters the raw pits by
 * rules, biome and roof cover, rebuilds the mesh and publishes diagnostics. Enable must come
 * before Tick, since it creates the surface that Disable destroys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>
    /// Rain fills terrain pits with a water surface, which dries again once the rain stops. The pit
    /// search runs on a worker; pits under a roof or in an excluded biome stay dry.
    /// </summary>
    internal sealed class PuddlesModule : IWeatherModule
    {
        private const string ShaderName = "WeatherOverhaul/Puddle";
        /// <summary>
        /// Passed both to the pit search and to the biome lookup.
        /// </summary>
        private const float CellThreshold = 0.02f;
        /// <summary>
        /// The roof probe starts this many metres above a pit's bottom.
        /// </summary>
        private const float RoofProbeLift = 0.3f;

        private readonly PuddlesConfig _cfg;
        private readonly TerrainGrid _terrain;
        private readonly ShaderLibrary _shaders;
        private readonly ILog _log;

        private PuddleSurface _surface;
        private readonly WaterLevel _water = new WaterLevel();

        private HardwareTier _tier;
        private PuddleQuality _quality;

        private Task<List<Pit>> _task;
        /// <summary>
        /// Versions the running scan was started with; Finish copies them into the done pair.
        /// </summary>
        private int _taskSnapshot = -1;
        private int _taskConfig = -1;
        /// <summary>
        /// Versions of the last finished scan, failed or not. -1 matches no real version, so the
        /// first snapshot always scans.
        /// </summary>
        private int _doneSnapshot = -1;
        private int _doneConfig = -1;
        /// <summary>
        /// Config version for which the swapped-area warning was last logged, so it appears once
        /// per settings change.
        /// </summary>
        private int _warnedAreas = -1;

        public string[] ShadersRequired { get; } = { ShaderName };

        public PuddlesModule(PuddlesConfig cfg, TerrainGrid terrain, ShaderLibrary shaders, ILog log)
        {
            _cfg = cfg;
            _terrain = terrain;
            _shaders = shaders;
            _log = log;
        }

        public string Name => "Puddles";
        public bool ConfigEnabled => _cfg.Enabled.Value;
        public OwnershipFlags Owns => OwnershipFlags.WetSurfaces;

        public void Enable()
        {
            // The water restarts empty, and the done versions are forgotten so the next Tick
            // rescans even an unchanged snapshot.
            _surface = new PuddleSurface(_shaders.Find(ShaderName), _log);
            _water.Reset();
            _task = null;
            _doneSnapshot = _doneConfig = -1;
        }

        public void Disable()
        {
            _surface?.Destroy();
            _surface = null;
            // Observe a scan still running, so a late failure does not go unobserved.
            _task?.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            _task = null;
            WeatherDiagnostics.PuddleCount = 0;
            // Diagnostics are emptied so they do not report puddles from a disabled module.
            WeatherDiagnostics.Puddles = new Vector4[0];
        }

        public void ApplyProfile(HardwareTier tier)
        {
            _tier = tier;
        }

        public void Tick(in WeatherState s)
        {
            // The resolved profile: the tier's numbers, then the pin.
            _quality = PuddleProfile.With(PuddleProfile.For(_tier), _cfg.ReflectionSteps.Value);
            _terrain.RequestWindowHalf(_quality.WindowHalf);
            WeatherDiagnostics.ReflectionStepsInUse = _quality.ReflectionSteps;
            WeatherDiagnostics.WindowHalfInUse = _quality.WindowHalf;
            // Rain counts only from 0.5 up; at 0.4 the pits dry.
            var raining = s.Rain >= 0.5f;
            var over = WeatherDiagnostics.PuddleFillOverride;
            // The override wins. Without one, a forced state freezes the level, because neither
            // Force nor Step runs.
            if (over.HasValue)
                _water.Force(over.Value);
            else if (!s.Forced)
                _water.Step(raining, Time.deltaTime, _cfg.FillSeconds.Value, _cfg.DrySeconds.Value);

            if (!s.HasPlayer)
            {
                _surface.Hide();
                return;
            }
            // Dry and not raining: nothing to draw, nothing to search.
            if (_water.Level <= 0f && !raining && !over.HasValue)
            {
                _surface.Hide();
                return;
            }
            // The terrain asks for its old geometry to go: show an empty set until the next scan lands.
            if (_terrain.HideRequested)
                _surface.Apply(PuddleMeshBuilder.Build(new List<Pit>()));
            Search();
            _surface.Frame(_water.Level, s.Rain, _cfg, _quality);
        }

        private void Search()
        {
            _terrain.Demand();

            // Finish runs here on the ticking thread, not on the worker, so it can use the surface
            // and the game's world queries.
            if (_task != null && _task.IsCompleted)
            {
                Finish();
                _task = null;
            }

            var snap = _terrain.Snapshot;
            // Only one scan at a time. The snapshot is captured in a local, so the worker keeps
            // using it even if the terrain publishes a newer one.
            if (_task != null || snap == null) return;
            // Example: the last scan finished with snapshot 7 and config 3. If config moves to 4,
            // a rescan starts; if neither number moved, nothing starts.
            if (snap.Version == _doneSnapshot && _cfg.Version == _doneConfig) return;

            // Recorded at start, so Finish marks the versions the result was computed from, even
            // if newer ones arrived meanwhile.
            _taskSnapshot = snap.Version;
            _taskConfig = _cfg.Version;
            _task = Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                var pits = PitGrid.Find(snap.Heights, snap.N, snap.Step, snap.OriginX, snap.OriginZ, CellThreshold);
                // Written from the worker thread.
                WeatherDiagnostics.LastScanWorkerMs = (float)sw.Elapsed.TotalMilliseconds;
                return pits;
            });
        }

        private void Finish()
        {
            // Marked done even on failure, so a failed scan is not retried until the snapshot or
            // the config changes.
            _doneSnapshot = _taskSnapshot;
            _doneConfig = _taskConfig;

            if (_task.IsFaulted)
            {
                _log.Error("[puddles] pit search failed: " + _task.Exception?.GetBaseException().Message);
                return;
            }

            // Area bounds in either order: take them the other way round.
            var minArea = _cfg.MinArea.Value;
            var maxArea = _cfg.MaxArea.Value;
            // Example: MinArea 80 and MaxArea 20 become the range 20 to 80, with one warning per
            // config version.
            if (minArea > maxArea)
            {
                if (_warnedAreas != _cfg.Version)
                {
                    _warnedAreas = _cfg.Version;
                    _log.Warn($"[puddles] MinArea {minArea} is above MaxArea {maxArea}; taken the other way round.");
                }
                (minArea, maxArea) = (maxArea, minArea);
            }

            var rules = new PitRules
            {
                MinArea = minArea,
                MaxArea = maxArea,
                MinDepth = _cfg.MinDepth.Value,
                MaxDepth = _cfg.MaxDepth.Value,
                WaterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f
            };

            var accepted = new List<Pit>();
            foreach (var raw in _task.Result)
            {
                if (!rules.Accept(raw)) continue;
                // The biome filter is skipped when WorldGenerator has no instance; the rules and
                // roof checks still apply.
                if (WorldGenerator.instance != null &&
                    ((int)WorldGenerator.instance.GetBiome(raw.BottomX, raw.BottomZ, CellThreshold, false) & _cfg.BiomeMask) != 0)
                    continue;
                // Pits under a roof stay dry.
                if (Cover.IsUnderRoof(new Vector3(raw.BottomX, raw.Bottom + RoofProbeLift, raw.BottomZ))) continue;
                // What is stored is the pit as returned by rules.Capped, not the raw pit.
                accepted.Add(rules.Capped(raw));
            }

            _surface.Apply(PuddleMeshBuilder.Build(accepted));
            WeatherDiagnostics.ScanCount++;
            WeatherDiagnostics.PuddleCount = accepted.Count;
            // One entry per accepted pit: bottom x and z in x and z, Spill in y, Area in w.
            var pts = new Vector4[accepted.Count];
            for (var i = 0; i < accepted.Count; i++)
                pts[i] = new Vector4(accepted[i].BottomX, accepted[i].Spill, accepted[i].BottomZ, accepted[i].Area);
            WeatherDiagnostics.Puddles = pts;
        }
    }
}
