/*
 * Builds and runs an in-game connection panel on a screen-space overlay canvas. Update waits for
 * an EventSystem (up to 10 seconds), then calls Build, which creates the fields, buttons and a
 * scrollable log. Each frame, Update decides whether the panel is visible from the F8 toggle, the
 * Close state and whether a profile is loaded. While the panel is visible it routes wheel, click
 * and key input to the focused Field, and every 0.25 s it pulls status and log text from ApRuntime
 * or ConsoleLog. Connect validates host:port and the slot, writes them into the Plugin config, and
 * calls the runtime. SetActiveField keeps at most one Field focused.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace SoulstoneAP;

// The Archipelago connection panel, built at runtime as a uGUI Canvas. F8 toggles it.
// Fields are plain text boxes fed from the Input System keyboard.
public sealed class ApPanel : MonoBehaviour
{
    /// <summary>
    /// Colours are RGBA in 0–1; Field.Active switches a box between FieldColor and FieldActiveColor
    /// to show which one has focus.
    /// </summary>
    private static readonly Color PanelColor = new Color(0.09f, 0.09f, 0.12f, 0.97f);
    private static readonly Color FieldColor = new Color(0.16f, 0.16f, 0.21f, 1f);
    private static readonly Color FieldActiveColor = new Color(0.21f, 0.26f, 0.34f, 1f);
    private static readonly Color AccentColor = new Color(0.29f, 0.52f, 0.78f, 1f);
    private static readonly Color MutedColor = new Color(0.62f, 0.64f, 0.7f, 1f);
    private static readonly Color ChatColor = new Color(0.22f, 0.25f, 0.33f, 1f);

    /// <summary>
    /// Sizes are in canvas units; the CanvasScaler scales them against a 1920x1080 reference, so
    /// the on-screen size follows the screen resolution.
    /// </summary>
    private const float PanelWidth = 560f;
    private const float PanelHeight = 660f;
    private const float LogHeight = 132f;     // fixed height of the scrollable message log
    /// <summary>
    /// Caps each field for both typing and pasting: typing stops adding characters at this length,
    /// and a paste is cut to the room that remains.
    /// </summary>
    private const int MaxFieldLength = 120;

    /// <summary>
    /// Every Field made by MakeField, in creation order; SetActiveField and RefreshFieldTexts walk
    /// this list.
    /// </summary>
    private readonly List<Field> _fields = new List<Field>();

    private Canvas _canvas;
    private GameObject _panel;
    private Field _server;
    private Field _slot;
    private Field _password;
    private TextMeshProUGUI _statusText;
    private TextMeshProUGUI _errorText;
    private TextMeshProUGUI _connectLabel;
    private TextMeshProUGUI _logText;
    private RectTransform _logContent;
    private ScrollRect _logScroll;
    /// <summary>
    /// Starts at int.MinValue so the first RefreshStatus sees a different version from any real one
    /// (a missing runtime yields -1) and fills the log.
    /// </summary>
    private int _logVersion = int.MinValue;
    /// <summary>
    /// False shows the runtime's event log; true shows captured ConsoleLog text.
    /// </summary>
    private bool _showConsole;
    private Texture2D _logo;
    /// <summary>
    /// Set in Awake; Update compares against it to stop waiting for an EventSystem after 10
    /// seconds.
    /// </summary>
    private float _bootTime;
    /// <summary>
    /// Set by F8 or by the auto-open after a save loads; keeps the panel shown whether or not a
    /// profile is loaded.
    /// </summary>
    private bool _toggled;
    /// <summary>
    /// Set by Close; suppresses the slot-screen auto-show until F8 or a save-load auto-open clears
    /// it.
    /// </summary>
    private bool _dismissed;
    /// <summary>
    /// Latch so the auto-open after a save load fires once per load; it is cleared while no profile
    /// is loaded.
    /// </summary>
    private bool _autoOpened;
    /// <summary>
    /// True once Build succeeds; Update clears it if the canvas disappears, so a later frame builds
    /// again.
    /// </summary>
    private bool _built;
    private float _nextStatusRefresh;
    /// <summary>
    /// Shown by _errorText on the next status refresh; successful actions set it back to empty.
    /// </summary>
    private string _error = "";
    /// <summary>
    /// The field that receives keystrokes; null means typing goes nowhere.
    /// </summary>
    private Field _activeField;

    /// <summary>
    /// May be null, so every call here goes through ?.
    /// </summary>
    private static ManualLogSource Log => Plugin.Logger;

    private void Awake()
    {
        // Unscaled time, so a timeScale of 0 does not stall the 10-second EventSystem wait.
        _bootTime = Time.unscaledTime;
        // Runs before Build so that BuildPanel can already place the logo.
        LoadLogo();
    }

    private void Update()
    {
        // ?. covers a missing keyboard, and == true treats the resulting null as not pressed.
        if (Keyboard.current?.f8Key.wasPressedThisFrame == true)
        {
            _toggled = !_toggled;
            // Clearing the dismissal has a side effect: after Close, pressing F8 twice on the slot
            // screen leaves the panel visible if ShowPanelOnSlotScreen is on, because _toggled is
            // false but _dismissed is no longer set.
            _dismissed = false;
        }

        if (!_built)
        {
            // Wait a while for the game to create an EventSystem; if it never does, build anyway.
            if (EventSystem.current == null && Time.unscaledTime - _bootTime < 10f)
            {
                return;
            }
            // Build catches its own exceptions and leaves _built false; returning here makes the
            // next frame try again.
            Build();
            if (!_built)
            {
                return;
            }
        }

        // A destroyed canvas compares equal to null in Unity; clearing _built makes the next frame
        // build a new canvas.
        if (_canvas == null)
        {
            _built = false;
            return;
        }

        // Whenever a save slot is active, show the panel exactly once after it loads (if enabled), then the
        // user closes it or presses F8 themselves.
        bool profileLoaded = !ProfileMissing();
        // Resetting the latch while no profile is loaded lets the next save load auto-open the
        // panel again.
        if (!profileLoaded)
        {
            _autoOpened = false;
        }
        else if (!_autoOpened)
        {
            _autoOpened = true;
            if (Plugin.OpenPanelAfterSaveLoad.Value)
            {
                _toggled = true;
                _dismissed = false;
            }
        }
        // Example: on the slot screen with no profile, not dismissed and ShowPanelOnSlotScreen on,
        // the panel shows even with _toggled false; once a profile loads, only _toggled keeps it
        // up.
        bool shouldShow = _toggled || (!_dismissed && Plugin.ShowPanelOnSlotScreen.Value && !profileLoaded);
        // SetActive is called only on a change; focus is dropped on hide so the panel reopens with
        // no field taking keys.
        if (_panel.activeSelf != shouldShow)
        {
            _panel.SetActive(shouldShow);
            if (!shouldShow)
            {
                SetActiveField(null);
            }
        }

        if (!shouldShow)
        {
            return;
        }

        // Click-outside runs before typing, so a click outside the panel ends focus before this
        // frame's keys would be applied.
        HandleLogScroll();
        HandleClickOutside();
        HandleTyping();

        // Throttles status and field redraws to four times a second; the field redraw here is also
        // what makes the cursor blink.
        if (Time.unscaledTime >= _nextStatusRefresh)
        {
            _nextStatusRefresh = Time.unscaledTime + 0.25f;
            RefreshStatus();
            RefreshFieldTexts();
        }
    }

    // True when no player profile is loaded.
    private static bool ProfileMissing()
    {
        // Reading Global.PlayerProfile can throw outside a loaded game; any exception counts as no
        // profile.
        try
        {
            return Global.PlayerProfile == null;
        }
        catch
        {
            return true;
        }
    }

    // Printable keys: letters, digits, the number-row symbols, punctuation and numpad — no function/navigation
    // keys.
    private static readonly Key[] PrintableKeys = BuildPrintableKeys();

    /// <summary>
    /// The array order also decides the order of characters appended when several keys go down in
    /// the same frame.
    /// </summary>
    private static Key[] BuildPrintableKeys()
    {
        List<Key> keys = new List<Key>();
        // The loops depend on the Input System Key enum keeping A–Z, Digit1–Digit9 and
        // Numpad0–Numpad9 contiguous; Digit0 is added separately because it follows Digit9 in that
        // enum.
        for (Key k = Key.A; k <= Key.Z; k++) keys.Add(k);
        for (Key k = Key.Digit1; k <= Key.Digit9; k++) keys.Add(k);
        keys.Add(Key.Digit0);
        keys.Add(Key.Space);
        keys.Add(Key.Period);
        keys.Add(Key.Comma);
        keys.Add(Key.Slash);
        keys.Add(Key.Semicolon);
        keys.Add(Key.Minus);
        keys.Add(Key.Equals);
        keys.Add(Key.Quote);
        keys.Add(Key.LeftBracket);
        keys.Add(Key.RightBracket);
        keys.Add(Key.Backslash);
        keys.Add(Key.Backquote);
        keys.Add(Key.NumpadPeriod);
        keys.Add(Key.NumpadDivide);
        keys.Add(Key.NumpadMinus);
        for (Key k = Key.Numpad0; k <= Key.Numpad9; k++) keys.Add(k);
        return keys.ToArray();
    }

    // Clicking anywhere outside the panel ends text entry (clicks on a field keep it focused).
    private void HandleClickOutside()
    {
        Mouse mouse = Mouse.current;
        // Only a left-button press made this frame counts, and only while a field is focused.
        if (mouse == null || !mouse.leftButton.wasPressedThisFrame || _activeField == null || _panel == null)
        {
            return;
        }

        RectTransform panelRect = _panel.GetComponent<RectTransform>();
        // Mouse position is in screen pixels, and no camera is passed, which suits an overlay
        // canvas. A click inside the panel keeps focus here; a click on another field's box moves
        // focus through that field's button.
        if (panelRect == null || RectTransformUtility.RectangleContainsScreenPoint(panelRect, mouse.position.ReadValue()))
        {
            return;
        }

        SetActiveField(null);
    }

    /// <summary>
    /// Writing Active on every field keeps at most one highlighted; the new field is redrawn at
    /// once so its cursor appears without waiting for the 0.25 s refresh.
    /// </summary>
    private void SetActiveField(Field field)
    {
        foreach (Field f in _fields)
        {
            f.Active = f == field;
        }

        _activeField = field;
        if (field != null)
        {
            RefreshFieldText(field);
        }
    }

    /// <summary>
    /// Windows GetKeyState; for caps lock, the low bit of the result is the toggle state.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetKeyState(int virtualKey);
    private const int CapsLockVirtualKey = 0x14;

    /// <summary>
    /// Any failure, for example when user32.dll cannot be called, counts as caps lock off, so
    /// letters then follow shift alone.
    /// </summary>
    private static bool CapsLockOn()
    {
        try { return (GetKeyState(CapsLockVirtualKey) & 1) != 0; }
        catch { return false; }
    }

    // Maps a key to the character it types on a US layout; shift and caps lock pick the case of letters,
    // shift alone picks the symbol on the other keys.
    private static char? KeyToChar(Key key, bool shift, bool caps)
    {
        // Example: H with shift held and caps lock on gives shift ^ caps = false, so 'h'.
        if (key >= Key.A && key <= Key.Z)
        {
            char letter = (char)('a' + (key - Key.A));
            return (shift ^ caps) ? char.ToUpperInvariant(letter) : letter;
        }
        if (key >= Key.Digit1 && key <= Key.Digit9)
        {
            char unshifted = (char)('1' + (key - Key.Digit1));
            // Indexes the symbol string by key offset: Digit3 has offset 2, which gives '#' when
            // shifted.
            return shift ? "!@#$%^&*("[key - Key.Digit1] : unshifted;
        }
        if (key == Key.Digit0)
        {
            return shift ? ')' : '0';
        }
        // Numpad digits ignore shift and caps lock entirely.
        if (key >= Key.Numpad0 && key <= Key.Numpad9)
        {
            return (char)('0' + (key - Key.Numpad0));
        }

        switch (key)
        {
            case Key.Space:        return ' ';
            case Key.Period:       return shift ? '>' : '.';
            case Key.Comma:        return shift ? '<' : ',';
            case Key.Slash:        return shift ? '?' : '/';
            case Key.Semicolon:    return shift ? ':' : ';';
            case Key.Minus:        return shift ? '_' : '-';
            case Key.Equals:       return shift ? '+' : '=';
            case Key.Quote:        return shift ? '"' : '\'';
            case Key.LeftBracket:  return shift ? '{' : '[';
            case Key.RightBracket: return shift ? '}' : ']';
            case Key.Backslash:    return shift ? '|' : '\\';
            case Key.Backquote:    return shift ? '~' : '`';
            case Key.NumpadPeriod: return '.';
            case Key.NumpadDivide: return '/';
            case Key.NumpadMinus:  return '-';
            default:               return null;
        }
    }

    private void HandleTyping()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || _activeField == null)
        {
            return;
        }

        bool changed = false;

        // Removes one character per press; holding the key does not repeat, because only
        // wasPressedThisFrame is read.
        if (keyboard.backspaceKey.wasPressedThisFrame && _activeField.Value.Length > 0)
        {
            _activeField.Value = _activeField.Value.Substring(0, _activeField.Value.Length - 1);
            changed = true;
        }

        // Ctrl+V pastes, Ctrl+C copies the active field (e.g. grab a connection string to paste elsewhere).
        bool ctrlHeld = keyboard.ctrlKey.isPressed || (keyboard.leftCommandKey != null && keyboard.leftCommandKey.isPressed) || (keyboard.rightCommandKey != null && keyboard.rightCommandKey.isPressed);
        // If V and C go down in the same frame, paste wins and copy is skipped.
        if (ctrlHeld && keyboard.vKey.wasPressedThisFrame)
        {
            PasteIntoActiveField();
        }
        else if (ctrlHeld && keyboard.cKey.wasPressedThisFrame)
        {
            CopyActiveField();
        }

        // No characters are typed while Ctrl is held, so Ctrl+V does not also append a 'v'.
        if (!ctrlHeld)
        {
            bool shift = keyboard.shiftKey.isPressed;
            bool caps = CapsLockOn();
            foreach (Key key in PrintableKeys)
            {
                // The length is checked before each key. Example: with 119 characters and two keys
                // pressed in one frame, only the one earlier in PrintableKeys is added.
                if (_activeField.Value.Length >= MaxFieldLength)
                {
                    break;
                }

                KeyControl ctrl = keyboard[key];
                if (ctrl != null && ctrl.wasPressedThisFrame)
                {
                    char? ch = KeyToChar(key, shift, caps);
                    if (ch != null)
                    {
                        _activeField.Value += ch.Value;
                        changed = true;
                    }
                }
            }
        }

        // Enter and Tab only end entry, and they are checked after this frame's characters, so a
        // key pressed in the same frame is still kept.
        if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame || keyboard.tabKey.wasPressedThisFrame)
        {
            SetActiveField(null);
        }

        // After Enter or Tab clears focus, this immediate redraw is skipped; the next periodic
        // refresh draws the field.
        if (changed && _activeField != null)
        {
            RefreshFieldText(_activeField);
        }
    }

    private void CopyActiveField()
    {
        try
        {
            // A null value is copied as an empty string; a clipboard exception is turned into the
            // error line instead of propagating.
            GUIUtility.systemCopyBuffer = _activeField.Value ?? "";
            _error = "";
        }
        catch (Exception ex)
        {
            _error = "Clipboard unavailable on this build (" + ex.GetType().Name + ").";
        }
    }

    private void PasteIntoActiveField()
    {
        Field field = _activeField;
        if (field == null)
        {
            return;
        }

        string clip;
        try
        {
            // Some game builds throw on clipboard access; the exception type name is shown so the
            // failure is visible in the panel.
            clip = GUIUtility.systemCopyBuffer;
        }
        catch (Exception ex)
        {
            _error = "Clipboard unavailable on this build (" + ex.GetType().Name + ").";
            return;
        }

        if (string.IsNullOrEmpty(clip))
        {
            return;
        }

        // Keep printable characters only, within the field's remaining room (single line, no newlines).
        char[] kept = new char[clip.Length];
        int keptCount = 0;
        foreach (char chRaw in clip)
        {
            // Drops control characters below space (newlines, tabs, carriage returns) and DEL;
            // everything else is kept, including non-ASCII. Example: "host:38281\r\n" keeps 10
            // characters.
            if (chRaw >= ' ' && chRaw != (char)127)
            {
                kept[keptCount++] = chRaw;
            }
        }

        // Nothing printable means nothing changes, and _error is left as it was.
        if (keptCount == 0)
        {
            return;
        }

        // Example: a field holding 115 characters has room 5, so a 10-character paste keeps only
        // its first 5.
        int room = MaxFieldLength - field.Value.Length;
        if (room <= 0)
        {
            return;
        }

        if (keptCount > room)
        {
            keptCount = room;
        }

        field.Value += new string(kept, 0, keptCount);
        _error = "";
        RefreshFieldText(field);
    }

    private void RefreshFieldTexts()
    {
        foreach (Field field in _fields)
        {
            RefreshFieldText(field);
        }
    }

    private void RefreshFieldText(Field field)
    {
        // Skips a null field and a field whose text component is missing.
        if (field?.Text == null)
        {
            return;
        }

        // (int)(t*2) % 2 is 0 during the first half of each second, so the bar is on for 0.5 s and
        // off for 0.5 s. It only changes when this method runs, which is every 0.25 s or on an
        // edit.
        string cursor = field.Active && (int)(Time.unscaledTime * 2f) % 2 == 0 ? "|" : "";
        if (string.IsNullOrEmpty(field.Value))
        {
            // When empty, a focused field shows only the cursor (or nothing), and an unfocused one
            // shows its placeholder; both are drawn in grey.
            field.Text.text = field.Active ? cursor : field.Placeholder;
            field.Text.color = new Color(0.5f, 0.52f, 0.58f, 1f);
        }
        else
        {
            field.Text.color = Color.white;
            // A password is drawn as one '*' per character, so its length shows but its content
            // does not.
            field.Text.text = field.IsPassword ? new string('*', field.Value.Length) + cursor : field.Value + cursor;
        }
    }

    private void Build()
    {
        try
        {
            GameObject canvasObj = new GameObject("SoulstoneAP_Canvas");
            // Keeps the canvas alive across scene loads, so it is not rebuilt on every scene
            // change.
            DontDestroyOnLoad(canvasObj);
            _canvas = canvasObj.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay above game canvases that have a lower
            // order.
            _canvas.sortingOrder = 25000;
            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            // Scales with screen size against a 1920x1080 reference, blending width and height
            // equally (0.5).
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            // The raycaster is what lets the buttons and fields receive clicks through the
            // EventSystem that Update waits for.
            canvasObj.AddComponent<GraphicRaycaster>();

            _panel = BuildPanel(canvasObj.transform);
            _built = true;
            Log?.LogInfo("AP: in-game panel built");
        }
        catch (Exception ex)
        {
            // The full exception is logged; leaving _built false makes Update retry on later
            // frames.
            Log?.LogError("AP: panel build failed: " + ex);
            _built = false;
        }
    }

    private GameObject BuildPanel(Transform parent)
    {
        // Centred panel; children anchor to its top centre and use negative y offsets measured
        // down from the top edge.
        RectTransform panel = MakeRect("SoulstoneAP_Panel", parent);
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.anchoredPosition = Vector2.zero;
        panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);
        panel.gameObject.AddComponent<Image>().color = PanelColor;

        // Only added when LoadLogo found and decoded the embedded image.
        if (_logo != null)
        {
            RectTransform logo = MakeRect("Logo", panel);
            logo.anchorMin = logo.anchorMax = new Vector2(0.5f, 1f);
            logo.pivot = new Vector2(0.5f, 1f);
            logo.anchoredPosition = new Vector2(0f, -14f);
            logo.sizeDelta = new Vector2(92f, 92f);
            Image logoImg = logo.gameObject.AddComponent<Image>();
            logoImg.sprite = Sprite.Create(_logo, new Rect(0, 0, _logo.width, _logo.height), new Vector2(0.5f, 0.5f));
            logoImg.preserveAspect = true;
            logoImg.raycastTarget = false;
        }

        MakeText(panel, "Title", "Archipelago", 26, TextAlignmentOptions.Center, Color.white, new Vector2(0f, -108f), new Vector2(400f, 34f));
        MakeText(panel, "Subtitle", "Soulstone Survivors", 14, TextAlignmentOptions.Center, MutedColor, new Vector2(0f, -136f), new Vector2(400f, 22f));

        // The three rows sit 48 units apart; the last argument of MakeField marks the password
        // field.
        _server = MakeField(panel, "Server", "localhost:38281", false, -172f);
        _slot = MakeField(panel, "Slot", "slot name", false, -220f);
        _password = MakeField(panel, "Password", "password (optional)", true, -268f);

        // Prefills the fields from the saved config, turning null entries into empty strings.
        _server.Value = Plugin.Server.Value ?? "";
        _slot.Value = Plugin.Slot.Value ?? "";
        _password.Value = Plugin.Password.Value ?? "";

        // The label is kept so RefreshStatus can switch it between Connect and Disconnect.
        MakeButton(panel, "ConnectButton", "Connect", AccentColor, new Vector2(-92f, -330f), new Vector2(160f, 40f), OnConnectPressed, out _connectLabel);
        MakeButton(panel, "CloseButton", "Close", new Color(0.28f, 0.29f, 0.34f, 1f), new Vector2(96f, -330f), new Vector2(120f, 40f), OnClosePressed, out _);

        _errorText = MakeText(panel, "Error", "", 13, TextAlignmentOptions.Center, new Color(0.95f, 0.55f, 0.55f, 1f), new Vector2(0f, -374f), new Vector2(520f, 20f));
        _statusText = MakeText(panel, "Status", "", 13, TextAlignmentOptions.Center, MutedColor, new Vector2(0f, -398f), new Vector2(520f, 34f));
        _statusText.enableWordWrapping = true;

        // The tabs call SetView with 0 (event log) or 1 (console); Global hands off to
        // CheckListPanel.
        MakeButton(panel, "ChecksTab", "Checks", AccentColor, new Vector2(-96f, -436f), new Vector2(150f, 26f), () => SetView(0), out TextMeshProUGUI checksLabel);
        checksLabel.fontSize = 14;
        MakeButton(panel, "ConsoleTab", "Console", new Color(0.28f, 0.29f, 0.34f, 1f), new Vector2(64f, -436f), new Vector2(150f, 26f), () => SetView(1), out TextMeshProUGUI consoleLabel);
        consoleLabel.fontSize = 14;
        MakeButton(panel, "GlobalButton", "Global", new Color(0.25f, 0.37f, 0.52f, 1f), new Vector2(204f, -436f), new Vector2(104f, 26f), () => CheckListPanel.ShowGlobal(), out TextMeshProUGUI globalLabel);
        globalLabel.fontSize = 13;

        // Server commands, sent as chat.
        MakeButton(panel, "ChatHint",    "Hint",    ChatColor, new Vector2(-200f, -612f), new Vector2(92f, 24f), () => SendChat("!hint"),    out TextMeshProUGUI hintLabel);
        hintLabel.fontSize = 11.5f;
        MakeButton(panel, "ChatMissing", "Missing", ChatColor, new Vector2(-100f, -612f), new Vector2(92f, 24f), () => SendChat("!missing"), out TextMeshProUGUI missingLabel);
        missingLabel.fontSize = 11.5f;
        MakeButton(panel, "ChatGoal",    "Goal",    ChatColor, new Vector2(0f,    -612f), new Vector2(92f, 24f), () => SendChat("!goal"),    out TextMeshProUGUI goalLabel);
        goalLabel.fontSize = 11.5f;
        MakeButton(panel, "ChatRelease", "Release", ChatColor, new Vector2(100f,  -612f), new Vector2(92f, 24f), () => SendChat("!release"), out TextMeshProUGUI releaseLabel);
        releaseLabel.fontSize = 11.5f;
        MakeButton(panel, "ChatCollect", "Collect", ChatColor, new Vector2(200f,  -612f), new Vector2(92f, 24f), () => SendChat("!collect"), out TextMeshProUGUI collectLabel);
        collectLabel.fontSize = 11.5f;

        // Scrollable message log (multiple lines, scrolled with the mouse wheel).
        RectTransform viewport = MakeRect("LogViewport", panel);
        viewport.anchorMin = viewport.anchorMax = new Vector2(0.5f, 1f);
        viewport.pivot = new Vector2(0.5f, 1f);
        viewport.anchoredPosition = new Vector2(0f, -470f);
        viewport.sizeDelta = new Vector2(500f, LogHeight);
        viewport.gameObject.AddComponent<Image>().color = new Color(0.05f, 0.05f, 0.08f, 1f);
        viewport.gameObject.AddComponent<RectMask2D>();

        RectTransform content = MakeRect("LogContent", viewport);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        // Starts as tall as the viewport, so there is nothing to scroll until the text outgrows
        // it.
        content.sizeDelta = new Vector2(0f, LogHeight);

        RectTransform logTextRect = MakeRect("LogText", content);
        logTextRect.anchorMin = Vector2.zero;
        logTextRect.anchorMax = Vector2.one;
        logTextRect.offsetMin = new Vector2(10f, 6f);
        logTextRect.offsetMax = new Vector2(-10f, -6f);
        _logText = logTextRect.gameObject.AddComponent<TextMeshProUGUI>();
        _logText.text = "nothing yet";
        _logText.fontSize = 13f;
        _logText.alignment = TextAlignmentOptions.TopLeft;
        _logText.color = new Color(0.82f, 0.85f, 0.9f, 1f);
        _logText.enableWordWrapping = true;
        _logText.richText = true;
        _logText.raycastTarget = false;
        _logContent = content;

        _logScroll = viewport.gameObject.AddComponent<ScrollRect>();
        _logScroll.content = content;
        _logScroll.viewport = viewport;
        _logScroll.horizontal = false;
        _logScroll.vertical = true;
        // Clamped movement stops the view at the content edges instead of letting it overshoot.
        _logScroll.movementType = ScrollRect.MovementType.Clamped;
        _logScroll.inertia = true;
        _logScroll.decelerationRate = 0.12f;
        // The mouse wheel drives the velocity directly (see HandleLogScroll), so Unity's own wheel handling
        // stays off.
        _logScroll.scrollSensitivity = 0f;

        // Draws config values or placeholders before the panel is first shown.
        RefreshFieldTexts();
        return panel.gameObject;
    }

    private Field MakeField(RectTransform parent, string name, string placeholder, bool password, float y)
    {
        // y is the row's offset down from the panel top; each row is 500 wide, with a 150-wide
        // label on the left and a 340-wide box on the right.
        RectTransform row = MakeRect(name + "Row", parent);
        row.anchorMin = row.anchorMax = new Vector2(0.5f, 1f);
        row.pivot = new Vector2(0.5f, 1f);
        row.anchoredPosition = new Vector2(0f, y);
        row.sizeDelta = new Vector2(500f, 40f);

        TextMeshProUGUI label = MakeText(row, name + "Label", name, 14, TextAlignmentOptions.MidlineLeft, MutedColor, Vector2.zero, new Vector2(150f, 40f));
        label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        label.rectTransform.pivot = new Vector2(0f, 0.5f);
        label.rectTransform.anchoredPosition = Vector2.zero;

        RectTransform boxRect = MakeRect(name + "Field", row);
        boxRect.anchorMin = boxRect.anchorMax = new Vector2(1f, 0.5f);
        boxRect.pivot = new Vector2(1f, 0.5f);
        boxRect.anchoredPosition = Vector2.zero;
        boxRect.sizeDelta = new Vector2(340f, 38f);
        Image background = boxRect.gameObject.AddComponent<Image>();
        background.color = FieldColor;

        RectTransform textRect = MakeRect("Text", boxRect);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(10f, 4f);
        textRect.offsetMax = new Vector2(-10f, -4f);
        // With wrapping off, long values would spill out of the box; the mask clips them to the
        // text area.
        textRect.gameObject.AddComponent<RectMask2D>();
        TextMeshProUGUI fieldText = textRect.gameObject.AddComponent<TextMeshProUGUI>();
        fieldText.fontSize = 17;
        fieldText.color = Color.white;
        fieldText.alignment = TextAlignmentOptions.MidlineLeft;
        fieldText.enableWordWrapping = false;
        fieldText.raycastTarget = false;

        Field field = new Field { Background = background, Text = fieldText, Placeholder = placeholder, IsPassword = password };
        _fields.Add(field);

        // Clicking the box background focuses this field. Transition None leaves the colouring to
        // Field.Active, and the closure captures this particular field.
        Button button = boxRect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(new Action(() => SetActiveField(field)));
        return field;
    }

    private Button MakeButton(RectTransform parent, string name, string label, Color color, Vector2 position, Vector2 size, Action onClick, out TextMeshProUGUI labelText)
    {
        // Positioned like the other widgets, from the parent's top centre; the label is stretched
        // to fill the whole button.
        RectTransform rect = MakeRect(name, parent);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;

        Image image = rect.gameObject.AddComponent<Image>();
        image.color = color;

        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(new Action(() => onClick()));

        TextMeshProUGUI text = MakeText(rect, name + "Label", label, 17, TextAlignmentOptions.Center, Color.white, Vector2.zero, size);
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = Vector2.zero;
        text.rectTransform.offsetMax = Vector2.zero;
        text.raycastTarget = false;

        labelText = text;
        return button;
    }

    /// <summary>
    /// Text is created with raycasting off so labels never block clicks meant for the buttons
    /// underneath.
    /// </summary>
    private static TextMeshProUGUI MakeText(RectTransform parent, string name, string content, float size, TextAlignmentOptions alignment, Color color, Vector2 position, Vector2 dimensions)
    {
        RectTransform rect = MakeRect(name, parent);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = dimensions;

        TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.text = content;
        text.fontSize = size;
        text.alignment = alignment;
        text.color = color;
        text.enableWordWrapping = false;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Parenting with worldPositionStays false makes the anchors and offsets set afterwards apply
    /// relative to the parent.
    /// </summary>
    private static RectTransform MakeRect(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.localScale = Vector3.one;
        return rt;
    }

    // Sends a chat command to the server through the runtime.
    private void SendChat(string command)
    {
        // Shows an error when the runtime does not exist yet; otherwise the command string is
        // passed on unchanged.
        ApRuntime runtime = ApRuntime.Instance;
        if (runtime == null)
        {
            _error = "Mod not ready yet.";
            return;
        }

        runtime.SendChat(command);
    }

    private void OnClosePressed()
    {
        // Close hides the panel on the slot screen too, because _dismissed blocks the slot-screen
        // auto-show.
        _dismissed = true;
        _toggled = false;
        SetActiveField(null);
    }

    private void OnConnectPressed()
    {
        ApRuntime runtime = ApRuntime.Instance;
        if (runtime == null)
        {
            _error = "Mod not ready yet.";
            return;
        }

        // Focus is dropped first, so no field stays in typing mode while connecting or
        // disconnecting.
        SetActiveField(null);

        // The same button disconnects a running session, and no field validation happens in that
        // case.
        if (runtime.IsRunning)
        {
            runtime.Disconnect();
            _error = "";
            return;
        }

        // Validates the server before the slot, so only the first problem is reported.
        if (!TryParseAddress(_server.Value, out string host, out int port))
        {
            _error = "Server must look like host:port (e.g. localhost:38281).";
            return;
        }

        if (string.IsNullOrWhiteSpace(_slot.Value))
        {
            _error = "Enter your slot name.";
            return;
        }

        _error = "";
        // Settings are saved only once validation passes; the slot name is trimmed, but the
        // password is sent as typed.
        SaveSettings();
        runtime.Connect(host, port, _slot.Value.Trim(), _password.Value ?? "");
    }

    private static bool TryParseAddress(string address, out string host, out int port)
    {
        host = null;
        // Default port when there is no colon. Examples: "localhost" gives localhost:38281,
        // "host:abc" fails, "a:1:2" gives host a and port 1, and ":38281" fails because the host
        // is empty.
        port = 38281;
        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        string[] parts = address.Trim().Split(':');
        host = parts[0];
        if (parts.Length > 1 && !int.TryParse(parts[1], out port))
        {
            return false;
        }

        return !string.IsNullOrEmpty(host);
    }

    private void SaveSettings()
    {
        // Writes the field values into the config entries, then saves the config file when the
        // plugin instance exists.
        Plugin.Server.Value = _server.Value ?? "";
        Plugin.Slot.Value = _slot.Value ?? "";
        Plugin.Password.Value = _password.Value ?? "";
        Plugin.Instance?.Config.Save();
    }

    private void RefreshStatus()
    {
        ApRuntime runtime = ApRuntime.Instance;
        // Connected means a runtime exists and reports that it is running; this drives both the
        // button label and the profile hint.
        bool connected = runtime != null && runtime.IsRunning;

        if (_statusText != null)
        {
            string status = runtime == null ? "mod not initialised" : runtime.Status;
            // When connected with no profile loaded, a second line names the save slot the player
            // should pick.
            if (ProfileMissing() && connected)
            {
                status += "\nWaiting for you to pick save slot " + Plugin.AllowedProfile.Value;
            }

            _statusText.text = status;
        }

        if (_errorText != null)
        {
            _errorText.text = _error;
        }

        if (_connectLabel != null)
        {
            _connectLabel.text = connected ? "Disconnect" : "Connect";
        }

        if (_logText != null)
        {
            // Rebuild the displayed text only when the underlying log actually changed; it follows the newest
            // lines only while the view is already at the bottom, so you can scroll back.
            int currentVersion = _showConsole ? ConsoleLog.Version : runtime == null ? -1 : runtime.EventLogVersion;
            if (currentVersion != _logVersion)
            {
                _logVersion = currentVersion;
                // Measured before the text changes; a normalized position of 0 is the bottom, and
                // anything within 2% of it counts as following.
                bool followTail = _logScroll == null || _logScroll.verticalNormalizedPosition <= 0.02f;
                string display = _showConsole ? ConsoleLog.Text : runtime == null ? "" : runtime.EventLog;
                _logText.text = string.IsNullOrEmpty(display) ? (_showConsole ? "no console output yet" : "nothing yet") : display;
                ResizeLog();
                if (_logScroll != null && followTail)
                {
                    // Forces a layout pass so the new content height applies before jumping to the
                    // bottom; zeroing velocity stops inertia from pulling the view away.
                    Canvas.ForceUpdateCanvases();
                    _logScroll.velocity = Vector2.zero;
                    _logScroll.verticalNormalizedPosition = 0f;
                }
            }
        }
    }

    // Switch the log viewport between received messages and captured game console output.
    private void SetView(int view)
    {
        bool console = view == 1;
        if (_showConsole != console)
        {
            _showConsole = console;
            _logVersion = int.MinValue;   // force a rebuild with the new content
            // Refreshes right away instead of waiting up to 0.25 s for the next periodic refresh.
            RefreshStatus();
        }
    }

    // Each wheel notch adds to the scroll view's velocity (clamped); the scroll view's inertia then slows
    // it down.
    private void HandleLogScroll()
    {
        // Without a scroll view or viewport there is nothing to drive.
        if (_logScroll == null || _logScroll.viewport == null)
        {
            return;
        }

        Mouse mouse = Mouse.current;
        if (mouse == null)
        {
            return;
        }

        // Only react to the wheel while it's over the log.
        if (!RectTransformUtility.RectangleContainsScreenPoint(_logScroll.viewport, mouse.position.ReadValue()))
        {
            return;
        }

        float notches = mouse.scroll.ReadValue().y / 120f;     // +1 per notch
        if (Mathf.Abs(notches) < 0.01f)
        {
            return;
        }

        Vector2 velocity = _logScroll.velocity;
        // Example: one notch up (y = 120) gives 1 notch, which lowers velocity.y by 90; the clamp
        // at ±900 caps the speed at about ten notches' worth.
        velocity.y = Mathf.Clamp(velocity.y - (notches * 90f), -900f, 900f);
        _logScroll.velocity = velocity;
    }

    private void ResizeLog()
    {
        if (_logContent == null || _logText == null)
        {
            return;
        }

        // Adds 14 to the text's preferred height to cover the 6-unit top and bottom insets plus a
        // margin, and never drops below the viewport height. Example: text 300 high gives content
        // 314, which leaves 182 units to scroll.
        float content = Mathf.Max(LogHeight, _logText.preferredHeight + 14f);
        _logContent.sizeDelta = new Vector2(_logContent.sizeDelta.x, content);
    }

    // Load the mod's Archipelago logo (embedded as a manifest resource) into a Texture2D for the panel.
    private void LoadLogo()
    {
        try
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (string resource in asm.GetManifestResourceNames())
            {
                // Matches any resource name ending in ap-logo.png, ignoring case; only the first
                // match is used.
                if (!resource.EndsWith("ap-logo.png", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using (System.IO.Stream stream = asm.GetManifestResourceStream(resource))
                using (System.IO.MemoryStream mem = new System.IO.MemoryStream())
                {
                    stream?.CopyTo(mem);
                    // 2x2 is a placeholder size; LoadImage resizes the texture to the PNG's own
                    // dimensions.
                    Texture2D tex = new Texture2D(2, 2);
                    tex.LoadImage(mem.ToArray());
                    _logo = tex;
                }

                break;
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged, and the panel is then built without the logo.
            Log?.LogWarning("AP: could not load logo: " + ex.Message);
        }
    }

    /// <summary>
    /// Holds one input box: Value is the real text, Text displays it (masked when IsPassword), and
    /// setting Active recolours Background right away.
    /// </summary>
    private sealed class Field
    {
        public Image Background;
        public TextMeshProUGUI Text;
        public bool IsPassword;
        private bool _active;

        public bool Active
        {
            get => _active;
            set
            {
                _active = value;
                if (Background != null)
                {
                    Background.color = value ? FieldActiveColor : FieldColor;
                }
            }
        }

        public string Value = "";
        public string Placeholder = "";
    }
}
