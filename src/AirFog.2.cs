using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    // Draws the per-pixel atmosphere over the scene with a full-screen triangle. It draws for the
    // game's camera and its water, and optionally for the reflection cameras.
    internal sealed class AirFog
    {
        private static readonly int Ray00Id = Shader.PropertyToID( "_WO_AirRay00" );
        private static readonly int Ray10Id = Shader.PropertyToID( "_WO_AirRay10" );
        private static readonly int Ray01Id = Shader.PropertyToID( "_WO_AirRay01" );
        private static readonly int Ray11Id = Shader.PropertyToID( "_WO_AirRay11" );
        private static readonly int CameraId = Shader.PropertyToID( "_WO_AirCamera" );
        private static readonly int ForwardId = Shader.PropertyToID( "_WO_AirCamForward" );
        private static readonly int LayersId = Shader.PropertyToID( "_WO_AirLayers" );
        private static readonly int FadeId = Shader.PropertyToID( "_WO_AirFade" );
        private static readonly int FogColorId = Shader.PropertyToID( "_WO_AirFogColor" );
        private static readonly int SunFogColorId = Shader.PropertyToID( "_WO_AirSunFogColor" );
        private static readonly int SunId = Shader.PropertyToID( "_WO_AirSun" );
        private static readonly int FarId = Shader.PropertyToID( "_WO_AirFar" );
        private static readonly int SeaId = Shader.PropertyToID( "_WO_AirSea" );
        private static readonly int VolId = Shader.PropertyToID( "_WO_AirVol" );
        private static readonly int VolEncodeId = Shader.PropertyToID( "_WO_AirVolEncode" );
        private static readonly int NearId = Shader.PropertyToID( "_WO_AirNear" );
        private static readonly int VolDecodeId = Shader.PropertyToID( "_WO_AirVolDecode" );
        private static readonly int TerrainId = Shader.PropertyToID( "_WO_AirTerrain" );
        private static readonly int WaterAfterId = Shader.PropertyToID( "_WO_AirWaterAfter" );
        private static readonly int GameSkyId = Shader.PropertyToID( "_WO_AirGameSky" );
        private static readonly int TreeAirId = Shader.PropertyToID( "_WO_TreeAir" );
        private static readonly int GlowId = Shader.PropertyToID( "_WO_AirGlow" );
        private static readonly int ShaftsId = Shader.PropertyToID( "_WO_AirShafts" );
        private static readonly int ShaftsSizeId = Shader.PropertyToID( "_WO_AirShaftsSize" );
        private readonly FramePipeline _pipeline;
        private readonly Material _material;
        private readonly CommandBuffer _cb;

        // A copy of the air for the water shader. It is drawn for the game's camera in the
        // transparent queue (WaterQueue).
        private readonly Material _waterMaterial;
        private bool _waterDirty = true;
        /// <summary>
        /// Drawn after the transparent queue's start (3000 is Transparent), here 2901, in the range
        /// Unity treats as transparent.
        /// </summary>
        private const int WaterQueue = 2901;

        // The air drawn into the reflection cameras, without the volume, tree air, glow or water flag.
        private readonly Material _probeMaterial;
        private readonly CommandBuffer _probeCb;
        private bool _probeDirty = true;

        // Kept from the last SetNear for the reflection material.
        private Vector4 _near;
        private bool _shown;
        private bool _reflections;
        private RenderTexture _shafts;
        private float _water;

        public AirFog( Shader shader , Shader waterShader , FramePipeline pipeline )
        {
            _pipeline = pipeline;
            _material = new Material( shader ) { hideFlags = HideFlags.HideAndDontSave };
            _material.SetFloat( TreeAirId , 1.0f );
            _material.SetFloat( GlowId , 1.0f );
            _cb = new CommandBuffer { name = "WeatherOverhaul air" };
            _cb.SetRenderTarget( BuiltinRenderTextureType.CameraTarget );
            // One triangle of three vertices without a mesh covers the screen; the shader makes
            // the positions from the vertex index.
            _cb.DrawProcedural( Matrix4x4.identity , _material , 0 , MeshTopology.Triangles , 3 );
            // Set after the draw is recorded; a command buffer uses the material's properties as
            // they are when it runs.
            _material.SetFloat( WaterAfterId , 1.0f );
            _waterMaterial = new Material( waterShader ) { name = "WeatherOverhaul air (water)" , hideFlags = HideFlags.HideAndDontSave };
            _probeMaterial = new Material( shader ) { hideFlags = HideFlags.HideAndDontSave };
            _probeCb = new CommandBuffer { name = "WeatherOverhaul air (reflections)" };
            _probeCb.SetRenderTarget( BuiltinRenderTextureType.CameraTarget );
            _probeCb.DrawProcedural( Matrix4x4.identity , _probeMaterial , 0 , MeshTopology.Triangles , 3 );
            Camera.onPreCull += OnPreCull;
        }

        // water: the sea level. haze, mist and sea: the air's layers (density, height). mistCap: the
        // most the mist may hide. terrainX/terrainZ/terrainHalf: the terrain's centre and half side.
        // safeEdge and lodHide: the terrain's edge fades. skyDrawn: whether the game currently draws
        // the sky. fogLinear and sunFogLinear: the game's fog colours. farKnee/farRate: the far land's
        // haze, used with farLands. gameLight and gameSky: the game's light and sky levels.
        public void Set( float water , in AirLayer haze , in AirLayer mist , in AirLayer sea , float mistCap , float terrainX , float terrainZ , float terrainHalf , float safeEdge , float lodHide ,
            bool skyDrawn , Color fogLinear , Color sunFogLinear , Vector3 sunDir , bool farLands , float farKnee , float farRate , float gameLight , float gameSky , float gameSkyMin , float gameSkyMax )
        {
            // y is 0 without FarLands, so the far land's haze rate only counts with it; w turns on
            // the mist diagnostic.
            _material.SetVector( FarId , new Vector4( Mathf.Max( 0 , farKnee ) , farLands ? Mathf.Clamp01( 1.0f - farRate ) : 0.0f , Mathf.Max( 0 , mistCap ) , WeatherDiagnostics.AirMistLog ? 1.0f : 0.0f ) );
            _water = water;
            _material.SetVector( LayersId , new Vector4( haze.Density , haze.Height , mist.Density , mist.Height ) );
            // The sea mist's height is kept at 1 m or more, so its thinning over height is never a
            // divide by zero.
            _material.SetVector( SeaId , new Vector4( sea.Density , Mathf.Max( sea.Height , 1.0f ) , 0 , 0 ) );
            _material.SetVector( FadeId , new Vector4( 0.75f , 0.97f , skyDrawn ? 1.0f : 0.0f , lodHide ) );
            _material.SetVector( TerrainId , new Vector4( terrainX , terrainZ , terrainHalf , safeEdge ) );
            _material.SetVector( FogColorId , new Vector4( fogLinear.r , fogLinear.g , fogLinear.b , Mathf.Clamp01( gameLight ) ) );
            _material.SetVector( GameSkyId , new Vector4( Mathf.Clamp01( gameSky ) , gameSkyMin , gameSkyMax , 0 ) );
            _material.SetVector( SunFogColorId , new Vector4( sunFogLinear.r , sunFogLinear.g , sunFogLinear.b ,
                0f ) );
            _material.SetVector( SunId , new Vector4( sunDir.x , sunDir.y , sunDir.z ,
                farLands ? 0.0f : 1.0f ) );
            // Both copies are refreshed lazily, on the next cull of a camera that uses them.
            _waterDirty = _probeDirty = true;
        }

        // Copies the shared properties into the reflection material and turns off what it does not draw.
        private void SyncProbe()
        {
            _probeMaterial.CopyPropertiesFromMaterial( _material );
            // Values set on _material after the copy would be copied on its next sync, so the ones
            // turned off here are set again every sync.
            _probeMaterial.SetVector( VolId , Vector4.zero ); // the reflections read no volume
            _probeMaterial.SetFloat( TreeAirId , 0.0f );
            _probeMaterial.SetFloat( GlowId , 0.0f );
            _probeMaterial.SetFloat( WaterAfterId , 0.0f );
            // The shaft flag is cleared because no shafts are bound for the reflections.
            _probeMaterial.SetVector( NearId , new Vector4( _near.x , _near.y , 0.0f , _near.w ) );
        }

        // The volume's lighting grid and the parameters the pass decodes it with. When it is off or
        // has no grid, the pass reads no volume.
        public void SetVolume( RenderTexture lighting , Vector4 encode , Vector4 decode , float range , int slices , bool on )
        {
            _material.SetVector( VolDecodeId , decode );
            // Usable only when on, with a grid and at least one slice; otherwise x is 0 and the
            // pass reads no volume.
            bool usable = on && lighting != null && slices > 0;
            // w is 1/slices, held at 0 for no slices so nothing divides by zero.
            _material.SetVector( VolId , new Vector4( usable ? 1.0f : 0.0f , slices , range , slices > 0 ? 1.0f / slices : 0 ) );
            _material.SetVector( VolEncodeId , encode );
            _waterDirty = _probeDirty = true;
        }

        // Binds a volume's shafts and lighting grid.
        public void SetVolume( VolumetricBuffer volume ) { SetShafts( volume.Shafts ); SetVolume( volume.Lighting , volume.EncodeParams , volume.DecodeParams , volume.Range , volume.Slices , true ); }

        // The game's own haze kept near the view: its density and the distance it fades out over.
        // z tells the shader whether shafts are bound (2 with the shafts diagnostic view). w tells it
        // whether the view below the horizon reads as sky.
        public void SetNear( float density , float reach )
        {
            // The reach is held at 1 m or more, the fade distance the shader divides by.
            _near = new Vector4( density , Mathf.Max( reach , 1.0f ) ,
                _shafts != null ? WeatherDiagnostics.AirShaftsView ? 2.0f : 1.0f : 0.0f ,
                WeatherDiagnostics.AirBelowHorizonAsSky ? 1.0f : 0.0f );
            _material.SetVector( NearId , _near );
            _waterDirty = _probeDirty = true;
        }

        // The shafts buffer (null when its pass skipped this frame; the shader then adds nothing).
        public void SetShafts( RenderTexture shafts )
        {
            bool had = _shafts != null;
            _shafts = shafts;
            // The size vector holds the texel counts and their inverses for sampling.
            if ( shafts != null ) { _material.SetTexture( ShaftsId , shafts ); _material.SetVector( ShaftsSizeId , new Vector4( shafts.width , shafts.height , 1.0f / shafts.width , 1.0f / shafts.height ) ); }
            else { _material.SetTexture( ShaftsId , null ); }
            // The reflection material does not need a refresh here, since it binds no shafts.
            _waterDirty = true;
            // Only on a switch between bound and none, so the z flag in _near and in the material
            // follows the shafts.
            if ( had != ( shafts != null ) ) SetNear( _near.x , _near.y ); // keeps _near's shaft flag in step
        }

        // Adds or removes the air's command buffers. The game's camera gets one while the air is on;
        // the reflection cameras get one while it is also on with reflections.
        public void Show( bool on , bool reflections = false )
        {
            // Reflections are never drawn while the air itself is off.
            reflections &= on;
            if ( on != _shown )
            {
                if ( on ) _pipeline.Add( CameraEvent.AfterImageEffectsOpaque , _cb );
                else _pipeline.Remove( _cb );
                _shown = on;
            }
            if ( reflections == _reflections ) return;
            if ( reflections ) _pipeline.AddToReflectionCameras( CameraEvent.BeforeForwardAlpha , _probeCb );
            else _pipeline.Remove( _probeCb );
            _reflections = reflections;
        }

        public void Destroy()
        {
            // Removes the buffers from the cameras before they are released.
            Show( false );
            Camera.onPreCull -= OnPreCull;
            _cb.Release();
            _probeCb.Release();
            UnityEngine.Object.Destroy( _material );
            UnityEngine.Object.Destroy( _waterMaterial );
            UnityEngine.Object.Destroy( _probeMaterial );
        }

        // Before each camera culls, sets the view for the cameras the air draws for.
        private void OnPreCull( Camera cam )
        {
            // Nothing is set up or drawn while the air is hidden.
            if ( !_shown || cam == null ) return;
            // The game's camera: the air and its water copy follow its view, and the water pass is drawn.
            if ( cam == _pipeline.Camera )
            {
                // The copy also resets the render queue, so it is set again after each copy.
                if ( _waterDirty )
                {
                    _waterMaterial.CopyPropertiesFromMaterial( _material );
                    // A copied material may bring the source's queue; the water pass must stay in
                    // the transparent queue.
                    _waterMaterial.renderQueue = WaterQueue;
                    _waterDirty = false;
                }
                SetView( _material , cam );
                SetView( _waterMaterial , cam );
                DrawWater( cam );
                return;
            }
            // A reflection camera, while reflections are on.
            Material material;
            if ( _reflections && cam.cameraType == CameraType.Reflection )
            {
                material = _probeMaterial;
                // The reflection cameras may not make a depth texture of their own, and the air
                // reads it.
                cam.depthTextureMode |= DepthTextureMode.Depth; // the pass reads its depth
                if ( _probeDirty )
                {
                    SyncProbe();
                    _probeDirty = false;
                }
            }
            else return;
            SetView( material , cam );
        }

        // Draws the air's water pass for the game's camera: a full-screen triangle on the first layer
        // the camera renders.
        private void DrawWater( Camera cam )
        {
            int layer = 0;
            while ( layer < 31 && ( cam.cullingMask & 1 << layer ) == 0 ) layer++;
            var rp = new RenderParams( _waterMaterial )
            {
                camera = cam , layer = layer , worldBounds = new Bounds( cam.transform.position , Vector3.one * 10 ) ,
                shadowCastingMode = ShadowCastingMode.Off , receiveShadows = false , lightProbeUsage = LightProbeUsage.Off ,
                reflectionProbeUsage = ReflectionProbeUsage.Off , motionVectorMode = MotionVectorGenerationMode.ForceNoMotion
            };
            Graphics.RenderPrimitives( ref rp , MeshTopology.Triangles , 3 , 1 );
        }

        private void SetView( Material m , Camera cam )
        {
            Vector3 p = cam.transform.position;
            // w is the camera's height above the sea level from the last Set.
            m.SetVector( CameraId , new Vector4( p.x , p.y , p.z , p.y - _water ) );
            // The view matrix looks down its -Z, so the negated third column is the camera's
            // forward in world space.
            m.SetVector( ForwardId , -(Vector3)cam.cameraToWorldMatrix.GetColumn( 2 ) );
            CameraRays.Corners( cam , out var ray00 , out var ray10 , out var ray01 , out var ray11 );
            m.SetVector( Ray00Id , ray00 );
            m.SetVector( Ray10Id , ray10 );
            m.SetVector( Ray01Id , ray01 );
            m.SetVector( Ray11Id , ray11 );
        }
    }
}
