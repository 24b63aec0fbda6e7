using UnityEngine;
using System.Collections;

[System.Serializable]
public class PrivoDorToggle : PrivoDorWidget {

    //---------------------------------------------------------------------------
    protected bool _value;
    /// <summary>
    /// Wraps whichever setOnGetValue overload was used last. renderWidget always passes null as the
    /// third argument.
    /// </summary>
    protected System.Func<bool, object, object, object> getValueFn = null;
    protected object getValueData = null;

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorToggle(string label) : base(label) {

    }
    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorToggle(string label, string style) : base(label, style) {

    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorToggle(string label, string style, bool _value) : base(label, style) {
        this._value = _value;
    }

    //override the default style to be the toggle button style
    protected override string getDefaultStyle() {
        return "toggle";
    }

    /// <summary>
    /// Unboxes, so o must be a boxed bool or this throws InvalidCastException.
    /// </summary>
    public virtual void setValue(object o) {
        _value = (bool)o;
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// Specifies a function to call whenever the widget is rendered, this can return the new value of the widget - useful for dynamic updates. 
    /// If not set then the widget will just use it's default value.
    /// Note the signature for the passed function, it should match the expected values.
    /// </summary>
    /// <param name="f">(bool currentValue, object data, object o2) => bool</param>
    public virtual PrivoDorToggle setOnGetValue(System.Func<bool, Hashtable, bool> f, object data) {
        // data is cast to Hashtable on every render. Data of another type throws there; null
        // passes through as null.
        this.getValueFn = (bool b, object o1, object o2) => { return f(b, (Hashtable)o1); };
        this.getValueData = data;
        return this;
    }

    /// <summary>
    /// Specifies a function to call whenever the widget is rendered, this can return the new value of the widget - useful for dynamic updates. 
    /// If not set then the widget will just use it's default value.
    /// Note the signature for the passed function, it should match the expected values.
    /// </summary>
    /// <param name="f">(bool currentValue, string data, object o2) => bool</param>
    public virtual PrivoDorToggle setOnGetValue(System.Func<bool, string, bool> f, object data) {
        this.getValueFn = (bool b, object o1, object o2) => { return f(b, (string)o1); };
        this.getValueData = data;
        return this;
    }

    /// <summary>
    /// Specifies a function to call whenever the widget is rendered, this can return the new value of the widget - useful for dynamic updates. 
    /// If not set then the widget will just use it's default value.
    /// Note the signature for the passed function, it should match the expected values.
    /// </summary>
    /// <param name="f">(bool currentValue) => object</param>
    public virtual PrivoDorToggle setOnGetValue(System.Func<bool, object> f, object data) {
        // f returns object and renderWidget unboxes it to bool, so f must return a boxed bool or
        // rendering throws.
        this.getValueFn = (bool b, object o1, object o2) => { return f(b); };
        this.getValueData = data;
        return this;
    }
    /// <summary>
    /// Your special render function, you may call the base function first if you want (not necessary though). WIth this
    /// function you render however you like, feel free to create you own custom functions to assist with this.
    /// PrivoDor will process the result of your function and pass the returned valued to onResize function.
    /// </summary>
    /// <param name="rect">The rect passed to the render call for this widget</param>

    protected override void renderWidget(Rect rect) {
        if(getValueFn != null) {
            // Runs before GUI.Toggle, so the callback's value is what gets drawn this frame.
            _value = (bool)getValueFn(_value, getValueData, null);
        }
        bool value = GUI.Toggle(rect, _value, label, style);
        // onClick fires only on a change and before _value is updated. The handler gets null as
        // its second argument, so it can't read the new state from there.
        if (value != _value) {
			if (onClick != null) {
            	onClick(clickData, null);
			}
            _value = value;
        }
    }

    public override void restoreFormState()
    {
        // The keyExists check keeps the constructed value until a value has been saved.
        if (!string.IsNullOrEmpty(this.name) && FormStateManager.keyExists(this.name))
        {
            // Any stored value other than exactly "true" restores as false.
            this._value = FormStateManager.getFormValue(this.name) == "true" ? true : false;
        }
    }

    public override void saveFormState()
    {
        // Scopes the value under this widget's form. The pop below uses the same condition, so the
        // push and pop always pair up.
        if (!string.IsNullOrEmpty(this.form))
        {
            FormStateManager.pushForm(this.form);
        }
        if (!string.IsNullOrEmpty(this.name))
        {
            FormStateManager.setFormValue(this.name, this._value ? "true" : "false");
        }
        if (!string.IsNullOrEmpty(this.form))
        {
            FormStateManager.popForm();
        }
    }
}
