namespace WeatherOverhaul;

/// <summary>
/// The tunes the API holds, per cloud regime and per environment, kept apart from the code
/// that serves them.
/// </summary>
internal static class WeatherTunes
{
	public const float ShutDensity  = .5f;
	public const float ShutShape    = .5f;
	public const float ShutCumulus  = .45f;

	static readonly WeatherTune[] Regimes = new WeatherTune[System.Enum.GetValues(typeof(CloudRegime)).Length];
	static readonly System.Collections.Generic.Dictionary<string, WeatherTune> Environments =
		new(System.StringComparer.Ordinal);

	/// <summary>Bumped on every tune change, so readers can tell when to refresh.</summary>
	public static int Version { get; private set; }

	/// <summary>Marks a change made outside the setters.</summary>
	public static void Changed () => Version++;

	public static void Set (CloudRegime regime, in WeatherTune tune)
	{
		var i = (int)regime;
		// Out-of-range regimes are ignored, and an unchanged tune does not bump Version, so
		// readers avoid needless refreshes.
		if (i < 0 || i >= Regimes.Length || Regimes[i].Same(tune))
			return;
		Regimes[i] = tune;
		Version++;
	}

	/// <summary>Storing the neutral value is the same as clearing it, so a caller never has to spell one out.</summary>
	public static void Set (string environment, in WeatherTune tune)
	{
		if (environment == null)
			return;

		Environments.TryGetValue(environment, out var previous);
		// A missing key reads as the default tune, so setting a neutral tune on an absent
		// environment changes nothing.
		if (previous.Same(tune))
			return;
		var t = tune;
		if (t.IsNeutral)
			Environments.Remove(environment);
		else
			Environments[environment] = tune;
		Version++;
	}

	public static void Clear ()
	{
		System.Array.Clear(Regimes, 0, Regimes.Length);
		Environments.Clear();
		Version++;
	}

	public static WeatherTune For (CloudRegime regime, string environment)
	{
		var i = (int)regime;
		// The environment tune is combined on top of the regime tune, and an unknown regime starts
		// from the default.
		var tune = i >= 0 && i < Regimes.Length ? Regimes[i] : default;
		if (environment != null && Environments.TryGetValue(environment, out var env))
			tune = WeatherTune.Combine(tune, env);
		return tune;
	}

	/// <summary>
	/// A tune upon the cloud params the engine was going to serve, rather than an input the
	/// engine's own maths is rebalanced through, because what a cover calls overcast and what the
	/// per-formula tables mean differ enough across the pressure and wind splits that the imputed
	/// cover read back off the finished amounts is the only quantity every regime governs.
	/// </summary>
	public static void Apply (in WeatherTune tune, ref CloudParams p)
	{
		var cover = tune.CloudCover;
		if (cover < 0f)
		{
			// A scaling through zero to none at the limit, so clear sky is earned rather than reached early.
			var k = 1f + cover;
			p.Cumulus      *= k;
			p.Altostratus  *= k;
			p.Cumulonimbus *= k;
			p.Rain         *= k;
			p.Cirrus       *= k;
			p.Layer        *= k;
			p.Altocumulus  *= k;
			p.Congestus    *= k;
			p.Veil         *= k;
			p.RainDeck     *= k;
			Presets(ref p, k);
		}
		else if (cover > 0f)
		{
			// Towards a shut deck: altostratus to full, cumulus and density raised to at least the
			// shut levels, the shape held down, and the presets drawn down with them.
			p.Altostratus = Lerp(p.Altostratus, 1f,          cover);
			// Max keeps cumulus from being lowered: 0.6 cumulus at full cover stays 0.6, while 0.2
			// rises to 0.45.
			p.Cumulus     = Lerp(p.Cumulus,     System.Math.Max(p.Cumulus,            ShutCumulus), cover);
			p.DensityMultiplier = Lerp(p.DensityMultiplier, System.Math.Max(p.DensityMultiplier, ShutDensity), cover);
			p.ShapeFactor       = Lerp(p.ShapeFactor,       System.Math.Min(p.ShapeFactor,       ShutShape),   cover);
			// At full cover the presets are weighted to zero, so they stop competing with the shut
			// deck.
			Presets(ref p, 1f - cover);
		}
		// Brightness is applied for every cover, including zero.
		p.BrightnessScale *= tune.CloudBrightness;
	}

	static void Presets (ref CloudParams p, float k)
	{
		p.PresetSparse   *= k;
		p.PresetCloudy   *= k;
		p.PresetOvercast *= k;
		p.PresetStormy   *= k;
	}

	static float Lerp (float a, float b, float t) => a + (b - a) * t;
}
