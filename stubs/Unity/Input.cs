// Stand-in for the engine's Input System: keyboard and mouse devices, their controls, and the host's drivers.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Ranges A..Z, Digit1..Digit9 and Numpad0..Numpad9 are contiguous, as in the engine.
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftCommand, RightCommand, Escape, Backspace,
        NumpadEnter, NumpadDivide, NumpadMinus, NumpadPeriod,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F8,
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        private readonly List<Key> _pressNext = new List<Key>();

        private Keyboard()
        {
            foreach (Key k in System.Enum.GetValues(typeof(Key))) if (k != Key.None) _keys[k] = new KeyControl();
            ctrlKey = new ButtonControl(this[Key.LeftCtrl], this[Key.RightCtrl]);
            shiftKey = new ButtonControl(this[Key.LeftShift], this[Key.RightShift]);
        }

        public KeyControl this[Key key] => _keys.TryGetValue(key, out KeyControl c) ? c : null;
        public ButtonControl ctrlKey { get; }
        public ButtonControl shiftKey { get; }
        public KeyControl f8Key => this[Key.F8];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftCommandKey => this[Key.LeftCommand];
        public KeyControl rightCommandKey => this[Key.RightCommand];
        public KeyControl vKey => this[Key.V];
        public KeyControl cKey => this[Key.C];

        /// <summary>Host driver: the keys are pressed during the next frame only.</summary>
        public void Press(params Key[] keys) => _pressNext.AddRange(keys);
        /// <summary>Host driver: a key (a modifier) is held down or released.</summary>
        public void Hold(Key key, bool down) => this[key].Held = down;

        internal void Step()
        {
            foreach (Key k in _pressNext) this[k].PressedFrame = Time.frameCount;
            _pressNext.Clear();
        }
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        private bool _clickNext;
        private float _wheelNext;

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();

        /// <summary>Host driver: moves the pointer to a screen point.</summary>
        public void MoveTo(Vector2 screenPoint) => position.Value = screenPoint;
        /// <summary>Host driver: the left button is pressed during the next frame.</summary>
        public void Click() => _clickNext = true;
        /// <summary>Host driver: the wheel turns during the next frame, 120 units a notch.</summary>
        public void Wheel(float notches) => _wheelNext += notches * 120f;

        internal void Step()
        {
            if (_clickNext) leftButton.PressedFrame = Time.frameCount;
            scroll.Value = new Vector2(0f, _wheelNext);
            _clickNext = false;
            _wheelNext = 0f;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool Held;
        internal int PressedFrame = -1;
        private readonly ButtonControl _a, _b;

        public ButtonControl() { }
        // Either of two keys, as the engine's ctrl and shift controls.
        internal ButtonControl(ButtonControl a, ButtonControl b) { _a = a; _b = b; }

        public bool wasPressedThisFrame => _a != null ? _a.wasPressedThisFrame || _b.wasPressedThisFrame : PressedFrame == Time.frameCount;
        public bool isPressed => _a != null ? _a.isPressed || _b.isPressed : Held || wasPressedThisFrame;
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }
}
