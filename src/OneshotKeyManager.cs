/*
 * Tracks one OneshotButton per digit and uppercase letter key, so each key press is reported only
 * once however often it is tested. Keys can be tested by KeyCode or by character.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class OneshotKeyManager {
	protected Dictionary<KeyCode, OneshotButton>oneshotButtons;
	protected Hashtable keyCharToCode;
	public OneshotKeyManager() {
		this.oneshotButtons = new Dictionary<KeyCode, OneshotButton>();

		this.keyCharToCode = new Hashtable {
			{ "1", KeyCode.Alpha1 },
			{ "2", KeyCode.Alpha2 },
			{ "3", KeyCode.Alpha3 },
			{ "4", KeyCode.Alpha4 },
			{ "5", KeyCode.Alpha5 },
			{ "6", KeyCode.Alpha6 },
			{ "7", KeyCode.Alpha7 },
			{ "8", KeyCode.Alpha8 },
			{ "9", KeyCode.Alpha9 },
			{ "0", KeyCode.Alpha0 },

			{ "A", KeyCode.A },
			{ "B", KeyCode.B },
			{ "C", KeyCode.C },
			{ "D", KeyCode.D },
			{ "E", KeyCode.E },
			{ "F", KeyCode.F },
			{ "G", KeyCode.G },
			{ "H", KeyCode.H },
			{ "I", KeyCode.I },
			{ "J", KeyCode.J },
			{ "K", KeyCode.K },
			{ "L", KeyCode.L },
			{ "M", KeyCode.M },
			{ "N", KeyCode.N },
			{ "O", KeyCode.O },
			{ "P", KeyCode.P },
			{ "Q", KeyCode.Q },
			{ "R", KeyCode.R },
			{ "S", KeyCode.S },
			{ "T", KeyCode.T },
			{ "U", KeyCode.U },
			{ "V", KeyCode.V },
			{ "W", KeyCode.W },
			{ "X", KeyCode.X },
			{ "Y", KeyCode.Y },
			{ "Z", KeyCode.Z },
		};

		// Each table value is a distinct KeyCode, so Add never meets a duplicate.
		foreach (DictionaryEntry item in this.keyCharToCode) {
			this.oneshotButtons.Add((KeyCode)(item.Value), new OneshotButton((KeyCode)(item.Value)));
		}
	}

	/// <summary>
	/// Any key outside the table returns false.
	/// </summary>
	public virtual bool testKey(KeyCode keyCode) {
		OneshotButton button;
		this.oneshotButtons.TryGetValue(keyCode, out button);
		if (button == null) {
			return false;
		} else {
			return button.IsPressed();
		}
	}

	/// <summary>
	/// The lookup is case-sensitive: only digits and uppercase letters are keys, so 'a' maps to
	/// KeyCode.None and returns false. A missing Hashtable key yields null, which is also mapped to
	/// None.
	/// </summary>
	public virtual bool testKey(char keyChar) {
		object value = this.keyCharToCode[keyChar.ToString()];
		KeyCode keyCode = value != null ? (KeyCode)value : KeyCode.None;
		return (keyCode != KeyCode.None) && this.testKey(keyCode);
	}
}
