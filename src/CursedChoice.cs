using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BepInEx.Logging;

namespace SoulstoneAP;

/// <summary>
/// Death-triggered choice between three negative powers, shown in a plain overlay Canvas of its
/// own: stomping the game's HUD canvases would fight the game's input handling.
/// </summary>
public sealed class CursedChoice : MonoBehaviour
{
    private static CursedChoice? _instance;

    private GameObject? _canvas;
    private GameObject? _root;
    private Entity? _player;
    private int _pending;
    private bool _pausedByUs;
    private bool _alreadyPaused;
    private PausePanelManager? _pausePanel;

    // Prompts can arrive several at once; the picks are queued and shown one after another.
    private int _queued;
    private TextMeshProUGUI? _counter;

    private static ManualLogSource? Log => Plugin.Logger;

    /// <summary>
    /// True from Build until Close, including while a queued prompt is rebuilt.
    /// </summary>
    public static bool IsShowing => _instance != null && _instance._root != null;

    private void Awake()
    {
        _instance = this;
    }

    /// <summary>
    /// Shows the choice for one just-granted death. If several owed messages arrive together
    /// they come out one after another in the order they were received.
    /// </summary>
    public static void Show(Entity? player)
    {
        if (_instance == null)
        {
            Log?.LogError("AP: cursed choice component is missing - is the plugin loaded?");
            return;
        }
        // While a prompt is open, an extra death only adds to the count. _player is replaced by
        // the newest reference.
        if (_instance._root != null)
        {
            _instance._player = player;
            _instance._pending++;
            _instance._queued = _instance._pending;
            _instance.RefreshCounter();
            return;
        }
        _instance._player = player;
        _instance._pending = 1;
        _instance._queued = 1;
        _instance.Build();
    }

    private void Build()
    {
        try
        {
            _canvas = new GameObject("SoulstoneAP_CursedChoiceCanvas");
            // Kept across scene loads; Update closes it once the player is gone or dead.
            DontDestroyOnLoad(_canvas);
            var canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sorting order draws above the game's own overlay canvases.
            canvas.sortingOrder = 30000;
            var scaler = _canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales against 1920x1080, weighting width and height equally.
            scaler.matchWidthOrHeight = 0.5f;
            _canvas.AddComponent<GraphicRaycaster>();

            _root = new GameObject("CursedChoiceRoot");
            var rootRect = _root.AddComponent<RectTransform>();
            rootRect.SetParent(_canvas.transform, false);
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            // Larger than the reference resolution so it covers any aspect ratio. As a raycast
            // target, it stops clicks reaching the game underneath.
            var dim = MakeRect("Backdrop", rootRect, new Vector2(4000, 2400), Vector2.zero).gameObject.AddComponent<Image>();
            dim.color = new Color(0.03f, 0.02f, 0.05f, 0.96f);
            dim.raycastTarget = true;

            // Pause returns early if this component's pause is already held, so rebuilding for a
            // queued death keeps the same freeze.
            Pause();

            var panel = MakeRect("Panel", rootRect, new Vector2(980, 620), Vector2.zero);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.gameObject.AddComponent<Image>().color = new Color(0.09f, 0.07f, 0.12f, 0.98f);

            MakeText(panel, "Title", "You died!", 30, TextAlignmentOptions.Center,
                new Color(1f, 0.85f, 0.4f), new Vector2(0, 268), new Vector2(900, 44));
            MakeText(panel, "Subtitle", "Choose the burden for the next run", 19, TextAlignmentOptions.Center,
                new Color(0.85f, 0.85f, 0.9f), new Vector2(0, 228), new Vector2(900, 30));
            _counter = MakeText(panel, "Counter", "", 17, TextAlignmentOptions.Center,
                new Color(0.7f, 0.7f, 0.75f), new Vector2(0, 196), new Vector2(900, 26));
            RefreshCounter();

            var picks = PickThree();
            for (int i = 0; i < picks.Count; i++)
            {
                var p = picks[i];
                // Buttons sit 120 units apart at y = 150, 30 and -90.
                MakeButton(panel, p, new Vector2(0, 150 - (i * 120)));
            }
            Log?.LogInfo("AP: cursed power choice shown");
        }
        catch (Exception e)
        {
            Log?.LogError("AP: cursed choice build failed: " + e);
            Close();
            Unpause();
        }
    }

    private static List<NegativePowers.Power> PickThree()
    {
        var pool = new List<NegativePowers.Power>(NegativePowers.All);
        var result = new List<NegativePowers.Power>();
        // Picks are distinct because each is removed from the pool. With fewer than three powers,
        // fewer buttons are shown.
        for (int i = 0; i < 3 && pool.Count > 0; i++)
        {
            // Random.Range with int arguments excludes the maximum, so idx is always a valid
            // index.
            int idx = UnityEngine.Random.Range(0, pool.Count);
            result.Add(pool[idx]);
            pool.RemoveAt(idx);
        }
        return result;
    }

    private void MakeButton(RectTransform parent, NegativePowers.Power power, Vector2 position)
    {
        var node = MakeRect("Choice_" + power.Name, parent, new Vector2(860, 104), position);
        var bg = node.gameObject.AddComponent<Image>();
        bg.color = new Color(0.16f, 0.13f, 0.2f, 1f);
        var button = node.gameObject.AddComponent<Button>();
        button.targetGraphic = bg;
        var colors = button.colors;
        colors.highlightedColor = new Color(0.28f, 0.22f, 0.34f, 1f);
        colors.pressedColor = new Color(0.36f, 0.26f, 0.42f, 1f);
        button.colors = colors;
        button.onClick.AddListener(new Action(() => Choose(power)));

        MakeText(node, "Name", power.Name, 26, TextAlignmentOptions.Center, Color.white,
            new Vector2(0, 20), new Vector2(820, 32));
        MakeText(node, "Effect", power.Effect, 18, TextAlignmentOptions.Center,
            new Color(0.95f, 0.65f, 0.65f), new Vector2(0, -20), new Vector2(820, 24));
    }

    private void Choose(NegativePowers.Power power)
    {
        try
        {
            if (_player != null)
            {
                // A power that needs stats is only applied while the player still has them.
                if (power.NoStats || _player._stats != null)
                {
                    power.Apply(_player, _player._stats);
                    Log?.LogInfo($"AP: cursed power chosen: {power.Name} ({power.Effect})");
                    // Always visible: the picked curse is the player's own decision and the
                    // whole point of the pick, so it is never an overlay preference.
                    ApRuntime.ShowNotice("Chosen: " + power.Name);
                }
                else
                {
                    Log?.LogWarning("AP: cursed power choice had no live player");
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogError("AP: applying cursed power failed: " + e);
        }
        _pending--;
        Close();

        // The next queued prompt is built only while a player reference remains. Otherwise the
        // remaining prompts are dropped and the game resumes.
        if (_pending > 0 && _player != null)
        {
            _queued = _pending;
            Build();
            return;
        }
        _pending = 0;
        Unpause();
    }

    // Freezes gameplay while the death prompt is up. A modal the player can answer is not
    // fair while the fight underneath keeps moving, so this is never an opt-out setting.
    // The game has its own pause panel; it is used in addition to Time.timeScale.
    private void Pause()
    {
        if (_pausedByUs) return;
        _pausedByUs = true;
        _previousTimeScale = Time.timeScale;
        try
        {
            _pausePanel = FindPausePanel();
            // Only take a reentrant lock off when we were the ones who put it on, so a death that
            // lands on top of one of our own dialogs cannot release the other dialog's pause.
            _alreadyPaused = _pausePanel != null && _pausePanel.IsPaused;
            // The panel is released only by whoever paused it. If it was already paused, this
            // component leaves its state alone.
            if (!_alreadyPaused) _pausePanel?.SetPauseState(true);
        }
        catch (Exception e)
        {
            Log?.LogWarning("AP: could not use the game pause panel: " + e.Message);
            _pausePanel = null;
            _alreadyPaused = false;
        }
        // Time is frozen even when no pause panel was found.
        Time.timeScale = 0f;
        Log?.LogInfo($"AP: paused for the curse choice (panel={_pausePanel != null}, alreadyPaused={_alreadyPaused}, timeScale was {_previousTimeScale}, now {Time.timeScale})");
    }

    private static PausePanelManager? FindPausePanel()
    {
        // The HUD holds the authoritative reference; only if that is somehow missing fall
        // back to scanning for a live instance.
        try
        {
            var ui = UnityEngine.Object.FindObjectOfType<GameplayUIManager>();
            if (ui != null && ui.PausePanel != null) return ui.PausePanel;
        }
        catch (Exception e) { Log?.LogDebug("AP: no GameplayUIManager for the pause panel: " + e.Message); }
        var found = UnityEngine.Object.FindObjectOfType<PausePanelManager>();
        if (found != null) return found;
        // Last resort. FindObjectsOfTypeAll also returns inactive objects.
        var all = Resources.FindObjectsOfTypeAll<PausePanelManager>();
        return all != null && all.Length > 0 ? all[0] : null;
    }

    private void Unpause()
    {
        if (!_pausedByUs) return;
        _pausedByUs = false;
        try { if (!_alreadyPaused) _pausePanel?.SetPauseState(false); }
        catch (Exception e) { Log?.LogWarning("AP: could not release the game pause: " + e.Message); }
        // A saved timeScale of 0 would leave the game frozen, so it falls back to 1.
        Time.timeScale = _previousTimeScale > 0f ? _previousTimeScale : 1f;
        _pausePanel = null;
        _alreadyPaused = false;
    }

    private void Update()
    {
        if (_root == null) return;
        try
        {
            var health = _player == null ? null : _player._health;
            // The prompt stays up only while the player exists, has health, and is alive.
            if (health != null && !health.HasBeenKilled && health.CurrentHealth > 0f) return;

            Log?.LogInfo("AP: curse prompt closed because the run ended");
            // Any failure closes the prompt too, so a broken player reference cannot keep the game
            // frozen.
            _pending = 0;
            Close();
            Unpause();
        }
        catch
        {
            _pending = 0;
            Close();
            Unpause();
        }
    }

    // Keeps the freeze held while the window is up: the panel toggles its own state on
    // some suspension events, and resuming gameplay under the modal is never wanted.
    private void LateUpdate()
    {
        if (!_pausedByUs) return;
        // Reasserted every frame because the panel and other code can change these while the
        // prompt is up.
        if (Time.timeScale != 0f) Time.timeScale = 0f;
        if (_pausePanel != null && !_pausePanel.IsPaused)
        {
            // Paused again by us, so Unpause releases it.
            _pausePanel.SetPauseState(true);
            _alreadyPaused = false;
        }
    }

    private void RefreshCounter()
    {
        if (_counter == null) return;
        // Always shows the current prompt as the first. _queued is reset to the remaining count on
        // each rebuild, so 3 deaths read "1 of 3", then "1 of 2", then "1 of 1".
        _counter.text = _queued > 1 ? $"1 of {_queued} deaths" : "1 of 1 death";
    }

    public void Close()
    {
        if (_root != null) Destroy(_root);
        // Destroy is deferred to the end of the frame. Nulling the fields at once makes IsShowing
        // false straight away and lets Build start fresh.
        _root = null;
        if (_canvas != null) Destroy(_canvas);
        _canvas = null;
        _counter = null;
    }

    private void OnDestroy()
    {
        Close();
        Unpause();
    }

    private static RectTransform MakeRect(string name, Transform parent, Vector2 size, Vector2 position)
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.localScale = Vector3.one;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static TextMeshProUGUI MakeText(RectTransform parent, string name, string content, float size,
        TextAlignmentOptions alignment, Color color, Vector2 position, Vector2 dimensions)
    {
        var node = MakeRect(name, parent, dimensions, position);
        var text = node.gameObject.AddComponent<TextMeshProUGUI>();
        text.text = content;
        text.fontSize = size;
        text.alignment = alignment;
        text.color = color;
        text.enableWordWrapping = false;
        // Labels do not take raycasts, so clicks on the text reach the button behind it.
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Starts at 1 so Unpause has a sane value before any Pause.
    /// </summary>
    private float _previousTimeScale = 1f;
}
