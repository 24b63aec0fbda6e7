using System;
using UnityEngine;

/// <summary>
/// Base of every layout control. Holds the shared settings (name and form for FormStateManager,
/// label and style, size, alignment, click callback) behind chainable setters. render measures
/// (draw=false) or draws (draw=true) the control and returns its bounds relative to the rect it was
/// given.
/// </summary>
[System.Serializable]
public class PrivoDorControl
{
    /// <summary>
    /// Key of the control's value in its form. Widgets compare it with "", so it starts as "".
    /// </summary>
    protected string name = "";
    /// <summary>
    /// Set on layouts only. render pushes it, the layout's renderControl pops it again.
    /// </summary>
    protected string form;
    protected string label = "";
    /// <summary>
    /// Resolved once by initStyles from styleName or getDefaultStyle, unless given directly.
    /// </summary>
    protected GUIStyle style;
    protected string styleName;
    protected bool debug = false;
    protected UIControlAlignment align = UIControlAlignment.Left;

    /* Click handling */
    /// <summary>
    /// Passed back as the first argument of onClick.
    /// </summary>
    protected object clickData;
    /// <summary>
    /// Called as onClick(clickData, value). The setOnClick overloads wrap typed callbacks into it.
    /// </summary>
    protected Func<object, object, object> onClick;
    protected Type[] clickArgs;

    /* Size settings, read by getBounds */
    protected SizingMode widthMode = SizingMode.Style;
    protected SizingMode heightMode = SizingMode.Style;
    protected float width;
    protected float height;
    protected float widthPercent;
    /// <summary>
    /// Zero means no limit, for both minWidth and maxWidth.
    /// </summary>
    protected float minWidth;
    protected float maxWidth;
    protected bool wordWrap;

    /* Drawing settings */
    protected float alpha = 1.0f;
    protected Vector2 offset = new Vector2(0, 0);
    protected bool hideOnOverflow = false;
    protected bool defaultFocus = false;
    protected bool cached = false;
    /// <summary>
    /// How long, in seconds of fixed time, a layout keeps its measured bounds. Zero measures on
    /// every render.
    /// </summary>
    protected float rectCacheMaxDuration = 1.0f;
    protected bool formStateRestored = false;

    /* Constructors */
    public PrivoDorControl() {}
    public PrivoDorControl(string label) {
        this.label = label;
    }
    public PrivoDorControl(string label, GUIStyle style) {
        this.label = label;
        this.style = style;
    }
    public PrivoDorControl(string label, string style) {
        this.label = label;
        this.styleName = style;
    }

    /* Accessors */
    public virtual PrivoDorControl setName(string n) {
        name = n;
        return this;
    }

    public virtual string getName() {
        return name;
    }

    public virtual string getForm() {
        return form;
    }

    public virtual bool getDebug() {
        return debug;
    }

    public virtual PrivoDorControl setAlignment(UIControlAlignment a) {
        align = a;
        return this;
    }

    public virtual UIControlAlignment getAlignment() {
        return align;
    }

    /// <summary>
    /// A fixed width, not counting the style's margins.
    /// </summary>
    public virtual PrivoDorControl setWidth(float f) {
        widthMode = SizingMode.Fixed;
        width = f;
        return this;
    }

    /// <summary>
    /// A share of the width of the rect the control is given, margins included.
    /// </summary>
    /// <param name="f">The share as a fraction, e.g. 0.5 for half</param>
    public virtual PrivoDorControl setWidthByPercent(float f) {
        widthMode = SizingMode.Percent;
        widthPercent = f;
        return this;
    }

    public virtual PrivoDorControl setWidthFromContent() {
        widthMode = SizingMode.Content;
        return this;
    }

    /// <summary>
    /// Takes all the width left in the rect, even when the style has a fixed width.
    /// </summary>
    public virtual PrivoDorControl expandWidth() {
        widthMode = SizingMode.Expand;
        return this;
    }

    public virtual PrivoDorControl setMinWidth(float f) {
        minWidth = f;
        return this;
    }

    public virtual PrivoDorControl setMaxWidth(float f) {
        maxWidth = f;
        return this;
    }

    public virtual PrivoDorControl setHeight(float f) {
        heightMode = SizingMode.Fixed;
        height = f;
        return this;
    }

    public virtual PrivoDorControl setHeightFromContent() {
        heightMode = SizingMode.Content;
        return this;
    }

    /// <summary>
    /// Only turning wrapping on changes the style (initStyles copies it); false leaves the skin's
    /// setting.
    /// </summary>
    public virtual PrivoDorControl setWordWrap(bool b) {
        wordWrap = b;
        return this;
    }

    /// <summary>
    /// Multiplies GUI.color's alpha while the control draws.
    /// </summary>
    public virtual PrivoDorControl setAlpha(float a) {
        alpha = a;
        return this;
    }

    /// <summary>
    /// Moves where the control is drawn. The space it takes in its layout stays where it was.
    /// </summary>
    public virtual PrivoDorControl setOffset(Vector2 o) {
        offset = o;
        return this;
    }

    public virtual PrivoDorControl setHideOnOverflow(bool b) {
        hideOnOverflow = b;
        return this;
    }

    public virtual PrivoDorControl setDefaultFocus(bool b) {
        defaultFocus = b;
        return this;
    }

    public virtual PrivoDorControl setIsCached(bool b) {
        cached = b;
        return this;
    }

    public virtual bool isCached() {
        return cached;
    }

    public virtual PrivoDorControl setRectCacheMaxDuration(float f) {
        rectCacheMaxDuration = f;
        return this;
    }

    /* Callbacks */
    public virtual PrivoDorControl setOnClick(Action f) {
        clickArgs = f.Method.GetGenericArguments();
        onClick = (o, o2) => { f(); return null; };
        return this;
    }

    public virtual PrivoDorControl setOnClick(Action f, object data) {
        clickData = data;
        return setOnClick(f);
    }

    /// <summary>
    /// f gets data back, cast to T, on each click.
    /// </summary>
    public virtual PrivoDorControl setOnClick<T>(Action<T> f, object data) {
        clickArgs = f.Method.GetGenericArguments();
        clickData = data;
        onClick = (o, o2) => { f((T)o); return null; };
        return this;
    }

    /// <summary>
    /// f gets data back, cast to T, on each click. Its bool becomes the click result.
    /// </summary>
    public virtual PrivoDorControl setOnClick<T>(Func<T, bool> f, object data) {
        clickArgs = f.Method.GetGenericArguments();
        clickData = data;
        onClick = (o, o2) => f((T)o);
        return this;
    }

    /// <summary>
    /// The generic overload above can't take a lambda whose parameter has no type, as T can't be
    /// inferred from it. This one lets such a lambda get string data.
    /// </summary>
    public virtual PrivoDorControl setOnClick(Func<string, bool> f, object data) {
        return setOnClick<string>(f, data);
    }

    /// <summary>
    /// f gets clickData and the control's new value as a string; a text field calls it with its
    /// new text.
    /// </summary>
    public virtual PrivoDorControl setOnChange(Action<object, string> f) {
        clickArgs = f.Method.GetGenericArguments();
        onClick = (o, o2) => { f(o, (string)o2); return null; };
        return this;
    }

    /* Form state */

    /// <summary>
    /// Restore state from FormStateManager - called by render before the control is first drawn,
    /// with the control's form (if any) current.
    /// </summary>
    public virtual void restoreFormState() {
    }

    /// <summary>
    /// Saves the current form state - should be called after the user is done rendering the control.
    /// </summary>
    public virtual void saveFormState() {
    }

    /* Rendering methods */

    /// <summary>
    /// Without a style name, getDefaultStyle gives the name. No name at all leaves style null, which
    /// only controls that draw no style of their own can use.
    /// </summary>
    protected virtual void initStyles() {
        if (style == null) {
            string s = String.IsNullOrEmpty(styleName) ? getDefaultStyle() : styleName;
            if (!String.IsNullOrEmpty(s)) {
                style = GUI.skin.GetStyle(s);
            }
        }
        // The skin's style is shared, so wrapping is turned on in a copy.
        if (style != null && wordWrap && !style.wordWrap) {
            style = new GUIStyle(style);
            style.wordWrap = true;
        }
    }

    protected virtual string getDefaultStyle() {
        return null;
    }

    protected virtual Rect renderControl(Rect rect, bool draw) {
        return new Rect(0, 0, 0, 0);
    }

    public virtual Rect render(Rect rect) {
        return render(rect, true);
    }

    /// <summary>
    /// Measures (draw=false) or draws the control inside rect and returns its bounds relative to
    /// rect.
    /// </summary>
    public virtual Rect render(Rect rect, bool draw) {
        // A layout pops its form at the end of renderControl, so its children render inside it.
        if (!String.IsNullOrEmpty(form)) {
            FormStateManager.pushForm(form);
        }
        // Restored only once: afterwards the control keeps its own state, which matters for
        // layouts held in the layout cache, whose state is saved only when the cache entry
        // expires.
        if (!formStateRestored) {
            restoreFormState();
            formStateRestored = true;
        }
        initStyles();

        Color prevColor = GUI.color;
        if (draw && alpha < 1.0f) {
            GUI.color = new Color(prevColor.r, prevColor.g, prevColor.b, prevColor.a * alpha);
        }
        // The bounds come back relative to the moved rect, so the offset changes only where the
        // control is drawn.
        Rect boundingRect = renderControl(new Rect(rect.xMin + offset.x, rect.yMin + offset.y, rect.width, rect.height), draw);
        if (draw && alpha < 1.0f) {
            GUI.color = prevColor;
        }
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorControl::render: rect=" + rect + ", draw=" + draw + ", boundingRect=" + boundingRect);
        return boundingRect;
    }

    /// <summary>
    /// Returns the control's rect, in rect's coordinates, from its size settings. The style's
    /// margins lie around it, inside rect. Alignment applies only while drawing: measuring places
    /// every control at the top left.
    /// </summary>
    public virtual Rect getBounds(Rect rect, bool draw) {
        float marginLeft = 0, marginRight = 0, marginTop = 0, marginBottom = 0;
        if (style != null) {
            marginLeft = style.margin.left;
            marginRight = style.margin.right;
            marginTop = style.margin.top;
            marginBottom = style.margin.bottom;
        }
        // The width left for the control once its margins are taken off.
        float available = Mathf.Max(0, rect.width - marginLeft - marginRight);
        GUIContent content = new GUIContent(label);

        float w;
        if (widthMode == SizingMode.Fixed) {
            w = width;
        } else if (widthMode == SizingMode.Percent) {
            w = Mathf.Max(0, rect.width * widthPercent - marginLeft - marginRight);
        } else if (widthMode == SizingMode.Content) {
            w = (style != null) ? style.CalcSize(content).x : 0;
            // Wrapped text fits any width, so it takes no more than what is left.
            if (style != null && style.wordWrap) {
                w = Mathf.Min(w, available);
            }
        } else if (widthMode == SizingMode.Expand) {
            w = available;
        } else {
            // Read from the style as the engine's own layout reads it: its fixed width, else all
            // the width left if it stretches, else the content's width (wrapped text no wider
            // than what is left).
            if (style != null && style.fixedWidth > 0) {
                w = style.fixedWidth;
            } else if (style != null && !style.stretchWidth) {
                w = style.CalcSize(content).x;
                if (style.wordWrap) {
                    w = Mathf.Min(w, available);
                }
            } else {
                w = available;
            }
        }
        if (minWidth > 0) {
            w = Mathf.Max(w, minWidth);
        }
        if (maxWidth > 0) {
            w = Mathf.Min(w, maxWidth);
        }

        float h;
        if (heightMode == SizingMode.Fixed) {
            h = height;
        } else if (style == null) {
            h = 0;
        } else if (heightMode == SizingMode.Content || style.fixedHeight <= 0) {
            // The height of the label at this width, wrapped when the style wraps.
            h = style.CalcHeight(content, w);
        } else {
            h = style.fixedHeight;
        }

        float x = rect.xMin + marginLeft;
        float y = rect.yMin + marginTop;
        if (draw) {
            // These match where a layout puts aligned children, since the widget is drawn before
            // its layout moves on. Example: rect x 0 width 400, w 100 and no margins give x 150
            // centred and 300 on the right.
            if (align == UIControlAlignment.Center) {
                x = rect.xMin + (rect.width - (w + marginLeft + marginRight)) / 2 + marginLeft;
            } else if (align == UIControlAlignment.Right) {
                x = rect.xMax - marginRight - w;
            } else if (align == UIControlAlignment.Bottom) {
                y = rect.yMax - marginBottom - h;
            }
        }
        if (PrivoDor.uiDebugEnabled && debug) Debug.Log("PrivoDorControl::getBounds: rect=" + rect + ", draw=" + draw + ", w=" + w + ", h=" + h + ", align=" + align);
        return new Rect(x, y, w, h);
    }
}
