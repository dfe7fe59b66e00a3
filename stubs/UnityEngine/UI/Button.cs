// Stand-in for UnityEngine.UI's Graphic, Image and Button, and UnityEngine.Events' UnityEvent (click listeners).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    // What the event system's raycast hits. screenRect (stand-in only) is the element's area on screen
    // in pixels, origin bottom-left like Input.mousePosition: there is no RectTransform layout here.
    public abstract class Graphic : MonoBehaviour
    {
        public bool raycastTarget { get; set; } = true;
        public Rect screenRect { get; set; }
    }

    public class Image : Graphic { }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
