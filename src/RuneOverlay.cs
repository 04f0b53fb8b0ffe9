/*
 * Draws a marker over each unlocked rune in the skill tree on its own screen-space overlay canvas.
 * Update builds the canvas lazily, rescans the tree on a timer, and repositions markers every
 * frame in between. A scan finds active skill tree panel items, maps each to a rune node, and
 * keeps only unlocked ones. It then creates or reuses a label per item and lays it out as an icon
 * or a name strip. Labels whose items were not seen in that scan are destroyed. The label, target
 * and layout dictionaries all share the panel item's instance ID as key.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneAP;

public sealed class RuneOverlay : MonoBehaviour
{
    /// <summary>
    /// Rescans at most ten times a second of unscaled time, so the overlay keeps updating while the
    /// game's time scale is zero; Follow covers the frames in between.
    /// </summary>
    private const float ScanInterval = 0.10f;
    private static readonly Color Fill = new(0.05f, 0.05f, 0.08f, 0.86f);
    private static readonly Color Ink = new(0.95f, 0.90f, 0.72f, 1f);

    /// <summary>
    /// Keyed by the panel item's instance ID, like _targets and _icons; a key absent from _seen
    /// after a scan is removed from all three by Prune.
    /// </summary>
    private readonly Dictionary<int, GameObject> _labels = new();
    private readonly List<int> _seen = new();
    private readonly Dictionary<int, RectTransform> _targets = new();
    /// <summary>
    /// True means the label uses the square icon layout sized to its target; false means the text
    /// strip drawn above it.
    /// </summary>
    private readonly Dictionary<int, bool> _icons = new();

    /// <summary>
    /// Stays null until Build runs; Update uses that null to decide when to build the canvas.
    /// </summary>
    private RectTransform _layer;
    private Canvas _canvas;
    private float _next;
    private bool _warned;

    private void Update()
    {
        try
        {
            if (_layer == null) Build();
            if (Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + ScanInterval;
                ScanTree();
            }
            Follow();
        }
        catch (System.Exception exc)
        {
            // Only the first exception is logged, so a fault that repeats every frame cannot flood
            // the log; the rest of that frame's work is still skipped.
            if (_warned) return;
            _warned = true;
            Plugin.Logger?.LogWarning($"RuneOverlay: {exc}");
        }
    }

    private void Build()
    {
        GameObject host = new("SoulstoneAP_RuneOverlay");
        // Kept across scene loads, so the canvas and its labels are built once while _layer stays
        // alive.
        Object.DontDestroyOnLoad(host);
        _canvas = host.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Among screen-space overlay canvases a higher sorting order draws on top, so these
        // markers cover the status HUD, which sorts at 24510.
        _canvas.sortingOrder = 26500;
        CanvasScaler scaler = host.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        host.AddComponent<GraphicRaycaster>();
        _layer = host.GetComponent<RectTransform>();
        // A Canvas normally brings its own RectTransform; this only covers the case where none is
        // found.
        if (_layer == null) _layer = host.AddComponent<RectTransform>();
        Plugin.Logger?.LogInfo("RuneOverlay: canvas ready");
    }

    private void ScanTree()
    {
        _seen.Clear();
        ApRuntime runtime = ApRuntime.Instance;
        HashSet<string> owned = new(GameState.OwnedRunes(), System.StringComparer.OrdinalIgnoreCase);
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so the
        // activeInHierarchy check keeps only items actually shown.
        foreach (SkillTreePanelItem item in Resources.FindObjectsOfTypeAll<SkillTreePanelItem>())
        {
            if (item == null || !item.gameObject.activeInHierarchy) continue;
            RuneNode node = RuneNodes.ForHash(item.IdHash);
            if (node == null || !Unlocked(item, node, runtime, owned)) continue;
            int key = item.GetInstanceID();
            _seen.Add(key);
            Place(key, Label(key), RectOf(item.transform), item, node);
        }
        // Runs after the loop because it needs the full set of keys seen in this scan.
        Prune();
    }

    private static bool Unlocked(SkillTreePanelItem item, RuneNode node, ApRuntime runtime, HashSet<string> owned)
    {
        // An item counts as unlocked if it has a level, if its rune is owned (matched
        // case-insensitively), or if the runtime has received the rune item.
        if (item.Level > 0) return true;
        if (owned.Contains(node.RuneId)) return true;
        // Both item name spellings are accepted, with and without a space after the colon.
        return runtime != null && (runtime.HasReceivedItem($"Rune: {node.RuneId}") || runtime.HasReceivedItem($"Rune:{node.RuneId}"));
    }

    private void Place(int key, GameObject label, RectTransform target, SkillTreePanelItem item, RuneNode node)
    {
        if (label == null) return;
        if (target == null) { label.SetActive(false); return; }
        label.SetActive(true);

        Vector3 world = target.TransformPoint(target.rect.center);
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, world);
        // When the point cannot be mapped into the layer, the label keeps its previous layout and
        // no target is recorded for it, so Follow skips it.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_layer, screen, null, out Vector2 local)) return;

        RectTransform rect = label.GetComponent<RectTransform>();
        Image background = label.GetComponent<Image>();
        // The "Art" child is always created by Label, so Find is expected to succeed for any label
        // built there.
        Image art = label.transform.Find("Art").GetComponent<Image>();
        TextMeshProUGUI text = label.GetComponentInChildren<TextMeshProUGUI>(true);
        _targets[key] = target;

        Sprite frame = SpriteProperty(item, "SlotIcon");
        // The item's own Icon property wins; the rune node's icon is the fallback. With neither,
        // the text layout below is used.
        Sprite icon = SpriteProperty(item, "Icon") ?? node.Icon;
        if (icon != null)
        {
            Vector2 size = ScreenSize(target);
            // For example, a target spanning 60 by 40 canvas units gives a 60-unit square. A
            // 10-unit target is raised to 24, and anything over 220 is capped at 220.
            float diameter = Mathf.Clamp(Mathf.Max(size.x, size.y), 24f, 220f);
            rect.sizeDelta = new Vector2(diameter, diameter);
            rect.anchoredPosition = local;
            // The frame image is drawn only when the item exposes a SlotIcon sprite; otherwise
            // only the art shows.
            background.enabled = frame != null;
            background.sprite = frame;
            background.color = Color.white;
            background.preserveAspect = true;
            art.enabled = true;
            art.sprite = icon;
            art.color = Color.white;
            _icons[key] = true;
            // Clears any name left from an earlier text layout of the same label.
            if (text != null) text.text = "";
            return;
        }

        background.enabled = true;
        background.sprite = null;
        background.color = Fill;
        background.preserveAspect = false;
        art.enabled = false;
        _icons[key] = false;
        rect.sizeDelta = new Vector2(210f, 20f);
        // The name strip sits 34 units above the item's centre so it does not cover the node.
        rect.anchoredPosition = local + new Vector2(0f, 34f);
        if (text != null) text.text = Pretty(node.RuneId);
    }

    private static Sprite SpriteProperty(SkillTreePanelItem item, string name)
    {
        try
        {
            // Reads a public instance property by name through reflection. A missing property
            // yields null, and any exception from the getter is swallowed so one bad item cannot
            // stop the scan.
            object value = item.GetType().GetProperty(name)?.GetValue(item);
            if (value is Image image) return image.sprite;
            if (value is Sprite sprite) return sprite;
        }
        catch { }
        return null;
    }

    private GameObject Label(int id)
    {
        // A destroyed label compares equal to null under Unity's rules, so a fresh one is built in
        // its place.
        if (_labels.TryGetValue(id, out GameObject existing) && existing != null) return existing;

        GameObject label = new("AP_Rune");
        Image background = label.AddComponent<Image>();
        background.color = Fill;
        // Raycasts are off on every graphic here, so the overlay's raycaster does not take pointer
        // hits meant for the game's UI.
        background.raycastTarget = false;
        RectTransform rect = label.GetComponent<RectTransform>();
        rect.SetParent(_layer, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(210f, 20f);

        GameObject art = new("Art");
        art.transform.SetParent(rect, false);
        Image artwork = art.AddComponent<Image>();
        artwork.color = Color.white;
        artwork.preserveAspect = true;
        artwork.raycastTarget = false;
        RectTransform artRect = art.GetComponent<RectTransform>();
        artRect.anchorMin = Vector2.zero;
        artRect.anchorMax = Vector2.one;
        artRect.offsetMin = Vector2.zero;
        artRect.offsetMax = Vector2.zero;

        GameObject go = new("Text");
        go.transform.SetParent(rect, false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = Vector2.zero;
        text.rectTransform.offsetMax = Vector2.zero;
        text.fontSize = 11f;
        text.alignment = TextAlignmentOptions.Center;
        text.color = Ink;
        text.raycastTarget = false;
        _labels[id] = label;
        return label;
    }

    private void Follow()
    {
        if (_labels.Count == 0) return;
        foreach (var kv in _labels)
        {
            GameObject label = kv.Value;
            // Skips hidden labels and those without a recorded target, such as labels whose last
            // placement failed.
            if (label == null || !label.activeSelf || !_targets.TryGetValue(kv.Key, out RectTransform target)) continue;
            if (target == null) continue;
            Vector3 world = target.TransformPoint(target.rect.center);
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, world);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_layer, screen, null, out Vector2 local)) continue;
            RectTransform rect = label.GetComponent<RectTransform>();
            // Icon labels are resized every frame so they keep matching the node's on-screen size;
            // text labels keep a fixed size and only move.
            if (_icons.TryGetValue(kv.Key, out bool icon) && icon)
            {
                Vector2 size = ScreenSize(target);
                float diameter = Mathf.Clamp(Mathf.Max(size.x, size.y), 24f, 220f);
                rect.sizeDelta = new Vector2(diameter, diameter);
                rect.anchoredPosition = local;
            }
            else
            {
                rect.anchoredPosition = local + new Vector2(0f, 34f);
            }
        }
    }

    private Vector2 ScreenSize(RectTransform target)
    {
        Vector2 a = RectTransformUtility.WorldToScreenPoint(null, target.TransformPoint(target.rect.min));
        Vector2 b = RectTransformUtility.WorldToScreenPoint(null, target.TransformPoint(target.rect.max));
        // Screen pixels are divided by the canvas scale factor to get canvas units. At 3840×2160
        // against the 1920×1080 reference, the factor is 2, so a 120-pixel span becomes 60 units.
        float scale = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
        return new Vector2(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y)) / scale;
    }

    private void Prune()
    {
        List<int> remove = new();
        // Keys are gathered first because the dictionary cannot be modified while it is
        // enumerated.
        foreach (var kv in _labels) if (!_seen.Contains(kv.Key)) remove.Add(kv.Key);
        foreach (int key in remove)
        {
            if (_labels.TryGetValue(key, out GameObject label) && label != null) Object.Destroy(label);
            _labels.Remove(key);
            _targets.Remove(key);
            _icons.Remove(key);
        }
    }

    private static RectTransform RectOf(Transform target)
    {
        if (target == null) return null;
        // Lookup order is the transform itself, then a component on it, then the first in its
        // children, then one in its parents.
        if (target is RectTransform rect) return rect;
        var own = target.GetComponent<RectTransform>();
        if (own != null) return own;
        var child = target.GetComponentInChildren<RectTransform>(true);
        return child != null ? child : target.GetComponentInParent<RectTransform>();
    }

    private static string Pretty(string runeId)
    {
        if (string.IsNullOrEmpty(runeId)) return "?";
        // For example, "RuneFireStorm" loses its "Rune" prefix and becomes "Fire Storm".
        string word = runeId.StartsWith("Rune", System.StringComparison.Ordinal) ? runeId.Substring(4) : runeId;
        var builder = new StringBuilder(word.Length + 8);
        for (int i = 0; i < word.Length; i++)
        {
            char c = word[i];
            // A space is inserted before a capital that follows a non-capital, non-space
            // character. Runs of capitals stay together, so "HPBoost" stays "HPBoost".
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(word[i - 1]) && word[i - 1] != ' ') builder.Append(' ');
            builder.Append(c);
        }
        string label = builder.ToString();
        // An id of exactly "Rune" strips to an empty string, so the raw id is returned instead.
        return label.Length > 0 ? label : runeId;
    }
}
