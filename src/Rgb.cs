/*
 * A plain three-float colour with componentwise scaling by a float and componentwise addition,
 * printed to three significant digits.
 */
namespace WeatherOverhaul
{
    internal struct Rgb
    {
        public float R, G, B;

        public Rgb(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        public static Rgb operator *(Rgb a, float k) => new Rgb(a.R * k, a.G * k, a.B * k);

        public static Rgb operator +(Rgb a, Rgb b) => new Rgb(a.R + b.R, a.G + b.G, a.B + b.B);

        public override string ToString() => string.Format("({0:G3}, {1:G3}, {2:G3})", R, G, B);
    }
}
