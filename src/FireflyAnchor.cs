using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeatherOverhaul
{
    /// <summary>
    /// One thing a cluster of fireflies can live in: a tree, a rock or a bush.
    ///
    /// Radius is the real dimension the spawner needs: a cluster must never be wider than the
    /// thing it is spread around.
    /// </summary>
    internal struct FireflyAnchor
    {
        /// <summary>
        /// Kept so the anchor can be matched back to the object it was made from.
        /// </summary>
        public Collider Collider;
        public Kind What;
        public Vector3 Center;
        /// <summary>
        /// The upper bound on a cluster's spread around Center.
        /// </summary>
        public float Radius;
        public float Top;

        public enum Kind { Tree, Rock, Bush }
    }
}
