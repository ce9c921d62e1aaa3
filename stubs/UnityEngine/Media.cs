// Stand-in for the Unity engine: sound, animation, materials and textures as plain data.
// Nothing is played or drawn; a playing AudioSource only counts its clip's length.

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        private float playingUntil = float.NegativeInfinity;

        public AudioClip clip;
        public bool playOnAwake = true;
        public bool loop;
        public float volume = 1f;

        public bool isPlaying => loop ? playingUntil > float.NegativeInfinity : Time.time < playingUntil;

        public void Play()
        {
            if (clip != null) playingUntil = Time.time + clip.length;
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            if (oneShot != null) playingUntil = Mathf.Max(playingUntil, Time.time + oneShot.length);
        }

        public void Stop() => playingUntil = float.NegativeInfinity;
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Does nothing here; Unity's Animator sets the named trigger parameter for its state
        /// machine.
        /// </summary>
        public void SetTrigger(string name) { }
    }

    public class Material : Object
    {
        public Material(Material source) { }
        public Material() { }
        public void SetFloat(string name, float value) { }
        public void SetColor(string name, Color value) { }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
        /// <summary>
        /// Stores nothing, unlike Unity's Texture2D, which keeps the pixels for GetPixels and for
        /// drawing after Apply.
        /// </summary>
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
}
