// Stand-in for Unity's UI package (UnityEngine.UI) and URP's PixelPerfectCamera: components that hold
// their values; there is no layout to compute and nothing is drawn. A Button or Toggle is clicked
// through the player-input stand-in, as Unity's event system would.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;

        /// <summary>
        /// As Unity's event system: active, enabled, interactable, and no CanvasGroup above it
        /// turning input off.
        /// </summary>
        internal bool CanBeClicked()
        {
            return isActiveAndEnabled && interactable
                && GetComponentsInParents<CanvasGroup>().All(g => g.interactable && g.blocksRaycasts);
        }

        IEnumerable<T> GetComponentsInParents<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                foreach (var component in t.GetComponents<T>())
                {
                    yield return component;
                }
            }
        }

        internal virtual void Click()
        {
        }

        public void Select()
        {
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        internal override void Click() => onClick.Invoke();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] bool _isOn;

        /// <summary>
        /// A plain field in this stub: assigning it does not register the toggle with the group as
        /// Unity's Toggle.group setter does, so only toggles passed to RegisterToggle are turned
        /// off by NotifyToggleOn.
        /// </summary>
        public ToggleGroup group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value)
                {
                    return;
                }
                _isOn = value;
                if (value && group != null)
                {
                    group.NotifyToggleOn(this);
                }
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// In this stub the value is set without telling the group, while Unity's version still
        /// lets the group turn the other toggles off.
        /// </summary>
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;

        /// <summary>
        /// A toggle in a group stays on when clicked again.
        /// </summary>
        internal override void Click() => isOn = group != null || !isOn;
    }

    public class ToggleGroup : MonoBehaviour
    {
        readonly List<Toggle> _toggles = new List<Toggle>();

        public void RegisterToggle(Toggle toggle)
        {
            if (!_toggles.Contains(toggle))
            {
                _toggles.Add(toggle);
            }
        }

        internal void NotifyToggleOn(Toggle toggle)
        {
            foreach (var other in _toggles.Where(t => t != toggle && t.isOn).ToList())
            {
                other.isOn = false;
            }
        }
    }

    public class Image : MonoBehaviour
    {
        public enum Type
        {
            Simple,
            Sliced,
        }

        public Sprite sprite;
        public Color color = Color.white;
        public Type type;
    }

    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight;
    }

    public class LayoutGroup : MonoBehaviour
    {
        public void CalculateLayoutInputVertical()
        {
        }

        public void CalculateLayoutInputHorizontal()
        {
        }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public void SetLayoutVertical()
        {
        }

        public void SetLayoutHorizontal()
        {
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing in this stub, while Unity recomputes the layout under the root at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}

namespace UnityEngine.Experimental.Rendering.Universal
{
    public class PixelPerfectCamera : MonoBehaviour
    {
        public int assetsPPU = 100;
    }
}
