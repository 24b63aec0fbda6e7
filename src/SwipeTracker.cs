/*
 * Extends ScrollTracker to detect horizontal swipes inside its rect. Update gathers x and y touch
 * movement on Repaint and turns a horizontal drag beyond minThreshold into an offset xCurrent. It
 * fires xfunc once that offset exceeds half of maxThreshold and cancels the gesture when vertical
 * movement dominates. With no finger down it springs xCurrent back to zero.
 */
using UnityEngine;

[System.Serializable]
public class SwipeTracker : ScrollTracker
{
	public float xDelta = 0;
	public float xCurrent = 0;
	public float xSpeed = 0;
	public float minThreshold = 20f;
	public float maxThreshold = 100f;
	
	public SwipeTracker( float minThreshold, float maxThreshold ) {
		this.minThreshold = minThreshold;
		this.maxThreshold = maxThreshold;
	}
	
	public virtual void Update( System.Action<float> xfunc, System.Delegate yfunc ) {
		//Get touch changes
		if (Event.current.type == EventType.Repaint) {
			for( int index = 0; index < Input.touchCount; ++index ) {
				Touch touch = Input.GetTouch( index );
				Vector2 touchPos = new Vector2(touch.position.x, Screen.height - touch.position.y);
				if( rect.Contains(touchPos ) && rect.Contains( touchPos ) ) {
					if( touch.phase == TouchPhase.Began ) {
						touchStartTime = Time.fixedTime;
						xDelta = 0; yDelta = 0;
					}
					else if( touch.phase == TouchPhase.Moved ) {
						if( touch.deltaTime > 0.001f ) {
							xDelta += touch.deltaPosition.x * ( Time.deltaTime / touch.deltaTime );
							yDelta += touch.deltaPosition.y * ( Time.deltaTime / touch.deltaTime );
						}
					}
					else if( touch.phase == TouchPhase.Ended ) {
						touchStartTime = 0;
						xDelta = 0; yDelta = 0;
					}
				}
			}
		}
		//Either slide the view left or right
		if( Mathf.Abs( xDelta ) > minThreshold ) {
			// With scale 1, minThreshold 20 and maxThreshold 100, a drag of 120 gives xCurrent 60,
			// which is above 50, so xfunc runs.
			xCurrent = 0.5f * ( xDelta/GUIScaler.scale );
			if( maxThreshold > 0 && Mathf.Abs( xCurrent ) > maxThreshold/2) {
				if ( xfunc != null) {
					xfunc(xCurrent);
				}
				xCurrent = 0; 
			}
		}
		else if( Mathf.Abs( yDelta ) > 0.5f*Mathf.Abs( xDelta ) ) {
			touchStartTime = 0; xDelta = 0; yDelta = 0;
		}
		
		//Animate the panel back to center if not touching
		if( Input.touchCount == 0 ) {
			// Speed grows by 0.5 per call toward zero and resets once xCurrent reaches it. From 3,
			// speeds of -0.5, -1 and -1.5 give 2.5, 1.5 and then 0.
			xSpeed += Mathf.Sign( -xCurrent )*0.5f;
			xDelta = 0;
			xCurrent += xSpeed;
			if( (xSpeed > 0 && xCurrent >= 0 ) ||
				(xSpeed < 0 && xCurrent <= 0 ) ) {
				xCurrent = 0;
				xSpeed = 0;
			}
		}
	}
}
