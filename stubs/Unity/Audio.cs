// Stand-in for the engine's audio (no sound: clips hold their samples, sources hold their settings and
// the clip they last played).
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, _data = new float[lengthSamples * channels] };

        public int samples => _data.Length;

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _data, offsetSamples, System.Math.Min(data.Length, _data.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>The clip the last PlayOneShot played, for the host to hear.</summary>
        public AudioClip LastOneShot { get; private set; }
        public void PlayOneShot(AudioClip clip, float volumeScale) => LastOneShot = clip;
    }
}
