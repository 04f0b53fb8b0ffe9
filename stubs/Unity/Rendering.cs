// Stand-in for the engine's cameras, textures, sprites and the render pipeline's volumes (no rendering: objects hold what is set).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Rendering types that only keep the values set on them: nothing draws, command buffers and
    /// render contexts do nothing, and volume profiles just collect components in a list.
    /// </summary>
    public enum CameraType { Game = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { DefaultHDR = 9 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public float depth { get; set; }
        // The first active, enabled camera stands for the one tagged MainCamera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Clamp;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        // Takes the size from a PNG header; the pixels are not decoded.
        public bool LoadImage(byte[] data)
        {
            // Only PNG data passes this check, unlike Unity, whose LoadImage also accepts JPG.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }

        public void SetPixels32(Color32[] colors) => _pixels = colors;
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are ignored, unlike Unity, which cuts the sprite from that rect of
        /// the texture around that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
}

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(Texture texture) { }
    }

    public sealed class CommandBuffer
    {
        public string name { get; set; }
        public void Clear() { }
        public void Release() { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
    }

    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    // Nothing renders here, so the event is never raised and keeps no handlers.
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering { add { } remove { } }
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public void Override(T x) { overrideState = true; value = x; }
    }

    public abstract class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // The overrides argument is ignored and a duplicate type is simply added, unlike the
            // pipeline's VolumeProfile.Add, which sets every parameter's override state and throws
            // when that type is present.
            T component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile profile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new(), contrast = new(), saturation = new();
        public VolumeParameter<Color> colorFilter = new();
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(), threshold = new(), scatter = new();
        public VolumeParameter<Color> tint = new();
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new();
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(), smoothness = new();
        public VolumeParameter<Color> color = new();
    }

    public sealed class ChannelMixer : VolumeComponent
    {
        public VolumeParameter<float> redOutRedIn = new(), redOutGreenIn = new(), redOutBlueIn = new(),
            greenOutRedIn = new(), greenOutGreenIn = new(), greenOutBlueIn = new(),
            blueOutRedIn = new(), blueOutGreenIn = new(), blueOutBlueIn = new();
    }
}
