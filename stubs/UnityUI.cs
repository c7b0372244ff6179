// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro): the
// components the popup builds, button clicks, and ScreenText, a text dump of the visible canvases
// that stands in for the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToList()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic { }

    public sealed class Outline : Behaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public struct ColorBlock
    {
        public Color highlightedColor, pressedColor, disabledColor;
    }

    public sealed class Button : Behaviour
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }

        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>
        /// A pointer click: it reaches onClick only while the button is active and interactable
        /// and every CanvasGroup above it blocks raycasts.
        /// </summary>
        public bool Click()
        {
            bool blocked = GetComponentsInParents<CanvasGroup>().Any(g => !g.blocksRaycasts);
            if (!gameObject.activeInHierarchy || !interactable || blocked) return false;
            onClick.Invoke();
            return true;
        }

        private IEnumerable<T> GetComponentsInParents<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components.OfType<T>()) yield return c;
        }
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public sealed class GraphicRaycaster : Behaviour { }

    /// <summary>Stand-in for looking at the screen: the texts of every visible canvas.</summary>
    public static class ScreenText
    {
        public static List<string> Lines()
        {
            var lines = new List<string>();
            foreach (var canvas in GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Canvas>())
                foreach (var g in canvas.GetComponentsInChildren<Graphic>(false))
                {
                    // A transparent CanvasGroup above hides everything under it.
                    bool hidden = false;
                    for (var t = g.transform; t != null; t = t.parent)
                        hidden |= t.gameObject.components.OfType<CanvasGroup>().Any(c => c.alpha <= 0f);
                    if (hidden) continue;
                    if (g is TextMeshProUGUI text && !string.IsNullOrEmpty(text.text)) lines.Add(text.text);
                    else if (g is Image && g.name == "Fill") lines.Add($"[bar {Math.Round(g.rectTransform.anchorMax.x * 100)}%]");
                }
            return lines;
        }

        /// <summary>A pointer click on every live button of that name; true when one reached its listeners.</summary>
        public static bool Click(string name) =>
            GameObject.all.Where(g => string.Equals(g.name, name, StringComparison.OrdinalIgnoreCase))
                .SelectMany(g => g.components).OfType<Button>().ToList().Count(b => b.Click()) > 0;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, TopRight, Left, Center }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;
        public bool richText = true;
        public TextOverflowModes overflowMode;
        public TMP_FontAsset font;
    }
}

namespace TMPro
{
    public sealed class TMP_InputField : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
