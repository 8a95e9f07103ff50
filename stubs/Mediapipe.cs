// Stand-in of the tracking plug-in: its fields and Play(); no tracking here, the back end program does it.
using UnityEngine;

namespace Mediapipe.Unity
{
    public class MaskAnnotationController
    {
        public Shader _maskShader;
    }
}

namespace Mediapipe.Unity.Holistic
{
    public class HolisticTrackingSolution : MonoBehaviour
    {
        public bool resetCalibration = true;
        public float minDetectionConfidence = 0.5f;
        public float minTrackingConfidence = 0.5f;
        public MaskAnnotationController ma = new MaskAnnotationController();

        public void Play() => Debug.Log("Solution restarted, resetCalibration: " + resetCalibration);
    }

    public class HolisticTrackingGraph : MonoBehaviour
    {
        public bool blenshapes;
    }
}
