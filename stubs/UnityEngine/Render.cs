// Stand-in for the game engine's lights, textures, sprites, fonts, render settings and audio (UnityEngine); not the engine: renders and plays nothing.
namespace UnityEngine
{
    public enum LightType { Point }

    public enum LightShadows { None }

    public enum TextureWrapMode { Clamp }

    public enum TextureFormat { RGBA32 = 4 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false)
        {
        }

        /// <summary>
        /// Format and mipChain are ignored, and SetPixel and Apply keep no pixels, unlike Unity's
        /// Texture2D, which stores and uploads them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public class Font : Object
    {
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public class AudioClip : Object
    {
    }

    // A clip given to Play counts as playing until Stop (the stand-in has no clip lengths).
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        public void PlayOneShot(AudioClip c, float volumeScale)
        {
        }
    }
}
