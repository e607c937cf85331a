/*
 * Holds one fog switch at a time and drives its FogEnabled flag, using PostFogClaims to share the
 * switch's original state with other holders. Engaging a different switch first releases the old
 * one and then claims the new one. Each Engage then either forces fog on or turns it off. Release
 * gives back the recorded state once no other holder remains.
 */
using WeatherOverhaul;

namespace BrateRix.Shared
{
    /// <summary>Keeps a post-processing fog switch off (or forced on) while engaged,
    /// and gives it back its state when released.</summary>
    internal sealed class PostFogKeeper
    {
        private IFogSwitch _current;
        private bool _was;
        private bool _engaged;

        public bool Off
        {
            get
            {
                return _engaged && _current != null && !_current.FogEnabled;
            }
        }

        public void Engage(IFogSwitch profile, bool forceOn = false)
        {
            if (profile != _current)
            {
                // Read before Release, which can remove the entry. If the old switch's recorded
                // state was on, the new claim also records on.
                bool found = _engaged && _current != null && PostFogClaims.Found(_current.Key, _was);
                Release();
                _current = profile;
                if (profile == null)
                {
                    return;
                }
                _was = PostFogClaims.Claim(profile.Key, profile.FogEnabled | found);
                _engaged = true;
            }
            if (_current == null)
            {
                return;
            }
            if (forceOn)
            {
                _current.FogEnabled = true;
                return;
            }
            if (_current.FogEnabled)
            {
                _current.FogEnabled = false;
            }
        }

        public void Release()
        {
            bool found;
            if (_engaged && _current != null && PostFogClaims.Release(_current.Key, _was, out found))
            {
                _current.FogEnabled = found;
            }
            _engaged = false;
            _current = null;
        }
    }
}
