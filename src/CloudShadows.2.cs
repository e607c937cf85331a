/*
 * Renders a cloud shadow map on the GPU into a square render texture and installs it as a light's
 * cookie. Apply is called repeatedly: it takes over a light, remembers that light's original
 * cookie and cookie size, and recreates the texture when the requested size changes. It redraws
 * only when the texture is new, when diagnostics ask for every frame, or when CloudShadowMath.Due
 * accepts the frame count and interval. Release hands the light back its original cookie and size.
 * Destroy does that first and then frees the command buffer, texture and material.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    /// <summary>GPU rendering for the cloud shadows.</summary>
    internal sealed class CloudShadows
    {
        private readonly Material _material;
        /// <summary>
        /// Reused for every redraw: it is cleared, refilled and executed immediately in Render.
        /// </summary>
        private readonly CommandBuffer _cb = new CommandBuffer { name = "WeatherOverhaul cloud shadows" };
        private RenderTexture _cookie;
        private Light _light;
        private Texture _originalCookie;
        private float _originalSize;
        /// <summary>
        /// Counts Apply calls on the current object and is passed to CloudShadowMath.Due to decide
        /// when to redraw; it is never reset.
        /// </summary>
        private int _frame;

        private static readonly int OriginId = Shader.PropertyToID("_WO_ShadowOrigin");
        private static readonly int RightId = Shader.PropertyToID("_WO_ShadowRight");
        private static readonly int UpId = Shader.PropertyToID("_WO_ShadowUp");
        private static readonly int ForwardId = Shader.PropertyToID("_WO_ShadowForward");
        private static readonly int CenterId = Shader.PropertyToID("_WO_ShadowCenter");
        private static readonly int DebugId = Shader.PropertyToID("_WO_ShadowDebug");

        public bool Applied => _light != null;
        /// <summary>
        /// Number of GPU redraws actually performed.
        /// </summary>
        public int Renders { get; private set; }

        public CloudShadows(Shader shadows)
        {
            _material = new Material(shadows) { hideFlags = HideFlags.HideAndDontSave };
        }

        /// <summary>Put the map on the sun's cookie. Only does GPU work when the map is due
        /// or the cookie has been recreated.</summary>
        public void Apply(Light light, in CloudQuality q, float overcast, float seaLevel)
        {
            if (light == null)
            {
                Release();
                return;
            }

            // Switching lights restores the previous light first, so only one light holds the
            // shadow cookie at a time.
            if (light != _light)
            {
                Release();
                _light = light;
                _originalCookie = light.cookie;
                _originalSize = light.cookieSize;
            }

            // Only the width is compared, since the texture is always created square.
            bool sized = _cookie == null || _cookie.width != q.ShadowSize;
            if (sized)
            {
                ReleaseCookie();
                _cookie = new RenderTexture(q.ShadowSize, q.ShadowSize, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.Linear)
                {
                    name = "WeatherOverhaul cloud shadows",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Bilinear,
                    useMipMap = false,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                _cookie.Create();
            }

            if (sized || WeatherDiagnostics.CloudMapsEveryFrame ||
                CloudShadowMath.Due(_frame, q.ShadowInterval))
            {
                Render(light, overcast, seaLevel);
            }
            // Incremented even when no redraw happens, so the interval check sees every call.
            _frame++;

            // Lit surfaces sample the map through the sun's cookie.
            light.cookie = _cookie;
            light.cookieSize = 4000f;
        }

        public void Release()
        {
            if (_light != null)
            {
                // Restores the cookie captured when the light was taken over. The render texture
                // itself stays allocated for reuse.
                _light.cookie = _originalCookie;
                _light.cookieSize = _originalSize;
            }
            _light = null;
            _originalCookie = null;
        }

        public void Destroy()
        {
            // Release runs before ReleaseCookie, so the light no longer points at the texture when
            // it is destroyed.
            Release();
            _cb.Release();
            ReleaseCookie();
            UnityEngine.Object.Destroy(_material);
        }

        private void Render(Light light, float overcast, float seaLevel)
        {
            Transform basis = light.transform;
            float halfRange = 4000f;
            Camera shadowCamera = Camera.main;
            Vector3 lookAt = shadowCamera != null ? shadowCamera.transform.position : basis.position;
            Vector3 local = basis.InverseTransformPoint(lookAt);
            // Maps the camera's position in the light's local space to texture coordinates: a
            // local x of 1000 gives 1000/4000 + 0.5 = 0.75.
            Vector2 uv = new Vector2(local.x / halfRange + 0.5f, local.y / halfRange + 0.5f);

            // The w components carry extra scalars: the half range here, sea level on Right, and
            // shadow strength from overcast on Up.
            _material.SetVector(OriginId,
                new Vector4(basis.position.x, basis.position.y, basis.position.z, halfRange));
            _material.SetVector(RightId, new Vector4(basis.right.x, basis.right.y, basis.right.z, seaLevel));
            _material.SetVector(UpId, new Vector4(basis.up.x, basis.up.y, basis.up.z,
                CloudShadowMath.Strength(overcast)));
            _material.SetVector(ForwardId,
                new Vector4(basis.forward.x, basis.forward.y, basis.forward.z, 0f));
            _material.SetVector(DebugId,
                new Vector4(WeatherDiagnostics.CloudShadowDisc, WeatherDiagnostics.CloudShadowDiscX,
                    WeatherDiagnostics.CloudShadowDiscPlane, 0f));
            _material.SetVector(CenterId, new Vector4(uv.x, uv.y, 0.5f, 0f));

            _cb.Clear();
            _cb.SetRenderTarget(_cookie);
            // Draws one three-vertex triangle with no mesh buffer into the cookie texture.
            _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
            using (KeepActiveTarget.Begin())
            {
                Graphics.ExecuteCommandBuffer(_cb);
            }
            Renders++;
        }

        private void ReleaseCookie()
        {
            if (_cookie == null)
            {
                return;
            }
            // Reverts the light only if it still uses this texture, so it never keeps a destroyed
            // texture.
            if (_light != null && _light.cookie == (Texture)_cookie)
            {
                _light.cookie = _originalCookie;
            }
            _cookie.Release();
            UnityEngine.Object.Destroy(_cookie);
            _cookie = null;
        }
    }
}
