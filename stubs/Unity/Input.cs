// Stand-in for Unity's input system (UnityEngine.InputSystem): Key, Keyboard, Mouse and their button controls, with the state the host sets each frame.
using System;

namespace UnityEngine.InputSystem
{
    /// <summary>The keys of a keyboard, with the input system's names and values.</summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
        /// <summary>Not a key of the keyboard: the indexer rejects it.</summary>
        IMESelected,
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; internal set; }

        public bool wasPressedThisFrame { get; internal set; }
    }

    public class KeyControl : ButtonControl
    {
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        private readonly KeyControl[] _keys = new KeyControl[(int)Key.OEM5];

        internal Keyboard()
        {
            for (var i = 0; i < _keys.Length; i++) _keys[i] = new KeyControl();
        }

        /// <summary>The keyboard the host set, or null.</summary>
        public static Keyboard current { get; internal set; }

        /// <summary>Throws for Key.None and any value that is not a key of the keyboard.</summary>
        public KeyControl this[Key key] =>
            key > Key.None && key <= Key.OEM5 ? _keys[(int)key - 1] : throw new ArgumentOutOfRangeException(nameof(key));

        public KeyControl escapeKey => this[Key.Escape];

        /// <summary>Host: starts a frame in which exactly these keys were pressed; held keys stay held until Release.</summary>
        internal void NextFrame(params Key[] pressed)
        {
            foreach (var control in _keys) control.wasPressedThisFrame = false;
            foreach (var key in pressed) this[key].isPressed = this[key].wasPressedThisFrame = true;
        }

        internal void Release(Key key) => this[key].isPressed = false;
    }

    public class Mouse
    {
        internal Mouse()
        {
        }

        /// <summary>The mouse the host set, or null.</summary>
        public static Mouse current { get; internal set; }

        public ButtonControl leftButton { get; } = new ButtonControl();
    }
}
