// Stand-in for the Unity engine's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro):
// buttons with click events, images, texts and input fields, each holding its values; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        // Listeners added at run time are not saved, so a copied object starts without them.
        [NonSerialized] private List<UnityAction> _calls;
        public void AddListener(UnityAction call) => (_calls ??= new List<UnityAction>()).Add(call);
        public void Invoke() { if (_calls != null) foreach (UnityAction c in _calls.ToArray()) c(); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = new Color(1, 1, 1, 1);
        public bool raycastTarget = true;
    }

    public class Text : Graphic
    {
        public string text;
    }

    public class Image : Graphic { }

    public struct ColorBlock
    {
        public Color highlightedColor, pressedColor;
    }

    public class Button : MonoBehaviour
    {
        public ColorBlock colors;
        public Events.UnityEvent onClick = new Events.UnityEvent();
    }

    public class InputField : MonoBehaviour
    {
        public Graphic placeholder;
        public string text = "";
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }
    public enum FontStyles { Normal, Bold }
    public enum TextAlignmentOptions { Left, Center }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public UnityEngine.UI.Graphic placeholder;
        public TMP_Text textComponent;
        public string text = "";
    }
}
