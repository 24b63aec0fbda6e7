using UnityEngine;

[System.Serializable]
public class PrivoDorHorizontalSlider : PrivoDorWidget {

    //---------------------------------------------------------------------------
    protected float val;
    protected float min;
    protected float max;
    protected string thumbStyleName = null;
    protected GUIStyle thumbStyle = null;

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorHorizontalSlider(string name) {
        // The range defaults to 0..1 when none is given.
        this.max = 1.0f;
        this.name = name;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorHorizontalSlider(string name, float min, float max) {
        this.name = name;
        this.min = min;
        this.max = max;
    }

    /// <summary>
    /// Sets the styles for the slider 
    /// </summary>
    /// <param name="style">background skin</param>
    /// <param name="thumbStyle">thumb on slider skin</param>
    public virtual void setStyle(GUIStyle style, GUIStyle thumbStyle) {
        this.style = style;
        this.thumbStyle = thumbStyle;
    }

    /// <summary>
    /// Let you specify the style of the widget via a style name rather than a
    /// GUIStyle object.
    /// </summary>

    public virtual void setStyle(string styleName, string thumbStyleName) {
        // The resolved GUIStyle is cleared only when the name changes, so initStyles looks it up
        // again. Passing the same name keeps the resolved style.
        if (this.styleName != styleName) {
            this.styleName = styleName;
            this.style = null;
        }
        if (this.thumbStyleName != thumbStyleName) {
            this.thumbStyleName = thumbStyleName;
            this.thumbStyle = null;
        }
    }

    //---------------------------------------------------------------------------
    public virtual float getValue() {
        return val;
    }

    public virtual void setValue(float f) {
        val = f;
    }

    /// <summary>
    /// Sets the minimum and maximum values of the slider
    /// </summary>
    /// <param name="min">minimum</param>
    /// <param name="max">maximum</param>
    public virtual PrivoDorWidget setMinMax(float min, float max) {
        this.min = min;
        this.max = max;
        return this;
    }

    /// <summary>
    /// The default name is used only when neither a style object nor a name was given. It is set
    /// before base.initStyles so that call sees it.
    /// </summary>
    protected override void initStyles() {
        if (this.style == null && string.IsNullOrEmpty(this.styleName)) {
            this.styleName = "horizontalslider";
        }
        base.initStyles();
        //style thumb
        if (this.thumbStyle == null && string.IsNullOrEmpty(this.thumbStyleName)) {
            this.thumbStyleName = "horizontalsliderthumb";
        }
        // Looked up once from the current GUI.skin and kept until setStyle changes the thumb name.
        if (this.thumbStyle == null && !string.IsNullOrEmpty(this.thumbStyleName)) {
            this.thumbStyle = GUI.skin.GetStyle(this.thumbStyleName);
        }
    }

    /// <summary>
    /// Your special render function, you may call the base function first if you want (not necessary though). WIth this
    /// function you render however you like, feel free to create you own custom functions to assist with this.
    /// PrivoDor will process the result of your function and pass the returned valued to onResize function.
    /// </summary>
    /// <param name="rect">The rect passed to the render call for this widget</param>
    
    protected override void renderWidget(Rect rect) {
        // The slider is drawn every frame, but its result is dropped while scrolling so a scroll
        // drag doesn't move the thumb.
        float f = GUI.HorizontalSlider(rect, val, min, max, style, thumbStyle);
        var tracker = LayoutManager.getScrollTracker();
        var scrolling = tracker != null ? tracker.IsScrolling() : false;
        if(!scrolling) {
            //Kind of hack b/c scrolling with sliders is wonky 
            val = f;
        }
    }

    /// <summary>
    /// There is no keyExists check here, unlike the text field, so the value is always overwritten
    /// from form state.
    /// </summary>
    public override void restoreFormState() {
        if (!string.IsNullOrEmpty(this.name)) {
            this.val = FormStateManager.getFormValueAsFloat(this.name);
        }
    }

    /// <summary>
    /// The push and pop share one condition, so the value is stored under this widget's form.
    /// </summary>
    public override void saveFormState() {
        if (!string.IsNullOrEmpty(this.form)) {
            FormStateManager.pushForm(this.form);
        }
        if (!string.IsNullOrEmpty(this.name)) {
            FormStateManager.setFormValue(this.name, this.val);
        }
        if (!string.IsNullOrEmpty(this.form)) {
            FormStateManager.popForm();
        }
    }
}
