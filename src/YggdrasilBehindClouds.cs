namespace WeatherOverhaul;

using System.Collections.Generic;

/// <summary>
/// The World Tree drawn behind the clouds its leaves hang under, rather than in front of them.
///
/// The game draws it during geometry, which the overcast fills in over, so the leaves go but the branches stay.
/// Written in behind the clouds the same leaves come back. Its renderers are found by the tree's
/// own shader, and each of their materials and passes is drawn again.
///
/// Written in behind the clouds the tree is lit by what arrives through the overcast rather than
/// past it, and the copy is lit from the game's light at the sun's angle this frame. The game's
/// own gains are never written, and an environment with no light of its own is left with none.
/// </summary>
internal sealed class YggdrasilBehindClouds
{
	const string ShaderName = "Custom/Yggdrasil";

	/// <summary>
	/// The game's own FogAmount rather than the weight of its colour against the sky's.
	/// </summary>
	public const float OwnFog = 0.5f;
	static readonly UnityEngine.Rendering.ShaderTagId LightModeTag = new("LightMode");
	static readonly int FogAmountId = UnityEngine.Shader.PropertyToID("_FogAmount");

	// unity_SHAr/g/b, unity_SHBr/g/b and unity_SHC, the light probe probes are lit from.
	static readonly int[] ShA = {
		UnityEngine.Shader.PropertyToID("unity_SHAr"),
		UnityEngine.Shader.PropertyToID("unity_SHAg"),
		UnityEngine.Shader.PropertyToID("unity_SHAb") };

	static readonly int[] ShB = {
		UnityEngine.Shader.PropertyToID("unity_SHBr"),
		UnityEngine.Shader.PropertyToID("unity_SHBg"),
		UnityEngine.Shader.PropertyToID("unity_SHBb") };

	static readonly int ShC = UnityEngine.Shader.PropertyToID("unity_SHC");

	/// <summary>The game's sun light colour, not the fog, which the canopy should not take.</summary>
	static readonly int SunFogId = UnityEngine.Shader.PropertyToID("_SunFogColor");

	readonly List<Entry> _entries = new();
	readonly List<UnityEngine.Renderer> _hidden = new();

	/// <summary>
	/// One mask per tree material, keyed by the tree's material. _WO_TreeTex is the tree's own
	/// main texture, since the leaf cut-out is what gets matched: the alpha test alone clips at
	/// whatever the remaining leaves average out to, which is nowhere near every pixel that is
	/// still geometry.
	/// </summary>
	readonly Dictionary<UnityEngine.Material, UnityEngine.Material> _masks = new();

	/// <summary>The tree renderers found.</summary>
	public int Count => _entries.Count;
	public int Drawn { get; private set; }
	/// <summary>Restores made, and searches made for the renderers, for the diagnostics readout.</summary>
	public int Restores { get; private set; }
	public int Searches { get; private set; }

	readonly UnityEngine.MaterialPropertyBlock _block = new();

	// One per tree material. Solid drawn with the tree's own shader renders black,
	// which is how the write version came to be.
	readonly Dictionary<UnityEngine.Material, UnityEngine.Material> _copies = new();

	EnvMan _searchedIn;
	int _searchedScene;

	// Searched again only when the scene or the environment changes, or a renderer found before
	// has been destroyed.
	public void Find()
	{
		var env = EnvMan.instance;
		var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
		if (env == _searchedIn && scene == _searchedScene &&
			!_entries.Exists(e => e.Renderer == null))
			return;

		_searchedIn = env;
		_searchedScene = scene;
		Searches++;
		_entries.Clear();

		foreach (var r in UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(
			UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None))
		{
			var m = r != null ? r.sharedMaterial : null;
			var filter = r != null ? r.GetComponent<UnityEngine.MeshFilter>() : null;
			// A renderer without a MeshFilter cannot be drawn again through the command buffer, so
			// it is left out.
			if (m == null || m.shader == null || m.shader.name != ShaderName || filter == null)
				continue;

			var indices = new List<int>();
			var passes = new List<int>();
			var all = r.sharedMaterials;
			for (int i = 0; i < all.Length; i++)
			{
				var mat = all[i];
				if (mat == null || mat.shader == null)
					continue;
				for (int p = 0; p < mat.shader.passCount; p++)
				{
					// Only passes that draw colour are kept; shadow and deferred passes would
					// write the wrong thing into the buffer behind the clouds.
					string mode = mat.shader.FindPassTagValue(p, LightModeTag).name.ToUpperInvariant();
					if (mode == "" || mode == "ALWAYS" || mode == "FORWARDBASE" || mode == "SRPDEFAULTUNLIT")
					{
						indices.Add(i);
						passes.Add(p);
					}
				}
			}

			// Each index pairs with the pass at the same position, so both arrays always have the
			// same length.
			_entries.Add(new Entry
			{
				Renderer = r, Filter = filter, Materials = all,
				MaterialIndex = indices.ToArray(), Pass = passes.ToArray()
			});
		}
	}

	/// <summary>
	/// Marks out where the tree gets drawn, so the pass can replace what was drawn there. The
	/// tree is drawn with <paramref name="mask"/> instead of its own shader, one copy of the mask
	/// per tree material.
	/// </summary>
	public void DrawMask (UnityEngine.Rendering.CommandBuffer cb, UnityEngine.Material mask, int pass)
	{
		foreach (var entry in _entries)
		{
			var r = entry.Renderer;
			if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
				continue;

			for (int i = 0; i < entry.Materials.Length; i++)
			{
				if (entry.Materials[i] != null)
					cb.DrawRenderer(r, MaskFor(entry.Materials[i], mask), i, pass);
			}
		}
	}

	UnityEngine.Material MaskFor (UnityEngine.Material tree, UnityEngine.Material template)
	{
		// A mask destroyed since it was cached reads as null and is rebuilt.
		if (_masks.TryGetValue(tree, out var mask) && mask != null)
			return mask;

		mask = new UnityEngine.Material(template) { hideFlags = UnityEngine.HideFlags.HideAndDontSave };

		// The game's textures are tiled, so the mask takes the tree's tiling as well.
		// A white stand-in keeps the hole whole where the tree has no albedo of its own.
		bool hasTex = tree.HasProperty("_MainTex") && tree.GetTexture("_MainTex") != null;
		mask.SetTexture("_WO_TreeTex", hasTex ? tree.GetTexture("_MainTex") : UnityEngine.Texture2D.whiteTexture);
		mask.SetVector("_WO_TreeTexST", hasTex
			? new UnityEngine.Vector4(tree.mainTextureScale.x, tree.mainTextureScale.y, tree.mainTextureOffset.x, tree.mainTextureOffset.y)
			: new UnityEngine.Vector4(1f, 1f, 0f, 0f));
		// Example: a tree without _Cutoff is masked at 0.5.
		mask.SetFloat("_WO_TreeCutoff", tree.HasProperty("_Cutoff") ? tree.GetFloat("_Cutoff") : 0.5f);
		_masks[tree] = mask;
		return mask;
	}

	// Allocates only the first time a material is seen; after that the copy is refreshed from
	// the source in place.
	UnityEngine.Material ForClouds (UnityEngine.Material tree, float fogScale)
	{
		if (!_copies.TryGetValue(tree, out var copy) || copy == null)
			_copies[tree] = copy = new UnityEngine.Material(tree) { hideFlags = UnityEngine.HideFlags.HideAndDontSave };

		// Refreshed every draw so changes to the tree's material carry over to the copy.
		copy.CopyPropertiesFromMaterial(tree);
		if (tree.HasProperty(FogAmountId))
			copy.SetFloat(FogAmountId, tree.GetFloat(FogAmountId) * fogScale);

		// The renderer asked for its probe channels, but whether the keyword is on what the SH
		// statics are read with depends on whether some other finished first this frame, which
		// is what left the same projects blacking the tree out under some setups and not others.
		copy.EnableKeyword("LIGHTPROBE_SH");
		return copy;
	}

	// The light probe lighting the geometry pass serves, so the copy is lit by the same ambient
	// as the tree it replaces rather than by the game's unchanged light. A renderer's own probes
	// are not drawn here because which tree each belongs to is already lost at this point.
	static void SetAmbient (UnityEngine.Rendering.CommandBuffer cb)
	{
		var ambient = UnityEngine.RenderSettings.ambientProbe;
		for (int c = 0; c < 3; c++)
		{
			// Unity's SH packing: SHA carries the linear terms plus the constant term less the z²
			// term, SHB the quadratic terms with z² tripled, and SHC the last x²−y² term of each
			// channel.
			cb.SetGlobalVector(ShA[c], new UnityEngine.Vector4(ambient[c, 3], ambient[c, 1], ambient[c, 2], ambient[c, 0] - ambient[c, 6]));
			cb.SetGlobalVector(ShB[c], new UnityEngine.Vector4(ambient[c, 4], ambient[c, 5], ambient[c, 6] * 3f, ambient[c, 7]));
		}
		cb.SetGlobalVector(ShC, new UnityEngine.Vector4(ambient[0, 8], ambient[1, 8], ambient[2, 8], 1f));
	}

	/// <summary>
	/// Looks over the trees, run once per frame ahead of either of the pipelines. What they are
	/// written with comes from the fade-independent <see cref="GameSunFog"/>, so the two serving
	/// paths agree whatever has touched the sun gain and whether the game drew its pass this
	/// frame.
	/// </summary>
	public void Look (float fogScale, bool gameColour)
	{
		// The pass is the only thing that stands the light down, so there is no vanilla light to take over from where it is off.
		gameColour &= EnvManFogPatch.Have;
		// Fetched once before the loop because GameSunFog writes and restores a global.
		var sunFog = gameColour ? GameSunFog() : default;

		foreach (var entry in _entries)
		{
			var r = entry.Renderer;
			if (r == null)
				continue;

			for (int i = 0; i < entry.Materials.Length; i++)
			{
				var mat = entry.Materials[i];
				if (mat == null)
					continue;

				// The block is shared across slots and must be cleared, or a previous slot's
				// values would carry into this one.
				_block.Clear();
				if (mat.HasProperty(FogAmountId))
					_block.SetFloat(FogAmountId, mat.GetFloat(FogAmountId) * fogScale);

				if (gameColour)
					_block.SetVector(SunFogId, sunFog);

				r.SetPropertyBlock(_block, i);
			}
		}
	}

	/// <summary>
	/// The game's own sun fog colour, where these trees are lit from.
	///
	/// Routed through a global so that Unity's own conversion does the gamma to linear step on
	/// the colour: the vanilla colour is written, read back converted, and the global is put back
	/// to what it held before.
	/// </summary>
	internal static UnityEngine.Vector4 GameSunFog()
	{
		var before = UnityEngine.Shader.GetGlobalVector(SunFogId);
		// SetGlobalColor converts gamma to linear in linear colour space, and reading the vector
		// back returns the converted value.
		UnityEngine.Shader.SetGlobalColor(SunFogId, EnvManFogPatch.VanillaSunFog);
		var after = UnityEngine.Shader.GetGlobalVector(SunFogId);
		// The previous global is put back so this read leaves no trace on what the game draws.
		UnityEngine.Shader.SetGlobalVector(SunFogId, before);
		return after;
	}

	/// <summary>Returns every renderer to using its own material, without forgetting them.</summary>
	public void Plain()
	{
		foreach (var entry in _entries)
			if (entry.Renderer != null)
				for (int i = 0; i < entry.Materials.Length; i++)
					entry.Renderer.SetPropertyBlock(null, i);
	}

	/// <summary>
	/// Draws the tree's copies into the buffer behind the clouds, lit by the ambient probe set
	/// just before, and turns the drawn renderers off until <see cref="Restore"/>.
	/// </summary>
	public void DrawInto (UnityEngine.Rendering.CommandBuffer cb, float fogScale)
	{
		// The ambient is set before any draw because the copies read the SH globals when the
		// buffer executes.
		SetAmbient(cb);

		foreach (var entry in _entries)
		{
			var r = entry.Renderer;
			if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || entry.Filter == null ||
				entry.Filter.sharedMesh == null || entry.Pass.Length == 0)
				continue;

			bool drew = false;
			for (int i = 0; i < entry.Pass.Length; i++)
			{
				// ForClouds runs when the buffer is recorded, so the fog scale is fixed at that
				// moment for this frame.
				cb.DrawRenderer(r, ForClouds(entry.Materials[entry.MaterialIndex[i]], fogScale), entry.MaterialIndex[i], entry.Pass[i]);
				drew = true;
			}

			// The geometry pass would draw it again over the clouds, putting the leaves back, so
			// it is turned off until it is restored.
			if (drew)
			{
				r.enabled = false;
				// Drawn keeps rising across frames and is never reset here, so it is a running
				// total for the diagnostics.
				_hidden.Add(r);
				Drawn++;
			}
		}
	}

	/// <summary>Turns back on every renderer this pass turned off.</summary>
	public void Restore()
	{
		// Returning early keeps Restores counting only restores that turned something back on.
		if (_hidden.Count == 0)
			return;

		foreach (var r in _hidden)
			if (r != null)
				r.enabled = true;
		_hidden.Clear();
		Restores++;
	}

	struct Entry
	{
		public UnityEngine.Renderer Renderer;
		public UnityEngine.MeshFilter Filter;
		public UnityEngine.Material[] Materials;
		public int[] MaterialIndex;
		public int[] Pass;
	}
}
