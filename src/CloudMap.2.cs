/*
 * Owns a 512-square linear ARGB32 render texture with repeat wrap and mipmaps that it fills by
 * hand. The constructor publishes the texture to every shader as _WO_CloudMap once, and the
 * texture is then redrawn on demand. Render packs a WeatherMapInput into the material's vector
 * properties, records a draw and a mip rebuild into one reused command buffer, and runs it at
 * once. Release destroys the texture and material, so it has to come after the last Render.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    // Renders the shared weather map onto the texture the cloud shader samples.
    internal sealed class CloudMap
    {
        public const int Size = 512;
        public const float Extent = 128000f;
        /// <summary>
        /// Property IDs are looked up once for the type and reused by every SetVector call.
        /// </summary>
        private static readonly int MapId = Shader.PropertyToID("_WO_CloudMap");
        private static readonly int AId = Shader.PropertyToID("_WO_MapA");
        private static readonly int BId = Shader.PropertyToID("_WO_MapB");
        private static readonly int DeckId = Shader.PropertyToID("_WO_MapDeck");
        private static readonly int CoverId = Shader.PropertyToID("_WO_MapCover");
        private static readonly int FrontId = Shader.PropertyToID("_WO_MapFront");
        private static readonly int PlayerId = Shader.PropertyToID("_WO_MapPlayer");
        private static readonly int VarietyId = Shader.PropertyToID("_WO_MapVariety");

        private readonly Material _material;
        /// <summary>
        /// One buffer is kept and refilled on each Render rather than allocated for each draw.
        /// </summary>
        private readonly CommandBuffer _cb = new CommandBuffer { name = "WeatherOverhaul weather map" };

        public RenderTexture Texture
        {
            get;
        }

        public int Renders
        {
            get; private set;
        }

        public CloudMap(Shader clouds)
        {
            // HideAndDontSave keeps the material out of the scene and its save, so only Release
            // destroys it.
            _material = new Material(clouds) { hideFlags = HideFlags.HideAndDontSave };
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
            // The diagnostics hold the same texture object.
            WeatherDiagnostics.CloudMapTexture = Texture;
            Shader.SetGlobalTexture(MapId, Texture);
        }

        public void Render(in WeatherMapInput m)
        {
            // A and B share one layout: cumulus in x, altostratus in y and rain in w, with z left
            // at 0.
            _material.SetVector(AId, new Vector4(m.A.Cumulus, m.A.Altostratus, 0F, m.A.Rain));
            _material.SetVector(BId, new Vector4(m.B.Cumulus, m.B.Altostratus, 0F, m.B.Rain));
            _material.SetVector(DeckId, new Vector4(m.A.DeckTop, m.B.DeckTop, m.Shelf, m.RainCover));
            // Only variety is clamped to 0..1 here; the other inputs reach the shader as given.
            _material.SetVector(VarietyId, new Vector4(Mathf.Clamp01(m.A.Variety), Mathf.Clamp01(m.B.Variety), 0F, 0F));
            // The cover bounds are kept only when outer exceeds inner and inner is not negative.
            // Anything else, NaN included, falls back to 3000 and 6000; inner 4000 with outer 3000
            // is one such case.
            _material.SetVector(CoverId, m.CoverOuter > m.CoverInner && m.CoverInner >= 0F
                ? new Vector4(m.CoverInner, m.CoverOuter, 0F, 0F) : new Vector4(3000F, 6000F, 0F, 0F));
            _material.SetVector(FrontId, new Vector4(m.FrontDirX, m.FrontDirZ, m.FrontEdge, m.FrontStrength));
            _material.SetVector(PlayerId, new Vector4(m.PlayerMapX, m.PlayerMapZ, m.Evolve, m.EvolveFine));

            // Without Clear, the previous Render's commands would run again ahead of the new ones.
            _cb.Clear();
            _cb.SetRenderTarget(Texture);
            // Pass 0 draws one triangle of three procedural vertices with no mesh, so the shader
            // places the vertices itself.
            _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
            // Mips are rebuilt after the draw because autoGenerateMips is off, and trilinear
            // filtering reads them.
            _cb.GenerateMips(Texture);
            using (KeepActiveTarget.Begin())
            {
                Graphics.ExecuteCommandBuffer(_cb);
            }

            // Counts the renders issued so far.
            Renders++;
        }

        public void Release()
        {
            _cb.Release();
            Texture.Release();
            Object.Destroy(Texture);
            Object.Destroy(_material);
        }
    }
}
