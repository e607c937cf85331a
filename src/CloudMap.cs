/*
 * Renders a 1024-square weather map texture from one WeatherMapInput on each Render call. It packs
 * the input's fields into seven shader vectors on a private material, then replays a command
 * buffer that draws three procedural vertices into the texture and builds its mips. The texture is
 * created once in the constructor and published as the global shader texture _WO_CloudMap, so
 * shaders can sample it with no reference to this class. Release frees the buffer, texture and
 * material, after which Render would work on released objects.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>
/// Owns the weather map target and its per-frame render.
/// </summary>
sealed class CloudMap
{
    public const int Size = 1024;
    public const float Extent = 128000f;

    /// <summary>
    /// Property IDs are resolved once per type, so each Render sets its vectors by integer ID
    /// instead of by string.
    /// </summary>
    static readonly int MapId = Shader.PropertyToID("_WO_CloudMap");
    static readonly int AId = Shader.PropertyToID("_WO_MapA");
    static readonly int BId = Shader.PropertyToID("_WO_MapB");
    static readonly int DeckId = Shader.PropertyToID("_WO_MapDeck");
    static readonly int CoverId = Shader.PropertyToID("_WO_MapCover");
    static readonly int FrontId = Shader.PropertyToID("_WO_MapFront");
    static readonly int PlayerId = Shader.PropertyToID("_WO_MapPlayer");
    static readonly int VarietyId = Shader.PropertyToID("_WO_MapVariety");

    readonly Material _material;
    readonly CommandBuffer _cb = new()
    {
        name = "WeatherOverhaul weather map"
    };

    public CloudMap(Shader clouds)
    {
        _material = new Material(clouds)
        {
            hideFlags = HideFlags.HideAndDontSave
        };

        Texture = new RenderTexture(Size, Size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
        {
            name = "WeatherOverhaul weather map",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            useMipMap = true,
            autoGenerateMips = false,
            hideFlags = HideFlags.HideAndDontSave
        };
        Texture.Create();

        WeatherDiagnostics.CloudMapTexture = Texture;
        Shader.SetGlobalTexture(MapId, Texture);
    }

    public RenderTexture Texture { get; }
    public int Renders { get; private set; }

    public void Render(in WeatherMapInput m)
    {
        _material.SetVector(AId, new Vector4(m.A.Cumulus, m.A.Altostratus, 0f, m.A.Rain));
        _material.SetVector(BId, new Vector4(m.B.Cumulus, m.B.Altostratus, 0f, m.B.Rain));
        _material.SetVector(DeckId, new Vector4(m.A.DeckTop, m.B.DeckTop, m.Shelf, m.RainCover));
        _material.SetVector(VarietyId, new Vector4(Mathf.Clamp01(m.A.Variety), Mathf.Clamp01(m.B.Variety), Mathf.Clamp01(m.A.Towers), Mathf.Clamp01(m.B.Towers)));

        // An unset or inverted envelope falls back to the default band.
        _material.SetVector(CoverId, m.CoverOuter > m.CoverInner && m.CoverInner >= 0f
            ? new Vector4(m.CoverInner, m.CoverOuter, 0f, 0f)
            : new Vector4(3000f, 6000f, 0f, 0f));

        _material.SetVector(FrontId, new Vector4(m.FrontDirX, m.FrontDirZ, m.FrontEdge, m.FrontStrength));

        _material.SetVector(PlayerId,
            new Vector4(m.PlayerMapX, m.PlayerMapZ, m.Evolve, m.EvolveFine));

        // The same buffer is reused on every call, so it is cleared before recording; otherwise
        // the previous call's commands would run again.
        _cb.Clear();
        _cb.SetRenderTarget(Texture);
        _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
        _cb.GenerateMips(Texture);

        using (KeepActiveTarget.Begin())
        {
            Graphics.ExecuteCommandBuffer(_cb);
        }

        // Counts the renders executed since construction.
        Renders++;
    }

    public void Release()
    {
        _cb.Release();
        Texture.Release();
        UnityEngine.Object.Destroy(Texture);
        UnityEngine.Object.Destroy(_material);
    }
}
