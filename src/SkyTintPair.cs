namespace WeatherOverhaul;

/// <summary>
/// The game lights its sky and its sun from a pair of gains read off the TOD curve,
/// with only one value per leg: every comparison that matters comes down to their ratio.
///
/// One gain has to feed two blends weighted by the same two numbers, and so cannot make
/// both right while this mod scales it. Handing the sky out at the weight the game reads
/// the curve at breaks the Sun too, on a day where the sky does not reach as far, because
/// the two sides carry the sky over different distances.
///
/// Split into a curve-facing value and a sky-facing one, each held back once, the pair
/// serves both exactly, and where the two weights sit close together it reduces to their
/// shared average.
///
/// They are aimed, not stepped, and each channel eases towards its target at a speed set
/// by how far it still has to go.
/// </summary>
internal sealed class SkyTintPair
{
	/// <summary>Past this the two legs are trusted to be apart and each is served exactly.</summary>
	public const float MinSeparation  = .2f;
	/// <summary>Where the split between the two legs is served in full.</summary>
	public const float FullSeparation = .5f;

	public Rgb Toward { get; private set; } = One;
	public Rgb Away  { get; private set; } = One;

	readonly bool _smooth;

	bool _started;
	Rgb  _aimToward = One;
	Rgb  _aimAway   = One;

	/// <param name="smooth">
	/// For fields stepped between frames, defaults on. Ramps the split in above the minimum
	/// separation rather than switching it on at once.
	/// </param>
	public SkyTintPair(bool smooth = true) => _smooth = smooth;

	/// <summary>
	/// Targets are fixed weights, lighting sits on them, painting derives from spreads so its
	/// breaks cancel, and a clamping boundary is where they diverge.
	/// </summary>
	public bool Aim (Rgb vanillaToward, Rgb oursToward, Rgb vanillaAway, Rgb oursAway,
	                 Rgb towardAtReading, Rgb awayAtReading, float wT, float wA)
	{
		// A NaN weight would poison every later mix and ease, so the frame is skipped and the
		// current gains hold.
		if (float.IsNaN(wT) || float.IsNaN(wA))
			return false;

		// The legs are crossed on purpose: the toward target is judged against the curve read at
		// the away weight's partner, so each leg's need accounts for the other.
		var awayMix = Mix(awayAtReading, towardAtReading, wT);
		var towardMix = Mix(awayAtReading, towardAtReading, wA);

		if (!SkyTint.Target(vanillaToward, oursToward, awayMix, out var needT) ||
		    !SkyTint.Target(vanillaAway,   oursAway,   towardMix, out var needA))
			return false;

		// Solve runs before the first-frame latch so the latch takes a real target rather than
		// neutral.
		Solve(needT, needA, wT, wA, out _aimToward, out _aimAway, _smooth);

		if (!_started)
		{
			// Never sit at neutral before the game's own gains are read: in a scene too dark to raise the
			// sky, every frame of that would be latched as an earning and held after the sun had risen.
			_started = true;
			Toward = _aimToward;
			Away = _aimAway;
		}

		return true;
	}

	/// <summary>Neutral, so when there is nothing to give back nothing stays given.</summary>
	public void AimNeutral() { _aimToward = One; _aimAway = One; }

	/// <summary>
	/// What the aim says, arrived at rather than taken. Because the sky and the sun do not
	/// agree in angle, each of them eases along its own line towards its own target.
	/// </summary>
	public void Advance (float dt)
	{
		// Zero, negative and NaN steps all leave the gains where they are.
		if (!(dt > 0f))
			return;
		const float tau = 1f;
		// With tau of one second, a 0.1 s frame moves about 9.5% of the remaining way, and a 1 s
		// frame about 63%, independent of frame rate.
		var k = 1d - System.Math.Exp(-dt / tau);
		Toward = new Rgb(
			SkyTint.EaseLog(Toward.R, _aimToward.R, k),
			SkyTint.EaseLog(Toward.G, _aimToward.G, k),
			SkyTint.EaseLog(Toward.B, _aimToward.B, k));
		Away = new Rgb(
			SkyTint.EaseLog(Away.R, _aimAway.R, k),
			SkyTint.EaseLog(Away.G, _aimAway.G, k),
			SkyTint.EaseLog(Away.B, _aimAway.B, k));
	}

	/// <summary>Same pair of targets, two reads of the game's gains, so a break is the judge this leg is against.</summary>
	public void Step (Rgb vanillaToward, Rgb oursToward, Rgb vanillaAway, Rgb oursAway,
	                  Rgb towardAtReading, Rgb awayAtReading, float wT, float wA, float dt)
	{
		if (Aim(vanillaToward, oursToward, vanillaAway, oursAway, towardAtReading, awayAtReading, wT, wA))
			Advance(dt);
	}

	public void Reset()
	{
		_started = false;
		Toward = One;
		Away = One;
		AimNeutral();
	}

	/// <summary>
	/// The answer, apart from the walk to it, for the tests to be held against.
	/// Below the minimum separation both legs take the average; above it the exact split is
	/// blended in over the next 0.3 of separation when smoothing is on.
	/// </summary>
	public static void Solve (Rgb needT, Rgb needA, float wT, float wA, out Rgb toward, out Rgb away, bool smooth = true)
	{
		var wD = wT - wA;
		var sep = System.Math.Abs(wD);
		var both = new Rgb((needT.R + needA.R) * .5f, (needT.G + needA.G) * .5f, (needT.B + needA.B) * .5f);
		// Written as a negated comparison so a NaN separation also falls back to the average.
		if (!(sep > MinSeparation))
		{
			toward = away = SkyTint.ClampGains(both);
			return;
		}

		// Example: at a separation of 0.35 the exact split is half blended in; from 0.5 on it is
		// served in full.
		var crossing = smooth ? System.Math.Min(1f, (sep - MinSeparation) / 0.3f) : 1f;
		var earnT = new Rgb(ExcessFor(needT.R, needA.R, wT, wA, wD), ExcessFor(needT.G, needA.G, wT, wA, wD), ExcessFor(needT.B, needA.B, wT, wA, wD));
		var earnA = new Rgb(ExcessAway(needT.R, needA.R, wT, wA, wD), ExcessAway(needT.G, needA.G, wT, wA, wD), ExcessAway(needT.B, needA.B, wT, wA, wD));

		// The two legs narrow the one spread differently so their shifts balance, which turns the
		// pair and moves each towards the colour the other wants. Built on the sum's direction each
		// carries the same chromatic response as the Sun, so whatever holds the Sun's response
		// against the game holds the sky's as well.
		toward = SkyTint.ClampGains(Mix(both, earnT, crossing));
		away = SkyTint.ClampGains(Mix(both, earnA, crossing));
	}

	/// <summary>
	/// Solves the pair of blend equations for the toward leg; the division is safe here because wD
	/// is more than MinSeparation away from zero.
	/// </summary>
	static float ExcessFor (float need, float needOther, float wT, float wA, float wD) =>
		((1 - wA) * need - (1 - wT) * needOther) / wD;

	/// <summary>
	/// For equal needs this returns the same value as ExcessFor, so the split only opens where the
	/// two legs want different gains.
	/// </summary>
	static float ExcessAway (float needT, float needA, float wT, float wA, float wD) =>
		(wT * needA - wA * needT) / wD;

	static Rgb Mix (Rgb away, Rgb toward, float w) => new(
		away.R + (toward.R - away.R) * w,
		away.G + (toward.G - away.G) * w,
		away.B + (toward.B - away.B) * w);

	static readonly Rgb One = new(1f, 1f, 1f);
}
