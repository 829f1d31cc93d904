// Stand-in for UnityEngine.UI, UnityEngine.InputSystem and TMPro: only the members the plug-in
// uses, written from its calls.
using System;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation { get; set; }
    }

    public class Button : Selectable
    {
    }

    public class Slider : Selectable
    {
        public float minValue { get; set; }
        private float current;

        /// <summary>
        /// Changing minValue or maxValue leaves value unclamped until it is next set, and no change
        /// event fires, unlike Unity's Slider.
        /// </summary>
        public float maxValue { get; set; } = 1f;
        public float value { get => current; set => current = Math.Clamp(value, minValue, maxValue); }
    }
}

namespace UnityEngine.InputSystem
{
    public class Vector2Control
    {
        public Vector2 Value { get; set; }
        public Vector2 ReadValue() => Value;
        internal void Reset() => Value = default;
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; set; }
    }

    public class Mouse
    {
        public static Mouse current { get; set; }
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; }
        public KeyControl pageDownKey { get; } = new KeyControl();
        public KeyControl pageUpKey { get; } = new KeyControl();

        internal void Reset() => pageDownKey.wasPressedThisFrame = pageUpKey.wasPressedThisFrame = false;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
    }
}
