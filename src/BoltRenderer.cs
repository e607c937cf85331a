using System.Collections.Generic;

using UnityEngine;

namespace WeatherOverhaul {

/*
 * The bolts' own renderer: a fixed pool of bolts, each one mesh rebuilt only when it strikes. When
 * every bolt is busy the oldest is taken over. Two materials from one shader: pass 0 is the
 * white-hot core and pass 1 the blue halo. They are separate submeshes over the same geometry, so
 * each glows in its own colour. Every bolt also carries a light at its flash and one at its
 * touchdown.
 */
sealed class BoltRenderer {
    /// <summary>
    /// Six bolts at most are drawn at once; a seventh strike takes over the one that started
    /// earliest.
    /// </summary>
    const int Pool = 6;
    const float GlowScale = 30f;
    /// <summary>
    /// The shape vectors' third component is a width in screen pixels, so the core stays thin
    /// however far the bolt is.
    /// </summary>
    const float CorePixels = 1.5f;     // the core's screen width
    const float GlowPixels = 10f;      // the halo's screen width
    const float ImpactRange = 500f;    // the touchdown light's range
    /// <summary>
    /// Glows() fills as many slots as the caller's array holds; this is the size callers are
    /// expected to pass.
    /// </summary>
    public const int MaxGlows = 4;     // the touchdown glows the ground shader takes a frame
    readonly Material _core, _glow;
    readonly Bolt[] _bolts = new Bolt[Pool];
    readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
    readonly List<Vector3> _vertices = new List<Vector3>();
    readonly List<Vector3> _uv1 = new List<Vector3>();
    readonly List<Vector4> _uvs = new List<Vector4>();
    readonly List<int> _indices = new List<int>();
    static readonly int ColorId = Shader.PropertyToID("_WO_BoltColor");
    static readonly int ShapeId = Shader.PropertyToID("_WO_BoltShape");
    static readonly int LayerId = Shader.PropertyToID("_WO_BoltLayer");
    static readonly int IntensityId = Shader.PropertyToID("_WO_BoltIntensity");

    sealed class Bolt {
        public GameObject Go;
        public Mesh Mesh;
        public MeshRenderer Renderer;
        public Light Light, Impact; // the flash the bolt casts around it, and the glow its touchdown leaves
        public Vector3 ImpactAt;    // the touchdown point - the glow's origin
        public float Start, Gap, LightPeak, ImpactPeak, Flash;
        public int Strokes;
        public bool Busy;
    }

    public BoltRenderer(Shader shader) {
        _core = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        _core.SetVector(ColorId, new Color(0.9f, 0.93f, 1f));
        _core.SetVector(ShapeId, new Vector4(1f, 0.25f, CorePixels, 2f));
        _core.SetFloat(LayerId, 0);
        _glow = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        _glow.SetVector(ColorId, new Color(0.45f, 0.55f, 1f));
        _glow.SetVector(ShapeId, new Vector4(0f, 1f, GlowPixels, GlowScale));
        _glow.SetFloat(LayerId, 1);
        for (int i = 0; i < Pool; i++) {
            GameObject go = new GameObject("WeatherOverhaul bolt") { hideFlags = HideFlags.HideAndDontSave };
            Mesh mesh = new Mesh { name = "WeatherOverhaul bolt", hideFlags = HideFlags.HideAndDontSave };
            mesh.MarkDynamic();
            // A deep cloud-to-cloud bolt can pass 65535 vertices, for example 2048 pieces per path
            // times 4 corners over several paths, so 32-bit indices are used.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new[] { _core, _glow }; // submesh 0 takes the core, 1 the halo
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Light light = Lamp(go, 900f);
            go.SetActive(false);
            // The touchdown light is made after the bolt object is deactivated, but as its child
            // it stays inactive with it until Show.
            _bolts[i] = new Bolt { Go = go, Mesh = mesh, Renderer = renderer, Light = light, Impact = Lamp(go, ImpactRange) };
        }
    }

    // A point light under the bolt, off until the bolt flashes.
    static Light Lamp(GameObject bolt, float range) {
        GameObject go = new GameObject("WeatherOverhaul bolt light") { hideFlags = HideFlags.HideAndDontSave };
        // Parented with worldPositionStays false, so the light starts at the bolt's origin; Show
        // then places it in world space.
        go.transform.SetParent(bolt.transform, false);
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.shadows = LightShadows.None;
        light.color = new Color(0.8f, 0.85f, 1f);
        light.range = range;
        light.enabled = false;
        return light;
    }

    // Draws the paths on a free bolt, or on the oldest one when every bolt is busy (Free).
    public void Show(List<BoltPath> paths, float now, int strokes, float gap, Vector3 lightAt, float lightPeak, Vector3 impactAt, float impactPeak) {
        if (paths == null || paths.Count == 0) {
            return;
        }
        // A bolt taken over while it still flashes restarts from now, and its earlier strike
        // vanishes at once.
        Bolt b = Free();
        Build(b.Mesh, paths);
        b.Start = now;
        b.Strokes = strokes;
        b.Gap = gap;
        b.LightPeak = lightPeak;
        b.Light.transform.position = lightAt;
        b.ImpactPeak = impactPeak;
        b.ImpactAt = impactAt;
        b.Impact.transform.position = impactAt;
        b.Busy = true;
        b.Go.SetActive(true);
    }

    // Every busy bolt's intensity this frame, per renderer; a bolt whose flash is over is hidden.
    public void Tick(float now) {
        for (int i = 0; i < Pool; i++) {
            Bolt b = _bolts[i];
            if (!b.Busy) {
                continue; // a pooled renderer, waiting for the next strike
            }
            float t = now - b.Start;
            // Duration is one second past the last stroke; by then the trace has fallen below a
            // third of a percent, so nothing visible is cut.
            if (t > BoltFlash.Duration(b.Strokes, b.Gap)) {
                Hide(b);
                continue;
            }
            float k = BoltFlash.Intensity(t, b.Strokes, b.Gap);
            int layers = WeatherDiagnostics.BoltLayers;
            // Bit 1 of the diagnostic layers keeps the core and bit 2 the halo; the core is driven
            // eight times harder than the halo's 0.35.
            _block.SetVector(IntensityId, new Vector4((layers & 1) != 0 ? k * 8f : 0f, (layers & 2) != 0 ? k * 0.35f : 0f, 0f, 0f));
            b.Renderer.SetPropertyBlock(_block);
            b.Light.intensity = b.LightPeak * k;              // the bolt's own light, spent on the scene around it
            // Lights below 0.01 are switched off rather than left on at near zero, so faded bolts
            // cost no light.
            b.Light.enabled = b.Light.intensity > 0.01f;
            b.Impact.intensity = b.ImpactPeak * k;            // and its touchdown glow on the land below
            b.Impact.enabled = b.Impact.intensity > 0.01f;
            // Only bolts given a positive impact peak offer a ground glow; cloud flashes without
            // one report zero.
            b.Flash = b.ImpactPeak > 0f ? k : 0f;
        }
    }

    // The packed light halos for the ground shader while the bolts flash: every busy bolt's touchdown,
    // strongest first - its position, then its own brightness; beyond the array's length the weakest
    // are dropped. Returns how many are in use.
    public int Glows(Vector4[] into) {
        int used = 0;
        for (int i = 0; i < into.Length; i++) {
            into[i] = Vector4.zero;
        }
        for (int i = 0; i < Pool; i++) {
            Bolt b = _bolts[i];
            if (!b.Busy || b.Flash <= 0.001f) {
                continue;
            }
            Vector4 glow = new Vector4(b.ImpactAt.x, b.ImpactAt.y, b.ImpactAt.z, b.Flash);
            // An insertion sort on w: while slots remain the new glow starts at the end, otherwise
            // one past it so it only gets in by pushing the weakest out.
            int n = used < into.Length ? used++ : into.Length;
            while (n > 0 && into[n - 1].w < glow.w) {
                // The copy into index n is skipped when n is the length, so a full array just
                // drops its last entry.
                if (n < into.Length) into[n] = into[n - 1];
                n--;
            }
            if (n < into.Length) {
                into[n] = glow;
            }
        }
        // Counts only the glows kept, never more than the array's length; with an empty array it
        // is zero.
        return used;
    }

    // Every busy bolt hidden at once.
    public void Clear() { for (int i = 0; i < Pool; i++) if (_bolts[i].Busy) Hide(_bolts[i]); }
    public void Destroy() {
        for (int i = 0; i < Pool; i++) {
            Object.Destroy(_bolts[i].Mesh);
            Object.Destroy(_bolts[i].Go);
        }
        Object.Destroy(_core);
        Object.Destroy(_glow);
    }

    /// <summary>
    /// A free bolt is returned as soon as it is found; the oldest is only used when all six are
    /// busy, compared by start time.
    /// </summary>
    Bolt Free() {
        Bolt oldest = _bolts[0];
        for (int i = 0; i < Pool; i++) {
            if (!_bolts[i].Busy) {
                return _bolts[i];
            }
            if (_bolts[i].Start < oldest.Start) oldest = _bolts[i];
        }
        return oldest;
    }

    static void Hide(Bolt b) {
        b.Busy = false;
        b.Light.enabled = false;
        b.Impact.enabled = false;
        b.Flash = 0f;
        b.Go.SetActive(false);
    }

    void Build(Mesh mesh, List<BoltPath> paths) {
        _vertices.Clear();
        _uv1.Clear();
        _uvs.Clear();
        _indices.Clear();
        foreach (BoltPath path in paths) {
            // A path with fewer than two points adds no quads.
            for (int n = path.Points.Count, i = 0; i < n - 1; i++) {
                Vector3 a = Position(path, i), b = Position(path, i + 1);
                float wa, ba, wb, bb;
                Width(path, i, out wa, out ba);
                Width(path, i + 1, out wb, out bb);
                int v = _vertices.Count;
                for (int x = -1; x <= 1; x += 2) // each quad's four corners, told apart by their uv signs
                {
                    for (int e = -1; e <= 1; e += 2) {
                        _vertices.Add(a);
                        // Every corner sits at the segment's start and keeps the end in uv1, so
                        // the shader can stretch it along the segment and widen it by uv.x and
                        // uv.y.
                        _uv1.Add(b); // the other end's position - so the stroke's direction is per quad
                        // Width and brightness are averaged over the two ends, so each quad is
                        // uniform and the taper steps from quad to quad.
                        _uvs.Add(new Vector4(x, e, 0.5f * (wa + wb), 0.5f * (ba + bb)));
                    }
                }
                // Two triangles per quad over corners (-1,-1), (-1,1), (1,-1), (1,1).
                _indices.Add(v);
                _indices.Add(v + 1);
                _indices.Add(v + 2);
                _indices.Add(v + 1);
                _indices.Add(v + 3);
                _indices.Add(v + 2);
            }
        }
        mesh.Clear();
        mesh.SetVertices(_vertices);
        mesh.SetUVs(0, _uvs);
        mesh.SetUVs(1, _uv1);
        mesh.subMeshCount = 2; // submesh 0 is the core's pass, 1 the halo's - the same geometry, read twice
        mesh.SetTriangles(_indices, 0);
        // Both submeshes share one index list; what tells core from halo is the material each
        // gets.
        mesh.SetTriangles(_indices, 1);
        mesh.RecalculateBounds();
        Bounds bounds = mesh.bounds;
        bounds.Expand(400f); // the quads are widened in the shader, beyond the path's own bounds
        mesh.bounds = bounds;
    }

    static Vector3 Position(BoltPath path, int i) {
        BoltPoint p = path.Points[i];
        return new Vector3(p.X, p.Y, p.Z);
    }

    // The width and brightness at a point: both fall from full at the start toward TaperEnd at the
    // end, the width never below a quarter.
    static void Width(BoltPath path, int i, out float width, out float bright) {
        // A path with one point would divide by zero here, but Build only calls this for paths
        // with at least two points.
        float p = Mathf.Lerp(1f, path.TaperEnd, (float)i / (path.Points.Count - 1));
        // With TaperEnd 0 a branch's width ends at a quarter of its start while its brightness
        // reaches zero, so its tip fades out instead of thinning to nothing.
        width = path.Width * Mathf.Max(0.25f, p);
        bright = path.Brightness * p;
    }
}
}
