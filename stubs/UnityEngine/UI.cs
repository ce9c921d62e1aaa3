// Stand-in for Unity's UGUI, EventSystems and TextMeshPro: state only, nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();

        public void AddListener(Action call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (Action call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        /// <summary>
        /// A plain field with no clamp; Unity's fillAmount setter clamps the value to 0..1.
        /// </summary>
        public float fillAmount = 1f;
        public bool maskable = true;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Navigation navigation;
        public ColorBlock colors;

        /// <summary>Interactable, and no CanvasGroup above it says otherwise, as in Unity.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.gameObject.GetComponent<CanvasGroup>();
                if (group != null && !group.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();

        internal override void OnCloned()
        {
            base.OnCloned();
            onClick = new UnityEvent();
        }
    }

    public class RectMask2D : MonoBehaviour { }
    public class VerticalLayoutGroup : MonoBehaviour { }
    public class HorizontalLayoutGroup : MonoBehaviour { }
    public class GridLayoutGroup : MonoBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here; Unity recalculates the layout groups under layoutRoot at once,
        /// setting the sizes and positions of their child RectTransforms.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public class StandaloneInputModule : MonoBehaviour
    {
        /// <summary>Submit (Return, keypad Enter, Space) clicks the selected Button, as Unity's module does.</summary>
        private void Update()
        {
            EventSystem system = GetComponent<EventSystem>();
            if (system == null || system != EventSystem.current || system.currentSelectedGameObject == null) return;
            if (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter) && !Input.GetKeyDown(KeyCode.Space)) return;
            UI.Button button = system.currentSelectedGameObject.GetComponent<UI.Button>();
            if (button != null && button.IsInteractable()) button.onClick.Invoke();
        }
    }

    public class EventSystem : MonoBehaviour
    {
        private static EventSystem currentSystem;

        public static EventSystem current => currentSystem;
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake()
        {
            if (currentSystem == null) currentSystem = this;
        }

        /// <summary>
        /// The old and new objects get no OnDeselect or OnSelect call, as they would from Unity's
        /// EventSystem; only EngineHost is told of the change.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            currentSelectedGameObject = selected;
            EngineHost.OnSelectionChanged(selected);
        }

        /// <summary>Nothing is drawn, so no ray hits anything.</summary>
        public void RaycastAll(PointerEventData eventDataPointer, List<RaycastResult> raycastResults) => raycastResults.Clear();
    }
}

namespace TMPro
{
    using UnityEngine;

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { Left, Center }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        private string shownText = "";

        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public Material fontMaterial = new Material();

        public string text
        {
            get => shownText;
            set
            {
                if (shownText == value) return;
                shownText = value;
                if (!gameObject.isAsset) EngineHost.OnTextChanged(this, value);
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
