// Stand-in for Unity's Input System (UnityEngine.InputSystem): the keyboard the host presses a key
// combination on; a pressed key reads as pressed for exactly the next frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; }

        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public KeyControl ctrlKey { get; } = new KeyControl();
        public KeyControl shiftKey { get; } = new KeyControl();
        public KeyControl altKey { get; } = new KeyControl();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out KeyControl k)) _keys[key] = k = new KeyControl();
                return k;
            }
        }

        /// <summary>Holds the key, with the given modifiers, down for the next frame only.</summary>
        public void Press(Key key, bool ctrl, bool shift, bool alt)
        {
            int frame = Time.frameCount + 1;
            this[key].DownFrame = frame;
            if (ctrl) ctrlKey.DownFrame = frame;
            if (shift) shiftKey.DownFrame = frame;
            if (alt) altKey.DownFrame = frame;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int DownFrame = -1;
        public bool wasPressedThisFrame { get { return DownFrame == Time.frameCount; } }
        public bool isPressed { get { return DownFrame == Time.frameCount; } }
    }
}
