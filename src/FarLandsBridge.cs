using System;
using System.Reflection;

namespace WeatherOverhaul;

/// <summary>The far world's land, as seen by FarLands, when it is installed there.</summary>
internal static class FarLandsBridge
{
    // The type is found by name across the loaded assemblies rather than assumed; delegates keep
    // the reads cheap.
    private static bool _probed;
    private static Func<bool> _active;
    private static Func<float> _centerX, _centerZ, _size, _step;
    private static string _mismatch;

    /// <summary>
    /// Outputs are zeroed first, so a false return never leaves stale numbers. An error is reported
    /// at most once per probe.
    /// </summary>
    internal static bool TryRead(out float centerX, out float centerZ, out float size, out float step, out string error)
    {
        centerX = centerZ = size = step = 0f;
        error = null;
        Probe();
        // A mismatch is handed out once and then cleared, so the warning built from it appears
        // only once until Reset.
        if (_mismatch != null) { error = _mismatch; _mismatch = null; }
        if (_active == null) return false;
        try
        {
            if (!_active()) return false;
            centerX = _centerX();
            centerZ = _centerZ();
            size = _size();
            step = _step();
            // Any NaN or infinity among the four carries into their sum, so one check rejects them
            // all. A size of zero or less is rejected as well.
            return size > 0f && !float.IsNaN(centerX + centerZ + size + step) && !float.IsInfinity(centerX + centerZ + size + step);
        }
        catch (Exception e)
        {
            // A getter that throws disables the bridge until Reset. The probe is not rerun,
            // because _probed stays true.
            _active = null;
            error = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// The next TryRead searches the assemblies again.
    /// </summary>
    internal static void Reset()
    {
        _probed = false;
        _active = null;
        _mismatch = null;
    }

    private static void Probe()
    {
        if (_probed) return;
        // This is set before searching, so an absent type costs one search rather than one per
        // call.
        _probed = true;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type;
            // GetType can throw for some loaded assemblies; those are passed over.
            try { type = assembly.GetType("FarLands.FarLandsReach"); }
            catch { continue; }
            if (type == null) continue;
            // The first assembly that carries the type is used; one without it is passed over.
            var active = Getter<bool>(type, "Active");
            var centerX = Getter<float>(type, "CenterX");
            var centerZ = Getter<float>(type, "CenterZ");
            var size = Getter<float>(type, "Size");
            var step = Getter<float>(type, "UpdateStep");
            if (active == null || centerX == null || centerZ == null || size == null || step == null)
            {
                _mismatch = assembly.GetName().Name + "'s FarLandsReach lacks Active, CenterX, CenterZ, Size or UpdateStep";
                return;
            }
            _centerX = centerX; _centerZ = centerZ; _size = size; _step = step; _active = active;
            return;
        }
    }

    private static Func<T> Getter<T>(Type type, string name)
    {
        // Only a public static getter of the expected type is read; anything else is treated as a
        // mismatch.
        var method = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
        // The return type must match exactly, so a double or int property yields null and counts
        // as a mismatch.
        return method != null && method.ReturnType == typeof(T) ? (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), method) : null;
    }
}
