/*
 * Shares one set of point-lamp cube shadow maps among reference-counted holders: Acquire creates
 * it on first use and Release destroys it when the last holder leaves. Each user restates its
 * lamps with BeginWants and Want, and Tick, run at most once a frame, merges those wishes. It then
 * hooks up to eight shadow-casting lamps so a compute kernel copies each one's game shadow cube
 * into a shared texture array, and draws kept depth cubes for other lamps one at a time over
 * several frames. Shaders read the array, a per-slot info buffer and texture, and a frame stamp
 * that marks fresh copies.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
namespace WeatherOverhaul
{
    // Cube shadow maps for point lamps, shared by the users that ask for them.
    // Slots 0..7 copy the game's own shadow maps; the slots after them hold maps drawn and kept here.
    internal sealed class LampMaps
    {
        /// <summary>
        /// Caps both the merged lamp list and the kept slots; kept slot k owns array layers
        /// (MaxShadows + k) * 6 to that plus 5.
        /// </summary>
        internal const int MaxLamps = 64;
        internal const int MaxShadows = 8;
        internal const int Side = 256;
        internal const string Compute = "Volumetric";
        internal const string DepthShader = "Hidden/WeatherOverhaul/LampDepth";
        /// <summary>
        /// A drawn kept map goes stale once its lamp is more than this far from where it was drawn;
        /// compared squared.
        /// </summary>
        private const float KeptMoved = 0.3f;
        private const float KeptBias = 0.1f;
        private const float KeptReach = 30f;
        /// <summary>
        /// Soft per-frame draw budget for kept maps; a face clear counts as one draw.
        /// </summary>
        private const int DrawsAFrame = 200;
        private const int Users = 2;

        private static LampMaps _shared;
        private static int _holders;

        private readonly ComputeShader _cs;
        private readonly int _shadowKernel;
        private readonly int _keepKernel;
        private readonly Material _depth;
        private readonly int _casterMask;
        /// <summary>
        /// State of the one kept map being drawn: next face, surroundings hash and position taken
        /// at Begin, and time spent over all its frames so far.
        /// </summary>
        private int _jobFace;
        private int _jobRound;
        private Vector3 _jobAt;
        private float _jobMs;
        /// <summary>
        /// Kept slots the shadow array has room for; it only grows.
        /// </summary>
        private int _keptSlots;
        private int _look;
        private RenderTexture _shadows;
        private RenderTexture _infoTex;
        /// <summary>
        /// Previous Tend's stamp, so a copy written last frame still counts in MapsDrawnNow.
        /// </summary>
        private float _stampBefore;

        /// <summary>
        /// Lamps named by each user since its BeginWants; Tend reads them in order, user 0 first,
        /// so earlier entries are served first.
        /// </summary>
        private readonly List<Light>[] _wanted = new List<Light>[Users] { new List<Light>(MaxLamps), new List<Light>(MaxLamps) };
        private readonly int[] _wantedKept = new int[Users];
        private readonly int[] _wantedShadows = new int[Users];
        private readonly List<Light> _lamps = new List<Light>(MaxLamps);
        private readonly HashSet<Light> _followed = new HashSet<Light>();
        /// <summary>
        /// Two Vector4 entries per slot, eight game slots then the kept slots, 144 in all.
        /// </summary>
        private readonly ComputeBuffer _info = new ComputeBuffer((MaxShadows + MaxLamps) * 2, 16);
        /// <summary>
        /// Lamp whose AfterShadowMap event carries the command buffer at the same index; plain null
        /// marks a free slot.
        /// </summary>
        private readonly Light[] _slotLight = new Light[MaxShadows];
        private readonly CommandBuffer[] _slotCopy = new CommandBuffer[MaxShadows];
        private readonly CommandBuffer _draw = new CommandBuffer { name = "WeatherOverhaul lamp's kept shadow map" };
        /// <summary>
        /// Kept-slot bookkeeping by index: lamp, drawing position, drawn flag, stale flag and
        /// surroundings hash at drawing time.
        /// </summary>
        private readonly Light[] _keptLight = new Light[MaxLamps];
        private readonly Vector3[] _keptPlace = new Vector3[MaxLamps];
        private readonly bool[] _keptDrawn = new bool[MaxLamps];
        private readonly bool[] _keptStale = new bool[MaxLamps];
        private readonly int[] _keptRound = new int[MaxLamps];
        private readonly Collider[] _near = new Collider[4096];
        private readonly HashSet<ZNetView> _nearOwners = new HashSet<ZNetView>();
        private readonly List<MeshRenderer> _casters = new List<MeshRenderer>();
        private readonly List<MeshRenderer> _found = new List<MeshRenderer>();
        private readonly Stopwatch _watch = new Stopwatch();
        private int _job = -1;
        /// <summary>
        /// Frame of the last Tend, so Tick runs it at most once a frame even when both users call
        /// it.
        /// </summary>
        private int _tended = -1;

        public float Stamp { get; private set; }
        public int Shadowed { get; private set; }

        /// <summary>
        /// Returns null without counting a holder when a shader or compute support is missing; a
        /// later call retries creation.
        /// </summary>
        internal static LampMaps Acquire(ComputeShader cs, Shader depth)
        {
            if (_shared == null)
            {
                if (cs == null || depth == null || !SystemInfo.supportsComputeShaders) return null;
                _shared = new LampMaps(cs, depth);
            }
            _holders++;
            return _shared;
        }
        internal void Release()
        {
            // Only the last release destroys the resources and clears the shared instance; the
            // count is then forced back to zero.
            if (--_holders > 0) return;
            Destroy();
            if (_shared == this) _shared = null;
            _holders = 0;
        }

        private LampMaps(ComputeShader cs, Shader depth)
        {
            _cs = cs;
            _shadowKernel = cs.FindKernel("LampShadow");
            _keepKernel = cs.FindKernel("LampKeep");
            _depth = new Material(depth) { hideFlags = HideFlags.HideAndDontSave };
            _casterMask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid");
            // Zero-filled so no entry can match a Stamp, which is never zero, before a kernel
            // writes it.
            _info.SetData(new Vector4[(MaxShadows + MaxLamps) * 2]);
            for (int i = 0; i < MaxShadows; i++)
                _slotCopy[i] = new CommandBuffer { name = "WeatherOverhaul lamp shadow " + i };
        }

        /// <summary>
        /// Empties the user's list and clamps its caps to 0..MaxLamps kept maps and 0..MaxShadows
        /// game copies; Want calls then refill the list.
        /// </summary>
        public void BeginWants(User user, int kept, int shadows)
        {
            _wanted[(int)user].Clear();
            _wantedKept[(int)user] = Mathf.Clamp(kept, 0, MaxLamps);
            _wantedShadows[(int)user] = Mathf.Clamp(shadows, 0, MaxShadows);
        }
        public void Want(User user, Light l) { _wanted[(int)user].Add(l); }
        /// <summary>
        /// Tends at once, even if Tend already ran this frame, so the user's lamps lose their slots
        /// now; a user wanting nothing is left alone.
        /// </summary>
        public void Drop(User user)
        {
            if (_wanted[(int)user].Count == 0 && _wantedKept[(int)user] == 0) return;
            BeginWants(user, 0, 0);
            Tend();
        }
        public void Tick()
        {
            if (_tended == Time.frameCount) return;
            Tend();
        }
        public int GameSlot(Light l)
        {
            for (int slot = 0; slot < MaxShadows; slot++)
                if (ReferenceEquals(_slotLight[slot], l)) return slot;
            return -1;
        }
        /// <summary>
        /// Gives the array slot past the eight game slots only once the map is fully drawn, and -1
        /// while pending or absent.
        /// </summary>
        public int KeptSlot(Light l)
        {
            for (int k = 0; k < _keptSlots; k++)
                if (ReferenceEquals(_keptLight[k], l)) return _keptDrawn[k] ? MaxShadows + k : -1;
            return -1;
        }
        public void Bind(CommandBuffer cb, ComputeShader cs, int kernel)
        {
            EnsureShadows(0);
            cb.SetComputeBufferParam(cs, kernel, InfoId, _info);
            cb.SetComputeTextureParam(cs, kernel, ShadowsId, _shadows);
        }
        /// <summary>
        /// Reads the info buffer back synchronously and counts occupied game slots whose stamp is
        /// this or the previous Tend's.
        /// </summary>
        public int MapsDrawnNow()
        {
            var info = new Vector4[(MaxShadows + MaxLamps) * 2];
            _info.GetData(info);
            int drawn = 0;
            for (int slot = 0; slot < MaxShadows; slot++)
            {
                if (_slotLight[slot] is null) continue;
                float w = info[slot * 2].w;
                if (w == Stamp || w == _stampBefore) drawn++;
            }
            return drawn;
        }

        /// <summary>
        /// Merges wishes, sizes the array, assigns game slots, advances kept drawing, then
        /// publishes the globals shaders read.
        /// </summary>
        private void Tend()
        {
            _tended = Time.frameCount;
            if (_cs == null) { Forget(); return; }
            _stampBefore = Stamp;
            // Runs 1..1024 and wraps, never 0; e.g. frame 2048 gives 1.
            Stamp = (Time.frameCount & 1023) + 1;
            _lamps.Clear();
            _followed.Clear();
            int kept = 0, shadows = 0;
            // Caps take the larger user's value; lamps merge user by user, skipping destroyed and
            // duplicate lights, stopping at MaxLamps.
            for (int u = 0; u < Users; u++)
            {
                kept = Mathf.Max(kept, _wantedKept[u]);
                shadows = Mathf.Max(shadows, _wantedShadows[u]);
                foreach (var l in _wanted[u])
                    if (l != null && _lamps.Count < MaxLamps && _followed.Add(l)) _lamps.Add(l);
            }
            // Rounds the lamp count up to a multiple of eight, limited by the cap; e.g. 5 lamps
            // with a cap of 64 ask for 8.
            EnsureShadows(Mathf.Min(kept, (_lamps.Count + 7) / 8 * 8));
            AssignSlots(shadows);
            KeepMaps();
            Shader.SetGlobalTexture(ShadowsId, _shadows);
            Shader.SetGlobalTexture(InfoTexId, _infoTex);
            Shader.SetGlobalVector(StampId, new Vector4(Stamp, Side, 0f, 0f));
        }

        /// <summary>
        /// Keeps each slot on a lamp still among the first maxShadows casting merged lamps, fills
        /// free slots from that prefix, then rebuilds every occupied slot's command buffer.
        /// </summary>
        private void AssignSlots(int maxShadows)
        {
            bool shadowsOn = QualitySettings.shadows != ShadowQuality.Disable;
            for (int slot = 0; slot < MaxShadows; slot++)
            {
                var held = _slotLight[slot];
                // The first test finds free slots; the second, Unity's overloaded null, finds a
                // destroyed light, whose slot is just cleared.
                if (held is null) continue;
                if (held == null) { _slotLight[slot] = null; continue; }
                bool still = false;
                for (int n = 0, i = 0; i < _lamps.Count && n < maxShadows; i++)
                {
                    // With shadows disabled in quality settings no lamp counts, so every held slot
                    // is freed.
                    if (!shadowsOn || !Casts(_lamps[i])) continue;
                    n++;
                    if (_lamps[i] == held) { still = true; break; }
                }
                if (!still) Free(slot);
            }
            int casting = 0;
            for (int i = 0; i < _lamps.Count && casting < maxShadows; i++)
            {
                var lamp = _lamps[i];
                if (!shadowsOn || !Casts(lamp)) continue;
                casting++;
                if (GameSlot(lamp) >= 0) continue;
                int free = -1;
                for (int slot = 0; slot < MaxShadows && free < 0; slot++)
                    if (_slotLight[slot] is null) free = slot;
                if (free < 0) break;
                _slotLight[free] = lamp;
                lamp.AddCommandBuffer(LightEvent.AfterShadowMap, _slotCopy[free]);
            }
            Shadowed = 0;
            for (int slot = 0; slot < MaxShadows; slot++)
            {
                if (_slotLight[slot] is null) continue;
                Shadowed++;
                var cb = _slotCopy[slot];
                // Rebuilt every Tend because the Stamp in the slot vector changes each frame.
                cb.Clear();
                cb.SetGlobalTexture(CubeId, new RenderTargetIdentifier(BuiltinRenderTextureType.CurrentActive));
                // x slot, y face size, z 1 on reversed-Z platforms, w the current Stamp.
                cb.SetComputeVectorParam(_cs, SlotId, new Vector4(slot, Side, SystemInfo.usesReversedZBuffer ? 1f : 0f, Stamp));
                cb.SetComputeTextureParam(_cs, _shadowKernel, ShadowOutId, _shadows);
                cb.SetComputeBufferParam(_cs, _shadowKernel, InfoOutId, _info);
                cb.SetComputeTextureParam(_cs, _shadowKernel, InfoTexOutId, _infoTex);
                // 256 / 8 = 32 groups across and down, one layer of groups per face.
                cb.DispatchCompute(_cs, _shadowKernel, Side / 8, Side / 8, 6);
            }
        }

        private static bool Casts(Light l)
        {
            return l.type == LightType.Point && l.shadows != LightShadows.None && l.shadowStrength > 0f;
        }

        private void Free(int slot)
        {
            if (_slotLight[slot] != null) _slotLight[slot].RemoveCommandBuffer(LightEvent.AfterShadowMap, _slotCopy[slot]);
            _slotLight[slot] = null;
        }

        /// <summary>
        /// Reconciles kept slots with the merged lamps, checks one drawn map for staleness, and
        /// draws part of at most one kept map per frame, never-drawn before stale.
        /// </summary>
        private void KeepMaps()
        {
            int kept = 0;
            for (int k = 0; k < MaxLamps; k++)
            {
                var lamp = _keptLight[k];
                if (lamp is null) continue;
                // A kept lamp stays only while its slot fits the array, its light is alive and it
                // is still wanted; otherwise Drop clears it.
                if (k < _keptSlots && lamp != null && _followed.Contains(lamp)) kept++;
                else Drop(k);
            }
            for (int i = 0; i < _lamps.Count && kept < _keptSlots; i++)
            {
                var lamp = _lamps[i];
                bool has = false;
                for (int k = 0; k < _keptSlots && !has; k++) has = ReferenceEquals(_keptLight[k], lamp);
                if (has) continue;
                for (int k = 0; k < _keptSlots; k++)
                {
                    if (!(_keptLight[k] is null)) continue;
                    _keptLight[k] = lamp;
                    _keptDrawn[k] = _keptStale[k] = false;
                    kept++;
                    break;
                }
            }
            WeatherDiagnostics.AirLampCached = kept;
            if (kept == 0) return;
            _watch.Restart();
            // Look at one drawn map a frame to see whether its lamp or surroundings moved.
            for (int n = 0; n < _keptSlots; n++)
            {
                _look = (_look + 1) % _keptSlots;
                var lamp = _keptLight[_look];
                if (lamp is null || !_keptDrawn[_look] || _keptStale[_look] || _look == _job) continue;
                // Stale once the lamp moved over 0.3 units or the caster fingerprint around its
                // drawing spot changed.
                if ((lamp.transform.position - _keptPlace[_look]).sqrMagnitude > KeptMoved * KeptMoved
                    || Surroundings(lamp, _keptPlace[_look]) != _keptRound[_look])
                    _keptStale[_look] = true;
                // Only the first eligible slot after the cursor is checked, so overlap queries
                // spread over frames.
                break;
            }
            if (_job < 0)
            {
                int stale = -1;
                // Walks lamps in merged order: the earliest undrawn map wins, and a stale one is
                // redrawn only when none is undrawn.
                for (int i = 0; i < _lamps.Count && _job < 0; i++)
                {
                    for (int k = 0; k < _keptSlots; k++)
                    {
                        if (!ReferenceEquals(_keptLight[k], _lamps[i])) continue;
                        if (!_keptDrawn[k]) _job = k;
                        else if (_keptStale[k] && stale < 0) stale = k;
                        break;
                    }
                }
                if (_job < 0) _job = stale;
                if (_job >= 0) Begin(_job);
            }
            if (_job >= 0) Draw();
            _watch.Stop();
            float ms = (float)_watch.Elapsed.TotalMilliseconds;
            _jobMs += ms;
            WeatherDiagnostics.AirLampCacheMaxMs = Mathf.Max(WeatherDiagnostics.AirLampCacheMaxMs, ms);
        }

        /// <summary>
        /// Fingerprint of nearby caster colliders: count plus instance IDs, positions and rotations
        /// mixed with wrapping arithmetic; a full scratch buffer returns just the count.
        /// </summary>
        private int Surroundings(Light l, Vector3 at)
        {
            int count = Physics.OverlapSphereNonAlloc(at, Mathf.Min(l.range, KeptReach), _near, _casterMask, QueryTriggerInteraction.Ignore);
            if (count >= _near.Length) return count;
            int hash = count;
            for (int i = 0; i < count; i++)
            {
                var t = _near[i].transform;
                hash += _near[i].GetInstanceID() * 397 ^ t.position.GetHashCode() ^ t.rotation.GetHashCode() * 31;
            }
            return hash;
        }

        /// <summary>
        /// Snapshots position and fingerprint, then gathers enabled shadow-casting mesh renderers
        /// from each networked object with a collider in range, once each, except one whose
        /// transform is the lamp's root.
        /// </summary>
        private void Begin(int k)
        {
            var lamp = _keptLight[k];
            _jobAt = lamp.transform.position;
            _jobFace = 0;
            _jobMs = 0f;
            _jobRound = Surroundings(lamp, _jobAt);
            int count = Mathf.Min(Physics.OverlapSphereNonAlloc(_jobAt, Mathf.Min(lamp.range, KeptReach), _near, _casterMask, QueryTriggerInteraction.Ignore), _near.Length);
            var own = lamp.transform.root;
            _nearOwners.Clear();
            _casters.Clear();
            for (int i = 0; i < count; i++)
            {
                var owner = _near[i].GetComponentInParent<ZNetView>();
                if (owner == null || owner.transform == own || !_nearOwners.Add(owner)) continue;
                owner.GetComponentsInChildren<MeshRenderer>(_found);
                foreach (var r in _found)
                    if (r.enabled && r.shadowCastingMode != ShadowCastingMode.Off) _casters.Add(r);
            }
        }

        private void Draw()
        {
            int k = _job;
            int draws = 0;
            _draw.Clear();
            _draw.SetGlobalVector(AtId, _jobAt);
            // The budget is checked only between faces, so a face always finishes; e.g. 150
            // one-submesh casters cost 151 per face, so two unculled faces fit a frame.
            while (_jobFace < 6 && draws < DrawsAFrame)
            {
                int face = _jobFace++;
                // Example: k = 2, face 3 is layer (8 + 2) * 6 + 3 = 63.
                _draw.SetRenderTarget(_shadows, 0, CubemapFace.Unknown, (MaxShadows + k) * 6 + face);
                _draw.ClearRenderTarget(false, true, new Color(10000f, 10000f, 10000f, 10000f));
                _draw.SetGlobalVector(FaceSId, FaceS[face]);
                _draw.SetGlobalVector(FaceTId, FaceT[face]);
                _draw.SetGlobalVector(FaceAId, FaceA[face]);
                draws++;
                foreach (var r in _casters)
                {
                    if (r == null) continue;
                    var bounds = r.bounds;
                    // Skips renderers whose bounding sphere lies wholly behind the plane through
                    // the lamp facing this face's axis.
                    if (Vector3.Dot(bounds.center - _jobAt, FaceA[face]) + bounds.extents.magnitude <= 0f) continue;
                    var filter = r.GetComponent<MeshFilter>();
                    var mesh = filter != null ? filter.sharedMesh : null;
                    if (mesh == null) continue;
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        _draw.DrawRenderer(r, _depth, sub, 0);
                        draws++;
                    }
                }
            }
            if (_jobFace >= 6)
            {
                // Place and hash stored are those from Begin, so movement during drawing shows at
                // the next check.
                Tell(_draw, k, new Vector4(_jobAt.x, _jobAt.y, _jobAt.z, -1f), new Vector4(0f, KeptBias, 1f, 0f));
                _keptPlace[k] = _jobAt;
                _keptRound[k] = _jobRound;
                _keptDrawn[k] = true;
                _keptStale[k] = false;
                _job = -1;
                WeatherDiagnostics.AirLampCacheRenders++;
                WeatherDiagnostics.AirLampCacheCasters = _casters.Count;
                WeatherDiagnostics.AirLampCacheLastMs = _jobMs + (float)_watch.Elapsed.TotalMilliseconds;
                _casters.Clear();
            }
            // Runs even for a partial job so this frame's faces are drawn.
            Graphics.ExecuteCommandBuffer(_draw);
        }

        private void Tell(CommandBuffer cb, int k, Vector4 place, Vector4 how)
        {
            cb.SetComputeVectorParam(_cs, SlotId, new Vector4(MaxShadows + k, Side, 0f, 0f));
            cb.SetComputeVectorParam(_cs, KeepWhereId, place);
            cb.SetComputeVectorParam(_cs, KeepHowId, how);
            cb.SetComputeBufferParam(_cs, _keepKernel, InfoOutId, _info);
            cb.SetComputeTextureParam(_cs, _keepKernel, InfoTexOutId, _infoTex);
            cb.DispatchCompute(_cs, _keepKernel, 1, 1, 1);
        }

        /// <summary>
        /// Frees kept slot k, cancels its job, and if it had been drawn dispatches zeroed info for
        /// it.
        /// </summary>
        private void Drop(int k)
        {
            if (_keptLight[k] is null) return;
            _keptLight[k] = null;
            bool drawn = _keptDrawn[k];
            _keptDrawn[k] = _keptStale[k] = false;
            if (_job == k) { _job = -1; _casters.Clear(); }
            if (!drawn || _infoTex == null || !_infoTex.IsCreated()) return;
            _draw.Clear();
            Tell(_draw, k, Vector4.zero, Vector4.zero);
            Graphics.ExecuteCommandBuffer(_draw);
        }

        /// <summary>
        /// Recreates the info texture if missing or lost, then grows the array when more kept slots
        /// are asked for.
        /// </summary>
        private void EnsureShadows(int kept)
        {
            if (_infoTex == null || !_infoTex.IsCreated())
            {
                if (_infoTex != null) Object.Destroy(_infoTex);
                _infoTex = new RenderTexture(2, MaxShadows + MaxLamps, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear)
                {
                    name = "WeatherOverhaul lamp shadow info",
                    enableRandomWrite = true,
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _infoTex.Create();
                var active = RenderTexture.active;
                RenderTexture.active = _infoTex;
                GL.Clear(false, true, Color.clear);
                RenderTexture.active = active;
            }
            int slots = Mathf.Max(kept, _keptSlots);
            if (_shadows != null && _shadows.IsCreated() && slots == _keptSlots) return;
            // Resizing drops every kept map and its info, as the old layers are released.
            for (int k = 0; k < MaxLamps; k++) Drop(k);
            if (_shadows != null) { _shadows.Release(); Object.Destroy(_shadows); }
            _keptSlots = slots;
            WeatherDiagnostics.AirLampKeptSlots = slots;
            _shadows = new RenderTexture(Side, Side, 0, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear)
            {
                name = "WeatherOverhaul lamp shadows",
                dimension = TextureDimension.Tex2DArray,
                volumeDepth = (MaxShadows + Mathf.Max(slots, 1)) * 6,
                enableRandomWrite = true,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            _shadows.Create();
        }

        /// <summary>
        /// Detaches game slots and forgets kept maps without GPU work.
        /// </summary>
        private void Forget()
        {
            for (int slot = 0; slot < MaxShadows; slot++) Free(slot);
            for (int k = 0; k < MaxLamps; k++)
            {
                _keptLight[k] = null;
                _keptDrawn[k] = _keptStale[k] = false;
            }
            _job = -1;
            _casters.Clear();
            _lamps.Clear();
            _followed.Clear();
            Shadowed = 0;
        }

        private void Destroy()
        {
            Forget();
            foreach (var cb in _slotCopy) cb.Release();
            _draw.Release();
            Object.Destroy(_depth);
            _info.Release();
            if (_shadows != null) { _shadows.Release(); Object.Destroy(_shadows); }
            if (_infoTex != null) { _infoTex.Release(); Object.Destroy(_infoTex); }
            _shadows = _infoTex = null;
            WeatherDiagnostics.AirLampCached = 0;
        }

        private static readonly int ShadowsId = Shader.PropertyToID("_WO_LampShadows");
        private static readonly int InfoId = Shader.PropertyToID("_WO_LampShadowInfo");
        private static readonly int CubeId = Shader.PropertyToID("_WO_LampCube");
        private static readonly int SlotId = Shader.PropertyToID("_WO_LampSlot");
        private static readonly int ShadowOutId = Shader.PropertyToID("_WO_LampShadowOut");
        private static readonly int InfoOutId = Shader.PropertyToID("_WO_LampShadowInfoOut");
        private static readonly int InfoTexOutId = Shader.PropertyToID("_WO_LampShadowInfoTexOut");
        private static readonly int InfoTexId = Shader.PropertyToID("_WO_LampShadowInfoTex");
        private static readonly int StampId = Shader.PropertyToID("_WO_LampShadowStamp");
        private static readonly int KeepWhereId = Shader.PropertyToID("_WO_LampKeepWhere");
        private static readonly int KeepHowId = Shader.PropertyToID("_WO_LampKeepHow");
        private static readonly int AtId = Shader.PropertyToID("_WO_LampAt");
        private static readonly int FaceSId = Shader.PropertyToID("_WO_LampFaceS");
        private static readonly int FaceTId = Shader.PropertyToID("_WO_LampFaceT");
        private static readonly int FaceAId = Shader.PropertyToID("_WO_LampFaceA");
        /// <summary>
        /// Per face in cube order +X, -X, +Y, -Y, +Z, -Z: S and T are texel axes and A the face
        /// axis, as in the standard cube map layout.
        /// </summary>
        private static readonly Vector3[] FaceS = { Vector3.back, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, Vector3.left };
        private static readonly Vector3[] FaceT = { Vector3.down, Vector3.down, Vector3.forward, Vector3.back, Vector3.down, Vector3.down };
        private static readonly Vector3[] FaceA = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };

        // Two users at most, so two lists.
        internal enum User { Air, Rain }
    }
}
