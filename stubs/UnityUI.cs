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

    // Nothing clicks in the stand-in: listeners are kept, not called.
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void AddPersistentListener(string methodName) { persistent.Add(methodName); }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() { used = true; }
    }

    public class AxisEventData : BaseEventData
    {
        public MoveDirection moveDir { get; set; }
        public Vector2 moveVector { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        private static readonly string[] Directions = { "DPadLeft", "DPadUp", "DPadRight", "DPadDown",
            "LStickLeft", "LStickUp", "LStickRight", "LStickDown" };
        private static readonly Vector2[] Vectors = { new Vector2(-1, 0), new Vector2(0, 1), new Vector2(1, 0), new Vector2(0, -1) };
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() { current = this; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        private void Update()
        {
            for (int index = 0; index < Directions.Length; index++)
            {
                if (!Engine.Down(Directions[index])) continue;
                UI.Selectable selectable = currentSelectedGameObject ? currentSelectedGameObject.GetComponent<UI.Selectable>() : null;
                if (selectable && selectable.isActiveAndEnabled)
                    selectable.OnMove(new AxisEventData { moveDir = (MoveDirection)(index % 4), moveVector = Vectors[index % 4] });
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

        public Selectable FindSelectableOnLeft() { return Find(navigation.selectOnLeft, new Vector2(-1, 0)); }
        public Selectable FindSelectableOnRight() { return Find(navigation.selectOnRight, new Vector2(1, 0)); }
        public Selectable FindSelectableOnUp() { return Find(navigation.selectOnUp, new Vector2(0, 1)); }
        public Selectable FindSelectableOnDown() { return Find(navigation.selectOnDown, new Vector2(0, -1)); }

        // Explicit navigation names the neighbour; automatic navigation takes the nearest selectable in that
        // direction, scored as Unity does (alignment over distance).
        private Selectable Find(Selectable explicitNeighbour, Vector2 direction)
        {
            if (navigation.mode == Navigation.Mode.Explicit) return explicitNeighbour;
            if (navigation.mode != Navigation.Mode.Automatic) return null;
            Vector2 origin = transform.position;
            Selectable best = null;
            float bestScore = 0f;
            foreach (Selectable other in Resources.FindObjectsOfTypeAll<Selectable>())
            {
                if (other == this || !other.isActiveAndEnabled || !other.IsInteractable() ||
                    other.navigation.mode == Navigation.Mode.None) continue;
                Vector2 offset = (Vector2)other.transform.position - origin;
                float along = offset.x * direction.x + offset.y * direction.y;
                if (along <= 0f) continue;
                float score = along / offset.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = other; }
            }
            return best;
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
