/*
 * A vertical form of the horizontal slider that reuses its value, range and form-state handling
 * and changes only the default styles and the GUI call.
 */
using UnityEngine;

[System.Serializable]
public class PrivoDorVerticalSlider : PrivoDorHorizontalSlider {

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorVerticalSlider(string name) : base(name) {

    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorVerticalSlider(string name, float min, float max) : base(name, min, max) {

    }

    /// <summary>
    /// Setting styleName before the base call keeps the base initStyles from applying its
    /// horizontal default, because it only fills in an empty name.
    /// </summary>
    protected override void initStyles() {
        if (this.style == null && string.IsNullOrEmpty(this.styleName)) {
            this.styleName = "verticalslider";
        }
        base.initStyles();
        //style thumb
        if (this.thumbStyle == null && string.IsNullOrEmpty(this.thumbStyleName)) {
            this.thumbStyleName = "verticalsliderthumb";
        }
        if (this.thumbStyle == null && !string.IsNullOrEmpty(this.thumbStyleName)) {
            this.thumbStyle = GUI.skin.GetStyle(this.thumbStyleName);
        }
    }

    /// <summary>
    /// While the scroll tracker reports scrolling, the slider's output is discarded, so the stored
    /// value stays where it was.
    /// </summary>
    protected override void renderWidget(Rect rect) {
        float f = GUI.VerticalSlider(rect, val, min, max, style, thumbStyle);
        var tracker = LayoutManager.getScrollTracker();
        var scrolling = tracker != null ? tracker.IsScrolling() : false;
        if(!scrolling) {
            //Kind of hack b/c scrolling with sliders is wonky 
            val = f;
        }
    }
}
