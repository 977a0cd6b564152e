// A plain stand-in for the Unity engine's UI and TextMeshPro: canvases, groups, images, buttons
// and texts keep their values; Button.onClick runs its listeners; nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        public float planeDistance = 100;
        /// <summary>
        /// Does nothing in this stub. In Unity it makes every canvas rebuild its layout and
        /// geometry at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1;
        public bool blocksRaycasts = true, interactable = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        /// <summary>Stays null: there is no pointer over UI here.</summary>
        public static EventSystem current => null;
        /// <summary>
        /// Always false in this stub. Unity's EventSystem reports whether the pointer is over a UI
        /// object.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
    }

    public sealed class Outline : Behaviour
    {
        public Color effectColor = new(0, 0, 0, .5f);
        public Vector2 effectDistance = new(1, -1);
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800, 600);
        public float matchWidthOrHeight;
    }

    public sealed class GraphicRaycaster : Behaviour { }

    public struct ColorBlock
    {
        public Color highlightedColor, pressedColor, disabledColor;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors = new() { highlightedColor = Color.white, pressedColor = Color.white, disabledColor = Color.white };
        public Navigation navigation = new() { mode = Navigation.Mode.Automatic };
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new();
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public sealed class TMP_FontAsset : ScriptableObject { }

    /// <summary>Keeps its text and settings; there are no fonts, so nothing overflows.</summary>
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font;
        public float fontSize = 36;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true, enableAutoSizing;
        public Vector4 margin;
        public bool isTextOverflowing => false;
        /// <summary>
        /// An empty body in this stub. In TextMeshPro it regenerates the text mesh at once.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
    public sealed class TextMeshPro : TMP_Text { }
}
