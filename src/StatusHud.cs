/*
 * Shows a small top-right panel with the server name, the connection phase as a coloured dot and
 * caption, and goal progress when a goal exists. Update throttles work to four times a second,
 * builds the canvas on first use and then refreshes the texts from the runtime's current state.
 * Build has to run before Refresh because Refresh writes into the text and dot components that
 * Build creates. The dot sprite is generated in code once and shared.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SoulstoneAP;

/// <summary>
/// Connection readout: server + state + goal progress.
/// </summary>
public sealed class StatusHud : MonoBehaviour
{
    private RectTransform _root;
    private Image _dotImage;
    private TextMeshProUGUI _server;
    private TextMeshProUGUI _state;
    private TextMeshProUGUI _goal;
    private float _next;
    /// <summary>
    /// Static so the generated texture is made once and reused by every instance.
    /// </summary>
    private static Sprite _dot;

    private void Update()
    {
        if (Time.unscaledTime < _next) return;
        // The timer advances before the work runs, so a failing refresh is retried at most every
        // quarter second.
        _next = Time.unscaledTime + 0.25f;
        try
        {
            if (_root == null) Build();
            Refresh();
        }
        catch (System.Exception ex)
        {
            // Every failure is logged, but only its message, not the stack trace.
            Plugin.Logger?.LogWarning($"StatusHud: {ex.Message}");
        }
    }

    private void Build()
    {
        GameObject host = new("SoulstoneAP_Status");
        Object.DontDestroyOnLoad(host);
        Canvas canvas = host.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorts below the rune overlay's 26500, so rune markers draw over this panel where they
        // overlap.
        canvas.sortingOrder = 24510;
        CanvasScaler scaler = host.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;

        _root = new GameObject("Root").AddComponent<RectTransform>();
        _root.SetParent(host.transform, false);
        // bound to the top-right corner
        _root.anchorMin = _root.anchorMax = new Vector2(1f, 1f);
        _root.pivot = new Vector2(1f, 1f);
        _root.anchoredPosition = new Vector2(-16, -16);
        _root.sizeDelta = new Vector2(310, 54);

        Image panel = _root.gameObject.AddComponent<Image>();
        panel.color = new Color(0.05f, 0.05f, 0.08f, 0.78f);
        panel.raycastTarget = false;

        GameObject dot = new("Dot");
        _dotImage = dot.AddComponent<Image>();
        // The sprite is white, and Refresh tints it through the image colour.
        _dotImage.sprite = Dot();
        _dotImage.raycastTarget = false;
        RectTransform dotRect = dot.GetComponent<RectTransform>();
        dotRect.SetParent(_root, false);
        // The dot is anchored to the panel's top-left corner, 12 units in and 14 down.
        dotRect.anchorMin = dotRect.anchorMax = new Vector2(0f, 1f);
        dotRect.pivot = new Vector2(0f, 1f);
        dotRect.anchoredPosition = new Vector2(12, -14);
        dotRect.sizeDelta = new Vector2(10, 10);

        // Server and state stack on the left beside the dot; the goal text is placed separately on
        // the right.
        _server = Text("Server", "", 12, TextAlignmentOptions.MidlineLeft, new Vector2(30, -6), new Vector2(190, 18));
        _state = Text("State", "", 11, TextAlignmentOptions.MidlineLeft, new Vector2(30, -27), new Vector2(190, 18));
        _goal = Text("Goal", "", 12, TextAlignmentOptions.MidlineRight, new Vector2(-12, -16), new Vector2(96, 22));
        _goal.color = new Color(1f, 0.83f, 0.40f);
        RectTransform goalRect = _goal.rectTransform;
        // The goal is reanchored after Text sets top-left anchors, so its offset of -12, -16
        // counts from the panel's top-right corner.
        goalRect.anchorMin = goalRect.anchorMax = new Vector2(1f, 1f);
        goalRect.pivot = new Vector2(1f, 1f);
        Plugin.Logger?.LogInfo("StatusHud: canvas ready");
    }

    private TextMeshProUGUI Text(string name, string value, float size, TextAlignmentOptions align, Vector2 position, Vector2 dimensions)
    {
        GameObject go = new(name);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        text.text = value;
        text.fontSize = size;
        text.alignment = align;
        text.color = new Color(0.84f, 0.87f, 0.92f);
        text.enableWordWrapping = false;
        text.raycastTarget = false;
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.SetParent(_root, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = dimensions;
        return text;
    }

    private void Refresh()
    {
        ApRuntime runtime = ApRuntime.Instance;
        // A missing runtime is reported as "off", which falls through to the grey "not connected"
        // case.
        string phase = runtime == null ? "off" : runtime.Phase;
        Color color;
        string summary;
        switch (phase)
        {
            case "joined":
                color = new Color(0.48f, 0.88f, 0.64f);
                summary = "connected";
                break;
            case "joining":
                color = new Color(1f, 0.78f, 0.34f);
                summary = "joining slot";
                break;
            case "connecting":
                color = new Color(1f, 0.78f, 0.34f);
                summary = "connecting";
                break;
            case "retrying":
                color = new Color(1f, 0.42f, 0.42f);
                int retry = runtime != null ? runtime.RetrySeconds : 0;
                // Shows a countdown such as "retry in 5s" only when the runtime reports a positive
                // wait.
                summary = retry > 0 ? $"retry in {retry}s" : "retrying";
                break;
            default:
                color = new Color(0.55f, 0.58f, 0.64f);
                summary = "not connected";
                break;
        }
        _dotImage.color = color;
        // Falls back to the configured server value when the runtime has no server label.
        _server.text = runtime != null && !string.IsNullOrEmpty(runtime.ServerLabel) ? runtime.ServerLabel : (Plugin.Server.Value ?? "");
        _state.text = summary;
        _state.color = color;
        int goalTotal = runtime != null ? runtime.GoalTotal : 0;
        // The goal line is hidden when the total is zero. For example, 2 cleared of 5 shows "2/5"
        // followed by the runtime's goal label.
        _goal.gameObject.SetActive(goalTotal > 0);
        if (goalTotal > 0) _goal.text = $"{runtime.GoalCleared}/{goalTotal} {runtime.GoalLabel}";
    }

    private static Sprite Dot()
    {
        if (_dot != null) return _dot;
        const int size = 16;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var pixels = new Color32[size * size];
        // On a 16-pixel grid the centre falls between pixels at 7.5.
        float center = (size - 1) / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center, dy = y - center;
                // Pixels within radius 7 of the centre are opaque. For example, (14, 7) has
                // distance squared 42.5 and is inside, while (15, 7) has 56.25 and is transparent.
                bool inside = dx * dx + dy * dy <= 49f;
                pixels[y * size + x] = new Color32(255, 255, 255, inside ? (byte)255 : (byte)0);
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        _dot = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        return _dot;
    }
}
