// Stand-in of Unity's Input System package (UnityEngine.InputSystem), which is not served here:
// the keyboard whose keys the host presses and releases.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Tab, Escape, Enter, LeftShift, LeftCtrl, LeftAlt, UpArrow, DownArrow, LeftArrow, RightArrow,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        // Null when no keyboard is attached; set by the host.
        public static Keyboard current { get; set; }

        public KeyControl this[Key k]
        {
            get
            {
                KeyControl c;
                if (!keys.TryGetValue(k, out c)) keys[k] = c = new KeyControl();
                return c;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        // Set by the host as the key goes down or up.
        public bool isPressed { get; set; }
    }
}
