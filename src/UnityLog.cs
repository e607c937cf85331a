/*
 * Forwards each ILog level to the matching ManualLogSource method, so Info, Warn and Error land in
 * the BepInEx log.
 */
using BepInEx.Logging;

namespace WeatherOverhaul;

// ILog on top of BepInEx's ManualLogSource.
internal sealed class UnityLog : ILog
{
    private readonly ManualLogSource _source;
    public UnityLog(ManualLogSource source) => _source = source;
    public void Info(string message) => _source.LogInfo(message);
    public void Warn(string message) => _source.LogWarning(message);
    public void Error(string message) => _source.LogError(message);
}
