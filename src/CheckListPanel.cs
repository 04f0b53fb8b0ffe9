/*
 * A single on-screen panel shows LocationBook.Render output for a map, a character, or everything.
 * Awake registers the component as the static instance used by Show and ShowGlobal. Those methods
 * set the filter and reset the cached version; Open then builds the UI on first use, sets the
 * title and renders. While the panel is visible, Update closes it on Esc, feeds the mouse wheel
 * into the ScrollRect every frame, and every 0.25 s re-renders the body when the progress version
 * plus the book's entry count changes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SoulstoneAP
{
    /// <summary>
    /// Scrollable overlay listing the checks for one map / character pair, or all of them.
    /// Opened through Show (CheckBadges clicks) and ShowGlobal. LocationBook.Render is the whole
    /// content; the panel rebuilds it on open and whenever the progress version ticks. Closes on
    /// Esc and the X button.
    /// </summary>
    public sealed class CheckListPanel : MonoBehaviour
    {
        /// <summary>
        /// Panel size in the canvas scaler's 1920x1080 reference space; the viewport size and
        /// minimum content height are derived from it.
        /// </summary>
        private const float W = 620f, H = 640f;
        /// <summary>
        /// Set by the most recent Awake and cleared only by that same instance's OnDestroy; Show
        /// and ShowGlobal do nothing while it is null.
        /// </summary>
        private static CheckListPanel _instance;

        private GameObject _panel;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _body;
        private RectTransform _content;
        private ScrollRect _scroll;
        private string _map = "";
        private string _character = "";
        private bool _global;
        /// <summary>
        /// int.MinValue is a sentinel that never matches a computed version, so the next poll
        /// re-renders.
        /// </summary>
        private int _version = int.MinValue;
        private float _next;
        /// <summary>
        /// Keeps Build from running twice; Open checks it before touching _panel.
        /// </summary>
        private bool _built;

        /// Open (or refresh) the check list for one map / character pair.
        public static void Show(string map, string character)
        {
            // Calls made before any instance has awoken are dropped.
            if (_instance == null) return;
            _instance._global = false;
            _instance._map = map ?? "";
            _instance._character = character ?? "";
            // Forces the next throttled poll to render again even when progress is unchanged.
            _instance._version = int.MinValue;
            _instance.Open();
        }

        /// Open (or refresh) the complete location checklist.
        public static void ShowGlobal()
        {
            if (_instance == null) return;
            _instance._global = true;
            _instance._map = "";
            _instance._character = "";
            _instance._version = int.MinValue;
            _instance.Open();
        }

        private void Awake()
        {
            _instance = this;
            // Keeps the component across scene loads.
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private void Update()
        {
            // Esc, the wheel and the refresh all run only while the panel is visible.
            if (_panel == null || !_panel.activeSelf) return;
            Keyboard kb = Keyboard.current;
            // Keyboard.current is null when no keyboard is present; the return below also skips
            // the wheel for that frame.
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                _panel.SetActive(false);
                return;
            }
            // The wheel delta lasts one frame, so it is read every frame, ahead of the throttle.
            Wheel();
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            ApRuntime rt = ApRuntime.Instance;
            // Either a progress tick or a change in book size changes the sum; for example,
            // version 5 with 40 entries gives 45.
            int version = (rt == null ? 0 : rt.ProgressVersion) + LocationBook.Count;
            if (version != _version)
            {
                _version = version;
                Render();
            }
        }

        private void Open()
        {
            // Build ends with the panel hidden, so the SetActive below is what shows it.
            if (!_built) Build();
            if (_panel == null) return;
            _panel.SetActive(true);
            // The label comes from the character when one is set, otherwise from the map id. The
            // title and its summary are computed only here; the periodic refresh updates only the
            // body.
            string label = _global ? "Global"
                : (string.IsNullOrEmpty(_character) ? Friendly(_map) : _character);
            string summary = LocationBook.SummaryFor(_map, _character, _global);
            _title.text = "Checks - " + label + (summary.Length > 0 ? "   " + summary : "");
            Render();
        }

        // The panel heading shows the map id without its "Survivors" prefix.
        private static string Friendly(string map)
        {
            if (string.IsNullOrEmpty(map) || !map.StartsWith("Survivors", System.StringComparison.Ordinal))
                return map;
            // Ordinal prefix match, so "SurvivorsX" becomes "X" and other ids pass through
            // unchanged.
            return map.Substring("Survivors".Length);
        }

        private void Render()
        {
            // _body is null until Build has run.
            if (_body == null) return;
            _body.text = LocationBook.Render(_map, _character, _global);
            // Content height tracks the rendered text so the scroll range is exact.
            _content.sizeDelta = new Vector2(_content.sizeDelta.x,
                Mathf.Max(544f, _body.preferredHeight + 16f));
        }

        /// Wheel over the viewport -> ScrollRect velocity. The ScrollRect's own
        /// scrollSensitivity is set to 0, so this is the only path the wheel takes; the added
        /// velocity decays on its own under the high deceleration.
        private void Wheel()
        {
            // Nothing happens before Build has created the ScrollRect.
            if (_scroll == null || _scroll.viewport == null) return;
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            // A null camera matches the overlay canvas; wheel input outside the viewport is
            // ignored.
            if (!RectTransformUtility.RectangleContainsScreenPoint(
                    _scroll.viewport, mouse.position.ReadValue(), null)) return;
            // Treats 120 scroll units as one notch; anything below 0.01 notch is ignored.
            float notches = mouse.scroll.ReadValue().y / 120f;
            if (Mathf.Abs(notches) < 0.01f) return;
            Vector2 velocity = _scroll.velocity;
            // Wheel up gives negative velocity, moving the content down toward the top of the
            // list. One notch changes velocity by 90, and stacked notches are capped at ±900,
            // which is ten notches.
            velocity.y = Mathf.Clamp(velocity.y - notches * 90f, -900f, 900f);
            _scroll.velocity = velocity;
        }

        // -------------------------------------------------------------- Build

        private void Build()
        {
            GameObject root = new GameObject("SoulstoneAP_CheckList");
            DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sorts above the badge overlay at 26000, so the list covers the badges.
            canvas.sortingOrder = 27000;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Needed for the X button to receive clicks.
            root.AddComponent<GraphicRaycaster>();

            RectTransform panel = MakeRect("Panel", root.transform);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(W, H);
            panel.gameObject.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.11f, 0.97f);
            _panel = panel.gameObject;

            _title = MakeLabel(panel, 20f, new Vector2(0f, -30f), new Vector2(480f, 30f));
            // The X sits near the panel's right edge, half the width minus 38 from the centre.
            AddButton(panel, "X", new Vector2(W * 0.5f - 38f, -26f), new Vector2(40f, 30f));

            RectTransform viewport = MakeRect("Viewport", panel);
            viewport.anchorMin = new Vector2(0.5f, 1f);
            viewport.anchorMax = new Vector2(0.5f, 1f);
            viewport.pivot = new Vector2(0.5f, 1f);
            viewport.anchoredPosition = new Vector2(0f, -64f);
            // The viewport is 580 x 544 and starts 64 below the panel top, under the title.
            viewport.sizeDelta = new Vector2(W - 40f, H - 96f);
            viewport.gameObject.AddComponent<Image>().color = new Color(0.04f, 0.04f, 0.06f, 1f);
            // RectMask2D clips the scrolled text to the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();

            _content = MakeRect("Content", viewport);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            // A zero width delta with stretched horizontal anchors makes the content exactly as
            // wide as the viewport; its height starts at the viewport height and Render grows it.
            _content.sizeDelta = new Vector2(0f, H - 96f);

            RectTransform body = MakeRect("Body", _content);
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            body.offsetMin = new Vector2(12f, 8f);
            // These 8-unit top and bottom insets are why Render adds 16 to the text's preferred
            // height.
            body.offsetMax = new Vector2(-12f, -8f);
            _body = body.gameObject.AddComponent<TextMeshProUGUI>();
            _body.fontSize = 14f;
            _body.alignment = TextAlignmentOptions.TopLeft;
            _body.color = new Color(0.85f, 0.87f, 0.92f, 1f);
            _body.enableWordWrapping = true;
            _body.raycastTarget = false;

            // The ScrollRect sits on the viewport and moves _content inside it.
            _scroll = viewport.gameObject.AddComponent<ScrollRect>();
            _scroll.content = _content;
            _scroll.viewport = viewport;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Clamped stops the content at its ends instead of overshooting.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            // Inertia must stay on, or the velocity that Wheel writes would not carry over between
            // frames.
            _scroll.inertia = true;
            // The wheel is hand-tuned in Wheel() (see its comment).
            _scroll.decelerationRate = 0.12f;
            _scroll.scrollSensitivity = 0f;

            _built = true;
            // The panel starts hidden; Open shows it right after the build.
            _panel.SetActive(false);
        }

        private static RectTransform MakeRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            // Adding a RectTransform replaces the plain Transform of the new object.
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            return rect;
        }

        private static TextMeshProUGUI MakeLabel(RectTransform parent, float size, Vector2 pos, Vector2 dims)
        {
            RectTransform rect = MakeRect("Label", parent);
            // Anchored to the parent's top centre, so pos is an offset down from the top edge.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = dims;
            TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.raycastTarget = false;
            return text;
        }

        private void AddButton(RectTransform parent, string text, Vector2 pos, Vector2 size)
        {
            RectTransform rect = MakeRect("Button", parent);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            Image bg = rect.gameObject.AddComponent<Image>();
            bg.color = new Color(0.3f, 0.31f, 0.36f, 1f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            // Whatever its label, this button only hides the panel; _panel is assigned in Build
            // before this call.
            button.onClick.AddListener(new Action(() => _panel.SetActive(false)));
            TextMeshProUGUI label = MakeLabel(rect, 16f, Vector2.zero, size);
            // The label is stretched over the whole button, overriding the fixed size that
            // MakeLabel set.
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = Vector2.zero;
            label.rectTransform.offsetMax = Vector2.zero;
            label.text = text;
        }
    }
}
