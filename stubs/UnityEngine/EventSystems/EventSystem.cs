// Stand-in for UnityEngine.EventSystems' EventSystem, PointerEventData and RaycastResult: pointer raycasts over UI graphics and mouse clicks on buttons.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        private GameObject pressed;

        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object, unlike Unity, which also sends deselect and select events.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void OnEnable()
        {
            Systems.Add(this);
            if (current == null) current = this;
        }

        private void OnDisable()
        {
            Systems.Remove(this);
            Systems.RemoveAll(s => s == null);
            if (current == this) current = Systems.Count > 0 ? Systems[0] : null;
        }

        // Every active, enabled raycast-target graphic under the pointer, the top-most (deepest in its hierarchy) first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            var found = new List<(int depth, GameObject go)>();
            foreach (Graphic g in FindObjectsOfType<Graphic>())
            {
                if (!g.enabled || !g.raycastTarget || !g.gameObject.activeInHierarchy || !g.screenRect.Contains(eventData.position)) continue;
                int depth = 0;
                for (Transform t = g.transform; t.parent != null; t = t.parent) depth++;
                found.Add((depth, g.gameObject));
            }
            // Results are appended and raycastResults is not cleared first, unlike Unity, which
            // clears it.
            foreach (var f in found.OrderByDescending(f => f.depth)) raycastResults.Add(new RaycastResult { gameObject = f.go });
        }

        // A mouse click (press and release over the same button) selects the button and invokes its onClick.
        private void Update()
        {
            if (current != this) return;
            if (Input.GetKeyDown(KeyCode.Mouse0)) pressed = ButtonUnderMouse()?.gameObject;
            if (!Input.GetKeyUp(KeyCode.Mouse0)) return;
            Button button = ButtonUnderMouse();
            // Checks enabled but not interactable, unlike Unity's Button, which ignores clicks
            // when it is not interactable.
            if (button != null && pressed == button.gameObject && button.enabled)
            {
                SetSelectedGameObject(button.gameObject);
                button.onClick.Invoke();
            }
            pressed = null;
        }

        private Button ButtonUnderMouse()
        {
            var hits = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, hits);
            foreach (RaycastResult hit in hits)
            {
                Button b = hit.gameObject.GetComponentInParent<Button>();
                if (b != null) return b;
            }
            return null;
        }
    }
}
