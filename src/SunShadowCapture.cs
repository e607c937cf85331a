using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>
/// A read from the sun's finished cascade.
/// </summary>
internal sealed class SunShadowCapture
{
    private static readonly int OutId = Shader.PropertyToID("_WO_ShadowOut");

    private readonly SunShadowMap _map;
    public ComputeBuffer Constants { get; }
    private Light _light;
    public bool ShadowsOn { get; private set; }

    /// <summary>
    /// Registered onto a light only when (re)attaching, the constants being fixed.
    /// </summary>
    private readonly CommandBuffer _beforeMask = new CommandBuffer { name = "WeatherOverhaul sun shadow constants" };

    public SunShadowCapture(ComputeShader cs)
    {
        var kernel = cs.FindKernel("CaptureShadows");
        // Twenty-one 16-byte elements, one Vector4 each. They are zeroed, so a read before the
        // first dispatch sees zeros.
        Constants = new ComputeBuffer(21, 16);
        Constants.SetData(new Vector4[21]);
        // Recorded once; the kernel runs each time the attached light reaches its screenspace
        // mask.
        _beforeMask.SetComputeBufferParam(cs, kernel, OutId, Constants);
        _beforeMask.DispatchCompute(cs, kernel, 1, 1, 1);
        _map = SunShadowMap.Acquire();
    }

    public void Tick(Light sun)
    {
        // The shadow map's light while there is a sun; none while there is not.
        Light next = null;
        if (sun != null)
        {
            // Set before Update, so the map follows this sun.
            SunShadowMap.PreferredSun = sun;
            _map.Update();
            next = _map.Light;
        }

        // The buffer moves only when the light changes, so one light never holds it twice.
        if (next != _light)
        {
            Detach();
            _light = next;
            if (_light != null) _light.AddCommandBuffer(LightEvent.BeforeScreenspaceMask, _beforeMask);
        }

        ShadowsOn = _light != null && _map.Casting;
    }

    public void Release()
    {
        // Detach before releasing, so no light is left holding a released command buffer.
        Detach();
        _map.Release();
        _beforeMask.Release();
        Constants.Release();
    }

    private void Detach()
    {
        if (_light != null)
            _light.RemoveCommandBuffer(LightEvent.BeforeScreenspaceMask, _beforeMask);
        _light = null;
        ShadowsOn = false;
    }
}
