/*
 * A multi-line variant of the text field that defaults to the "textarea" style and keeps the
 * inherited name, length limit and form-state handling.
 */
using UnityEngine;

[System.Serializable]
public class PrivoDorTextArea : PrivoDorTextField {

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorTextArea(string name) : base(name) {

    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorTextArea(string name, int maxLength) : base(name, maxLength) {

    }

    //override the default style to be the textarea style
    protected override string getDefaultStyle() {
        return "textarea";
    }

    /// <summary>
    /// The result is written straight back without comparing it to the old value, so the inherited
    /// change callback never fires. Trim removes newlines only at the ends, not between lines.
    /// </summary>
    protected override void renderWidget(Rect rect) {
        if (this.maxLength > 0) {
            this.val = GUI.TextArea(rect, this.val, this.maxLength, this.style).Trim(new char[] { '\n' });
        }
        else {
            this.val = GUI.TextArea(rect, this.val, this.style).Trim(new char[] { '\n' });
        }
    }
}
