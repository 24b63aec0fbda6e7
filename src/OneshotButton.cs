/*
 * Reports a key press at most once per key-down frame, even if IsPressed is polled several times
 * in that frame.
 */
using System;
using UnityEngine;

[Serializable]
public class OneshotButton {
	protected KeyCode keyCode;
	protected bool pressed = false;
	public OneshotButton(KeyCode keyCode) {
		this.keyCode = keyCode;
	}

	public virtual bool IsPressed() {
		if (Input.GetKeyDown(keyCode)) {
			if (!pressed) {
				pressed = true;
				return true;
			}
		} else {
			pressed = false;
		}
		return false;
	}
}
