using UnityEngine;

namespace GlobalVoiceM
{
    /// <summary>
    /// Added by Plugin to the object of each AudioSource that turns global. Unity hands every block
    /// of that source's samples to OnAudioFilterRead; each sample is multiplied by gain, the
    /// Loudness setting while global and 1 once the voice is back to proximity.
    /// </summary>
    public class VoiceBoost : MonoBehaviour
    {
        public float gain = 1f;

        void OnAudioFilterRead(float[] data, int channels)
        {
            for (int i = 0; i < data.Length; i++) data[i] *= gain;
        }
    }
}
