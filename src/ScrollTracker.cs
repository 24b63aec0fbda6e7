/*
 * Turns touches inside a screen rect into a vertical scroll delta with momentum. setRect scales
 * the GUI-space rect by GUIScaler.scale so it can be tested against touch positions. getYDelta
 * gathers movement only on Repaint and eases it into lastYDelta while a finger is down. After
 * release it keeps returning a decaying lastYDelta, and it clears yDelta after returning it
 * divided by the scale.
 */
using UnityEngine;

[System.Serializable]
public class ScrollTracker
{
	public Rect rect;
	public float yDelta = 0;
	public float frictionRate = 0.25f;
	public float lastYDelta = 0;
	public float touchStartTime = 0;
	
	public virtual void setRect( Rect trackingRect ) {
		rect = new Rect( trackingRect.x*GUIScaler.scale, 
		                 trackingRect.y*GUIScaler.scale, 
		                 trackingRect.width*GUIScaler.scale, 
		                 trackingRect.height*GUIScaler.scale );
	}
	
	public virtual void drawDebugRect( Color color ) {
		LayoutManager.drawDebugRect( 
			new Rect( 
				ElementPanel.elementTracker.rect.xMin / GUIScaler.scale,
				ElementPanel.elementTracker.rect.yMin / GUIScaler.scale,
				ElementPanel.elementTracker.rect.width / GUIScaler.scale,
				ElementPanel.elementTracker.rect.height / GUIScaler.scale ),
			color );
	}
	
	public virtual void drawDebugRect() {
		drawDebugRect( Color.blue );
	}
		
		
	public virtual bool IsScrolling() {
		// Counts as scrolling once the pending delta reaches 10 or a touch has been held for more
		// than a quarter second.
		if( Mathf.Abs( yDelta ) >= 10 || (touchStartTime > 0f && Time.time - touchStartTime > 0.25f)) {
			return true;
		}
		return false;
	}
	
	public virtual float getYDelta() {
		// Pow keeps the decay independent of frame rate: with rate 0.25, a half-second frame
		// multiplies momentum by 0.5, and a full second by 0.25 in total.
		float frictionAmount = Mathf.Pow( frictionRate, Time.deltaTime );
		if (Event.current.type == EventType.Repaint) {
			if( Input.touchCount > 0 ) {
				for( int index = 0; index < Input.touchCount; ++index ) {
					Touch touch = Input.GetTouch( index );
					Vector2 touchPos = new Vector2(touch.position.x, Screen.height - touch.position.y);
					if( rect.Contains(touchPos ) ) {
						if( touch.phase == TouchPhase.Began ) {
							touchStartTime = Time.fixedTime;
						}
						else if( touch.phase == TouchPhase.Moved && touch.deltaTime > 0.001f ){
							yDelta += touch.deltaPosition.y * ( Time.deltaTime / touch.deltaTime );
						}
					}
				}
				lastYDelta = lastYDelta*0.7f + yDelta*0.3f;
			} else {
				// With no touch held, the hold time starts again at the next touch.
				touchStartTime = 0f;
				yDelta = lastYDelta;
				if( Mathf.Abs(lastYDelta) > 0.1f ) {
					lastYDelta = frictionAmount * lastYDelta;
				}
				else {
					lastYDelta = 0.0f;
				}
			}
		}
		float outYDelta = yDelta;
		yDelta = 0;
		return outYDelta / GUIScaler.scale;
	}
}
