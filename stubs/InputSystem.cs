// Stand-in for Unity's Input System (UnityEngine.InputSystem): one control per key, the gamepad's
// D-pad and an action's callback context. Press, Hold and Release are the host's way to give input.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Has far fewer members than Unity's Key, in a different order. Names such as Backquote fail
    /// to parse here, and the numeric values do not match Unity's.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    }

    public class InputControl { }

    public class ButtonControl : InputControl
    {
        private bool held;
        private int pressedFrame = -1;

        public bool isPressed => held || pressedFrame == Time.frameCount;
        /// <summary>True during the one frame after the press.</summary>
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public void Press() => pressedFrame = Time.frameCount + 1;
        public void Hold() { held = true; Press(); }
        public void Release() => held = false;
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl();
                return k;
            }
        }
    }

    public sealed class DpadControl : InputControl
    {
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public sealed class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();
        public DpadControl dpad { get; } = new DpadControl();
    }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            public CallbackContext(InputControl control) { this.control = control; }
            public InputControl control { get; }
        }
    }
}
