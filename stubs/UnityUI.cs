// Stand-in for Unity's UI parts (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): plain
// components without rendering. It is not Unity. The EventSystem keeps the selected object and, on a frame where
// a D-pad or left-stick direction goes down, calls the selected Selectable's OnMove.
namespace UnityEngine.Events
{
    using System.Collections.Generic;

    public delegate void UnityAction();

    public class UnityEventBase
    {
        // Persistent calls are the ones a scene sets up (the editor's calls in Unity), by method name.
        protected List<string> persistent = new List<string>();
        public int GetPersistentEventCount() { return persistent.Count; }
        public string GetPersistentMethodName(int index) { return persistent[index]; }
        internal UnityEventBase CopyPersistent()
        {
            var copy = (UnityEventBase)System.Activator.CreateInstance(GetType(), true);
            copy.persistent = new List<string>(persistent);
            return copy;
        }
    }

    // Nothing clicks in the stand-in: listeners are never called.
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { }
        public void AddPersistentListener(string methodName) { persistent.Add(methodName); }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData
    {
        /// <summary>
        /// Unity's Use marks the event data as used; in this stub it does nothing.
        /// </summary>
        public void Use() { }
    }

    public class AxisEventData : BaseEventData
    {
        public MoveDirection moveDir { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        private static readonly string[] Directions = { "DPadLeft", "DPadUp", "DPadRight", "DPadDown",
            "LStickLeft", "LStickUp", "LStickRight", "LStickDown" };
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() { current = this; }
        /// <summary>
        /// Unity's SetSelectedGameObject also sends deselect and select events to the old and new
        /// objects; this stub only stores the reference.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        private void Update()
        {
            for (int index = 0; index < Directions.Length; index++)
            {
                if (!Engine.Down(Directions[index])) continue;
                UI.Selectable selectable = currentSelectedGameObject ? currentSelectedGameObject.GetComponent<UI.Selectable>() : null;
                if (selectable && selectable.isActiveAndEnabled)
                    selectable.OnMove(new AxisEventData { moveDir = (MoveDirection)(index % 4) });
                return;
            }
        }
    }
}

namespace UnityEngine.UI
{
    using System.Runtime.CompilerServices;
    using UnityEngine.EventSystems;

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        /// <summary>
        /// Unity also returns false when an enclosing CanvasGroup blocks interaction; this stub
        /// reads the flag alone.
        /// </summary>
        public bool IsInteractable() { return interactable; }

        public virtual void Select()
        {
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = eventData.moveDir == MoveDirection.Left ? FindSelectableOnLeft() :
                eventData.moveDir == MoveDirection.Right ? FindSelectableOnRight() :
                eventData.moveDir == MoveDirection.Up ? FindSelectableOnUp() :
                eventData.moveDir == MoveDirection.Down ? FindSelectableOnDown() : null;
            if (next) next.Select();
        }

        public Selectable FindSelectableOnLeft() { return Find(navigation.selectOnLeft); }
        public Selectable FindSelectableOnRight() { return Find(navigation.selectOnRight); }
        public Selectable FindSelectableOnUp() { return Find(navigation.selectOnUp); }
        public Selectable FindSelectableOnDown() { return Find(navigation.selectOnDown); }

        // Explicit navigation names the neighbour; the stand-in moves along no other.
        private Selectable Find(Selectable explicitNeighbour)
        {
            return navigation.mode == Navigation.Mode.Explicit ? explicitNeighbour : null;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable { }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
    }
}
