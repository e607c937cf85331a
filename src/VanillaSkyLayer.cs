namespace WeatherOverhaul;

/// <summary>
/// A copy of the game's sky material, alive only while the pass itself draws the sky.
///
/// The game's own shader carries a band of its own, so zero it outright while this pass draws the sky and
/// the game's sky is never drawn by day. The night sky stays by keeping a copy of the material above
/// the game set below it, which the engine pre-composites into reflection probes and into the
/// XR eye views. The copy's moon can be blacked out where another one already draws.
///
/// The copy is dropped the moment the game picks another material, and the hand-over waits for
/// the scenes during which the new material will not last, since swapping back and forth per
/// logout is not cheaper than carrying the copy. Without this another mod that swaps the skybox
/// would lose the sky for good, as can swapping a material shared between quality levels.
/// </summary>
internal sealed class VanillaSkyLayer
{
	const  string Suffix = " (WeatherOverhaul night layer)";
	static readonly int SkyTint       = UnityEngine.Shader.PropertyToID("_SkyTint");
	static readonly int GroundColor   = UnityEngine.Shader.PropertyToID("_GroundColor");
	static readonly int Thickness     = UnityEngine.Shader.PropertyToID("_AtmosphereThickness");
	static readonly int MoonColor     = UnityEngine.Shader.PropertyToID("_MoonColor");

	readonly ILog _log;
	UnityEngine.Material _original;
	UnityEngine.Material _layer;

	/// <summary>Once per material, so swapping each scene does not read as breaking each scene.</summary>
	bool _warned;

	/// <summary>True once the night has been given back for the dawn already carried.</summary>
	bool _givenWay;

	public VanillaSkyLayer (ILog log)
	{
		_log = log;
	}

	/// <summary>
	/// While given way the game's own material is back in the skybox slot, so that still counts as
	/// active.
	/// </summary>
	public bool Active => _layer != null &&
		(UnityEngine.RenderSettings.skybox == _layer ||
		 (_givenWay && UnityEngine.RenderSettings.skybox == _original));
	public bool GivenWay => Active && _givenWay;
	public UnityEngine.Material Original => _original;
	public UnityEngine.Material Layer => _layer;

	public void Engage() => Adopt(UnityEngine.RenderSettings.skybox);

	/// <summary>
	/// Keeps the layer while the night stays, gives it back while dawn is only carried in the tint set.
	///
	/// The layer's scattering is black in every regime, so a night left in place darkens what dawn is
	/// carrying in the same place rather than keeping anything of it.
	/// </summary>
	public void Tick (bool giveWay)
	{
		var skybox = UnityEngine.RenderSettings.skybox;
		// Only the game's own material or this layer counts as ours; anything else means the
		// skybox was changed from outside.
		if (skybox == _original || (_layer != null && skybox == _layer))
		{
			// The original did not fit the shader's properties, so there is no layer to swap in.
			if (_layer == null)
				return;

			var pick = giveWay ? _original : _layer;
			if (skybox != pick)
				UnityEngine.RenderSettings.skybox = pick;
			_givenWay = giveWay;
			return;
		}

		if (!_warned)
		{
			_warned = true;
			_log.Warn($"[sky] another mod replaced the skybox with '{(skybox != null ? skybox.name : "nothing")}'" +
			          (Fits(skybox) ? "; the sky keeps working on top of it." : "; it is not the game's kind of sky, so the physical sky stands down while it is there."));
		}
		// Adopting the new material restarts the layer on it, or stands down if it does not fit.
		Adopt(skybox);
	}

	/// <summary>
	/// The game draws a moon over its whole sky whenever Time Of Day has one above the horizon,
	/// so where another moon is already drawn it would show up a second time. Black rather than a
	/// full hide, so the game's own fade over the width of the disc still lands at darkness instead
	/// of at a sudden step.
	/// </summary>
	public void HideMoon (bool hide)
	{
		if (_layer == null || _original == null || !_original.HasProperty(MoonColor))
			return;
		// Restoring reads the moon colour from the original, so any change made to the game's moon
		// shows up again.
		_layer.SetColor(MoonColor, hide ? UnityEngine.Color.black : _original.GetColor(MoonColor));
	}

	public void Release()
	{
		// The skybox is handed back only if it still holds the layer, so a material set from
		// outside is not overwritten.
		if (_layer != null && UnityEngine.RenderSettings.skybox == _layer && _original != null)
			UnityEngine.RenderSettings.skybox = _original;
		DestroyLayer();
		_original = null;
		_warned = false;
		_givenWay = false;
	}

	void Adopt (UnityEngine.Material m)
	{
		DestroyLayer();
		_original = m;
		if (!Fits(m))
			return;
		// HideAndDontSave keeps the copy out of scene saves and unloads, so DestroyLayer is what
		// frees it.
		_layer = new UnityEngine.Material(m) { name = m.name + Suffix, hideFlags = UnityEngine.HideFlags.HideAndDontSave };
		// Zeroed so the game's own medium lights nothing, which is what lets the layer replace it
		// rather than sit under it.
		_layer.SetColor(SkyTint, UnityEngine.Color.black);
		_layer.SetColor(GroundColor, UnityEngine.Color.black);
		_layer.SetFloat(Thickness, 0f);
		UnityEngine.RenderSettings.skybox = _layer;
	}

	static bool Fits (UnityEngine.Material m) =>
		m != null && m.HasProperty(SkyTint) && m.HasProperty(GroundColor) && m.HasProperty(Thickness);

	void DestroyLayer()
	{
		if (_layer != null)
			UnityEngine.Object.Destroy(_layer);
		_layer = null;
		_givenWay = false;
	}
}
