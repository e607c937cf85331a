/*
 * Holds one period's drawn cloud look; SkyLooks.For fills it and SkyLooks.Apply writes it onto
 * CloudParams.
 */
namespace WeatherOverhaul;

public sealed class SkyLook
{
    public float Brightness;

    public float Density;

    public float Darkness = 1f;

    public float Shape;

    public float BaseBand;

    public float BaseShape = 1f;

    public float DeckShape;

    public float DeckErosion = 1f;

    public float DeckDensity = 1f;

    public float DeckDarkness = 2f;

    public float Variety = 1f;

    public float BaseScale = 8f;

    public float BaseScalePick;

    public int Preset;
    public float VariantPick, CumulusPick, BottomPick, ThicknessPick, AltostratusPick;

    /// <summary>
    /// A negative HighKind makes Apply keep the parameters' own high clouds.
    /// </summary>
    public int HighKind;
    public float HighAmount;

    public float HighTurn;
}
