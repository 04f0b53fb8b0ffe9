// Stand-in for the engine's audio (no sound: clips hold their samples, sources hold their settings).
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, _data = new float[lengthSamples * channels] };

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
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
