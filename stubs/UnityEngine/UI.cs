// Stand-in for Unity's uGUI (UnityEngine.UI) and TextMeshPro (TMPro): the widgets' state and
// events, with only the members this project calls. Nothing is laid out or drawn here.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public UnityEvent onClick = new UnityEvent();
        public bool interactable = true;

        // A copied button does not share the prefab's listeners.
        internal override Component Clone()
        {
            var copy = (Button)base.Clone();
            copy.onClick = new UnityEvent();
            return copy;
        }
    }

    public class ScrollRect : Behaviour
    {
        public float verticalNormalizedPosition = 1f;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
    }

    public class TMP_InputField : Behaviour
    {
        public string text = "";
        public UnityEvent<string> onSubmit = new UnityEvent<string>();

        // Focus is not kept here.
        public void ActivateInputField() { }
        public void Select() { }
    }

    public class TMP_Dropdown : Behaviour
    {
        public class OptionData
        {
            public string text;
        }

        public List<OptionData> options = new List<OptionData>();
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();
        private int _value;

        // Setting a different index raises onValueChanged; the same index does not.
        public int value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                onValueChanged.Invoke(value);
            }
        }

        // Leaves value as it is.
        public void ClearOptions() => options.Clear();

        public void AddOptions(List<string> texts) => texts.ForEach(t => options.Add(new OptionData { text = t }));
    }
}
