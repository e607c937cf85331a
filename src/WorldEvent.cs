/*
 * One scattered event with a time, a position and a key that seeds its own repeatable draws.
 */
using Unity.Mathematics;

namespace WeatherOverhaul;

internal struct WorldEvent
{
    public double Time;
    public float X;
    public float Z;
    public uint Key;

    public Random Draws()
    {
        return Random.CreateFromIndex(Key);
    }
}
