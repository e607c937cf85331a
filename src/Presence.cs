/*
 * Two enums: a three-state presence and a three-way rescan choice.
 */
namespace WeatherOverhaul
{
    internal enum Presence
    {
        Playing,
        Waiting,
        Gone,
    }

    internal enum RescanDecision
    {
        None,
        Rescan,
        RescanAndHide,
    }
}
