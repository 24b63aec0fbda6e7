using UnityEngine;

[System.Serializable]
public class PrivoDorRepeatButton : PrivoDorButton {
    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorRepeatButton(string label, GUIStyle style, System.Action onClick) : base(label, style, onClick) {

    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorRepeatButton(string label, string style, System.Action onClick) : base(label, style, onClick) {

    }

    protected override void renderWidget(Rect rect) {
        // As the default action, Return fires onClick even when the button isn't pressed, once
        // per press: on its key-down, which is then used.
        if(isDefaultAction) {
            Event e = Event.current;
            if(e.type == EventType.KeyDown && e.keyCode == KeyCode.Return && onClick != null) {
                onClick(clickData, null);
                e.Use();
            }
        }
        var tracker  = LayoutManager.getScrollTracker();
        var scrolling = tracker != null ? tracker.IsScrolling() : false;
        // GUI.RepeatButton reports true on every frame the button is held. Presses are ignored
        // while the scroll tracker says a scroll is in progress, so dragging a scroll view over
        // the button doesn't fire it.
        if(GUI.RepeatButton(rect, label, style) && !scrolling) {
            if (onClick != null) {
                onClick(clickData, null);
            }
            Event.current.Use();    // This forces all other gui items to exit the renderWidget function (fix for disappearing text)
        }
    }
}
