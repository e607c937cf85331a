// Stand-in for the Unity post-processing stacks (UnityEngine.PostProcessing, the first one, and
// UnityEngine.Rendering.PostProcessing, the second), for building and running WeatherOverhaul off the engine.
// They keep their settings and draw nothing.
namespace UnityEngine.PostProcessing
{
    public class FogModel
    {
        public bool enabled { get; set; }
    }

    public class PostProcessingProfile : ScriptableObject
    {
        public FogModel fog = new FogModel();

        internal override void OnCloned(Object original)
        {
            fog = new FogModel { enabled = fog.enabled };
        }
    }

    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessLayer : MonoBehaviour
    {
    }
}
