/*
 * Keeps a static queue of on-screen messages. Notify logs in debug builds and queues a message,
 * and OnGUI stacks the messages down the screen at full scaled width until each one expires.
 */
using System;
using UnityEngine;
using System.Collections.Generic;


[Serializable]
public class Notifications : MonoBehaviour {
	protected static List<Message> messages = new List<Message>();
	public GUISkin skin;

	public static void Notify(string message) {
		if (Debug.isDebugBuild) {
	    	Debug.Log(message);
		}
		messages.Add(new Message(message));
	}

	public virtual void OnGUI() {
		GUIScaler.Begin();

		if (messages.Count > 0) {
			GUI.depth = 1;

			// The skin is swapped only for this drawing and is restored afterwards.
			GUISkin currentSkin = GUI.skin;
			GUI.skin = skin;

			var padding = 0;
					
			GUIStyle style = GUI.skin.GetStyle("label");

			var computedWidth = GUIScaler.ScreenWidth() - padding;

			List<Message> temp = new List<Message>();
			var offset = 0f;
			foreach (var message in messages) {
				// Each label's height comes from wrapping its text to the available width, so a
				// long message pushes the later ones further down.
				var contentHeight = style.CalcHeight(new GUIContent(message.message), computedWidth - style.padding.horizontal) + style.padding.vertical;

				GUI.Label(new Rect(padding/2, offset, computedWidth, contentHeight), message.message);
				offset += contentHeight;

				// Only the repaint pass drops an expired message, so each is painted once.
				if (Time.fixedTime < message.die_time || Event.current.type != EventType.Repaint) {
					temp.Add(message);
				}
			}
			messages = temp;
	    	
	    	GUI.skin = currentSkin;
	    }

		GUIScaler.End();
	}
}
