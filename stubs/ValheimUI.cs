// Stand-in for Valheim's radial menu (namespace Valheim.UI): open a config, which builds the elements; the stick
// points at an element, which becomes selected after the hover time; confirm uses it (an item is used, a group
// opens its group), X throws the item, the close button queues a close for the next frame. It is not Valheim.
namespace Valheim.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public interface IRadialConfig
    {
        void InitRadialConfig(RadialBase radial);
    }

    public class RadialArray<T> where T : RadialMenuElement
    {
        private readonly List<T> items;
        public RadialArray(List<T> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public T GetElement(int index) { return items[index]; }
    }

    public class RadialMenuElement : MonoBehaviour
    {
        public string Name { get; set; } = "";
        public Image Icon { get; set; }
        public Image Background { get; set; }
        public bool Selected { get; set; }
        public Vector2 LocalPosition { get; set; }
        public Func<RadialBase, RadialArray<RadialMenuElement>, bool> AdvancedCloseOnInteract { get; set; }
    }

    public class EmptyElement : RadialMenuElement
    {
        public void Init() { Name = ""; }
    }

    public class GroupElement : RadialMenuElement
    {
        public IRadialConfig m_config;
    }

    public class ItemElement : RadialMenuElement
    {
        public ItemDrop.ItemData m_data;
        public TMP_Text m_amount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(ItemDrop.ItemData item)
        {
            m_data = item;
            Name = Localization.instance.Localize(item.m_shared.m_name);
            Icon.sprite = item.GetIcon();
            m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }

    public class RadialInventoryInfo : MonoBehaviour
    {
        public Image m_tooltipBG, m_armorBG, m_armorIcon, m_weightBG, m_weightIcon;
        public TMP_Text m_armorText, m_inventoryWeightText, m_itemTitleText, m_itemTooltipText;
        public RectTransform m_itemTooltip;
    }

    public class ElementInfo : MonoBehaviour
    {
        public TMP_Text m_title, m_subTitle;
        public Image m_icon, m_background, m_durabilityBar, m_durabilityBarBG;
        public RadialInventoryInfo m_inventoryInfo;

        public void Set(RadialMenuElement element)
        {
            m_title.text = element ? element.Name : "";
            m_icon.sprite = element && element.Icon ? element.Icon.sprite : null;
        }
    }

    public class ItemGroupMapping
    {
        public string Name = "";
        public List<ItemDrop.ItemData.ItemType> ItemTypes = new List<ItemDrop.ItemData.ItemType>();
    }

    public class ItemGroupMappings
    {
        public List<ItemGroupMapping> Mappings = new List<ItemGroupMapping>();
        public ItemGroupMapping GetMapping(string name) { return Mappings.FirstOrDefault(mapping => mapping.Name == name); }
    }

    public class RadialDataSO : ScriptableObject
    {
        public ItemGroupConfig ItemGroupConfig;
        public ItemGroupMappings ItemGroupMappings = new ItemGroupMappings();
        public EmptyElement EmptyElement;
        public ItemElement ItemElement;
        public GroupElement GroupElement;
        public float ElementsDistance = 320f;
        public float HoverSelectSpeed { get; set; } = 0.4f;
    }

    public static class RadialData
    {
        public static RadialDataSO SO { get; private set; }
        public static void Init(RadialDataSO data) { SO = data; }
    }

    public class RadialDataInitializer : MonoBehaviour
    {
        internal RadialDataSO _dataObject;
    }

    // A group of the player's items: those handed in through m_storedList, then those whose type is in ItemTypes
    // or whose name is in m_customItemList.
    public class ItemGroupConfig : ScriptableObject, IRadialConfig
    {
        public string GroupName = "";
        public List<ItemDrop.ItemData.ItemType> ItemTypes = new List<ItemDrop.ItemData.ItemType>();
        public List<string> m_customItemList = new List<string>();
        private List<ItemDrop.ItemData> m_storedList;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitRadialConfig(RadialBase radial)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            var items = (m_storedList ?? new List<ItemDrop.ItemData>()).Where(inventory.ContainsItem).ToList();
            foreach (ItemDrop.ItemData item in inventory.GetAllItemsInGridOrder())
                if ((ItemTypes.Contains(item.m_shared.m_itemType) || m_customItemList.Contains(item.m_shared.m_name)) && !items.Contains(item))
                    items.Add(item);
            m_storedList = items;
            var elements = new List<RadialMenuElement>();
            foreach (ItemDrop.ItemData item in items) AddElement(elements, item);
            radial.ConstructRadial(elements);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddElement(List<RadialMenuElement> elements, ItemDrop.ItemData item)
        {
            ItemElement element = Instantiate(RadialData.SO.ItemElement);
            element.Init(item);
            elements.Add(element);
        }
    }

    // The game's own top-level wheel: one group element per item group mapping.
    public class OpenRadialConfig : ScriptableObject, IRadialConfig
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            foreach (ItemGroupMapping mapping in RadialData.SO.ItemGroupMappings.Mappings)
            {
                ItemGroupConfig config = Instantiate(RadialData.SO.ItemGroupConfig);
                config.GroupName = mapping.Name;
                config.ItemTypes = mapping.ItemTypes;
                GroupElement element = Instantiate(RadialData.SO.GroupElement);
                element.Name = mapping.Name;
                element.m_config = config;
                elements.Add(element);
            }
            radial.ConstructRadial(elements);
        }
    }

    public class UIAnimationManager
    {
        public void CancelTweens(string id) { } // the stand-in has no tweens
    }

    public class RadialBase : MonoBehaviour
    {
        public ElementInfo m_elementInfo;
        public RectTransform m_elementContainer, m_cursor, m_highlighter;
        private RadialArray<RadialMenuElement> m_elements = new RadialArray<RadialMenuElement>(new List<RadialMenuElement>());
        private RadialMenuElement m_selected;
        private int m_selectedIndex;
        private bool m_selectedByInput, m_closeQueued;
        private float m_hoverTime;
        private float m_inputAngle;
        private Vector2 m_previousInput;
        private int m_closestPoint, m_previousClosestPoint;
        private float m_cursorTarget, m_previousCursorTarget;
        private UIAnimationManager m_animationManager = new UIAnimationManager();
        private string m_cursorID = "RadialCursor";

        public bool Active { get; private set; }
        public IRadialConfig CurrentConfig { get; private set; }
        public bool CanOpen { get; set; } = true;
        public bool IsRefresh { get; private set; }
        public int StartItemIndex { get; set; }
        public int StartOffset { get; set; }
        public int MaxElementsPerLayer { get; set; } = 8;
        public Func<Vector2> GetControllerDirection { get; set; }
        public Func<Vector2> GetMouseDirection { get; set; }
        public Func<bool> GetConfirm { get; set; }
        public Func<bool> GetClose { get; set; }
        public Func<bool> GetReleaseToUse { get; set; }
        public RadialArray<RadialMenuElement> GetElements() { return m_elements; }
        public RadialMenuElement GetSelected() { return m_selected; }

        private void LoadSettings()
        {
            GetControllerDirection = ZInput.GetJoyLeftStick;
            GetMouseDirection = () => Vector2.zero;
            GetConfirm = () => ZInput.GetButtonDown("JoyButtonA");
            GetClose = () => ZInput.GetButtonDown("JoyButtonB");
            GetReleaseToUse = () => ZInput.GetButtonUp("JoyRadial");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(IRadialConfig config, RadialMenuElement parent)
        {
            if (!CanOpen || config == null) return;
            LoadSettings();
            gameObject.SetActive(true);
            CurrentConfig = config;
            m_closeQueued = false;
            config.InitRadialConfig(this);
            if (CurrentConfig == config) Active = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            ClearElements();
            foreach (RadialMenuElement element in elements)
            {
                element.transform.SetParent(m_elementContainer, false);
                element.gameObject.SetActive(true);
            }
            m_elements = new RadialArray<RadialMenuElement>(elements);
            SetRadialLayout();
            SelectStartElement();
        }

        private int Slots { get { return Math.Max(MaxElementsPerLayer, m_elements.Count); } }

        // Element i stands at (i + StartOffset) steps clockwise from north.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetRadialLayout()
        {
            for (int index = 0; index < m_elements.Count; index++)
            {
                float angle = (index + StartOffset) * 360f / Slots * Mathf.Deg2Rad;
                RadialMenuElement element = m_elements.GetElement(index);
                element.LocalPosition = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * RadialData.SO.ElementsDistance;
                ((RectTransform)element.transform).anchoredPosition = element.LocalPosition;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectStartElement()
        {
            if (m_elements.Count == 0) return;
            int index = Mathf.Clamp(IsRefresh ? m_selectedIndex : StartItemIndex, 0, m_elements.Count - 1);
            m_closestPoint = m_previousClosestPoint = index;
            m_cursorTarget = m_previousCursorTarget = (index + StartOffset) * 360f / Slots;
            m_selectedByInput = IsRefresh && m_selectedByInput;
            UpdateSelectionIndex();
            UpdateSelection();
            UpdateCursorPosition(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!Active) return;
            if (m_closeQueued) { Close(false); return; }
            HandleInput();
            if (GetReleaseToUse != null && GetReleaseToUse())
            {
                bool group = m_selected is GroupElement, chosen = m_selectedByInput;
                if (chosen) TryInteract();
                if (!group || !chosen) QueuedClose();
                return;
            }
            if (GetConfirm != null && GetConfirm()) TryInteract();
            if (ZInput.GetButtonDown("JoyButtonX")) TryThrow();
            if (GetClose != null && GetClose()) QueuedClose();
        }

        // The stick's direction picks the closest element.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleInput()
        {
            Vector2 input = GetControllerDirection != null ? GetControllerDirection() : Vector2.zero;
            if (input.sqrMagnitude < 0.16f && GetMouseDirection != null) input = GetMouseDirection();
            m_previousInput = input;
            if (input.sqrMagnitude < 0.16f || m_elements.Count == 0) { m_hoverTime = 0f; return; }
            m_inputAngle = Mathf.Repeat(Mathf.Atan2(input.x, input.y) * Mathf.Rad2Deg, 360f);
            int point = Mathf.RoundToInt(m_inputAngle / (360f / Slots)) % Slots;
            int index = ((point - StartOffset) % Slots + Slots) % Slots;
            if (index >= m_elements.Count) return;
            m_closestPoint = index;
            m_cursorTarget = m_inputAngle;
            OnSelectedUpdate();
        }

        // The pointed element becomes selected after the hover time.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSelectedUpdate()
        {
            if (m_closestPoint != m_previousClosestPoint) { m_previousClosestPoint = m_closestPoint; m_hoverTime = 0f; }
            UpdateCursorPosition(false);
            if (m_selectedIndex == m_closestPoint) return;
            m_hoverTime += Time.deltaTime;
            if (m_hoverTime < RadialData.SO.HoverSelectSpeed) return;
            m_selectedByInput = true;
            UpdateSelectionIndex();
            UpdateSelection();
        }

        private void UpdateSelectionIndex() { m_selectedIndex = Mathf.Clamp(m_closestPoint, 0, Math.Max(0, m_elements.Count - 1)); }

        private void UpdateSelection()
        {
            if (m_selected) m_selected.Selected = false;
            m_selected = m_elements.Count == 0 ? null : m_elements.GetElement(m_selectedIndex);
            if (m_selected) m_selected.Selected = true;
            m_elementInfo.Set(m_selected);
        }

        private void UpdateCursorPosition(bool instant)
        {
            m_cursor.localRotation = Quaternion.Euler(0f, 0f, -m_cursorTarget);
            m_previousCursorTarget = m_cursorTarget;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryInteract()
        {
            if (!m_selected) return false;
            OnInteract();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnInteract()
        {
            RadialMenuElement selected = m_selected;
            if (selected is GroupElement group) { Open(group.m_config, group); return; }
            Player player = Player.m_localPlayer;
            if (selected is ItemElement item && item.m_data != null && player) player.UseItem(player.GetInventory(), item.m_data, false);
            if (selected.AdvancedCloseOnInteract != null && selected.AdvancedCloseOnInteract(this, m_elements)) QueuedClose();
            else Refresh();
        }

        private void Refresh()
        {
            IsRefresh = true;
            CurrentConfig.InitRadialConfig(this);
            IsRefresh = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryThrow()
        {
            Player player = Player.m_localPlayer;
            if (!(m_selected is ItemElement item) || item.m_data == null || !player) return false;
            player.DropItem(player.GetInventory(), item.m_data, item.m_data.m_stack);
            Refresh();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueuedClose() { m_closeQueued = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Close(bool instant)
        {
            ClearElements();
            Active = false;
            CurrentConfig = null;
            m_closeQueued = false;
            gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearElements()
        {
            for (int index = 0; index < m_elements.Count; index++)
                if (m_elements.GetElement(index)) Destroy(m_elements.GetElement(index).gameObject);
            m_elements = new RadialArray<RadialMenuElement>(new List<RadialMenuElement>());
            m_selected = null;
        }
    }
}
