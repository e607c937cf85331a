/*
 * Lightning flashes and the sky the fog reads. FlashPlanner keeps a pool of at most eight flashes,
 * fed from outside by Strike and Bolt and by world events that Tick collects while a storm is
 * overhead; every addition also lands in a started list that TakeStarted drains. FlashShape turns
 * a flash and a time into a brightness, which Tick uses to retire spent flashes and Brightest uses
 * to rank the burning ones. FogSky renders a hemisphere, a ring, a lit copy and air-light tables
 * through passes of one material, publishes them as shader globals, and every quarter second at
 * most reads a small mip of the hemisphere back to the CPU; Off hides all of it until the next
 * Tick.
 */
using System;
using BrateRix.Shared;
using UnityEngine;
using static System.Math;
using Random = Unity.Mathematics.Random;

namespace WeatherOverhaul
{
    /// Brightness at a reference time: each stroke jumps to its peak and falls off exponentially;
    /// every stroke after the first peaks at 0.7.
    internal static class FlashShape
    {
        /// <summary>
        /// Seconds for a stroke to fall to about 37% of its peak.
        /// </summary>
        public const float StrokeDecay = 0.07f;
        public const int MaxStrokes = 4;

        /// <summary>
        /// The last stroke starts at (strokes - 1) x Gap, and 0.35 s is five StrokeDecay, by which
        /// a stroke is under 1% of its peak; 3 strokes with a 0.1 s gap last 0.55 s.
        /// </summary>
        public static float Duration(in Flash f) => (Strokes(in f) - 1) * f.Gap + 0.35f;

        public static float Brightness(in Flash f, float now)
        {
            float age = now - f.Start;
            // The negated test also rejects a NaN age and a start still in the future.
            if (!(age >= 0f) || age > Duration(in f)) return 0f;
            float v = 0f;
            for (int i = 0; i < Strokes(in f); i++)
            {
                float since = age - i * f.Gap;
                if (since < 0f) break;
                // Strokes take the maximum rather than the sum, so overlap never exceeds Peak. Gap
                // 0.1 at age 0.12: the first stroke gives exp(-1.71) = 0.18, the second 0.7 x
                // exp(-0.29) = 0.53, so 0.53.
                v = Max(v, (float)Exp(-since / StrokeDecay) * (i == 0 ? 1f : 0.7f));
            }
            return v * f.Peak;
        }

        /// <summary>
        /// A zero or negative count still gives one stroke.
        /// </summary>
        private static int Strokes(in Flash f) => Max(1, Min(MaxStrokes, f.Strokes));
    }

    /// The in-cloud flash feed: world events near the player during a storm overhead get a flash
    /// at their position, and game strikes and reported bolts add their own on top. The field
    /// draws whatever is still burning.
    internal sealed class FlashPlanner
    {
        public const int MaxLive = 8;
        public const float SecondsPerFlash = 12f;
        public const float AroundMetres = 15000f;

        /// <summary>
        /// Static, so every planner collects from the same stream, passing its own world seed to
        /// Collect.
        /// </summary>
        internal static readonly WorldEventStream Own = new WorldEventStream(
            DayVariations.Use.CloudFlashes, 3000f, 60d, 1.17892550438441e-10);

        /// <summary>
        /// Seeded per planner and used only for game strikes' stroke count and gap.
        /// </summary>
        private readonly System.Random _random;
        private WorldTimeWindow _window;
        /// <summary>
        /// Reused buffer, cleared on each collecting Tick.
        /// </summary>
        private readonly System.Collections.Generic.List<WorldEvent> _events = new();
        private readonly System.Collections.Generic.List<Flash> _live = new();
        /// <summary>
        /// Separate from _live: a flash evicted from the pool stays here until TakeStarted moves it
        /// out.
        /// </summary>
        private readonly System.Collections.Generic.List<Flash> _started = new();

        public FlashPlanner(int seed)
        {
            _random = new System.Random(seed);
        }

        /// The pool, for the field to write out.
        public System.Collections.Generic.IReadOnlyList<Flash> Live => _live;

        public void Strike(float now, float x, float z, float cloudBase, float cloudRange)
        {
            if (float.IsNaN(now) || float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(now)) return;
            // A quarter of the way up the cloud layer, 2500 m wide, full peak, 2 to 4 strokes, gap
            // 0.06 to 0.12 s.
            Add(new Flash
            {
                X = x, Y = cloudBase + 0.25f * Max(0f, cloudRange), Z = z,
                Radius = 2500f, Peak = 1f, Start = now,
                Strokes = 2 + _random.Next(3), Gap = 0.06f + 0.06f * Unit(), Source = FlashSource.GameBolt
            });
        }

        /// A reported bolt with its own shape.
        public void Bolt(float now, float x, float y, float z, float radius, float peak,
            int strokes, float gap, FlashSource source)
        {
            if (float.IsNaN(now) || float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(now)) return;
            // Radius at least 1, peak within 0..1, 1 to 4 strokes, gap not negative.
            Add(new Flash
            {
                X = x, Y = y, Z = z,
                Radius = Max(1f, radius), Peak = Min(1f, Max(0f, peak)), Start = now,
                Strokes = Max(1, Min(4, strokes)), Gap = Max(0f, gap), Source = source
            });
        }

        /// Of what is burning right now, the brightest, brightest first, up to the shorter
        /// array's length. Returns how many were written.
        public int Brightest(float now, Flash[] flashes, float[] brightness)
        {
            int n = Min(flashes.Length, brightness.Length);
            int count = 0;
            // An insertion sort into the top n, brightest first. With n = 2 and brightnesses 0.3,
            // 0.8, 0.5 the arrays go [0.3], [0.8, 0.3], then [0.8, 0.5].
            foreach (Flash f in _live)
            {
                float b = FlashShape.Brightness(in f, now);
                if (b <= 0f) continue;
                int i = Min(count, n);
                while (i > 0 && brightness[i - 1] < b) i--;
                // i equal to n means the flash is dimmer than all n kept, so it is dropped.
                if (i < n)
                {
                    // Shifts entries right from i; when the arrays are full the last one falls
                    // off.
                    for (int j = Min(count, n - 1); j > i; j--)
                    {
                        flashes[j] = flashes[j - 1];
                        brightness[j] = brightness[j - 1];
                    }
                    flashes[i] = f;
                    brightness[i] = b;
                    if (count < n) count++;
                }
            }
            return count;
        }

        /// Moves out the flashes started since the last take.
        public void TakeStarted(System.Collections.Generic.List<Flash> into)
        {
            // Appends without clearing `into`.
            into.AddRange(_started);
            _started.Clear();
        }

        /// Retires the burnt out and, while a storm is overhead and the time window advanced,
        /// ignites a flash for each world event within AroundMetres.
        public void Tick(float now, int worldSeed, double worldNow, bool stormOverhead,
            float aroundX, float aroundZ, float cloudBase, float cloudRange)
        {
            if (float.IsNaN(now) || float.IsInfinity(now)) return;
            // Backward so RemoveAt does not skip the next entry.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                float age = now - _live[i].Start;
                Flash f = _live[i];
                if (age > FlashShape.Duration(in f)) _live.RemoveAt(i);
            }

            // Advance runs before the storm check on every Tick, so the window keeps moving in
            // calm weather too.
            if (!_window.Advance(worldNow, out double from, out double to) || !stormOverhead) return;
            _events.Clear();
            Own.Collect(worldSeed, from, to, aroundX, aroundZ, AroundMetres, _events);
            foreach (WorldEvent e in _events)
            {
                // Each event carries its own generator, so its flash shape comes from the event
                // and not from _random: 30% to 80% up the layer, radius 1500 to 3000, peak 0.4 to
                // 1, 1 to 4 strokes, gap 0.05 to 0.15 s.
                Random d = e.Draws();
                Add(new Flash
                {
                    X = e.X, Y = cloudBase + (0.3f + 0.5f * d.NextFloat()) * Max(0f, cloudRange), Z = e.Z,
                    Radius = 1500f + 1500f * d.NextFloat(), Peak = 0.4f + 0.6f * d.NextFloat(), Start = now,
                    Strokes = 1 + d.NextInt(4), Gap = 0.05f + 0.1f * d.NextFloat(), Source = FlashSource.InCloud
                });
            }
        }

        public void Reset()
        {
            // The time window and the generator are kept.
            _live.Clear(); _started.Clear();
        }

        private void Add(Flash f)
        {
            // Evicts the oldest addition once eight are live.
            if (_live.Count >= MaxLive) _live.RemoveAt(0);
            _live.Add(f);
            _started.Add(f);
        }

        private float Unit() => (float)_random.NextDouble();
    }

    /// The sky the fog reads: a hemisphere capture, a ring of elevation rows, a lit copy and the
    /// air-light tables, published as shader globals.
    internal sealed class FogSky
    {
        /// <summary>
        /// Width and height of the hemisphere and the lit copy, each with a full mip chain.
        /// </summary>
        public const int Size = 256;
        private const int Pass = 4;             // FogSky
        private const int RingPass = 6;         // FogSkyRing
        private const int AirTablePass = 9;     // AirLightTable
        private const int AirHorizonPass = 10;  // AirLightHorizon
        public const int AirTableWidth = 64;
        public const int AirTableHeight = 32;
        /// <summary>
        /// The ring texture is RingMips wide and RingRows high, point-filtered.
        /// </summary>
        public const int RingMips = 9;
        public const int RingRows = 5;          // elevation rings of the ring texture

        private static readonly int TextureId = Shader.PropertyToID("_WO_FogSky");
        private static readonly int RingId = Shader.PropertyToID("_WO_FogSkyRing");
        private static readonly int ParamsId = Shader.PropertyToID("_WO_FogSkyParams");
        private static readonly int DomeId = Shader.PropertyToID("_WO_FogSkyDome");
        private static readonly int AsSkyId = Shader.PropertyToID("_WO_FogSkyAsSky");
        private static readonly int LitId = Shader.PropertyToID("_WO_FogSkyLit");
        private static readonly int AirTableId = Shader.PropertyToID("_WO_AirTable");
        private static readonly int AirTableParamsId = Shader.PropertyToID("_WO_AirTableParams");
        private static readonly int AirHorizonId = Shader.PropertyToID("_WO_AirTableHorizon");

        private readonly Material _material;
        private readonly RenderTexture _hemisphere;
        private readonly RenderTexture _lit;
        private readonly RenderTexture _ring;
        private readonly RenderTexture _airTable;
        private readonly RenderTexture _airHorizon;
        /// <summary>
        /// Cleared by Off; every texture and params getter returns null or zero while it is false.
        /// </summary>
        private bool _drawn;
        private const float ReadInterval = 0.25f;
        /// <summary>
        /// 256 &gt;&gt; 4 gives the 16x16 mip that fills _rim's 256 entries.
        /// </summary>
        private const int RimMip = 4; // 16x16

        /// The hemisphere's 16x16 mip as last read back from the GPU; true once one has arrived
        /// since the sky was last turned off.
        public bool Rim(out Rgb[] rim)
        {
            // The array is handed out even when false, holding whatever the last readback left.
            rim = _rim;
            return _drawn && _haveRim;
        }
        private readonly Rgb[] _rim = new Rgb[(Size >> RimMip) * (Size >> RimMip)];
        private float _nextRead;
        /// <summary>
        /// Keeps a single readback request in flight.
        /// </summary>
        private bool _reading;
        private bool _haveRim;

        public Texture? Texture => _drawn ? _hemisphere : null;
        /// <summary>
        /// With the lit copy switched off, DrawSky never draws it, so the hemisphere stands in.
        /// </summary>
        public Texture? Lit => _drawn ? (WeatherDiagnostics.FogSkyLitOff ? (Texture)_hemisphere : _lit) : null;
        public Texture? Ring => _drawn ? _ring : null;
        public Texture? AirTable => _drawn ? _airTable : null;
        public Texture? AirHorizon => _drawn ? _airHorizon : null;

        /// Zero until the sky is drawn.
        public Vector4 AirTableParams => _drawn ? new Vector4(1f, 0f, 0f, 0f) : Vector4.zero;

        /// Zero until the sky is drawn.
        public Vector4 Params => _drawn
            ? new Vector4(1f, 1000f, 0.5f, 6f)
            : Vector4.zero;

        public FogSky(Shader composite)
        {
            _material = new Material(composite) { hideFlags = HideFlags.HideAndDontSave };
            _hemisphere = SkyTarget("WeatherOverhaul fog sky");
            _lit = SkyTarget("WeatherOverhaul fog sky lit");
            _ring = new RenderTexture(RingMips, RingRows, 0, RenderTextureFormat.ARGBFloat,
                RenderTextureReadWrite.Linear)
            {
                name = "WeatherOverhaul fog sky ring", useMipMap = false,
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            _ring.Create();
            // Bound from construction, before any Tick draws into it.
            Shader.SetGlobalTexture(RingId, _ring);
            // The air-light table and its 1x1 horizon partner.
            _airTable = AirTarget("WeatherOverhaul air light", AirTableWidth, AirTableHeight);
            _airHorizon = AirTarget("WeatherOverhaul air light horizon", 1, 1);
            // Starts dark so shaders read zero params until the first Tick.
            Off();
        }

        /// Draws the sky and the air-light tables, publishes them, and now and then requests the
        /// rim readback.
        public void Tick(bool dome)
        {
            // Under the freeze switch a drawn sky stops redrawing; the first Tick still draws.
            if (_drawn && WeatherDiagnostics.FogSkyFreeze) return;
            long cpu = System.Diagnostics.Stopwatch.GetTimestamp();
            _material.SetFloat(DomeId, dome ? 1f : 0f);
            KeepActiveTarget keep = KeepActiveTarget.Begin();
            try
            {
                // Runs FogSkyRepeat + 1 times; a repeat of 0 draws once.
                for (int n = WeatherDiagnostics.FogSkyRepeat; n >= 0; n--) DrawSky();
            }
            finally
            {
                keep.Dispose();
            }
            // Set before publishing, since Lit and Params return null and zero while it is false.
            _drawn = true;
            Shader.SetGlobalTexture(TextureId, _hemisphere);
            Shader.SetGlobalTexture(RingId, _ring);
            Shader.SetGlobalTexture(LitId, Lit);
            Shader.SetGlobalVector(ParamsId, Params);
            keep = KeepActiveTarget.Begin();
            try
            {
                for (int n = WeatherDiagnostics.FogSkyRepeat + WeatherDiagnostics.FogSkyAirTableRepeat; n >= 0; n--)
                    Graphics.Blit(null, _airTable, _material, AirTablePass);
                Shader.SetGlobalTexture(AirTableId, _airTable);
                Graphics.Blit(null, _airHorizon, _material, AirHorizonPass);
            }
            finally
            {
                keep.Dispose();
            }
            Shader.SetGlobalTexture(AirHorizonId, _airHorizon);
            Shader.SetGlobalVector(AirTableParamsId, AirTableParams);
            // Only when no request is pending, ReadInterval has passed on unscaled time, and the
            // platform supports async readback.
            if (!_reading && Time.unscaledTime >= _nextRead && SystemInfo.supportsAsyncGPUReadback)
            {
                _reading = true;
                _nextRead = Time.unscaledTime + ReadInterval;
                UnityEngine.Rendering.AsyncGPUReadback.Request(_hemisphere, RimMip, TextureFormat.RGBAFloat,
                    r =>
                    {
                        // Cleared first, so an errored or short readback still lets the next
                        // request go out.
                        _reading = false;
                        if (r.hasError) return;
                        var pixels = r.GetData<Color>(0);
                        // Too little data leaves the previous rim in place.
                        if (pixels.Length < _rim.Length) return;
                        for (int i = 0; i < _rim.Length; i++)
                            _rim[i] = new Rgb(pixels[i].r, pixels[i].g, pixels[i].b);
                        _haveRim = true;
                    });
            }
            float cpuMs = (System.Diagnostics.Stopwatch.GetTimestamp() - cpu) * 1000f
                / System.Diagnostics.Stopwatch.Frequency;
            // A moving average that gives each new sample 5% weight.
            WeatherDiagnostics.FogSkyCpuMs = WeatherDiagnostics.FogSkyCpuMs * 0.95f + cpuMs * 0.05f;
        }

        /// The hemisphere with its mips, then the ring, then (unless switched off) the lit copy.
        private void DrawSky()
        {
            Graphics.Blit(null, _hemisphere, _material, Pass);
            _hemisphere.GenerateMips();
            Graphics.Blit(null, _ring, _material, RingPass);
            if (WeatherDiagnostics.FogSkyLitOff) return;
            // AsSky is raised only for the lit copy and lowered again, so the next hemisphere pass
            // draws plain.
            _material.SetFloat(AsSkyId, 1f);
            Graphics.Blit(null, _lit, _material, Pass);
            _lit.GenerateMips();
            _material.SetFloat(AsSkyId, 0f);
        }

        /// Dark mode: the fog ignores the sky.
        public void Off()
        {
            // Textures stay allocated; Destroy frees them.
            _drawn = false;
            _haveRim = false;
            Shader.SetGlobalVector(ParamsId, Vector4.zero);
            Shader.SetGlobalVector(AirTableParamsId, Vector4.zero);
        }

        private static RenderTexture SkyTarget(string name)
        {
            // Mips are not generated automatically, which is why DrawSky calls GenerateMips after
            // each blit.
            var t = new RenderTexture(Size, Size, 0, RenderTextureFormat.ARGBHalf,
                RenderTextureReadWrite.Linear)
            {
                name = name,
                useMipMap = true, autoGenerateMips = false,
                wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear, hideFlags = HideFlags.HideAndDontSave
            };
            t.Create();
            return t;
        }

        private static RenderTexture AirTarget(string name, int width, int height)
        {
            var t = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf,
                RenderTextureReadWrite.Linear)
            {
                name = name, useMipMap = false,
                wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave
            };
            t.Create();
            return t;
        }

        public void Destroy()
        {
            // Zeroes the published params before freeing the textures and the material.
            Off();
            _hemisphere.Release(); UnityEngine.Object.Destroy(_hemisphere);
            _lit.Release(); UnityEngine.Object.Destroy(_lit);
            _ring.Release(); UnityEngine.Object.Destroy(_ring);
            _airTable.Release(); UnityEngine.Object.Destroy(_airTable);
            _airHorizon.Release(); UnityEngine.Object.Destroy(_airHorizon);
            UnityEngine.Object.Destroy(_material);
        }
    }
}
