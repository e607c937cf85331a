/*
 * Reads the platform's asset bundle from the assembly's embedded resources once, at construction.
 * Its shaders, textures, compute shaders and audio clips are indexed by asset name for lookup. A
 * missing resource or a failed load is logged and leaves every dictionary empty, so each lookup
 * then returns null or an empty list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul;

// The module bundle's shaders, textures, compute shaders and audio, loaded once from the embedded asset bundle.
internal sealed class ShaderLibrary
{
    private readonly Dictionary<string, Shader> _shaders = new();
    private readonly Dictionary<string, Texture> _textures = new();
    private readonly Dictionary<string, ComputeShader> _computes = new();
    private readonly Dictionary<string, AudioClip> _audio = new();
    private readonly ILog _log;

    public ShaderLibrary(ILog log)
    {
        _log = log;
        Load();
    }

    /// <summary>
    /// An unknown name gives null rather than throwing.
    /// </summary>
    public Shader Find(string name) => _shaders.TryGetValue(name, out var shader) ? shader : null;
    public Texture FindTexture(string name) => _textures.TryGetValue(name, out var texture) ? texture : null;
    public ComputeShader FindCompute(string name) => _computes.TryGetValue(name, out var shader) ? shader : null;

    // The bundle's clips whose asset name starts with `prefix`, in name order.
    public List<AudioClip> FindAudio(string prefix)
    {
        var clips = new List<AudioClip>();
        foreach (var clip in _audio)
            if (clip.Key.StartsWith(prefix, System.StringComparison.Ordinal))
                clips.Add(clip.Value);
        // Ordinal order on clip names, so a_10 sorts before a_2.
        clips.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        return clips;
    }

    /// <summary>
    /// False for a missing shader as well as for one the current graphics device cannot run.
    /// </summary>
    public bool IsSupported(string name)
    {
        var shader = Find(name);
        return shader != null && shader.isSupported;
    }

    private void Load()
    {
        // Linux players get their own bundle; every other platform uses the default one.
        var resource = Application.platform == RuntimePlatform.LinuxPlayer
            ? "WeatherOverhaul.weatheroverhaul-linux.bundle"
            : "WeatherOverhaul.weatheroverhaul.bundle";
        using var stream = typeof(ShaderLibrary).Assembly.GetManifestResourceStream(resource);
        if (stream == null)
        {
            _log.Error($"[core] no shader bundle for {Application.platform} is embedded; modules that need shaders stay off.");
            return;
        }
        // The buffer is sized to the whole resource; a read returning zero ends the loop early and
        // leaves the remaining bytes zero.
        var data = new byte[stream.Length];
        var read = 0;
        while (read < data.Length) // Stream.Read may return short
        {
            var n = stream.Read(data, read, data.Length - read);
            if (n <= 0)
                break;
            read += n;
        }
        var bundle = AssetBundle.LoadFromMemory(data);
        if (bundle == null)
        {
            _log.Error($"[core] the shader bundle failed to load ({Application.platform}, {SystemInfo.graphicsDeviceType}); modules that need shaders stay off.");
            return;
        }
        // Keys are asset names, so of two assets of one kind with the same name, the one loaded
        // last is kept.
        foreach (var shader in bundle.LoadAllAssets<Shader>()) _shaders[shader.name] = shader;
        foreach (var texture in bundle.LoadAllAssets<Texture>()) _textures[texture.name] = texture;
        foreach (var compute in bundle.LoadAllAssets<ComputeShader>()) _computes[compute.name] = compute;
        foreach (var audio in bundle.LoadAllAssets<AudioClip>()) _audio[audio.name] = audio;
        var names = new List<string>();
        // The log line marks each shader the graphics device cannot run.
        foreach (var shader in _shaders) names.Add($"{shader.Key}{(shader.Value.isSupported ? "" : " (unsupported)")}");
        _log.Info($"[core] shaders ({SystemInfo.graphicsDeviceType}): {string.Join(", ", names)}; textures: {string.Join(", ", _textures.Keys)}; compute: {string.Join(", ", _computes.Keys)}; audio: {string.Join(", ", _audio.Keys)}");
    }
}
