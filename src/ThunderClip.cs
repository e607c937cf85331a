using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>The three clip roles the mixer gives a volume, whatever those clips are.</summary>
    internal enum ThunderClip { Crack, Clap, Rumble }
}
