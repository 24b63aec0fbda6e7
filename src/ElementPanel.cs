/*
 * Draws the scrollable list of a chapter's non-one-shot elements, one fixed-height row each, using
 * Unity's immediate-mode GUI. Draw lays out the scroll view and calls DrawElement for each row,
 * passing the row rect and the visible view rect so DrawElement can clip the progress ring it
 * paints over the play button. DrawElement draws the play/stop button, the ring and a control
 * slider, and ignores presses and slider edits while the shared scroll tracker reports scrolling.
 * The static tracker and scroll position persist across frames, and ResetScrolling returns the
 * list to its top.
 */
using UnityEngine;

using System.Xml.Serialization;
using System;

[Serializable]
public class ElementPanel : MonoBehaviour
{
    //Element tracking
    public static int elementControlHeight = 70;
    /// <summary>
    /// Shared by Draw, which adds its Y delta to the scroll position, and DrawElement, which uses
    /// it to reject clicks and slider changes made while dragging.
    /// </summary>
    public static ScrollTracker elementTracker = new ScrollTracker();
    /// <summary>
    /// Kept static because GUI.BeginScrollView returns the new position each frame and it must be
    /// passed back in on the next frame.
    /// </summary>
    public static Vector2 elementScrollViewVector = Vector2.zero;

	/// <summary>
	/// Draws the text twice, first offset 1 px right and down in the "Label Shadow" style and then
	/// in place on top, inside a pushed skin that must be popped afterwards.
	/// </summary>
	public static void ShadowLabel(Rect r, string text)
	{
		PrivoDor.pushSkin(PrivoDor.Instance.shadowLabelSkin);
		GUI.Label(new Rect(r.xMin + 1, r.yMin + 1, r.width, r.height), text, "Label Shadow");
		GUI.Label(r, text);
		PrivoDor.popSkin();
	}
    public static void DrawElement(Element e, Rect rect, Rect clipRect)
    {
        // These are the current skin's own style objects, so the overflow changes made to the
        // slider styles below affect every later user of those styles.
        GUIStyle i_PlayButton = GUI.skin.GetStyle("Button");
        GUIStyle i_ControlSlider = GUI.skin.GetStyle("horizontalslider");
        GUIStyle i_ControlSliderThumb = GUI.skin.GetStyle("horizontalsliderthumb");
		GUIStyle i_ElementNameLabel = GUI.skin.GetStyle("Label");

        // Everything up to the matching EndGUIGroup is laid out in coordinates relative to the row
        // rect.
        PrivoDor.BeginGUIGroup(rect);

        // The label starts after the button's left margin, its fixed width and the label's left
        // margin; for example margins of 4 and a width of 46 give x = 54.
        int x_Next = (int)(i_PlayButton.margin.left + i_PlayButton.fixedWidth + i_ElementNameLabel.margin.left);
		Rect r_ElementNameLabel = new Rect(x_Next, i_ElementNameLabel.margin.top, rect.xMax - x_Next, 35);
		// The button sits under the label, lowered by the difference between the button's and the
		// label's top margins.
		Rect r_PlayButton = new Rect(i_PlayButton.margin.left, r_ElementNameLabel.yMax + i_PlayButton.margin.top - i_ElementNameLabel.margin.top, i_PlayButton.fixedWidth, i_PlayButton.fixedHeight);

		ShadowLabel(r_ElementNameLabel, e.Title);

        string region = "button";

        // While the main panel mask or URI mode is on, a plain "Play" button is only painted on
        // Repaint and never reacts to input.
        if (PrivoDor.showingMainPanelMask || PrivoDor.uriModeEnabled) {
            if (Event.current.type == EventType.Repaint)
                i_PlayButton.Draw(r_PlayButton, "Play", false, false, false, false);
        } else if (e.isActive)
        {
			// The press is passed to the double-click tracker under a key built from the slug,
			// which runs the first action for a single click and the second for a double click;
			// the "buttonplaying" style marks the active state.
			PrivoDor.dblClickTracker.Update("element_" + e.Slug, GUI.Button(r_PlayButton, "Stop", region + "playing") && !elementTracker.IsScrolling(), new Action(() =>
			{
				Debug.Log("Single click on element: " + e.Title + " (" + e.GetChapter().Title + ")");
				e.Stop();
				// Null the conductor's currentMood in case we're in a mood playing API call.
				if (Fentetec.conductor.currentMood != null && Fentetec.conductor.currentMood.GetChapter() == e.GetChapter())
				{
					Fentetec.conductor.currentMood = null;
				}
			}),
            new Action(() =>
            {
				Debug.Log("Double click on element: " + e.Title + " (" + e.GetChapter().Title + ")");
				e.SkipToNextPlaylistItem();
				// Null the conductor's currentMood in case we're in a mood playing API call.
				if (Fentetec.conductor.currentMood != null && Fentetec.conductor.currentMood.GetChapter() == e.GetChapter())
				{
					Fentetec.conductor.currentMood = null;
				}
            } ));
        }
		else if(GUI.Button(r_PlayButton, "Play", (region)) && !elementTracker.IsScrolling())
        {
            // An inactive element starts playing only when the button is pressed and the list is
            // not being scrolled.
            e.Play(0f, false);
			// Null the conductor's currentMood in case we're in a mood playing API call.
			if (Fentetec.conductor.currentMood != null && Fentetec.conductor.currentMood.GetChapter() == e.GetChapter())
			{
				Fentetec.conductor.currentMood = null;
			}
        }

        #region Element Amplitude
        // The ring is drawn only for active elements and only during Repaint, so layout and input
        // events skip it.
        if (e.isActive){
            if(Event.current.type == EventType.Repaint){
                // The ring covers a 42×42 area inset 2 px from the button's top-left corner.
                Rect r_RingMask = new Rect(r_PlayButton.xMin + 2, r_PlayButton.yMin + 2, 42, 42);
                // The wait percentage is clamped to [0, 1] before being used as the shader cutoff.
                float cut = Mathf.Clamp(e.WaitPercent(), 0, 1);
                float amplitude = e.GetAmplitude();

                PrivoDor.Instance.playRingMaterial.SetFloat("_Cutoff", cut);
                // A NaN amplitude is treated as full strength.
                if(float.IsNaN(amplitude))
                    amplitude = 1.0f;
                // At a full cutoff the raw amplitude is the alpha; otherwise it is mapped into
                // 0.8–1.0, so an amplitude of 0.5 gives 0.9.
                if(cut == 1)
                    PrivoDor.Instance.playRingMaterial.SetFloat("_Alpha", amplitude);
                else
                    PrivoDor.Instance.playRingMaterial.SetFloat("_Alpha", Mathf.Lerp(0.8f, 1.0f, amplitude));

                #region Ring clipping
                    // The ring is moved by the row's origin so it can be compared with clipRect in
                    // scroll-content coordinates, while r_ScreenMaskDraw stays in the row group's
                    // coordinates for drawing.
                    Rect r_ScreenMask = new Rect(r_RingMask.xMin + rect.xMin, r_RingMask.yMin + rect.yMin, r_RingMask.width, r_RingMask.height);
                    Rect r_ScreenMaskDraw = new Rect(r_RingMask.xMin, r_RingMask.yMin, r_RingMask.width, r_RingMask.height);
                    Rect r_TextureMask = new Rect(0, 0, 1, 1);

                    int ringOffsetFromDrawingRectinPix = 0;
                    float ringOffsetFromDrawingRectinUV = 0f;
                    bool drawTheRing = false;

                    // Only the top-left (min) and bottom-right (max) corners are tested; if
                    // neither lies inside clipRect, drawTheRing stays false and the ring is
                    // skipped.
                    if (clipRect.Contains(r_ScreenMask.min) && clipRect.Contains(r_ScreenMask.max))
                    {
                        // Nothing to clip so all good
                        drawTheRing = true;
                    }
                    else if (clipRect.Contains(r_ScreenMask.min) && !clipRect.Contains(r_ScreenMask.max))
                    {
                        // Need to clip the mask bottom
                        ringOffsetFromDrawingRectinPix = (int)(r_ScreenMask.yMax - clipRect.yMax);
                        // For example, a ring reaching 10 px below the clip edge gives 10 / 42 ≈
                        // 0.238, so it is drawn 32 px tall using the texture from 0.238 to 1.
                        ringOffsetFromDrawingRectinUV = ringOffsetFromDrawingRectinPix / r_RingMask.height;

                        r_ScreenMaskDraw.height = r_RingMask.height - ringOffsetFromDrawingRectinPix;
                        r_TextureMask.yMin = ringOffsetFromDrawingRectinUV;
                        r_TextureMask.height = 1f - ringOffsetFromDrawingRectinUV;

                        drawTheRing = true;

                    }
                    else if (!clipRect.Contains(r_ScreenMask.min) && clipRect.Contains(r_ScreenMask.max))
                    {
                        // Need to clip the mask top
                        ringOffsetFromDrawingRectinPix = (int)(clipRect.yMin - r_ScreenMask.yMin);
                        // The same pixel overlap, converted to a fraction of the 42 px ring,
                        // shortens the texture region from its far end while the drawn rect is
                        // moved down by the overlap.
                        ringOffsetFromDrawingRectinUV = ringOffsetFromDrawingRectinPix / r_RingMask.height;

                        r_ScreenMaskDraw.yMin = r_RingMask.yMin + ringOffsetFromDrawingRectinPix;
                        r_ScreenMaskDraw.height = r_RingMask.height - ringOffsetFromDrawingRectinPix;
                        r_TextureMask.height = 1f - ringOffsetFromDrawingRectinUV;
                        drawTheRing = true;
                    }

                    // The material set up above supplies the cutoff and alpha for this draw.
                    if (drawTheRing)
                        Graphics.DrawTexture(r_ScreenMaskDraw, PrivoDor.Instance.playRingTexture, r_TextureMask, 0, 0, 0, 0, new Color(0.5f, 0.5f, 0.5f, 0.5f), PrivoDor.Instance.playRingMaterial);
                #endregion
            }
        }
        #endregion

        #region Control slider
        #region Slider code

        //clips the slider thumb to horizontal slider bounds
        const int kClipVerticalOffset = 20;
        // The slider rect is raised by kClipVerticalOffset and made that much taller, and these
        // overflows move the drawn track and thumb back by the same amount, the track 2 px less.
        i_ControlSlider.overflow.top = -kClipVerticalOffset - 2;
        i_ControlSlider.overflow.bottom = kClipVerticalOffset - 2;
        i_ControlSliderThumb.overflow.top = -kClipVerticalOffset;
        i_ControlSliderThumb.overflow.bottom = kClipVerticalOffset;

        Rect r_ControlSlider = new Rect(
            r_PlayButton.xMax,
            r_ElementNameLabel.height + i_PlayButton.margin.top + i_ControlSlider.margin.top - kClipVerticalOffset,
            rect.width - r_PlayButton.xMax - i_ControlSlider.margin.right,
            i_ControlSlider.fixedHeight + kClipVerticalOffset);

        // The value is captured before drawing so a change can be detected whoever made it.
        var controlValueBeforeDrawing = e.UIControlValue;
        var uiControlValueAfterDrawing = GUI.HorizontalSlider(r_ControlSlider, e.UIControlValue, 0, 1);

        // A slider change is accepted only when the last scroll movement was under 2 px and
        // neither the panel mask nor URI mode is on.
        if (Mathf.Abs(elementTracker.lastYDelta) < 2f && !PrivoDor.showingMainPanelMask && !PrivoDor.uriModeEnabled)
        {
            e.UIControlValue = uiControlValueAfterDrawing;
        }

        // A changed value is not kept directly: the old value is restored and the new one goes to
        // setUIControlTarget, with a second argument of 0 on mobile devices and 0.1 elsewhere.
        if (e.UIControlValue != controlValueBeforeDrawing)
        {
            // track and send outbound api call
            float tempControlValue = e.UIControlValue;

            // return value back to original, set new value on server.
            // this section puts back value to former state on client, so update() doesn't get weird.
            e.UIControlValue = controlValueBeforeDrawing;

            if (Fentetec.IsMobileDevice())
                e.setUIControlTarget(tempControlValue, 0f);
            else
                e.setUIControlTarget(tempControlValue, 0.1f);
        }
        #endregion


        #endregion
        PrivoDor.EndGUIGroup();
    }

    //duplicated to ensure  scroll bar is inside the element
    public static void Draw(Rect rect)
    {
        // Nothing is drawn when there is no current soundset or it has no chapter.
        ChapterOptions options = ChapterManager.GetCurrentSoundset();
        if (options == null)
            return;

        const int kChapterLabelOffsetY = 26;
        const int kElementScrollViewBottomMargin = 36;

        Chapter chapter = options.chapter;
        if (chapter == null)
            return;

        int kScrollbarWidth = (int)GUI.skin.GetStyle("verticalScrollbar").fixedWidth;

        // Content height covers every row plus the label offset and bottom margin; for example 5
        // elements give 70 × 5 + 26 + 36 = 412.
        int elementControlsViewHeight = elementControlHeight * chapter.NonOneshotElements().Length 
                                      + kChapterLabelOffsetY + kElementScrollViewBottomMargin;

        // The content is made narrower than the view by twice the scrollbar width, while each row
        // is drawn only one scrollbar width narrower.
        elementScrollViewVector = GUI.BeginScrollView(rect, elementScrollViewVector, new Rect(0, 0, rect.width - kScrollbarWidth * 2, elementControlsViewHeight));

        // Row i sits at i × 70 + 26 inside the scroll content.
        for (int i = 0; i < chapter.NonOneshotElements().Length; i++)
        {
            // The clip rect is the view's size at the scroll offset, so it matches the content
            // coordinates DrawElement tests against.
            DrawElement(chapter.NonOneshotElements()[i], new Rect(0, i * elementControlHeight + kChapterLabelOffsetY, rect.width - kScrollbarWidth, elementControlHeight), new Rect(0, elementScrollViewVector.y, rect.width, rect.height));
        }
        GUI.EndScrollView();

        // Tracker scrolling is applied only when GetActiveDialog returns an empty string.
        if (DialogManager.GetActiveDialog() == "")
        {
            elementScrollViewVector.y += elementTracker.getYDelta();
        }
    }

    public static void ResetScrolling()
    {
        // Both axes are zeroed, so the next Draw starts at the top of the list.
        elementScrollViewVector = Vector2.zero;
    }
}
