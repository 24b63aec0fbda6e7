using UnityEngine;

[System.Serializable]
public class PrivoDorTextField : PrivoDorWidget {

    //---------------------------------------------------------------------------
    protected int maxLength;
    /// <summary>
    /// Starts as "" so the first GUI.TextField call gets a string.
    /// </summary>
    protected string val = "";
    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorTextField(string name) {
        this.name = name;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorTextField(string name, int maxLength) {
        this.name = name;
        this.maxLength = maxLength;
    }

    /// <summary>
    /// Controls the maximum length of the text allowed in the textfield
    /// </summary>
    /// <param name="l">The maximum number of charcters</param>
    /// <returns>this object, chainable</returns>
    public virtual PrivoDorTextField setMaxLength(int l) {
        this.maxLength = l;
        return this;
    }

    /// <summary>
    /// Retrieve the text currently in the textfield
    /// </summary>
    /// <returns>the text if any</returns>
    public virtual string getText() {
        return this.val;
    }

    /// <summary>
    /// Set the text to be displayed 
    /// </summary>
    /// <param name="s">the text</param>
    public virtual PrivoDorTextField setText(string s) {
        this.val = s;
        return this;
    }

    //---------------------------------------------------------------------------
    //override the default style to be the textfield style
    protected override string getDefaultStyle() {
        return "textfield";
    }

    /// <summary>
    /// Your special render function, you may call the base function first if you want (not necessary though). WIth this
    /// function you render however you like, feel free to create you own custom functions to assist with this.
    /// PrivoDor will process the result of your function and pass the returned valued to onResize function.
    /// </summary>
    /// <param name="rect">The rect passed to the render call for this widget</param>
    
    protected override void renderWidget(Rect rect) {
        string value = null;
        // A maxLength of zero or less means no limit.
        if (this.maxLength > 0) {
            // Only leading and trailing '\n' are removed; newlines inside the text stay.
            value = GUI.TextField(rect, this.val, this.maxLength, this.style).Trim(new char[] { '\n' });
        }
        else {
            value = GUI.TextField(rect, this.val, this.style).Trim(new char[] { '\n' });
        }
        // Compared after trimming. onClick gets the new text as its second argument and fires only
        // when the text actually changed.
        if (value != this.val) {
            this.val = value;
            if (this.onClick != null) {
                this.onClick(this.clickData, this.val);
            }
        }
    }

    public override void restoreFormState() {
        // The keyExists check keeps text set through setText until a value has been saved.
        if (!string.IsNullOrEmpty(this.name) && FormStateManager.keyExists(this.name)) {
            this.val = FormStateManager.getFormValueAsString(this.name);
        }
    }

    public override void saveFormState() {
        // The push and pop share one condition, so the value is stored under this widget's form.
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
