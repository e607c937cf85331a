/*
 * Builds a snow cap for one rock renderer as a coroutine spread over frames, then hangs it under
 * the rock and adds it to the rock's LOD group. Create gathers the rock's support colliders and
 * has SnowSupport sample the rock's mesh into a grid of heights and normals. It confirms columns
 * with downward raycasts, first on a coarse grid and then filling in, and drops columns that miss
 * or sit low. SnowCapGeometry.BuildSteps turns the rest into a mesh, and Shape packs the normals
 * into a texture. The owner then calls Sync and Valid on the cap and must call Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeatherOverhaul;

// A snow cap over one rock part: a mesh built from downward samples of the rock's own surface, kept only where
// the rays land on the rock's own colliders, parented to the part and hidden with it.
internal sealed class RockSnowCap : IDisposable
{
	readonly GameObject root;
	readonly Mesh mesh;
	readonly Bounds sourceBounds;
	/// <summary>
	/// The colliders found at build time; Valid requires every one of them to still be enabled and
	/// active.
	/// </summary>
	readonly Collider[] supports;
	readonly LODGroup lodGroup;
	readonly MeshRenderer renderer;
	readonly Texture2D shape;
	const float Spacing = 0.095f;
	const float LargeSpacing = 0.13f;
	const float MaxSize = 48f;
	/// <summary>
	/// When the grid has at most this many cells, the first pass casts every column (16641 is 129
	/// by 129); above it, CoarseRays is used as the coarse grid's stride.
	/// </summary>
	const int FullRays = 16641;
	const int CoarseRays = 4;
	/// <summary>
	/// Rays are counted across rows, and a frame is yielded once a row ends with at least this
	/// many.
	/// </summary>
	const int RaysPerStep = 128;
	/// <summary>
	/// The largest gap found between a column's sampled height and its ray hit, over the columns
	/// that have both.
	/// </summary>
	public float ColliderDifference { get; private set; }

	public void Sync(MeshRenderer source)
	{
		// Checks root first because it is a Unity object that may already be destroyed.
		if (root) root.SetActive(source && source.enabled && source.gameObject.activeInHierarchy);
	}

	// the cap still fits its rock: the rock's bounds are unchanged and every collider it was built on is still there
	public bool Valid(MeshRenderer source)
		=> source && source.bounds == sourceBounds
			&& supports.All(c => c && c.enabled && c.gameObject.activeInHierarchy);

	/// <summary>
	/// The constructor runs after root has been parented to the rock, so the parent's renderer is
	/// the rock's own.
	/// </summary>
	RockSnowCap(GameObject root, Mesh mesh, Texture2D shape, Bounds bounds, Collider[] supports)
	{
		this.root = root;
		this.mesh = mesh;
		this.shape = shape;
		sourceBounds = bounds;
		this.supports = supports;
		renderer = root.GetComponent<MeshRenderer>();
		var hidden = root.transform.parent.GetComponent<MeshRenderer>();
		// the cap joins every LOD the part's own renderer is in, so it switches with the rock
		lodGroup = hidden.GetComponentInParent<LODGroup>();
		if (lodGroup)
		{
			var lods = lodGroup.GetLODs();
			var added = false;
			for (var i = 0; i < lods.Length; ++i)
				if (lods[i].renderers.Contains(hidden))
				{
					// The cap's renderer is appended to each LOD that holds the rock, not only the
					// first.
					lods[i].renderers = lods[i].renderers.Concat(new Renderer[] { renderer }).ToArray();
					added = true;
				}
			if (added)
				lodGroup.SetLODs(lods);
		}
	}

	// builds a cap over a frame or more; `done` gets the cap, or null and whether the rock is never worth a cap
	public static IEnumerator Create(MeshRenderer source, Material material, SnowSupport visibleSupport, SnowCapGeometry.Workspace workspace, Action<RockSnowCap, bool> done)
	{
		// These bounds are compared again after the ray passes and are stored for Valid.
		var bounds = source.bounds;
		var owner = source.GetComponentInParent<ZNetView>();
		var filter = source.GetComponent<MeshFilter>();
		// True in the second argument means the rock is never worth a cap; false lets the caller
		// try again.
		if (!filter || !filter.sharedMesh) { done(null, true); yield break; }

		// the colliders the rock's own surface may be found on: its own, and those of the same instance
		bool IsSupport(Collider c)
			=> c.gameObject == source.gameObject
				|| (c is MeshCollider meshCollider && filter && meshCollider.sharedMesh == filter.sharedMesh && c.transform == source.transform)
				|| (owner && c.GetComponentInParent<ZNetView>() == owner);

		// Searches all layers (-1) in the rock's bounds, padded by 0.1, and ignores triggers.
		var supports = Physics.OverlapBox(bounds.center, bounds.extents + Vector3.one * 0.1f, Quaternion.identity, -1, QueryTriggerInteraction.Ignore)
			.Where(IsSupport).ToArray();
		// Rocks narrower than 0.5 or wider than MaxSize in x or z get no cap.
		if (bounds.size.x < 0.5f || bounds.size.z < 0.5f || bounds.size.x > MaxSize || bounds.size.z > MaxSize) { done(null, true); yield break; }
		if (supports.Length == 0) { done(null, false); yield break; }
		var allowed = new HashSet<Collider>(supports);

		// The grid step is the larger side over 126, clamped to Spacing..LargeSpacing: a 20 m rock
		// gives 0.159, clamped to 0.13, and an 8 m rock gives 0.063, clamped to 0.095.
		var spacing = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z) / 126f, Spacing, LargeSpacing);
		var nx = Mathf.Max(7, Mathf.CeilToInt(bounds.size.x / spacing) + 3);
		var nz = Mathf.Max(7, Mathf.CeilToInt(bounds.size.z / spacing) + 3);
		// Columns 1 to nx-2 span the bounds exactly, with one extra column outside each edge; for
		// 8 m, nx is ceil(84.2)+3 = 88 and dx is 8/85 = 0.094.
		var dx = bounds.size.x / (nx - 3);
		var dz = bounds.size.z / (nz - 3);
		// Rays start 1 m above the top, and their length of size.y + 2 reaches 1 m below the
		// bottom.
		var origin = new Vector3(bounds.min.x - dx, bounds.max.y + 1f, bounds.min.z - dz);
		var heights = SnowCapGeometry.Workspace.Take<float>(ref workspace.Heights, nx * nz);
		var normals = SnowCapGeometry.Workspace.Take<Vector3>(ref workspace.ShapeNormals, nx * nz);
		// Sample fills heights and normals; the code below treats a NaN height as a column without
		// a sample.
		var sampling = visibleSupport.Sample(filter.sharedMesh, source.localToWorldMatrix, source.sharedMaterials, heights, normals, nx, nz, origin, dx, dz, bounds.min.y, bounds.size.y + 2f);
		try
		{
			while (sampling.MoveNext())
				yield return null;
		}
		finally
		{
			(sampling as IDisposable)?.Dispose();
		}
		if (visibleSupport.Failed) { done(null, false); yield break; }

		// Only these layers stop a ray, so a hit on any other collider in these layers rejects the
		// column.
		var rayMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
		var colliderDifference = 0f;
		var verdicts = SnowCapGeometry.Workspace.Take<sbyte>(ref workspace.Verdicts, nx * nz);
		// Verdicts are 0 for undecided, 1 for a hit on the rock, and -1 for a miss; the array is
		// cleared because it comes from a workspace that holds earlier builds' values.
		Array.Clear(verdicts, 0, nx * nz);
		// An 88 by 88 grid (7744 cells) casts every column in the first pass; larger grids cast
		// every 4th column.
		var coarse = nx * nz <= FullRays ? 1 : CoarseRays;
		var rays = 0;

		// a downward ray at one column: whether it lands on the rock's own colliders
		sbyte Cast(int x, int z)
		{
			var cell = z * nx + x;
			++rays;
			var hit = Physics.Raycast(origin + new Vector3(x * dx, 0f, z * dz), Vector3.down, out var rayHit, bounds.size.y + 2f, rayMask, QueryTriggerInteraction.Ignore)
				&& allowed.Contains(rayHit.collider);
			if (hit && !float.IsNaN(heights[cell]))
				colliderDifference = Mathf.Max(colliderDifference, Mathf.Abs(heights[cell] - rayHit.point.y));
			return verdicts[cell] = hit ? (sbyte)1 : (sbyte)(-1);
		}
		// The last index always counts as coarse, so CoarseAbove never points past a cast column.
		// With coarse 4 and count 10, 6 lies between 4 and 8, and 9 maps to 8 and 9.
		bool OnCoarseGrid(int i, int count) => i % coarse == 0 || i == count - 1;
		int CoarseBelow(int i) => i - i % coarse;
		int CoarseAbove(int i, int count) => Math.Min(CoarseBelow(i) + coarse, count - 1);

		// first the coarse grid's columns
		for (var z = 0; z < nz; ++z)
		{
			if (!OnCoarseGrid(z, nz)) continue;
			if (!source) { done(null, false); yield break; }
			for (var x = 0; x < nx; ++x)
				if (OnCoarseGrid(x, nx))
					Cast(x, z);
			// Rows carry their ray count forward, so several short rows can share one frame.
			if (rays < RaysPerStep) continue;
			rays = 0;
			yield return null;
		}

		// then every other column: taken from its coarse cell's corners where they agree, cast where they don't
		for (var z = 0; z < nz; ++z)
		{
			if (!source) { done(null, false); yield break; }
			for (var x = 0; x < nx; ++x)
			{
				var i = z * nx + x;
				// Columns without a sample cast no ray; their verdict stays 0, so the step below
				// clears them.
				if (verdicts[i] == 0 && !float.IsNaN(heights[i]))
				{
					var x0 = CoarseBelow(x);
					var x1 = CoarseAbove(x, nx);
					var z0 = CoarseBelow(z);
					var z1 = CoarseAbove(z, nz);
					var corner = verdicts[z0 * nx + x0];
					if (corner != 0 && corner == verdicts[z0 * nx + x1] && corner == verdicts[z1 * nx + x0] && corner == verdicts[z1 * nx + x1])
						verdicts[i] = corner;
					else
						Cast(x, z);
				}
				// Keeps only confirmed columns higher than center plus 8% of the height; a 4 m
				// tall rock centred at y 10 keeps heights above 10.32.
				if (verdicts[i] != 1 || heights[i] <= bounds.center.y + bounds.size.y * 0.08f)
					heights[i] = float.NaN;
			}
			if (rays < RaysPerStep) continue;
			rays = 0;
			yield return null;
		}
		// If the rock moved or changed during the passes, the grid no longer fits it, so the build
		// ends without a cap.
		if (!source || source.bounds != bounds) { done(null, false); yield break; }

		// The thickness is 4.5% of the shorter side, clamped to 0.07..0.24; a 3 m side gives
		// 0.135.
		var thickness = Mathf.Clamp(Mathf.Min(bounds.size.x, bounds.size.z) * 0.045f, 0.07f, 0.24f);
		var shaped = !WeatherDiagnostics.SnowCapShapeOff;
		float[] up = null;
		if (shaped)
		{
			up = SnowCapGeometry.Workspace.Take<float>(ref workspace.ShapeUp, nx * nz);
			for (var i = 0; i < nx * nz; ++i)
				up[i] = normals[i].y;
		}
		Mesh mesh = null;
		// BuildSteps hands its mesh over through the callback, and mesh stays null if none is
		// made.
		var building = SnowCapGeometry.BuildSteps(heights, nx, nz, origin, dx, dz, thickness, source.transform, m => mesh = m, workspace, up);
		try
		{
			while (true)
			{
				if (!source)
				{
					// A mesh made before the rock vanished would otherwise be left behind.
					if (mesh) UnityEngine.Object.Destroy(mesh);
					done(null, false);
					yield break;
				}
				if (!building.MoveNext()) break;
				yield return null;
			}
		}
		finally
		{
			((IDisposable)building).Dispose();
		}
		if (!mesh) { done(null, true); yield break; }

		Texture2D shape = null;
		if (shaped)
		{
			var shaping = Shape(normals, nx, nz, t => shape = t);
			while (shaping.MoveNext())
			{
				if (!source)
				{
					UnityEngine.Object.Destroy(mesh);
					if (shape) UnityEngine.Object.Destroy(shape);
					done(null, false);
					yield break;
				}
				yield return null;
			}
		}

		// Releases the mesh's CPU-side copy unless the diagnostic flag keeps it.
		if (!WeatherDiagnostics.SnowKeepMeshData) mesh.UploadMeshData(true);
		var root = new GameObject("WeatherOverhaul snow cap") { layer = source.gameObject.layer };
		// Without keeping world position, the cap takes the rock's own local origin, which matches
		// the source.transform the mesh was built against.
		root.transform.SetParent(source.transform, false);
		root.AddComponent<MeshFilter>().sharedMesh = mesh;
		var meshRenderer = root.AddComponent<MeshRenderer>();
		meshRenderer.sharedMaterial = material;
		meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
		meshRenderer.receiveShadows = true;
		var properties = new MaterialPropertyBlock();
		properties.SetFloat("_CapShapeWeight", shape ? 1f : 0f);
		if (shape)
		{
			properties.SetTexture("_CapShape", shape);
			// Each texel covers 2 by 2 columns, so the rect starts half a column before column 0
			// and spans width × 2 × dx; 44 texels at dx 0.094 cover 8.3 m.
			properties.SetVector("_CapShapeRect", new Vector4(origin.x - dx * 0.5f, origin.z - dz * 0.5f, shape.width * 2 * dx, shape.height * 2 * dz));
		}
		meshRenderer.SetPropertyBlock(properties);
		done(new RockSnowCap(root, mesh, shape, bounds, supports) { ColliderDifference = colliderDifference }, false);
	}

	// the surface normals averaged over 2x2 columns, packed as x and z into a two-channel texture
	static IEnumerator Shape(Vector3[] normals, int nx, int nz, Action<Texture2D> done)
	{
		// This rounds up, so an odd grid count leaves a last texel that averages a single column:
		// nx 89 gives 45.
		var w = (nx + 1) / 2;
		var h = (nz + 1) / 2;
		var texels = new byte[w * h * 2];
		for (var j = 0; j < h; ++j)
		{
			for (var i = 0; i < w; ++i)
			{
				var sum = Vector3.zero;
				for (var z = 2 * j; z <= Math.Min(2 * j + 1, nz - 1); ++z)
					for (var x = 2 * i; x <= Math.Min(2 * i + 1, nx - 1); ++x)
						sum += normals[z * nx + x];
				// A zero sum falls back to straight up, not to a NaN direction.
				var normal = sum.sqrMagnitude > 1e-08f ? sum.normalized : Vector3.up;
				// Maps each component from -1..1 to 0..255.
				texels[2 * (j * w + i)] = (byte)Mathf.RoundToInt((normal.x * 0.5f + 0.5f) * 255f);
				texels[2 * (j * w + i) + 1] = (byte)Mathf.RoundToInt((normal.z * 0.5f + 0.5f) * 255f);
			}
			if (j % 64 == 63)
				yield return null;
		}
		var texture = new Texture2D(w, h, TextureFormat.RG16, false, true)
		{
			name = "WeatherOverhaul snow cap shape",
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Bilinear
		};
		texture.SetPixelData(texels, 0, 0);
		// No mipmaps are made, and the texture is made no longer readable, which frees its CPU
		// copy.
		texture.Apply(false, true);
		done(texture);
	}

	public void Dispose()
	{
		if (lodGroup)
		{
			var lods = lodGroup.GetLODs();
			for (var i = 0; i < lods.Length; ++i)
				lods[i].renderers = lods[i].renderers.Where(r => r != renderer).ToArray();
			lodGroup.SetLODs(lods);
		}
		// Destroy takes effect only at the end of the frame, so the cap is hidden at once first.
		if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
		if (mesh) UnityEngine.Object.Destroy(mesh);
		if (shape) UnityEngine.Object.Destroy(shape);
	}
}
