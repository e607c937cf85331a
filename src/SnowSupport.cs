/*
 * Renders every submesh of a mesh into a temporary one-channel float texture and reads it back
 * asynchronously, turning each texel into a height or NaN. Sample is a coroutine: the caller must
 * keep stepping it until it ends, and heights must hold at least nx times nz values. Flags shared
 * with the readback callback decide who releases the texture and whether a late result may still
 * write heights. Failed reports a timeout or readback error.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    internal sealed class SnowSupport : IDisposable
    {
        /// <summary>
        /// Coroutine steps to wait for the readback before giving up.
        /// </summary>
        public int TimeoutSteps = 300;
        private readonly Material material;
        public bool Failed { get; private set; }

        public SnowSupport(Shader shader)
        {
            material = new Material(shader);
        }

        public IEnumerator Sample(Mesh mesh, Matrix4x4 matrix,
            float[] heights, int nx, int nz, Vector3 origin, float dx, float dz, float baseHeight)
        {
            Failed = false;
            int count = nx * nz;
            RenderTexture target = RenderTexture.GetTemporary(nx, nz, 0, RenderTextureFormat.RFloat,
                RenderTextureReadWrite.Linear);
            CommandBuffer commands = new CommandBuffer();
            commands.name = "Snow visible rock support";
            bool inFlight = false;
            bool releaseOnReturn = false;
            try
            {
                // Shifts the origin back half a cell so samples sit at cell centres; origin.x 10,
                // dx 2, nx 4 covers 9 to 17.
                material.SetVector("_Footprint", new Vector4(origin.x - dx * 0.5f, origin.z - dz * 0.5f, nx * dx, nz * dz));
                material.SetFloat("_BaseHeight", baseHeight);
                commands.SetRenderTarget(target);
                commands.ClearRenderTarget(false, true, Color.clear);
                for (int i = 0; i < mesh.subMeshCount; i++)
                    commands.DrawMesh(mesh, matrix, material, i, 0);
                var oldTarget = RenderTexture.active;
                try
                {
                    Graphics.ExecuteCommandBuffer(commands);
                }
                finally
                {
                    RenderTexture.active = oldTarget;
                }
                bool finished = false;
                bool error = false;
                bool abandoned = false;
                var request = AsyncGPUReadback.Request(target, 0, TextureFormat.RFloat,
                    read =>
                    {
                        inFlight = false;
                        if (releaseOnReturn) RenderTexture.ReleaseTemporary(target);
                        if (abandoned) return;
                        finished = true;
                        error = read.hasError;
                        if (error) return;
                        var data = read.GetData<float>(0);
                        for (int i = 0; i < count; i++)
                            heights[i] = data[i] > 0.5f ? data[i] + baseHeight - 1f : float.NaN;
                    });
                inFlight = !request.done;
                try
                {
                    for (int step = 0; !finished && step < TimeoutSteps; step++)
                        yield return null;
                }
                finally
                {
                    // Set even when iteration stops early, so a late callback leaves heights
                    // alone.
                    abandoned = !finished;
                }
                if (!finished | error)
                {
                    Failed = true;
                    for (int i = 0; i < count; i++) heights[i] = float.NaN;
                }
            }
            finally
            {
                commands.Dispose();
                // While the readback is pending, release passes to the callback instead of freeing
                // a texture still being read.
                if (inFlight) releaseOnReturn = true;
                else RenderTexture.ReleaseTemporary(target);
            }
        }

        public void Dispose()
        {
            // Destroy only works in play mode, so edit mode needs DestroyImmediate.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(material);
            else
                UnityEngine.Object.DestroyImmediate(material);
        }
    }
}
