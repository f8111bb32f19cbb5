/*
 * Stand-in for Unity's UI package (UnityEngine.UI) and UnityEngine.Events, not the package: the
 * components and fields that the plug-in sets, with nothing drawn. Button.Click is the pointer
 * click that the event system would deliver.
 */
using System.Collections.Generic;
namespace UnityEngine.Events {
    public delegate void UnityAction();
    public class UnityEvent {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }
}
namespace UnityEngine.UI {
    public class Graphic : MonoBehaviour {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }
    public class Image : Graphic { }
    public class Text : Graphic {
        public Font font;
        public int fontSize;
        public string text = "";
        public TextAnchor alignment;
        public bool supportRichText;
        public FontStyle fontStyle;
    }
    public struct ColorBlock {
        public Color normalColor, highlightedColor, pressedColor;
        public float fadeDuration;
    }
    public struct Navigation {
        public enum Mode { None }
        public Mode mode;
    }
    public class Selectable : MonoBehaviour {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Navigation navigation;
        public Image image { get { return targetGraphic as Image; } }
    }
    public class Button : Selectable {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>
        /// Only an interactable button that is active in the hierarchy reacts to a click.
        /// </summary>
        public void Click() { if (interactable && gameObject.activeInHierarchy) onClick.Invoke(); }
    }
    public class CanvasScaler : MonoBehaviour {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { Expand }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
    }
    public class GraphicRaycaster : MonoBehaviour { }
    public class RectMask2D : MonoBehaviour { }
    public class ScrollRect : MonoBehaviour {
        public enum MovementType { Clamped }
        public RectTransform content, viewport;
        public bool horizontal = true;
        public MovementType movementType;
        public float scrollSensitivity;
    }
}
