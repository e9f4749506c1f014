// Stand-in for the game's Unity assets that the plug-in touches: TextMesh Pro's UI text, Cinemachine's brain and virtual
// camera, the HBAO ambient occlusion effect and NGSS's directional shadows. They hold their settings; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
    }
}

namespace Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        public enum UpdateMethod { LateUpdate }
        public enum BrainUpdateMethod { LateUpdate }

        public UpdateMethod m_UpdateMethod = UpdateMethod.LateUpdate;
        public BrainUpdateMethod m_BlendUpdateMethod = BrainUpdateMethod.LateUpdate;
    }

    public class CinemachineVirtualCamera : MonoBehaviour
    {
        public Transform Follow;
    }
}

namespace HorizonBasedAmbientOcclusion
{
    public class HBAO : MonoBehaviour
    {
        public enum Quality { Lowest, Medium }
        public enum Resolution { Full, Half }

        Quality quality = Quality.Medium;
        Resolution resolution = Resolution.Full;

        public Quality GetQuality() => quality;
        public void SetQuality(Quality quality) => this.quality = quality;
        public Resolution GetResolution() => resolution;
        public void SetResolution(Resolution resolution) => this.resolution = resolution;
    }
}

namespace PI.NGSS
{
    public class NGSS_Directional : MonoBehaviour
    {
        public bool NGSS_NO_UPDATE_ON_PLAY = true;
        public int NGSS_SAMPLING_TEST = 16;
        public int NGSS_SAMPLING_FILTER = 48;
        public bool NGSS_PCSS_ENABLED = true;
        public int NGSS_SHADOWS_RESOLUTION = 4096;

        // The shadow distance its parameters were last worked out for.
        public float parametersDistance;

        public void UpdateParameters()
        {
            parametersDistance = QualitySettings.shadowDistance;
            GetComponent<Light>().shadowCustomResolution = NGSS_SHADOWS_RESOLUTION;
        }
    }
}
