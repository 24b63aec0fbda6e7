/*
 * Defines leaf GUI controls drawn with Unity's immediate-mode GUI. A widget base measures itself
 * through getBounds, draws through an overridable renderWidget, and reports its size plus style
 * margins relative to the rect it was given, which is what layouts expect. The box and label draw
 * their text with their style. The button adds disabled drawing, a Return-key default action, and
 * click handling that ignores clicks while the registered scroll tracker reports scrolling.
 */
using UnityEngine;

[System.Serializable]
public class PrivoDorWidget : PrivoDorControl
{
    protected bool isDisabled;
    protected bool isDefaultAction;
    
    /* Constructors */
    public PrivoDorWidget() {}
    public PrivoDorWidget(string label):base(label) {}
    public PrivoDorWidget(string label, GUIStyle style):base(label, style) {}
    public PrivoDorWidget(string label, string style):base(label, style) {}

    /* Properties */
    public virtual PrivoDorWidget setIsDisabled(bool b) {
        isDisabled = b;
        return this;
    }

    public virtual PrivoDorWidget setIsDefaultAction(bool b) {
        isDefaultAction = b;
        return this;
    }
    
    /* Rendering methods */
    protected virtual void renderWidget(Rect rect) {
    }
    
    /// <summary>
    /// With draw true it names and renders the widget and may give it default focus; with draw
    /// false it only measures. The result adds the style margins and is relative to rect: ctrlRect
    /// (110,25,80,20), margins left 4, top 2, horizontal 8 and vertical 4, with rect at (100,20),
    /// give (6,3,88,24).
    /// </summary>
    protected override Rect renderControl(Rect rect, bool draw)
    {
        Rect ctrlRect = new Rect();
        Rect boundingRect;
        if (PrivoDor.uiDebugEnabled && debug) {
            Debug.Log("PrivoDorWidget::renderControl: calling getBounds for name=" + name + ", rect=" + rect + ", draw=" + draw);
        }
        if (draw) {
            ctrlRect = getBounds(rect, true);
           // Naming the next control lets GUI.FocusControl find it below.
           if (name != "") GUI.SetNextControlName(name);
            // With hideOnOverflow set, a widget that extends past rect on any side is not
            // rendered, but its size is still returned.
            if (!hideOnOverflow || !((ctrlRect.xMin < rect.xMin) || (ctrlRect.xMax > rect.xMax) || (ctrlRect.yMin < rect.yMin) || (ctrlRect.yMax > rect.yMax))) {
            renderWidget(ctrlRect);
            }

            // Default focus is applied once, because clearing LayoutManager.applyDefaultFocus
            // stops later widgets from taking it.
            if (LayoutManager.applyDefaultFocus && name != "" && defaultFocus) {
                GUI.FocusControl(name);
                LayoutManager.applyDefaultFocus = false;
            }
        } else {
            ctrlRect = getBounds(rect, false);
        }
        if (PrivoDor.uiDebugEnabled && debug) {
            Debug.Log("PrivoDorWidget::renderControl: getBounds returned ctrlRect=" + ctrlRect);
        }

        boundingRect =  new Rect(
            ctrlRect.xMin - style.margin.left - rect.xMin, 
            ctrlRect.yMin - style.margin.top - rect.yMin,
            ctrlRect.width + style.margin.horizontal, 
            ctrlRect.height + style.margin.vertical
        );

        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorWidget::renderControl: returning boundingRect=" + boundingRect);
        return boundingRect;
    }
}

[System.Serializable]
public class PrivoDorBox : PrivoDorWidget
{
    public PrivoDorBox(string label) : base(label) {}
    public PrivoDorBox(string label, string style) : base(label, style) {}

    protected override string getDefaultStyle() {
        return "box";
    }
    
    protected override void renderWidget(Rect rect) {
        GUI.Box(rect, label, style);
    }
}

[System.Serializable]
public class PrivoDorLabel : PrivoDorWidget
{
    /* Constructors */
    public PrivoDorLabel(string label) : base(label) {}
    public PrivoDorLabel(string label, string style) : base(label, style) {}

    /* Rendering methods */
    protected override string getDefaultStyle() {
        return "label";
    }

    protected override void renderWidget(Rect rect) {
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorLabel::renderWidget: rect=" + rect + ", label=" + label);
        GUI.Label(rect, label, style);
    }
}

[System.Serializable]
public class PrivoDorButton : PrivoDorWidget
{
    public PrivoDorButton(string label) : base(label) {}
    public PrivoDorButton(string label, GUIStyle style) : base(label, style) {}
    public PrivoDorButton(string label, string style) : base(label, style) {}
    public PrivoDorButton(string label, GUIStyle style, System.Action onClick) : base(label, style) {
        if (onClick != null) {
            clickArgs = onClick.Method.GetGenericArguments();
            // The Action is wrapped into the two-argument onClick form and returns null; the
            // Func<bool> overload below returns its bool instead.
            this.onClick = (o, o2) => { onClick(); return null; };
        }
    }
    public PrivoDorButton(string label, string style, System.Action onClick) : base(label, style) {
        if (onClick != null) {
            clickArgs = onClick.Method.GetGenericArguments();
            this.onClick = (o, o2) => { onClick(); return null; };
        }
    }
    public PrivoDorButton(string label, string style, System.Func<bool> onClick) : base(label, style) {
        if (onClick != null) {
            clickArgs = onClick.Method.GetGenericArguments();
            this.onClick = (o, o2) => onClick();
        }
    }

    /* Accessors */
    protected override string getDefaultStyle() {
        return "button";
    }

    protected override void renderWidget(Rect rect) {
        GUI.Label(rect, label, style);

        // Disabled buttons are drawn on Repaint with every state flag false and never call
        // GUI.Button, so they show no hover or pressed look and take no clicks.
        if (isDisabled) {
            if (Event.current.type.Equals(EventType.Repaint)) {
                style.Draw(rect, label, false, false, false, false);
            }            
        } else {
            // If this is a tabbed dialog, intercept the enter key if it's the default action
            if (isDefaultAction) {
                Event evt = Event.current;
                // The Return key runs the default action without checking whether a scroll is in
                // progress, once per press: on its key-down.
                if (evt.type == EventType.KeyDown && evt.keyCode == KeyCode.Return) {
                    if (onClick != null) {
                        onClick(clickData, null);
                    }
                }
            }

            // A click is dropped while the LayoutManager tracker reports scrolling; with no
            // tracker, clicks always count.
            ScrollTracker st = LayoutManager.getScrollTracker();
            bool scrolling = st != null ? st.IsScrolling() : false;
            if (GUI.Button(rect, label, style)) {
                // Ignore a button click if it happens while we are in the middle of scrolling the page, assume it was unintentional
                if (!scrolling) {
                    if (onClick != null) {
                        onClick(clickData, null);
                    }
                    // Marks the event used only for accepted clicks, so controls handled later in
                    // this event skip it.
                    Event.current.Use();
                }
            }
        }
    }
}
