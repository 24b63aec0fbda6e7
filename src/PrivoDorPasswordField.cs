/*
 * Masks text input with '*' while reusing the inherited name, length limit and value; unlike the
 * base field, it assigns the result directly and never invokes the change callback.
 */
using UnityEngine;
using System;

[System.Serializable]
public class PrivoDorPasswordField : PrivoDorTextField {

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorPasswordField(string name) : base(name) {

    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PrivoDorPasswordField(string name, int maxLength) : base(name, maxLength) {

    }

    protected override void renderWidget(Rect rect) {
        if (this.maxLength > 0) {
            this.val = GUI.PasswordField(rect, this.val, '*', this.maxLength, this.style).Trim(new char[] { '\n' });
        }
        else {
            this.val = GUI.PasswordField(rect, this.val, '*', this.style).Trim(new char[] { '\n' });
        }
    }
}
