using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    // The air above the terrain: a fog that already carries the world, drawn from the camera ray
    // — ground haze, the lit shaft volume, night scatter, far lands and the sea, in one pass.
    // Both height fogs are volumes (Frostbite): optical depth along the ray, in closed form for the
    // linear ramp.
    internal sealed class AirFog
    {
        static readonly int Ray00Id = Shader.PropertyToID("_WO_AirRay00");
        static readonly int Ray10Id = Shader.PropertyToID("_WO_AirRay10");
        static readonly int Ray01Id = Shader.PropertyToID("_WO_AirRay01");
        static readonly int Ray11Id = Shader.PropertyToID("_WO_AirRay11");
        static readonly int CameraId = Shader.PropertyToID("_WO_AirCamera");
        static readonly int ForwardId = Shader.PropertyToID("_WO_AirCamForward");
        static readonly int LayersId = Shader.PropertyToID("_WO_AirLayers");
        static readonly int FadeId = Shader.PropertyToID("_WO_AirFade");
        static readonly int FogColorId = Shader.PropertyToID("_WO_AirFogColor");
        static readonly int SunFogColorId = Shader.PropertyToID("_WO_AirSunFogColor");
        static readonly int SunId = Shader.PropertyToID("_WO_AirSun");
        static readonly int FarId = Shader.PropertyToID("_WO_AirFar");
        static readonly int SeaId = Shader.PropertyToID("_WO_AirSea");
        static readonly int VolId = Shader.PropertyToID("_WO_AirVol");
        static readonly int VolEncodeId = Shader.PropertyToID("_WO_AirVolEncode");
        static readonly int NearId = Shader.PropertyToID("_WO_AirNear");
        static readonly int VolDecodeId = Shader.PropertyToID("_WO_AirVolDecode");
        static readonly int TerrainId = Shader.PropertyToID("_WO_AirTerrain");
        static readonly int WaterAfterId = Shader.PropertyToID("_WO_AirWaterAfter");
        static readonly int GameSkyId = Shader.PropertyToID("_WO_AirGameSky");
        static readonly int TreeAirId = Shader.PropertyToID("_WO_TreeAir");
        static readonly int GlowId = Shader.PropertyToID("_WO_AirGlow");
        static readonly int ShaftsId = Shader.PropertyToID("_WO_AirShafts");
        static readonly int ShaftsSizeId = Shader.PropertyToID("_WO_AirShaftsSize");

        readonly FramePipeline _pipeline;
        readonly Material _material;
        readonly CommandBuffer _cb;
        readonly Material _waterMaterial;
        /// <summary>
        /// One past queue 2900, so the water pass sorts after anything queued at 2900 and before
        /// Unity's default Transparent queue at 3000.
        /// </summary>
        const int WaterQueue = 2900 + 1;
        readonly Material _probeMaterial;
        readonly CommandBuffer _probeCb;
        bool _probeDirty = true;
        bool _waterDirty = true;
        Vector4 _near;
        bool _shown;
        bool _reflections;
        RenderTexture _shafts;
        float _water;
        Vector4 _gameSkyBand;

        public AirFog(Shader shader, Shader waterShader, FramePipeline pipeline)
        {
            _pipeline = pipeline;
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _material.SetFloat(TreeAirId, 1f);
            _material.SetFloat(GlowId, 1f);
            _cb = new CommandBuffer { name = "WeatherOverhaul air" };
            _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // A single triangle with no mesh behind it; the shader has to place its three vertices
            // so they cover the screen.
            _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
            // The water surface gets its own material, refreshed from this one before it draws.
            _material.SetFloat(WaterAfterId, 1f);
            _waterMaterial = new Material(waterShader)
            {
                name = "WeatherOverhaul air (water)",
                hideFlags = HideFlags.HideAndDontSave,
            };

            // Reflection cameras get a copy of their own: the layers and the far view, without the
            // particle volume, the leaves or the lamps.
            _probeMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _probeCb = new CommandBuffer { name = "WeatherOverhaul air (reflections)" };
            _probeCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _probeCb.DrawProcedural(Matrix4x4.identity, _probeMaterial, 0, MeshTopology.Triangles, 3);
            // Fires for every camera; Destroy unsubscribes it.
            Camera.onPreCull += OnPreCull;
        }

        // Nearly every value comes from the engine this frame: ground haze from the game's ambient fog
        // density and height, the tint from its Weather LUT, the sea from the water system, far lands
        // from the projection.
        public void Set(float water, in BrateRix.Shared.AirLayer haze, in BrateRix.Shared.AirLayer mist,
            in BrateRix.Shared.AirLayer sea,
            float mistCap, float terrainX, float terrainZ, float terrainHalf, float safeEdge, float lodHide,
            bool skyDrawn, Color fogLinear, Color sunFogLinear, Vector3 sunDir, bool farLands, float farKnee, float farRate,
            float gameLight, float gameSky, float gameSkyBehind, float gameSkyMin, float gameSkyMax)
        {
            // x is the knee, never negative. y is 1 - farRate, clamped, e.g. farRate 0.3 gives
            // 0.7, and 0 whenever far lands are off. z is the mist cap, w the diagnostic switch.
            _material.SetVector(FarId, new Vector4(
                Mathf.Max(0f, farKnee),
                farLands ? Mathf.Clamp01(1f - farRate) : 0f,
                Mathf.Max(0f, mistCap),
                WeatherDiagnostics.AirMistLog ? 1f : 0f));

            _water = water;
            _material.SetVector(LayersId, new Vector4(haze.Density, haze.Height, mist.Density, mist.Height));
            // The sea height is floored at 1, so a zero or negative height never reaches the
            // shader.
            _material.SetVector(SeaId, new Vector4(sea.Density, Mathf.Max(sea.Height, 1f), 0f, 0f));
            _material.SetVector(FadeId, new Vector4(0.75f, 0.97f, skyDrawn ? 1f : 0f, lodHide));
            _material.SetVector(TerrainId, new Vector4(terrainX, terrainZ, terrainHalf, safeEdge));
            _material.SetVector(FogColorId, new Vector4(fogLinear.r, fogLinear.g, fogLinear.b, Mathf.Clamp01(gameLight)));
            _material.SetVector(SunFogColorId, new Vector4(sunFogLinear.r, sunFogLinear.g, sunFogLinear.b, 0f));
            // w is the inverse of the far-lands switch that FarId.y carries.
            _material.SetVector(SunId, new Vector4(sunDir.x, sunDir.y, sunDir.z, farLands ? 0f : 1f));
            // The level behind is kept within 0 and the clamped sky level. With gameSky 0.6 and
            // gameSkyBehind 0.9, w is 0.6.
            _gameSkyBand = new Vector4(
                Mathf.Clamp01(gameSky), gameSkyMin, gameSkyMax,
                Mathf.Clamp(gameSkyBehind, 0f, Mathf.Clamp01(gameSky)));
            _material.SetVector(GameSkyId, _gameSkyBand);
            // Both copies are refreshed lazily on the next pre-cull, not here.
            _probeDirty = _waterDirty = true;
        }

        void SyncProbe()
        {
            // The copy overwrites everything, so the reflection overrides below must follow it.
            _probeMaterial.CopyPropertiesFromMaterial(_material);
            _probeMaterial.SetVector(VolId, Vector4.zero); // particles are under the plane
            _probeMaterial.SetFloat(TreeAirId, 0f);        // so are the leaves
            // The game's own night is under the plane, so the reflected sky owes none of it —
            // softening, width and floor stay, the level is zero.
            _probeMaterial.SetVector(GameSkyId, new Vector4(
                _gameSkyBand.x, _gameSkyBand.y, _gameSkyBand.z, 0f));
            _probeMaterial.SetFloat(GlowId, 0f);           // and so are the lamps
            _probeMaterial.SetFloat(WaterAfterId, 0f);     // the whole stack, to the surface plane
            // z is zeroed, so reflections never sample the shaft target.
            _probeMaterial.SetVector(NearId, new Vector4(_near.x, _near.y, 0f, _near.w));
        }

        // The volume's encode and decode parameters, with its range and slice count.
        public void SetVolume(RenderTexture lighting, Vector4 encode, Vector4 decode,
            float range, int slices, bool on)
        {
            _material.SetVector(VolDecodeId, decode);
            // The volume counts as on only with a lighting texture and at least one slice.
            var on2 = on && lighting != null && slices > 0;
            _material.SetVector(VolId, new Vector4(on2 ? 1f : 0f, slices, range,
                slices > 0 ? 1f / slices : 0f));
            _material.SetVector(VolEncodeId, encode);
            _probeDirty = _waterDirty = true;
        }

        // Near density (metres of kernel) and metres of path out to full strength.
        public void SetNear(float density, float reach)
        {
            _near = new Vector4(density, Mathf.Max(reach, 1f),
                _shafts == null ? 0f : WeatherDiagnostics.AirShaftsView ? 2f : 1f,
                WeatherDiagnostics.AirMaskView ? 2f : WeatherDiagnostics.AirBelowHorizonAsSky ? 1f : 0f);
            _material.SetVector(NearId, _near);
            _probeDirty = _waterDirty = true;
        }

        // The upsampled shaft-attenuation target, or null for none.
        public void SetShafts(RenderTexture shafts)
        {
            // Remembered before replacing, because _near.z depends on whether a shaft target is
            // bound.
            var enabled = _shafts != null;
            _shafts = shafts;

            if (shafts != null)
            {
                _material.SetTexture(ShaftsId, shafts);
                _material.SetVector(ShaftsSizeId, new Vector4(shafts.width, shafts.height,
                    1f / shafts.width, 1f / shafts.height));
            }
            else
            {
                _material.SetTexture(ShaftsId, null);
            }

            // The probe copy is not marked dirty here, since SyncProbe zeroes the shaft switch
            // anyway.
            _waterDirty = true;

            if (enabled != (shafts != null))
            {
                // Reapplying the stored values is harmless: reach was already floored at 1.
                SetNear(_near.x, _near.y);
            }
        }

        // The retained volume's complete term, the matrices with it.
        public void SetVolume(VolumetricBuffer volume)
        {
            SetShafts(volume.Shafts);
            SetVolume(volume.Lighting, volume.EncodeParams, volume.DecodeParams, volume.Range, volume.Slices, true);
        }

        // On over the whole frame. Reflection cameras too, when asked, for the layers, the far view
        // and the parts of the reflection that are scene.
        public void Show(bool on, bool reflections = false)
        {
            // Reflections are never drawn while the main pass is off.
            reflections &= on;

            // The buffer is added or removed only on a change, so it is never registered twice.
            if (on != _shown)
            {
                if (on) _pipeline.Add(CameraEvent.AfterImageEffectsOpaque, _cb);
                else _pipeline.Remove(_cb);
                _shown = on;
            }

            if (reflections == _reflections)
            {
                return;
            }

            if (reflections)
            {
                _pipeline.AddToReflectionCameras(CameraEvent.BeforeForwardAlpha, _probeCb);
            }
            else
            {
                _pipeline.Remove(_probeCb);
            }

            _reflections = reflections;
        }

        public void Destroy()
        {
            // Both buffers are unhooked from the pipeline before they are released.
            Show(false);
            Camera.onPreCull -= OnPreCull;
            _cb.Release();
            _probeCb.Release();
            UnityEngine.Object.Destroy(_material);
            UnityEngine.Object.Destroy(_waterMaterial);
            UnityEngine.Object.Destroy(_probeMaterial);
        }

        void OnPreCull(Camera cam)
        {
            if (!_shown || cam == null) return;

            if (cam == _pipeline.Camera)
            {
                // The water copy follows the main material lazily, once per change rather than
                // once per frame.
                if (_waterDirty)
                {
                    _waterMaterial.CopyPropertiesFromMaterial(_material);
                    // Assigned after every copy, so the water material always draws at WaterQueue
                    // whatever the copy brought.
                    _waterMaterial.renderQueue = WaterQueue;
                    _waterDirty = false;
                }

                // Set for each camera before it culls, because the rays and eye position are per
                // view.
                SetView(_material, cam);
                SetView(_waterMaterial, cam);

                if (!WeatherDiagnostics.AirWaterPassOff)
                {
                    DrawWater(cam);
                }

                // The main camera is never also treated as a reflection camera.
                return;
            }

            if (_reflections && cam.cameraType == CameraType.Reflection)
            {
                // Reflection cameras are asked for a depth texture before they cull, so one exists
                // when their pass runs.
                cam.depthTextureMode |= DepthTextureMode.Depth;
                if (_probeDirty) { SyncProbe(); _probeDirty = false; }
                SetView(_probeMaterial, cam);
            }
        }

        // The water pass's triangle, drawn for this camera alone: no shadows, probes or motion
        // vectors. The layer must be one the camera draws, so the first in its culling mask is taken.
        void DrawWater(Camera cam)
        {
            var layer = 0;

            // Finds the lowest layer set in the culling mask: a mask of 0b1000 gives layer 3. An
            // empty mask ends at 31.
            for (; layer < 31 && (cam.cullingMask & (1 << layer)) == 0; layer++)
            {
            }

            var p = new RenderParams(_waterMaterial)
            {
                camera = cam,
                layer = layer,
                worldBounds = new Bounds(cam.transform.position, Vector3.one * 10f),
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                motionVectorMode = MotionVectorGenerationMode.ForceNoMotion,
            };

            Graphics.RenderPrimitives(p, MeshTopology.Triangles, 3);
        }

        void SetView(Material m, Camera cam)
        {
            var eye = cam.transform.position;
            // w is the eye's height above the water level.
            m.SetVector(CameraId, new Vector4(eye.x, eye.y, eye.z, eye.y - _water));
            // Unity camera space looks down -Z, so the view direction is the negated third column.
            m.SetVector(ForwardId, -(Vector3)cam.cameraToWorldMatrix.GetColumn(2));

            CameraRays.Corners(cam,
                out var c00, out var c10, out var c01, out var c11);

            m.SetVector(Ray00Id, c00);
            m.SetVector(Ray10Id, c10);
            m.SetVector(Ray01Id, c01);
            m.SetVector(Ray11Id, c11);
        }
    }
}
