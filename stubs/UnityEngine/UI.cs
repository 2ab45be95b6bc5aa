// Stand-in for Unity's UI and event system (UnityEngine.UI, UnityEngine.EventSystems), not the real
// ones: texts and images that keep their values, and a scroll rect whose content follows drags.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    /// <summary>Moves content sideways; a page is as wide as the scroll rect's own RectTransform.</summary>
    public class ScrollRect : MonoBehaviour, IDragHandler
    {
        public RectTransform content;
        public bool horizontal = true;
        public bool inertia = true;

        private float Range => content.sizeDelta.x - ((RectTransform)transform).sizeDelta.x;

        public float horizontalNormalizedPosition
        {
            get => -content.localPosition.x / Range;
            set
            {
                Vector3 p = content.localPosition;
                content.localPosition = new Vector3(-value * Range, p.y, p.z);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (horizontal)
            {
                content.localPosition += new Vector3(eventData.delta.x, 0, 0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 delta { get; set; }
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }
}
