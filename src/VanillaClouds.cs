namespace WeatherOverhaul;

/// <summary>
/// The game's own cloud renderers, recognised the way the game's own code recognises them.
///
/// Both pipelines take the game's cloud layer out when the settings ask for this pass in their
/// place, skipping the quads that carry it and the instancers that feed it, so the overcast the
/// settings were tuned against is not doubled over.
/// </summary>
internal sealed class VanillaClouds
{
	readonly System.Collections.Generic.List<UnityEngine.Renderer> _hidden = new();
	readonly System.Collections.Generic.List<UnityEngine.Renderer> _known = new();

	EnvMan _searchedIn;
	int _searchedScene;

	public int Hidden => _hidden.Count;
	public System.Collections.Generic.IReadOnlyList<UnityEngine.Renderer> HiddenRenderers => _hidden;

	public void Hide()
	{
		var env = EnvMan.instance;
		var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
		// A destroyed renderer in the cache compares equal to null, which forces a fresh search
		// rather than a write to a dead object.
		if (env != _searchedIn || scene != _searchedScene || _known.Exists(r => r == null))
		{
			_searchedIn = env;
			_searchedScene = scene;
			var search = System.Diagnostics.Stopwatch.StartNew();
			_known.Clear();
			// Inactive objects are included so clouds switched on later are already known and get
			// hidden once enabled.
			foreach (var r in UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(
				UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None))
				if (r != null && IsVanillaCloud(r))
					_known.Add(r);
			WeatherDiagnostics.VanillaCloudsHideMs = (float)search.Elapsed.TotalMilliseconds;
		}

		// Only renderers this call turned off are remembered, so Restore never enables one the
		// game had off itself.
		foreach (var r in _known)
			if (r.enabled)
			{
				r.enabled = false;
				// Hide runs repeatedly, so the check keeps a renderer from being listed twice.
				if (!_hidden.Contains(r)) _hidden.Add(r);
			}
	}

	// Remembered renderers may be destroyed between scenes, which is just gone, and are left
	// alone rather than written to.
	public void Restore()
	{
		foreach (var r in _hidden)
			if (r != null) r.enabled = true;
		_hidden.Clear();
	}

	static bool IsVanillaCloud (UnityEngine.Renderer r)
	{
		var m = r.sharedMaterial;
		if (m == null || m.shader == null)
			return false;
		var name = m.shader.name;
		// Distant cloud quads share the generic sky-object shader and are told apart only by their
		// material name prefix.
		return name == "Custom/Clouds" || (name == "Custom/SkyObject" && m.name.StartsWith("distantclouds"));
	}
}
