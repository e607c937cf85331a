// Stand-in for the Unity engine's Camera (UnityEngine), for building and running WeatherOverhaul off the engine.
// It keeps its settings and command buffers, computes its matrices from its transform and draws nothing.
// The frame loop invokes Camera.onPreCull for each camera in Camera.allCameras.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    [System.Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        Forward = 1,
        DeferredShading = 3,
    }

    [System.Flags]
    public enum CameraType
    {
        Game = 1,
        Reflection = 16,
    }

    public enum StereoTargetEyeMask
    {
        None = 0,
        Both = 3,
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        private Dictionary<CameraEvent, List<CommandBuffer>> buffers = new();
        private Matrix4x4? projection;

        // The first enabled camera of an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var cam in allCameras)
                    if (cam.gameObject.tag == "MainCamera")
                        return cam;
                return null;
            }
        }

        // The enabled cameras of active objects, in the order they were made.
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var cam in FindAll<Camera>(typeof(Camera), FindObjectsInactive.Exclude))
                    if (cam.isActiveAndEnabled)
                        list.Add(cam);
                return list.ToArray();
            }
        }

        internal override void OnCloned(Object original)
        {
            buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        // Forward when asked for, deferred shading otherwise (the game's player setting).
        public RenderingPath actualRenderingPath =>
            renderingPath == RenderingPath.Forward ? RenderingPath.Forward : RenderingPath.DeferredShading;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // Camera space looks down -z, so the world-to-camera matrix is the transform's inverse with z negated.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var m = transform.worldToLocalMatrix;
                m.m20 = -m.m20;
                m.m21 = -m.m21;
                m.m22 = -m.m22;
                m.m23 = -m.m23;
                return m;
            }
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        // The OpenGL-style perspective projection of the field of view, aspect and clip planes, unless one was set.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projection.HasValue)
                    return projection.Value;
                var f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                var n = nearClipPlane;
                var fa = farClipPlane;
                var m = new Matrix4x4();
                m.m00 = f / aspect;
                m.m11 = f;
                m.m22 = (fa + n) / (n - fa);
                m.m23 = 2f * fa * n / (n - fa);
                m.m32 = -1f;
                return m;
            }
            set => projection = value;
        }

        public Matrix4x4 nonJitteredProjectionMatrix => projectionMatrix;

        // x and y in 0..1 across the view, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            if (clip.w == 0f)
                return new Vector3(0.5f, 0.5f, -view.z);
            return new Vector3(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f, -view.z);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list))
                buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list))
                list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];

        public void Render()
        {
        }
    }
}
