// Stand-in for the engine's UI (UnityEngine, UnityEngine.UI): labels and buttons as plain data;
// a click is a call to Button.onClick.Invoke.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// UI state is kept in plain fields, and UnityEvent.Invoke runs a snapshot of its listeners in
    /// the order they were added.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public class Font : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction action) => _listeners.Add(action);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public bool interactable = true;
    }
}
