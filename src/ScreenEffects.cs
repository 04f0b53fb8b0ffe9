/*
 * Produces screen-wide trap effects in a URP game in three ways. Blurs redirect the game camera
 * into small render textures and show them back on a low-order overlay canvas. Blackouts and
 * half-screen blocks are black UI images on a high-order canvas. Colour and over-exposure looks
 * come from a global post-processing Volume. The static Enable methods act on the single live
 * instance, setting flags and building only the objects they need; LateUpdate then re-applies the
 * blur each frame, fades the blackout and polls the player. Once the player has been seen and then
 * stays missing or dead, ClearAll drops every effect and gives back the camera target and
 * post-processing setting.
 */
#nullable enable
#pragma warning disable CA1416
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace SoulstoneAP;

/// <summary>
/// Screen-level visual effects for trap cues.
///
/// Seven cues are supported here:
///   BlurScreenFull   - full-screen blur (the game camera rendered at low resolution)
///   BlurScreenCenter - small downscaled blur over the central 30%
///   ColourblindD     - fake deuteranopia / red-green colour blindness
///   ColourblindT     - fake tritanopia / blue-yellow colour blindness
///   Blind            - black screen that fades back out
///   HalfBase         - black block over half the screen
///   DeepFried        - over-exposed, high-contrast post-processing look
/// </summary>
internal sealed class ScreenEffects : MonoBehaviour
{
    /// <summary>
    /// Downscale factors for the camera image. For example, at 1920x1080, full blur renders at
    /// 1056x594 and centre blur at 422x238; bilinear stretching back to screen size makes the blur.
    /// </summary>
    private const float FullBlurScale = 0.55f;
    private const float CenterBlurScale = 0.22f;
    /// <summary>
    /// Share of width and height covered by the centre blur, giving a margin of 0.35 on each side.
    /// </summary>
    private const float CenterFraction = 0.30f;
    /// <summary>
    /// The blur canvas sorts below other screen-space canvases so their UI stays sharp over it,
    /// while the blackout canvas sorts above almost everything.
    /// </summary>
    private const int BlurCanvasOrder = -1000;
    private const int OverlayCanvasOrder = 24000;

    /// <summary>
    /// The one instance that the static entry points act on; while it is null, every Enable call
    /// silently does nothing.
    /// </summary>
    private static ScreenEffects? _instance;

    private GameObject? _blurCanvasObject;
    private RawImage? _fullBlurImage;
    private RawImage? _centerBlurImage;

    private GameObject? _overlayCanvasObject;
    private Image? _blindImage;
    private Image? _leftBlackImage;
    private Image? _rightBlackImage;

    private Camera? _camera;
    private RenderTexture? _fullTexture;
    private RenderTexture? _lowTexture;
    /// <summary>
    /// Camera target saved before the first redirect, so ReleaseBlur can put it back;
    /// _targetCaptured keeps a later call from overwriting it with the plugin's own texture.
    /// </summary>
    private RenderTexture? _originalTarget;
    private bool _targetCaptured;
    private int _textureWidth;
    private int _textureHeight;

    private bool _fullBlur;
    private bool _centerBlur;
    private bool _leftBlack;
    private bool _rightBlack;
    /// <summary>
    /// Time.time at which the blackout ends; zero or any past value means no blackout.
    /// </summary>
    private float _blindUntil;
    private bool _deuteranopia;
    private bool _tritanopia;
    private bool _deepFried;

    private Volume? _volume;
    private VolumeProfile? _profile;
    private bool _postProcessingCaptured;
    /// <summary>
    /// Whether the camera had post-processing off before the Volume needed it, captured once and
    /// restored when the last colour effect ends.
    /// </summary>
    private bool _postProcessingWasOff;

    private CommandBuffer? _blitCommand;
    private Action<ScriptableRenderContext, Camera>? _endCameraHandler;
    private bool _subscribed;

    // Death detection: drop effects once the player entity disappears.
    private bool _seenPlayer;
    /// <summary>
    /// Unscaled time the player was first found missing; zero means not yet missing. Checks run
    /// every 0.3 seconds.
    /// </summary>
    private float _runGoneAt;
    private float _nextRunCheck;
    private bool _warnedCamera;
    private bool _warnedVolume;

    private static ManualLogSource? Log => Plugin.Logger;

    private void Awake()
    {
        _instance = this;
        _blitCommand = new CommandBuffer { name = "SoulstoneAP screen copy" };
    }

    private void OnEnable()
    {
        if (_subscribed) return;
        // The lambda is kept in a field so the same delegate can be removed in OnDisable; a new
        // lambda would not unsubscribe.
        _endCameraHandler = (context, camera) => OnEndCameraRendering(context, camera);
        RenderPipelineManager.endCameraRendering += _endCameraHandler;
        _subscribed = true;
    }

    private void OnDisable()
    {
        if (!_subscribed) return;
        RenderPipelineManager.endCameraRendering -= _endCameraHandler;
        _subscribed = false;
        _endCameraHandler = null;
    }

    private void OnDestroy()
    {
        // ClearAll runs first so the camera target and post-processing flag are restored before
        // the objects that hold that state are destroyed.
        ClearAll();
        if (_blurCanvasObject != null) Destroy(_blurCanvasObject);
        if (_overlayCanvasObject != null) Destroy(_overlayCanvasObject);
        if (_profile != null) Destroy(_profile);
        if (_blitCommand != null)
        {
            _blitCommand.Release();
            _blitCommand = null;
        }
        if (_instance == this) _instance = null;
    }

    private void LateUpdate()
    {
        // Re-applied every frame to catch a camera swap or a screen resize while a blur is active.
        if (_fullBlur || _centerBlur) ApplyBlurState();
        UpdateBlind();
        CheckRunState();
    }

    public static void EnableFullBlur()
    {
        var effects = _instance;
        if (effects == null) return;
        // Marking the player as seen lets CheckRunState clear this effect even if no live player
        // is ever found; it is then cleared about 1.2 seconds later.
        effects._seenPlayer = true;
        effects._fullBlur = true;
        effects.EnsureBlurCanvas();
        effects.ApplyBlurState();
    }

    public static void EnableCenterBlur()
    {
        var effects = _instance;
        if (effects == null) return;
        effects._seenPlayer = true;
        effects._centerBlur = true;
        effects.EnsureBlurCanvas();
        effects.ApplyBlurState();
    }

    public static void EnableDeuteranopia()
    {
        var effects = _instance;
        if (effects == null) return;
        effects._seenPlayer = true;
        effects._deuteranopia = true;
        // The two colour-blindness mixers are exclusive, so the newer one replaces the older,
        // while deep fried can stack with either.
        effects._tritanopia = false;
        effects.RebuildVolume();
    }

    public static void EnableTritanopia()
    {
        var effects = _instance;
        if (effects == null) return;
        effects._seenPlayer = true;
        effects._tritanopia = true;
        effects._deuteranopia = false;
        effects.RebuildVolume();
    }

    public static void EnableDeepFried()
    {
        var effects = _instance;
        if (effects == null) return;
        effects._seenPlayer = true;
        effects._deepFried = true;
        effects.RebuildVolume();
    }

    public static void Blackout(float seconds)
    {
        var effects = _instance;
        if (effects == null) return;
        effects._seenPlayer = true;
        // A blackout only extends, never shortens, one already running, and lasts at least 0.1
        // seconds. Example: 2 seconds left plus a 1-second call keeps the 2 seconds.
        effects._blindUntil = Mathf.Max(effects._blindUntil, Time.time + Mathf.Max(0.1f, seconds));
        effects.EnsureOverlayCanvas();
        effects.UpdateBlind();
    }

    public static void HalfBlack()
    {
        var effects = _instance;
        if (effects == null) return;
        effects._seenPlayer = true;
        effects.EnsureOverlayCanvas();
        // Picks one half at random. A second call may pick the other half and black out the whole
        // screen; panels stay until ClearAll, since no timer hides them.
        if (UnityEngine.Random.Range(0, 2) == 0) effects._leftBlack = true; else effects._rightBlack = true;
        effects.UpdateBlackPanels();
    }

    private void EnsureBlurCanvas()
    {
        if (_blurCanvasObject != null) return;
        _blurCanvasObject = new GameObject("SoulstoneAP_ScreenBlurCanvas");
        // Kept across scene loads, so the canvas is built once and only its images are toggled.
        DontDestroyOnLoad(_blurCanvasObject);

        var canvas = _blurCanvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = BlurCanvasOrder;

        _fullBlurImage = MakeRawImage(canvas.transform, "FullScreenBlur",
            Vector2.zero, Vector2.one, new Rect(0f, 0f, 1f, 1f));
        _fullBlurImage.gameObject.SetActive(false);

        // Anchors span 0.35 to 0.65 and the UV rect samples the same window of the low-resolution
        // frame, so the blurred centre lines up with the sharp image around it.
        const float margin = (1f - CenterFraction) / 2f;
        _centerBlurImage = MakeRawImage(canvas.transform, "CenterBlur",
            new Vector2(margin, margin), new Vector2(1f - margin, 1f - margin),
            new Rect(margin, margin, CenterFraction, CenterFraction));
        _centerBlurImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// Offsets are zeroed so the image fills exactly its anchor box at any screen size; raycasts
    /// are off so the image never blocks game input.
    /// </summary>
    private RawImage MakeRawImage(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Rect uv)
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var raw = go.AddComponent<RawImage>();
        raw.raycastTarget = false;
        raw.uvRect = uv;
        raw.enabled = true;
        return raw;
    }

    /// <summary>
    /// In full blur the camera renders straight into the low texture, shown over the whole screen.
    /// In centre blur the camera renders at full size into _fullTexture, shown full-screen
    /// unblurred, while OnEndCameraRendering copies that into the low texture for the centre image.
    /// </summary>
    private void ApplyBlurState()
    {
        if (!_fullBlur && !_centerBlur)
        {
            ReleaseBlur();
            return;
        }

        var cam = FindMainCamera();
        if (cam == null)
        {
            if (!_warnedCamera)
            {
                _warnedCamera = true;
                Log?.LogWarning("AP: screen blur has no main camera to render");
            }
            // Without a camera the images are hidden rather than showing a stale or empty texture.
            HideBlurImages();
            return;
        }

        if (_camera != null && _camera != cam)
        {
            // Camera switched (scene change / load): restore and re-grab.
            ReleaseBlur();
        }
        _camera = cam;

        var width = Mathf.Max(1, Screen.width);
        var height = Mathf.Max(1, Screen.height);
        var scale = _fullBlur ? FullBlurScale : CenterBlurScale;
        var lowW = Mathf.Max(1, Mathf.RoundToInt(width * scale));
        var lowH = Mathf.Max(1, Mathf.RoundToInt(height * scale));

        // A resolution change drops both textures so they are rebuilt at the new size below.
        if (width != _textureWidth || height != _textureHeight)
        {
            ReleaseTextures();
            _textureWidth = width;
            _textureHeight = height;
        }

        // The full-resolution buffer is only needed for the center crop source.
        if (!_fullBlur && _fullTexture == null)
        {
            _fullTexture = CreateTexture(width, height, "SoulstoneAP full screen");
        }
        if (_lowTexture == null || _lowTexture.width != lowW || _lowTexture.height != lowH)
        {
            ReleaseTexture(ref _lowTexture);
            _lowTexture = CreateTexture(lowW, lowH, "SoulstoneAP low screen");
        }

        if (!_targetCaptured)
        {
            _originalTarget = _camera.targetTexture;
            _targetCaptured = true;
        }

        // The camera target is only reassigned when it differs, so calling this every frame costs
        // nothing once set up.
        var renderTarget = _fullBlur ? _lowTexture : _fullTexture!;
        if (_camera.targetTexture != renderTarget)
        {
            _camera.targetTexture = renderTarget;
        }

        _fullBlurImage!.texture = _fullBlur ? _lowTexture! : _fullTexture;
        _fullBlurImage.gameObject.SetActive(true);

        _centerBlurImage!.texture = _lowTexture;
        // The centre image is shown only while full blur is off, since full blur already covers
        // the screen.
        _centerBlurImage.gameObject.SetActive(_centerBlur && !_fullBlur);
    }

    private void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
    {
        // The copy is needed only for centre blur on the camera this class redirected; other
        // cameras and full blur return at once.
        if (camera != _camera || !_centerBlur || _fullBlur) return;
        if (_fullTexture == null || _lowTexture == null || _blitCommand == null) return;

        _blitCommand.Clear();
        // Blitting to the smaller texture does the downscale; the centre image then stretches that
        // low texture back up, which blurs it.
        _blitCommand.Blit(new RenderTargetIdentifier(_fullTexture), new RenderTargetIdentifier(_lowTexture));
        context.ExecuteCommandBuffer(_blitCommand);
    }

    private void ReleaseBlur()
    {
        // The target is only restored when this class captured it, so a camera that never had its
        // target redirected is left alone.
        if (_targetCaptured && _camera != null && _camera.targetTexture != _originalTarget)
        {
            _camera.targetTexture = _originalTarget;
        }
        _targetCaptured = false;
        _originalTarget = null;
        HideBlurImages();
        ReleaseTextures();
    }

    private void HideBlurImages()
    {
        if (_fullBlurImage != null) _fullBlurImage.gameObject.SetActive(false);
        if (_centerBlurImage != null) _centerBlurImage.gameObject.SetActive(false);
    }

    private void ReleaseTextures()
    {
        ReleaseTexture(ref _fullTexture);
        ReleaseTexture(ref _lowTexture);
        _textureWidth = 0;
        _textureHeight = 0;
    }

    /// <summary>
    /// Takes the field by ref so it is nulled in place, making later null checks and repeat
    /// releases no-ops.
    /// </summary>
    private static void ReleaseTexture(ref RenderTexture? texture)
    {
        if (texture == null) return;
        texture.Release();
        Destroy(texture);
        texture = null;
    }

    private static RenderTexture CreateTexture(int width, int height, string name)
    {
        // A 24-bit depth buffer is included because the camera renders into this texture directly;
        // bilinear filtering does the softening when the image is stretched.
        var texture = new RenderTexture(width, height, 24, RenderTextureFormat.DefaultHDR)
        {
            name = name,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            useMipMap = false,
            autoGenerateMips = false,
        };
        texture.Create();
        return texture;
    }

    private static Camera? FindMainCamera()
    {
        try
        {
            // Camera.main is preferred; failing that, the active game camera with the highest
            // depth wins, and scene or preview cameras are skipped.
            if (Camera.main != null) return Camera.main;
            Camera? best = null;
            var cameras = Camera.allCameras;
            for (var i = 0; i < cameras.Length; i++)
            {
                var cam = cameras[i];
                if (cam == null || !cam.isActiveAndEnabled) continue;
                if (cam.cameraType != CameraType.Game) continue;
                if (best == null || cam.depth > best.depth) best = cam;
            }
            return best;
        }
        catch (Exception ex)
        {
            Log?.LogWarning("AP: could not find a camera for screen effects: " + ex.Message);
            return null;
        }
    }

    private void EnsureOverlayCanvas()
    {
        if (_overlayCanvasObject != null) return;
        _overlayCanvasObject = new GameObject("SoulstoneAP_ScreenOverlayCanvas");
        DontDestroyOnLoad(_overlayCanvasObject);

        var canvas = _overlayCanvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = OverlayCanvasOrder;

        _blindImage = MakeImage(canvas.transform, "Blackout", Vector2.zero, Vector2.one);
        _leftBlackImage = MakeImage(canvas.transform, "LeftBlack", new Vector2(0f, 0f), new Vector2(0.5f, 1f));
        _rightBlackImage = MakeImage(canvas.transform, "RightBlack", new Vector2(0.5f, 0f), new Vector2(1f, 1f));
        // All three panels start hidden; UpdateBlind and UpdateBlackPanels show them on demand.
        HideOverlay();
    }

    private static Image MakeImage(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax)
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var image = go.AddComponent<Image>();
        image.color = Color.black;
        image.raycastTarget = false;
        image.enabled = true;
        return image;
    }

    private void UpdateBlind()
    {
        if (_blindImage == null) return;
        var remaining = _blindUntil - Time.time;
        if (remaining <= 0f)
        {
            if (_blindImage.gameObject.activeSelf) _blindImage.gameObject.SetActive(false);
            return;
        }

        var color = Color.black;
        // Alpha stays at 1 until the last 0.35 seconds, then fades linearly. Example: with 0.175
        // seconds left, alpha is 0.5.
        color.a = Mathf.Clamp01(remaining / 0.35f);
        _blindImage.color = color;
        if (!_blindImage.gameObject.activeSelf) _blindImage.gameObject.SetActive(true);
    }

    private void UpdateBlackPanels()
    {
        if (_leftBlackImage != null) _leftBlackImage.gameObject.SetActive(_leftBlack);
        if (_rightBlackImage != null) _rightBlackImage.gameObject.SetActive(_rightBlack);
    }

    private void HideOverlay()
    {
        if (_blindImage != null) _blindImage.gameObject.SetActive(false);
        if (_leftBlackImage != null) _leftBlackImage.gameObject.SetActive(false);
        if (_rightBlackImage != null) _rightBlackImage.gameObject.SetActive(false);
    }

    private void EnsureVolume()
    {
        if (_volume != null) return;
        try
        {
            _volume = gameObject.AddComponent<Volume>();
            _volume.isGlobal = true;
            // A high priority and full weight let this global volume's overrides beat the game's
            // own volumes.
            _volume.priority = 1000f;
            _volume.weight = 1f;
        }
        catch (Exception ex)
        {
            if (!_warnedVolume)
            {
                _warnedVolume = true;
                Log?.LogWarning("AP: could not create the screen-effect volume: " + ex);
            }
            // On failure the field is reset so RebuildVolume stops, and later calls try again but
            // warn only once.
            _volume = null;
        }
    }

    private void RebuildVolume()
    {
        // With no colour effect left, the volume is muted by weight rather than destroyed, and the
        // camera's original post-processing flag is restored.
        if (!_deuteranopia && !_tritanopia && !_deepFried)
        {
            if (_volume != null) _volume.weight = 0f;
            RestorePostProcessing();
            return;
        }

        EnsureVolume();
        if (_volume == null) return;
        // Post-processing must be switched on for the camera the volume should affect, so a camera
        // is looked up if blur has not already found one.
        _camera = _camera != null ? _camera : FindMainCamera();
        EnsurePostProcessing();
        _volume.weight = 1f;

        // Each rebuild swaps in a fresh profile holding only the currently active overrides; the
        // previous one is destroyed so profiles do not pile up.
        if (_profile != null) Destroy(_profile);
        _profile = ScriptableObject.CreateInstance<VolumeProfile>();
        _volume.profile = _profile;

        if (_deuteranopia) AddChannelMixer(_profile, Deuteranopia);
        else if (_tritanopia) AddChannelMixer(_profile, Tritanopia);
        if (_deepFried) AddDeepFried(_profile);
    }

    /// <summary>
    /// The matrix is nine values in row order: the first three set the red output from red, green
    /// and blue input, and so on. Channel Mixer values are percentages, where 100 leaves a channel
    /// unchanged.
    /// </summary>
    private static void AddChannelMixer(VolumeProfile profile, float[] matrix)
    {
        var mixer = profile.Add<ChannelMixer>(overrides: true);
        mixer.redOutRedIn.Override(matrix[0]);
        mixer.redOutGreenIn.Override(matrix[1]);
        mixer.redOutBlueIn.Override(matrix[2]);
        mixer.greenOutRedIn.Override(matrix[3]);
        mixer.greenOutGreenIn.Override(matrix[4]);
        mixer.greenOutBlueIn.Override(matrix[5]);
        mixer.blueOutRedIn.Override(matrix[6]);
        mixer.blueOutGreenIn.Override(matrix[7]);
        mixer.blueOutBlueIn.Override(matrix[8]);
    }

    private static void AddDeepFried(VolumeProfile profile)
    {
        var colour = profile.Add<ColorAdjustments>(overrides: true);
        colour.postExposure.Override(0.35f);
        colour.contrast.Override(35f);
        colour.saturation.Override(70f);
        colour.colorFilter.Override(new Color(1f, 0.88f, 0.65f));

        var bloom = profile.Add<Bloom>(overrides: true);
        bloom.intensity.Override(1.7f);
        bloom.threshold.Override(0.55f);
        bloom.scatter.Override(0.75f);
        bloom.tint.Override(new Color(1f, 0.85f, 0.6f));

        var aberration = profile.Add<ChromaticAberration>(overrides: true);
        aberration.intensity.Override(0.55f);

        var vignette = profile.Add<Vignette>(overrides: true);
        vignette.intensity.Override(0.45f);
        vignette.smoothness.Override(0.4f);
        vignette.color.Override(Color.black);
    }

    /// <summary>
    /// The original state is recorded on the first call only, so repeated rebuilds do not record
    /// the plugin's own change as the original.
    /// </summary>
    private void EnsurePostProcessing()
    {
        if (_camera == null) return;
        try
        {
            var data = _camera.GetComponent<UniversalAdditionalCameraData>();
            if (data == null) return;
            if (!_postProcessingCaptured)
            {
                _postProcessingWasOff = !data.renderPostProcessing;
                _postProcessingCaptured = true;
            }
            if (!data.renderPostProcessing)
            {
                data.renderPostProcessing = true;
            }
        }
        catch (Exception ex)
        {
            Log?.LogWarning("AP: could not enable camera post-processing: " + ex.Message);
        }
    }

    private void RestorePostProcessing()
    {
        if (!_postProcessingCaptured || _camera == null) return;
        try
        {
            var data = _camera.GetComponent<UniversalAdditionalCameraData>();
            // Post-processing is turned back off only when it was off before the plugin enabled
            // it.
            if (data != null) data.renderPostProcessing = !_postProcessingWasOff;
        }
        catch
        {
            // The camera or its components went away with the scene.
        }
        _postProcessingCaptured = false;
        _postProcessingWasOff = false;
    }

    private void CheckRunState()
    {
        // Polls the player at most every 0.3 seconds of real time, so pausing or slowing game time
        // does not delay the check.
        if (Time.unscaledTime < _nextRunCheck) return;
        _nextRunCheck = Time.unscaledTime + 0.3f;

        if (PlayerRefs.TryGet(out var entity) && entity != null && entity._health != null &&
            !entity._health.HasBeenKilled && entity._health.CurrentHealth > 0f)
        {
            _seenPlayer = true;
            _runGoneAt = 0f;
            return;
        }

        // Until a player has been seen, a missing one is treated as not started yet and nothing is
        // cleared.
        if (!_seenPlayer) return;
        if (_runGoneAt <= 0f)
        {
            _runGoneAt = Time.unscaledTime;
            return;
        }
        // The first missing check only records the time; effects clear once the player has been
        // gone more than 1 second, which with the 0.3-second polling is the fourth missing check,
        // about 1.2 seconds in.
        if (Time.unscaledTime - _runGoneAt > 1f) ClearAll();
    }

    private void ClearAll()
    {
        _fullBlur = false;
        _centerBlur = false;
        _leftBlack = false;
        _rightBlack = false;
        _blindUntil = 0f;
        _deuteranopia = false;
        _tritanopia = false;
        _deepFried = false;
        // Resetting _seenPlayer means the next run starts in the not-yet-seen state.
        _seenPlayer = false;
        _runGoneAt = 0f;
        ReleaseBlur();
        HideOverlay();
        if (_volume != null) _volume.weight = 0f;
        RestorePostProcessing();
    }

    /// <summary>
    /// Channel Mixer percentages for the deuteranopia look, in the row order AddChannelMixer reads.
    /// </summary>
    private static readonly float[] Deuteranopia =
    {
        36.7322f, 86.0646f, -22.7968f,
        28.0085f, 67.2501f, 4.7413f,
        -1.182f, 4.294f, 96.8881f,
    };

    private static readonly float[] Tritanopia =
    {
        125.5528f, -7.6749f, -17.8779f,
        -7.8411f, 93.0809f, 14.7602f,
        0.4733f, 69.1367f, 30.39f,
    };
}
