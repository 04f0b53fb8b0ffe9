using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SoulstoneAP;

/// <summary>
/// Journey feed: the newest ApRuntime feed entries at the top left, newest first, each in its
/// class colour, fading out a few seconds after it arrived.
/// </summary>
public sealed class TopLeftFeed : MonoBehaviour
{
    private const int MaxLines = 6;
    /// <summary>An entry is fully shown for HoldSeconds, then fades over FadeSeconds.</summary>
    private const float HoldSeconds = 6f;
    private const float FadeSeconds = 1.5f;

    private RectTransform _root;
    private readonly TextMeshProUGUI[] _lines = new TextMeshProUGUI[MaxLines];
    private float _next;

    private void Update()
    {
        // Unscaled time, so the feed keeps fading while the game is paused.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.1f;
        try
        {
            if (_root == null) Build();
            Refresh();
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogWarning($"TopLeftFeed: {ex.Message}");
        }
    }

    private void Build()
    {
        GameObject host = new("SoulstoneAP_Feed");
        Object.DontDestroyOnLoad(host);
        Canvas canvas = host.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Beside the status readout, below the rune overlay's 26500.
        canvas.sortingOrder = 24505;
        CanvasScaler scaler = host.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;

        _root = new GameObject("Root").AddComponent<RectTransform>();
        _root.SetParent(host.transform, false);
        _root.anchorMin = _root.anchorMax = new Vector2(0f, 1f);
        _root.pivot = new Vector2(0f, 1f);
        _root.anchoredPosition = new Vector2(16, -16);
        _root.sizeDelta = new Vector2(560, MaxLines * 24);

        for (int i = 0; i < MaxLines; i++)
        {
            GameObject go = new("FeedLine" + i);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.fontSize = 15;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(_root, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(0, -24 * i);
            rect.sizeDelta = new Vector2(560, 22);
            go.SetActive(false);
            _lines[i] = text;
        }
        Plugin.Logger?.LogInfo("TopLeftFeed: canvas ready");
    }

    private void Refresh()
    {
        ApRuntime runtime = ApRuntime.Instance;
        int shown = 0;
        if (runtime != null)
        {
            var feed = runtime.Feed;
            for (int i = feed.Count - 1; i >= 0 && shown < MaxLines; i--)
            {
                ApRuntime.FeedEntry entry = feed[i];
                float left = entry.Time + HoldSeconds + FadeSeconds - Time.unscaledTime;
                // Entries are kept in arrival order, so once one has faded every older one has too.
                if (left <= 0f) break;
                TextMeshProUGUI text = _lines[shown++];
                text.text = entry.Text;
                text.color = Parse(ApRuntime.ColorOf(entry.Class), Mathf.Clamp01(left / FadeSeconds));
                text.gameObject.SetActive(true);
            }
        }
        for (int i = shown; i < MaxLines; i++) _lines[i].gameObject.SetActive(false);
    }

    /// <summary>"RRGGBB" as a colour with the given alpha.</summary>
    private static Color Parse(string hex, float alpha)
    {
        int rgb = System.Convert.ToInt32(hex, 16);
        return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, alpha);
    }
}
