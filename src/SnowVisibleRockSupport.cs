/*
 * Renders a rock mesh into a float render texture laid over a grid footprint, then reads it back
 * asynchronously to fill per-cell height and optional normal arrays. Sample is a coroutine: it
 * sets shader parameters, draws each submesh with its own normal map, executes the command buffer,
 * requests a GPU readback and yields one frame at a time until the callback finishes or
 * TimeoutSteps frames pass. The AsyncReadback object is the state shared with the callback; when
 * Sample gives up, it marks the readback abandoned so a late callback leaves the arrays alone.
 * SnowRules holds constant thresholds and a channel-spread helper.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

internal static class SnowRules
{
    public const float SlopeLow = 0.82f;
    public const float SlopeHigh = 0.87f;
    public const float CoverEdge = 0.35f;
    public const float EdgeSlopeMiddle = 0.845f;
    public const float EdgeSlopeLow = 0.76f;
    public const float BiomeVisible = 0.12f;

    /// <summary>
    /// Returns the spread between the largest and smallest channel, clamped to 0..1; for example
    /// (0.9, 0.5, 0.2) gives 0.7.
    /// </summary>
    public static float Cleared(float r, float g, float b)
    {
        var cleared = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
        return cleared < 0f ? 0f : cleared > 1f ? 1f : cleared;
    }
}

internal sealed class SnowSupport(Shader shader): IDisposable
{
    private sealed class AsyncReadback
    {
        public bool inFlight;
        public bool releaseOnReturn;
        public RenderTexture target;
        public float[] heights;
        public float baseHeight;
        public Vector3[] normals;
        public int count;
        public bool abandoned;
        public bool finished;
        public bool error;

        /// <summary>
        /// Clears inFlight before anything else, so a texture whose release was deferred by Sample
        /// is released here even when the result is abandoned.
        /// </summary>
        public void Complete(AsyncGPUReadbackRequest read)
        {
            inFlight = false;
            if (releaseOnReturn) RenderTexture.ReleaseTemporary(target);
            if (abandoned) return;
            finished = true;
            error = read.hasError;
            if (error) return;
            var pixels = read.GetData<float>();
            for (var p = 0; p < count; p++)
            {
                // Each texel holds four floats. Red above .5 marks a covered cell, and its height
                // is red + baseHeight - 1: red 0.8 with baseHeight 10 gives 9.8. Uncovered cells
                // get NaN and a zero normal.
                var visible = pixels[p * 4] > .5f;
                heights[p] = visible ? pixels[p * 4] + baseHeight - 1f : float.NaN;
                if (normals != null)
                    normals[p] = visible ? new Vector3(pixels[p * 4 + 1], pixels[p * 4 + 2], pixels[p * 4 + 3]) : Vector3.zero;
            }
        }
    }

    private readonly Material material = new(shader);
    public bool Failed { get; private set; }
    /// <summary>
    /// Number of frames Sample waits for the callback before setting Failed.
    /// </summary>
    public int TimeoutSteps = 300;
    public float ShapeBias = 2f;

    /// <summary>
    /// heights, and normals when not null, must hold at least nx * nz entries.
    /// </summary>
    public IEnumerator Sample(Mesh mesh, Matrix4x4 matrix, Material[] materials,
        float[] heights, Vector3[] normals, int nx, int nz, Vector3 origin, float dx, float dz, float baseHeight, float heightRange)
    {
        var readback = new AsyncReadback { heights = heights, baseHeight = baseHeight, normals = normals };
        Failed = false;
        readback.count = nx * nz;
        readback.target = RenderTexture.GetTemporary(nx, nz, 24, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
        var command = new CommandBuffer { name = "Snow visible rock support" };
        readback.inFlight = false;
        readback.releaseOnReturn = false;
        try
        {
            // The footprint starts half a cell before origin, so cell centres land on origin + i *
            // dx. With origin.x 0, dx 2 and nx 4, it spans -1 to 7.
            material.SetVector("_Footprint", new Vector4(origin.x - dx * .5f, origin.z - dz * .5f, nx * dx, nz * dz));
            material.SetFloat("_BaseHeight", readback.baseHeight);
            material.SetFloat("_HeightRange", heightRange);
            material.SetFloat("_ShapeBias", ShapeBias);
            command.SetRenderTarget(readback.target);
            command.ClearRenderTarget(true, true, Color.clear);
            for (var i = 0; i < mesh.subMeshCount; i++)
            {
                // A submesh with no matching material, or one without _BumpMap, is drawn with
                // _HasRockNormal set to 0.
                var rockMaterial = materials is null || i >= materials.Length ? null : materials[i];
                var normalMap = rockMaterial && rockMaterial.HasProperty("_BumpMap") ? rockMaterial.GetTexture("_BumpMap") : null;
                var block = new MaterialPropertyBlock();
                block.SetFloat("_HasRockNormal", normalMap ? 1f : 0f);
                if ((bool)normalMap)
                {
                    block.SetTexture("_RockNormalTex", normalMap);
                    var scale = rockMaterial.GetTextureScale("_BumpMap");
                    var offset = rockMaterial.GetTextureOffset("_BumpMap");
                    block.SetVector("_RockNormalTex_ST", new Vector4(scale.x, scale.y, offset.x, offset.y));
                    block.SetFloat("_RockNormalStrength", rockMaterial.HasProperty("_BumpScale") ? rockMaterial.GetFloat("_BumpScale") : 1f);
                }
                command.DrawMesh(mesh, matrix, material, i, 0, block);
            }
            // Restores the active render texture after running the buffer, which sets its own
            // target.
            var active = RenderTexture.active;
            try
            {
                Graphics.ExecuteCommandBuffer(command);
            }
            finally
            {
                RenderTexture.active = active;
            }
            readback.finished = false;
            readback.error = false;
            readback.abandoned = false;
            var request = AsyncGPUReadback.Request(readback.target, 0, TextureFormat.RGBAFloat, readback.Complete);
            // Whether a readback is still pending decides, in the outer finally, whether the
            // texture is released now or later by Complete.
            readback.inFlight = !request.done;
            try
            {
                var wait = 0;
                while (!readback.finished && wait < TimeoutSteps)
                {
                    yield return null;
                    wait++;
                }
            }
            finally
            {
                // Runs on timeout and also when the coroutine is stopped early, so a late callback
                // skips writing into the caller's arrays.
                readback.abandoned = !readback.finished;
            }
            // On timeout or a readback error, every height becomes NaN and the normals are zeroed.
            if (!readback.finished || readback.error)
            {
                Failed = true;
                for (var clear = 0; clear < readback.count; clear++) readback.heights[clear] = float.NaN;
                if (readback.normals != null) Array.Clear(readback.normals, 0, readback.count);
            }
        }
        finally
        {
            command.Dispose();
            // While a readback is pending, releasing the texture is left to Complete.
            if (readback.inFlight) readback.releaseOnReturn = true;
            else RenderTexture.ReleaseTemporary(readback.target);
        }
    }

    public void Dispose()
    {
        // Destroy is only allowed in play mode; outside it DestroyImmediate is used.
        if (Application.isPlaying)
            UnityEngine.Object.Destroy(material);
        else
            UnityEngine.Object.DestroyImmediate(material);
    }
}
