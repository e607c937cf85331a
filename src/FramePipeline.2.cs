/*
 * Main-camera passes are kept in _passes and attached to whichever camera Tick finds as
 * Camera.main, moving when that camera changes. Add and Remove update the current camera at once,
 * so a pass may be registered before or after a camera exists. Sky passes are held in a
 * CameraPasses set, which OnPreCull feeds with other cameras that draw a skybox or reflections.
 * Tick must run each frame for a camera switch to be followed. Dispose clears everything and
 * unhooks the pre-cull callback.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    // Owns the camera command buffers. Passes follow Camera.main; sky passes are also attached
    // to the reflection and skybox cameras seen in OnPreCull.
    internal sealed class FramePipeline
    {
        private readonly List<KeyValuePair<CameraEvent, CommandBuffer>> _passes =
            new List<KeyValuePair<CameraEvent, CommandBuffer>>();

        private readonly CameraPasses<Camera, Pass> _skyCameras;
        private readonly List<Camera> _ignored = new List<Camera>();
        private Camera _camera;
        private bool _addedDepth;

        public Camera Camera => _camera;

        public FramePipeline()
        {
            // Attach and detach apply the same reflection-only test, so removal mirrors what was
            // added. The third delegate accepts only cameras that still exist.
            _skyCameras = new CameraPasses<Camera, Pass>(
                (cam, p) => { if (!p.ReflectionOnly || cam.cameraType == CameraType.Reflection) cam.AddCommandBuffer(p.At, p.Buffer); },
                (cam, p) => { if (!p.ReflectionOnly || cam.cameraType == CameraType.Reflection) cam.RemoveCommandBuffer(p.At, p.Buffer); },
                cam => (Object)cam != null);
            Camera.onPreCull += OnPreCull;
        }

        private void OnPreCull(Camera cam)
        {
            // The current main camera and ignored cameras never get sky passes here.
            if ((Object)cam == null || cam == _camera || _ignored.Contains(cam)) return;
            // Only reflection cameras and cameras clearing to the skybox can show the sky; other
            // cameras are skipped.
            if (cam.cameraType != CameraType.Reflection && cam.clearFlags != CameraClearFlags.Skybox) return;
            // The main camera is attached by Tick().
            if (cam == Camera.main) return;
            _skyCameras.Seen(cam);
        }

        public void Dispose()
        {
            Clear();
            Camera.onPreCull -= OnPreCull;
        }

        public void Add(CameraEvent at, CommandBuffer cb)
        {
            _passes.Add(new KeyValuePair<CameraEvent, CommandBuffer>(at, cb));
            if (_camera != null) _camera.AddCommandBuffer(at, cb);
        }

        public void AddWithSkyCameras(CameraEvent at, CommandBuffer cb)
        {
            Add(at, cb);
            _skyCameras.Add(new Pass { At = at, Buffer = cb });
        }

        public void AddToSkyCameras(CameraEvent at, CommandBuffer cb)
            => _skyCameras.Add(new Pass { At = at, Buffer = cb });

        // A pass drawn only on reflection cameras, never on the main camera.
        public void AddToReflectionCameras(CameraEvent at, CommandBuffer cb)
            => _skyCameras.Add(new Pass { At = at, Buffer = cb, ReflectionOnly = true });

        public void Ignore(Camera cam) { if (!_ignored.Contains(cam)) _ignored.Add(cam); }
        public void Unignore(Camera cam) => _ignored.Remove(cam);

        public void Remove(CommandBuffer cb)
        {
            // Walks backwards so that RemoveAt does not shift entries still to be checked. A
            // buffer added at several events is removed from each of them.
            for (int i = _passes.Count - 1; i >= 0; i--)
                if (ReferenceEquals(_passes[i].Value, cb))
                {
                    if (_camera != null) _camera.RemoveCommandBuffer(_passes[i].Key, cb);
                    _passes.RemoveAt(i);
                }
            _skyCameras.RemoveAll(p => ReferenceEquals(p.Buffer, cb));
        }

        public void Tick()
        {
            var main = Camera.main;
            if (main == _camera) return;
            Detach();
            _camera = main;
            if (main == null) return;
            // Drops the new main camera from the sky set, where OnPreCull may have placed it
            // before it became main.
            _skyCameras.Forget(main);
            // Records whether the depth texture was off, so Detach turns it off only when this
            // class turned it on and leaves a mode the game set.
            _addedDepth = (main.depthTextureMode & DepthTextureMode.Depth) == 0;
            main.depthTextureMode |= DepthTextureMode.Depth;
            foreach (var p in _passes) main.AddCommandBuffer(p.Key, p.Value);
        }

        public void Clear()
        {
            Detach();
            _passes.Clear();
            _skyCameras.Clear();
            // Destroyed cameras are pruned from the ignore list; live ones stay ignored across
            // Clear.
            _ignored.RemoveAll(c => c == null);
        }

        private void Detach()
        {
            if (_camera != null)
            {
                foreach (var p in _passes) _camera.RemoveCommandBuffer(p.Key, p.Value);
                if (_addedDepth) _camera.depthTextureMode &= ~DepthTextureMode.Depth;
            }
            _addedDepth = false;
            _camera = null;
        }

        private sealed class Pass
        {
            public CameraEvent At;
            public CommandBuffer Buffer;
            public bool ReflectionOnly;
        }
    }
}
