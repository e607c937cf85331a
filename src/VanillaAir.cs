/*
 * Turns the stock post-processing fog of a camera's profile on or off through a shared keeper.
 * Engage wraps the camera's profile in a fog switch, keeps that wrapper while the profile stays
 * the same, and hands it with a one-shot diagnostic flag to the keeper. Release lets the keeper go
 * and drops the wrapper.
 */
using UnityEngine;
using UnityEngine.PostProcessing;
using BrateRix.Shared;

namespace WeatherOverhaul;

/// <summary>
/// The stock fog of a camera's post-processing profile, switched through the shared keeper.
/// </summary>
internal sealed class VanillaAir
{
    private ProfileFog _fog;

    private readonly PostFogKeeper _keeper = new PostFogKeeper();

    public bool PostFogOff => _keeper.Off;

    public void Engage(Camera cam)
    {
        var behaviour = cam != null ? cam.GetComponent<PostProcessingBehaviour>() : null;
        var profile = behaviour != null ? behaviour.profile : null;
        if (profile == null)
            _fog = null;
        else if (_fog == null || _fog.Profile != profile)
            _fog = new ProfileFog(profile);

        // The diagnostic request is read and cleared here, so it reaches the keeper on one Engage
        // only.
        var storm = WeatherDiagnostics.AirForcePostFogOn;
        WeatherDiagnostics.AirForcePostFogOn = false;
        _keeper.Engage(_fog, storm);
    }

    public void Release()
    {
        _keeper.Release();
        _fog = null;
    }

    /// <summary>The stock fog of this camera's profile.</summary>
    private sealed class ProfileFog : IFogSwitch
    {
        public readonly PostProcessingProfile Profile;

        public ProfileFog(PostProcessingProfile profile)
        {
            Profile = profile;
        }

        public bool FogEnabled
        {
            get => Profile.fog.enabled;
            set => Profile.fog.enabled = value;
        }

        public object Key => Profile;
    }
}
