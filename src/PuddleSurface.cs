/*
 * Draws all puddle water as one dynamic mesh on a scene-persistent GameObject with its own
 * material. Apply replaces the geometry and Frame pushes the per-frame shader values and decides
 * visibility. Hide only disables the renderer, and Destroy releases everything. Ensure creates the
 * objects lazily from both Apply and Frame, so either may come first, and after Destroy the next
 * call builds a fresh set. CheckCamera records whether the main camera renders deferred, and that
 * flag gates the screen-space reflection steps Frame sends.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    /// <summary>Own GameObject, MeshRenderer and material.</summary>
    internal sealed class PuddleSurface
    {
        private static readonly int FillId = Shader.PropertyToID("_PuddleFill");
        private static readonly int RainId = Shader.PropertyToID("_PuddleRain");
        private static readonly int StepsId = Shader.PropertyToID("_ReflectionSteps");
        private static readonly int MaxDistanceId = Shader.PropertyToID("_ReflectionMaxDistance");
        private static readonly int TintId = Shader.PropertyToID("_WaterTint");
        private static readonly int TurbidityId = Shader.PropertyToID("_Turbidity");
        private static readonly int RippleId = Shader.PropertyToID("_RippleStrength");
        private static readonly int RefractionId = Shader.PropertyToID("_Refraction");
        private static readonly int EdgeId = Shader.PropertyToID("_EdgeSoftness");
        private static readonly int WetId = Shader.PropertyToID("_WetDarkening");
        private static readonly int FogId = Shader.PropertyToID("_PuddleFog");
        private static readonly int FogColorId = Shader.PropertyToID("_PuddleFogColor");

        private readonly Shader _shader;
        private readonly ILog _log;
        private GameObject _go;
        private Mesh _mesh;
        private MeshRenderer _renderer;
        private Material _material;
        /// <summary>
        /// True when the last Apply had at least one quad; without it Frame keeps the renderer off
        /// whatever the fill.
        /// </summary>
        private bool _hasGeometry;
        /// <summary>
        /// Last camera examined, so the forward-rendering warning is logged once per camera rather
        /// than every frame.
        /// </summary>
        private Camera _checkedCamera;
        /// <summary>
        /// Assumed deferred until CheckCamera has seen a camera.
        /// </summary>
        private bool _screenReflection = true;

        public PuddleSurface(Shader shader, ILog log)
        {
            _shader = shader;
            _log = log;
        }

        public void Apply(PuddleGeometry g)
        {
            Ensure();
            // Cleared before the empty check, so an empty set removes the previous puddles instead
            // of leaving them drawn.
            _mesh.Clear();
            _hasGeometry = g.QuadCount > 0;
            if (!_hasGeometry) return;

            // Four vertices per quad, read from flat arrays: Positions holds xyz triples and
            // Levels holds pairs. With 3 quads that is 12 vertices, Positions[0..35] and
            // Levels[0..23].
            var vertexCount = g.QuadCount * 4;
            var positions = new Vector3[vertexCount];
            var levels = new Vector2[vertexCount];
            for (var i = 0; i < vertexCount; i++)
            {
                positions[i] = new Vector3(g.Positions[i * 3], g.Positions[i * 3 + 1], g.Positions[i * 3 + 2]);
                levels[i] = new Vector2(g.Levels[i * 2], g.Levels[i * 2 + 1]);
            }

            // 16-bit indices reach at most 65535 vertices, so past 65000 the mesh switches to
            // 32-bit. For example, 16,251 quads give 65,004 vertices and take UInt32. It is set
            // before triangles are assigned so large index values are accepted.
            _mesh.indexFormat = vertexCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            _mesh.vertices = positions;
            // The per-vertex level pairs travel to the shader in UV channel 1.
            _mesh.SetUVs(1, levels);
            _mesh.triangles = g.Triangles;
            _mesh.RecalculateBounds();

            // From the lowest bottom to the highest spill, whatever the level.
            var bounds = _mesh.bounds;
            bounds.SetMinMax(new Vector3(bounds.min.x, g.MinY, bounds.min.z), new Vector3(bounds.max.x, g.MaxY, bounds.max.z));
            _mesh.bounds = bounds;
        }

        public void Hide()
        {
            if (_renderer != null) _renderer.enabled = false;
        }

        public void Destroy()
        {
            // Unity destroys these at the end of the frame; the fields are nulled so Ensure
            // rebuilds on the next Apply or Frame.
            if (_go != null) Object.Destroy(_go);
            if (_mesh != null) Object.Destroy(_mesh);
            if (_material != null) Object.Destroy(_material);
            _go = null;
            _mesh = null;
            _material = null;
            _renderer = null;
            _hasGeometry = false;
            // Forgetting the camera makes the next Frame check the rendering path again.
            _checkedCamera = null;
        }

        /// <summary>Per-frame state; the geometry is rebuilt only when the set of pits changed.</summary>
        public void Frame(float fill, float rain, PuddlesConfig cfg, PuddleQuality quality)
        {
            // Ensure runs first so _renderer and _material exist even if Apply was never called.
            Ensure();
            CheckCamera();

            // Off below a touch of water: nothing to show, nothing to cost.
            var visible = _hasGeometry && fill > 0.001f;
            _renderer.enabled = visible;
            if (!visible) return;

            _material.SetFloat(FillId, fill);
            _material.SetFloat(RainId, Mathf.Clamp01(rain));
            // Not deferred: no screen pass.
            _material.SetFloat(StepsId, _screenReflection ? quality.ReflectionSteps : 0f);
            // Fixed values, not taken from the config.
            _material.SetFloat(MaxDistanceId, 40f);
            _material.SetColor(TintId, cfg.WaterTint.Value);
            _material.SetFloat(TurbidityId, cfg.Turbidity.Value);
            // A profile without ripples sends 0, whatever RippleStrength says.
            _material.SetFloat(RippleId, quality.Ripples ? cfg.RippleStrength.Value : 0f);
            _material.SetFloat(RefractionId, 0.04f);
            _material.SetFloat(EdgeId, 0.03f);
            _material.SetFloat(WetId, cfg.WetDarkening.Value);

            // The game's fog, so the surface fades to the colour it would have had: density, start,
            // end, mode (0 exp2, 1 otherwise).
            _material.SetVector(FogId, RenderSettings.fog
                ? new Vector4(RenderSettings.fogDensity, RenderSettings.fogStartDistance, RenderSettings.fogEndDistance,
                    RenderSettings.fogMode == FogMode.ExponentialSquared ? 0f : 1f)
                : Vector4.zero);
            // In a linear colour space the fog colour is sent converted to linear; otherwise it is
            // sent as stored.
            _material.SetColor(FogColorId, QualitySettings.activeColorSpace == ColorSpace.Linear
                ? RenderSettings.fogColor.linear : RenderSettings.fogColor);
        }

        private void Ensure()
        {
            if (_go != null) return;
            _go = new GameObject("WeatherOverhaul Puddles");
            // The object survives scene loads; only Destroy removes it.
            Object.DontDestroyOnLoad(_go);
            _mesh = new Mesh { name = "WeatherOverhaul Puddles" };
            _mesh.MarkDynamic();
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _go.AddComponent<MeshRenderer>();
            _material = new Material(_shader) { name = "WeatherOverhaul Puddles" };
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = LightProbeUsage.Off;
            // Shadows and light probes are off, but reflection probes stay blended: they supply
            // the cubemap the surface falls back on.
            _renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            // Starts hidden; Frame turns it on only when there is geometry and water.
            _renderer.enabled = false;
        }

        /// <summary>One warning when the camera is not deferred: puddles then reflect the cubemap only.</summary>
        private void CheckCamera()
        {
            var cam = Camera.main;
            // Camera.main can be null, for example between scenes; then the previous decision
            // stays in force.
            if (cam == null || cam == _checkedCamera) return;
            _checkedCamera = cam;
            _screenReflection = cam.actualRenderingPath == RenderingPath.DeferredShading;
            if (!_screenReflection)
                _log.Warn($"[puddles] camera renders {cam.actualRenderingPath}, not deferred; reflections use the cubemap only.");
        }
    }
}
