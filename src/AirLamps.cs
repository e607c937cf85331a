using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    // The lamps the air pass reads: a fixed slot of vec4 struct-of-arrays, filled with the nearest
    // game lamps. Position + range, colour * intensity + game shadow slot, direction + cone cosine,
    // and fade + kept shadow slot.
    internal sealed class AirLamps
    {
        static readonly int LampsId = Shader.PropertyToID("_WO_Lamps");
        static readonly int ParamsId = Shader.PropertyToID("_WO_LampParams");
        static readonly int ShadowsId = Shader.PropertyToID("_WO_LampShadows");
        static readonly int InfoId = Shader.PropertyToID("_WO_LampShadowInfo");
        internal const int MaxLamps = 64;
        /// <summary>
        /// A reused scratch list, cleared after every scan.
        /// </summary>
        readonly List<(float d, Light l)> _ranked = new List<(float, Light)>();

        // How far out lamps are gathered.
        internal const float Radius = 60f;

        readonly List<Lamp> _lamps = new List<Lamp>(MaxLamps);

        // Keeps each lamp's fade across rescans, so a lamp that stays in the set keeps easing.
        readonly Dictionary<Light, Lamp> _known = new Dictionary<Light, Lamp>();
        /// <summary>
        /// Four vec4 per lamp, 256 in all; the stride of 16 bytes is one Vector4.
        /// </summary>
        readonly Vector4[] _data = new Vector4[MaxLamps * 4];
        readonly ComputeBuffer _buffer = new ComputeBuffer(MaxLamps * 4, 16);
        readonly ComputeShader _cs;
        readonly LampMaps _maps;
        readonly ComputeBuffer _noInfo;
        readonly Texture2DArray _noMaps;
        int _seen = -1;
        const int Fields = 4;
        const float FadeSeconds = 0.5f;

        // The volumetric pass's view of the same table: it reads _WO_Lamps/_WO_LampParams but owns its
        // own shadow bindings, so the two kernels cannot fight over them.
        internal static AirLamps Current { get; private set; }
        public int Count { get; private set; }
        public int Shadowed => _maps?.Shadowed ?? 0;

        internal bool TryShown(Light l, out float share)
        {
            share = 1f;

            if (!_known.TryGetValue(l, out var lamp))
            {
                return false;
            }

            // A lamp not yet eased reports its target share directly.
            share = lamp.Shown < 0f ? Shows(l) : lamp.Shown;
            return true;
        }

        public AirLamps(ComputeShader cs, Shader depth)
        {
            _cs = cs;
            _maps = LampMaps.Acquire(cs, depth);

            if (_maps == null)
            {
                // With no map pool, a zeroed two-entry info buffer and a 1x1 array stand in, so
                // the kernel's shadow bindings are never left empty.
                _noInfo = new ComputeBuffer(2, 16);
                _noInfo.SetData(new Vector4[2]);
                _noMaps = new Texture2DArray(1, 1, 1, TextureFormat.RHalf, false, true)
                {
                    name = "WeatherOverhaul no lamp shadows",
                    hideFlags = HideFlags.HideAndDontSave,
                };
            }

            // The most recently constructed instance becomes Current.
            Current = this;
        }

        public void Bind(CommandBuffer cb, int lightingKernel, Camera cam, int maxLamps, int maxShadows, float glow)
        {
            // With glow at 0 or below no lamps are gathered; otherwise the count is capped at
            // MaxLamps.
            maxLamps = glow > 0f ? Mathf.Clamp(maxLamps, 0, MaxLamps) : 0;

            var eye = cam.transform.position;

            if (LampScan.Renewed(ref _seen))
            {
                Scan(eye, maxLamps);
            }

            // Dead ones drop out here, not only when the next rescan happens to come round.
            _lamps.RemoveAll(l => !LampScan.Counts(l.Light));

            // Scan never over-fills; the per-camera clamp still could.
            if (_lamps.Count > maxLamps)
            {
                _lamps.RemoveRange(maxLamps, _lamps.Count - maxLamps);
            }

            // Tile demand is stamped alongside the LampData uploaded for the same lamps below.
            if (_maps != null)
            {
                // Demand is opened, filled with this frame's lamps, then ticked, in that order.
                _maps.BeginWants(LampMaps.User.Air, maxLamps, maxShadows);

                foreach (var lamp in _lamps)
                {
                    _maps.Want(LampMaps.User.Air, lamp.Light);
                }

                _maps.Tick();
            }

            var linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // Frame-rate independent easing: at 60 fps the blend is about 0.033 per frame, and
            // after 0.5 s a lamp is about 63% of the way to its target.
            var blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime / FadeSeconds);

            for (var i = 0; i < _lamps.Count; i++)
            {
                var lamp = _lamps[i];
                var l = lamp.Light;

                // Eased rather than flipped, and seeded on a lamp's first frame.
                var shows = Shows(l);
                lamp.Shown = lamp.Shown < 0f ? shows : Mathf.Lerp(lamp.Shown, shows, blend);

                var p = l.transform.position;
                // In linear colour space the colour is converted first, then scaled by intensity
                // and glow.
                var c = (linear ? l.color.linear : l.color) * (l.intensity * glow);
                var spot = l.type == LightType.Spot;

                // A spot's cone axis is the light's forward.
                var fwd = spot ? l.transform.forward : Vector3.forward;

                var at = i * Fields;
                _data[at] = new Vector4(p.x, p.y, p.z, l.range);
                _data[at + 1] = new Vector4(c.r, c.g, c.b, _maps?.GameSlot(l) ?? -1f);

                // Cosine of half the spot angle, -2 for everything that is not a spot.
                _data[at + 2] = new Vector4(fwd.x, fwd.y, fwd.z,
                    spot
                        ? Mathf.Cos(0.5f * l.spotAngle * Mathf.Deg2Rad)
                        : -2f);

                // x the fade, y the kept map's slot or -1.
                _data[at + 3] = new Vector4(lamp.Shown, _maps?.KeptSlot(l) ?? -1f, 0f, 0f);
            }

            // At least one lamp's slots are uploaded so the count is never zero. Slots past the
            // live lamps keep older data, and only the count in _WO_LampParams bounds the reads.
            _buffer.SetData(_data, 0, 0, Mathf.Max(_lamps.Count, 1) * Fields);
            Count = _lamps.Count;
            cb.SetComputeBufferParam(_cs, lightingKernel, LampsId, _buffer);

            if (_maps != null)
            {
                // The pool binds its own shadow maps and their info.
                _maps.Bind(cb, _cs, lightingKernel);
            }
            else
            {
                cb.SetComputeBufferParam(_cs, lightingKernel, InfoId, _noInfo);
                cb.SetComputeTextureParam(_cs, lightingKernel, ShadowsId, _noMaps);
            }
            // x is the live count, y the pool's stamp, z the capacity in vec4 (256).
            cb.SetComputeVectorParam(_cs, ParamsId, new Vector4(_lamps.Count,
                _maps?.Stamp ?? 0f, MaxLamps * Fields, 0f));
        }

        public void Clear()
        {
            _maps?.Drop(LampMaps.User.Air);
            _lamps.Clear();
            _known.Clear();
            // -1 makes the next Bind behave like the first one.
            _seen = -1;
            Count = 0;
        }

        public void Destroy()
        {
            Clear();

            if (Current == this)
            {
                Current = null;
            }

            _maps?.Release();
            _buffer.Release();
            _noInfo?.Release();

            if (_noMaps != null)
            {
                Object.Destroy(_noMaps);
            }
        }

        public int MapsDrawnNow() => _maps?.MapsDrawnNow() ?? 0;

        void Scan(Vector3 eye, int maxLamps)
        {
            _lamps.Clear();

            if (maxLamps > 0)
            {
                LampScan.Rank(eye, Radius, _ranked);
                for (var i = 0; i < _ranked.Count && _lamps.Count < maxLamps; i++)
                {
                    var l = _ranked[i].l;
                    if (LampScan.UnderOwnRoot(l)) continue;
                    // An existing Lamp is reused so that its fade carries over.
                    if (!_known.TryGetValue(l, out var lamp)) lamp = new Lamp { Light = l };
                    _lamps.Add(lamp);
                }
                _ranked.Clear();
            }

            // Forget what is gone — so a lamp is keyed once, not once per frame.
            _known.Clear();
            foreach (var l in _lamps) _known[l.Light] = l;
        }

        // A lamp with neither a game nor a kept shadow map fades out; without the map pool every
        // lamp shows.
        float Shows(Light l) => _maps == null || _maps.GameSlot(l) >= 0 || _maps.KeptSlot(l) >= 0
            ? 1f : 0f;

        sealed class Lamp
        {
            public Light Light;
            /// <summary>
            /// A negative value means the lamp is not yet seeded.
            /// </summary>
            public float Shown = -1f;
        }
    }
}
