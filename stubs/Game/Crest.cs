// Stand-in for the bundled Crest ocean: the ocean (sea level), water height sampling and a boat's buoyancy probes.
using UnityEngine;

namespace Crest
{
    public class OceanRenderer : MonoBehaviour
    {
        public static OceanRenderer Instance;

        public float SeaLevel { get { return transform.position.y; } }

        private void Awake()
        {
            Instance = this;
        }
    }

    /// <summary>Samples the water height at a point; the still ocean is flat at its sea level.</summary>
    public class SampleHeightHelper
    {
        private Vector3 position;
        private float minLength;
        private bool allowMultipleCallsPerFrame;

        public void Init(Vector3 position, float minLength = 0f, bool allowMultipleCallsPerFrame = false, Object context = null)
        {
            this.position = position;
            this.minLength = minLength;
            this.allowMultipleCallsPerFrame = allowMultipleCallsPerFrame;
        }

        public bool Sample(out float height)
        {
            OceanRenderer ocean = OceanRenderer.Instance;
            height = ocean ? ocean.SeaLevel : 0f;
            return ocean;
        }
    }

    /// <summary>One buoyancy probe: a point on the hull and its share of the force.</summary>
    [System.Serializable]
    public class FloaterForcePoints
    {
        public float _weight = 1f;
        public Vector3 _offsetPosition;
    }

    public class BoatProbes : MonoBehaviour
    {
        public FloaterForcePoints[] _forcePoints = new FloaterForcePoints[0];
        public float _forceMultiplier = 10f;
        public bool dontUpdateVelocity;
        [SerializeField] private Vector3 _centerOfMass;
    }
}
