// Stand-in for the engine's uGUI: RectTransform maths, canvases, graphics, buttons, scroll views and the event system.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Overlay UI types that mostly hold their settings; RectTransform computes its layout from its
    /// parent's rect, and ScrollRect turns its velocity into movement of its content.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay }

    /// <summary>Plain anchor/pivot/size layout; a root canvas covers the 1920x1080 screen with scale 1.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private bool RootCanvas => !(Parent is RectTransform) && gameObject.GetComponent<Canvas>() != null;
        private Rect ParentRect => Parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);
        private Vector2 AnchorMinPos => ParentRect.min + Vector2.Scale(ParentRect.size, anchorMin);
        private Vector2 AnchorSpan => Vector2.Scale(ParentRect.size, anchorMax - anchorMin);
        private Vector2 AnchorPivotPos => AnchorMinPos + Vector2.Scale(AnchorSpan, pivot);

        public Rect rect
        {
            get
            {
                Vector2 size = RootCanvas ? new Vector2(Screen.width, Screen.height) : AnchorSpan + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get => RootCanvas ? (Vector3)Vector2.Scale(new Vector2(Screen.width, Screen.height), pivot) : (Vector3)(AnchorPivotPos + anchoredPosition);
            set { if (!RootCanvas) anchoredPosition = (Vector2)value - AnchorPivotPos; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay only: world space is screen pixels, so the camera is ignored.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
            => rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// Always 1 here, unlike Unity, where a CanvasScaler set to scale with screen size changes
        /// it.
        /// </summary>
        public float scaleFactor => 1f;
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        private void OnEnable() => current = this;
        private void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : UIBehaviour { }

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>
    /// Does no clipping here, unlike Unity, which hides children outside its rect.
    /// </summary>
    public sealed class RectMask2D : UIBehaviour { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f) };
        public bool interactable { get; set; } = true;
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    /// <summary>Holds its settings and moves its content by the velocity each frame, slowed by inertia and clamped.</summary>
    public sealed class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }

        // How far the content can move up inside the viewport.
        private float Range => content == null || viewport == null ? 0f : Mathf.Max(0f, content.rect.height - viewport.rect.height);

        // 1 is the top of the content, 0 the bottom.
        public float verticalNormalizedPosition
        {
            get => Range <= 0f ? (content != null && content.anchoredPosition.y > 0f ? 1f : 0f) : 1f - content.anchoredPosition.y / Range;
            set { if (content != null) content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * Range); }
        }

        private void LateUpdate()
        {
            // Only the vertical axis moves here, unlike Unity, whose ScrollRect also moves
            // horizontal content by velocity.x.
            if (content == null || !vertical || velocity.y == 0f) return;
            float dt = Time.unscaledDeltaTime;
            float y = content.anchoredPosition.y + velocity.y * dt;
            // Elastic content that leaves 0..Range is not pulled back, unlike Unity, which springs
            // it back to the edge.
            if (movementType == MovementType.Clamped) y = Mathf.Clamp(y, 0f, Range);
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
            Vector2 v = inertia ? velocity * Mathf.Pow(decelerationRate, dt) : Vector2.zero;
            velocity = Mathf.Abs(v.y) < 1f ? Vector2.zero : v;
        }
    }
}
