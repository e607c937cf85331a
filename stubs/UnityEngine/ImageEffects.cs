// Stand-in for the Unity standard assets' image effects (UnityStandardAssets.ImageEffects): PostEffectsBase and
// SunShafts, for building and running WeatherOverhaul off the engine. The plug-in patches SunShafts.OnRenderImage
// and reads its private materials by name. Nothing is drawn: the effect copies its source to its destination.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    [RequireComponent(typeof(Camera))]
    public class PostEffectsBase : MonoBehaviour
    {
        protected bool supportHDRTextures = true;
        protected bool isSupported = true;

        // A material for the shader, kept if it already uses it; none without a shader.
        protected Material CheckShaderAndCreateMaterial(Shader s, Material m2Create)
        {
            // A missing shader only gives null here, while Unity also logs it and disables the
            // effect.
            if (!s)
                return null;
            if (m2Create && m2Create.shader == s)
                return m2Create;
            return new Material(s) { hideFlags = HideFlags.DontSave };
        }

        public virtual bool CheckResources() => isSupported;

        protected bool CheckSupport(bool needDepth)
        {
            // Support is always granted in this stub, unlike Unity, which checks the hardware's
            // HDR and depth texture formats and can turn the effect off.
            isSupported = true;
            if (needDepth)
                GetComponent<Camera>().depthTextureMode |= DepthTextureMode.Depth;
            return true;
        }

        protected void ReportAutoDisable()
        {
            enabled = false;
        }

        protected void DrawBorder(RenderTexture dest, Material material)
        {
            RenderTexture.active = dest;
        }
    }

    [RequireComponent(typeof(Camera))]
    public class SunShafts : PostEffectsBase
    {
        public enum SunShaftsResolution
        {
            Low = 0,
            Normal = 1,
            High = 2,
        }

        public enum ShaftsScreenBlendMode
        {
            Screen = 0,
            Add = 1,
        }

        public SunShaftsResolution resolution = SunShaftsResolution.Normal;
        public ShaftsScreenBlendMode screenBlendMode = ShaftsScreenBlendMode.Screen;
        public Transform sunTransform;
        public int radialBlurIterations = 2;
        public Color sunColor = Color.white;
        public Color sunThreshold = new Color(0.87f, 0.74f, 0.65f);
        public float sunShaftBlurRadius = 2.5f;
        public float sunShaftIntensity = 1.15f;
        public float maxRadius = 0.75f;
        public bool useDepthTexture = true;
        public Shader sunShaftsShader;
        public Shader simpleClearShader;

        private Material sunShaftsMaterial;
        private Material simpleClearMaterial;

        public override bool CheckResources()
        {
            CheckSupport(useDepthTexture);
            sunShaftsMaterial = CheckShaderAndCreateMaterial(sunShaftsShader, sunShaftsMaterial);
            simpleClearMaterial = CheckShaderAndCreateMaterial(simpleClearShader, simpleClearMaterial);
            if (!isSupported)
                ReportAutoDisable();
            return isSupported;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (!CheckResources())
            {
                Graphics.Blit(source, destination);
                return;
            }
            Graphics.Blit(source, destination);
        }
    }
}
