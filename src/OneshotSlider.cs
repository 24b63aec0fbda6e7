/*
 * Draws a 32-unit-high volume slider over a masking background and writes the dragged value back
 * through Fentetec.OneshotVolume. Draw keeps the top strip of the given rect and DrawBottom the
 * bottom strip. Both then call render, which pushes a skin that it pops at the end and records in
 * isOverSlider whether the mouse is over the track.
 */
using UnityEngine;

[System.Serializable]
public class OneshotSlider : MonoBehaviour
{
	private static float sliderMargin = 8;
	private static float sliderHeight = 32;
	public static bool isOverSlider = false; //Keep track of whether nested scrollview can scroll
	
	public static void Draw (Rect rect) 
	{
		rect.yMax = rect.y + sliderHeight;
		render(rect);
	}
	
	public static void DrawBottom (Rect rect) 
	{
		rect.yMin = rect.yMax - sliderHeight;
		render(rect);
	}
	
	private static void render(Rect rect) 
	{
		PrivoDor.pushSkin(PrivoDor.Instance.oneshotSkin);
		
		// Slider
		GUIStyle sliderStyle = GUI.skin.GetStyle("horizontalslider");
		int originalDepth = GUI.depth;
		GUI.depth = 0;
		GUIStyle thumbStyle = GUI.skin.GetStyle("horizontalsliderthumb");

		Rect sliderRect = rect;
		Rect borderRect = rect;
		Rect bgRect = borderRect;
		GUI.Box(bgRect, string.Empty, GUI.skin.GetStyle("oneshotvolmask")); // Left edge bg

		Rect topBgRect = bgRect;
		topBgRect.y -= 32;
		topBgRect.xMin = bgRect.x + 3;
		topBgRect.yMax = bgRect.y + 32;
		topBgRect.yMin = bgRect.y - 50;
		GUI.Box(topBgRect, string.Empty, GUI.skin.GetStyle("oneshotvolmask")); // Top bg

		sliderRect.x += sliderMargin;
		// Moving x shifts the whole rect 8 to the right, so a 200-wide rect yields a 176-wide
		// track.
		sliderRect.xMax -= sliderMargin*3;
		if (sliderRect.Contains(Event.current.mousePosition)) {
			isOverSlider = true;
		} else {
			isOverSlider = false;
		}
		Fentetec.OneshotVolume(GUI.HorizontalSlider(sliderRect, Fentetec.OneshotVolume(), 0f, 1f, sliderStyle, thumbStyle));

		PrivoDor.popSkin();
		GUI.depth = originalDepth;
	}
}
