// Stand-in for the Unity Input System (UnityEngine.InputSystem and .Controls): the current keyboard
// and mouse, whose buttons the host presses and releases; a change shows as wasPressedThisFrame or
// wasReleasedThisFrame for the next frame, and isPressed while held.
using System;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// There are fewer keys than in the Input System's Key enum, numbered otherwise after Tab, so
    /// int values differ.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M,
        N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6,
        F7, F8, F9, F10, F11, F12,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        Home, End, PageUp, PageDown, Insert, Delete,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt, CapsLock
    }

    public class Keyboard
    {
        internal Keyboard() => allKeys = Enum.GetValues<Key>().Where(key => key != Key.None).Select(key => new KeyControl(key)).ToArray();

        /// <summary>
        /// Never null here, unlike the Input System with no keyboard connected.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl[] allKeys { get; }

        public KeyControl this[Key key] => allKeys.First(control => control.keyCode == key);

        internal void EndFrame()
        {
            foreach (var control in allKeys) control.EndFrame();
        }
    }

    public class Mouse
    {
        /// <summary>
        /// Never null here either.
        /// </summary>
        public static Mouse current { get; internal set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        // Screen pixels from the bottom-left corner, as the Input System reports them.
        public Vector2 position { get; set; }

        internal void EndFrame()
        {
            leftButton.EndFrame();
            rightButton.EndFrame();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        public void Press()
        {
            wasPressedThisFrame |= !isPressed;
            isPressed = true;
        }

        public void Release()
        {
            wasReleasedThisFrame |= isPressed;
            isPressed = false;
        }

        internal void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) => keyCode = key;

        public Key keyCode { get; }
    }
}
