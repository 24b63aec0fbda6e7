using UnityEngine;

using System.Collections.Generic;
using System;

/// <summary>
/// The one-shot column of the main panel: a button for each one-shot of the current soundset,
/// then each global one-shot, in rows from left to right. A click or the one-shot's key plays it.
/// </summary>
[Serializable]
public class OneshotPanel : MonoBehaviour
{
    //Oneshot tracking
    public static ScrollTracker oneshotTracker = new ScrollTracker();
    public static Vector2 oneshotScrollViewVector = Vector2.zero;

    /// <summary>
    /// The i-th one-shot takes the i-th key; one-shots past the 36th have none.
    /// </summary>
    private const string kOneshotKeys = "1234567890ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public static void Draw(Rect rect)
    {
        ChapterOptions options = ChapterManager.GetCurrentSoundset();
        if (options == null)
            return;

        // The top offset matches the element column. The bottom margin lets the last row scroll
        // clear of the volume slider that OneshotSlider.DrawBottom paints over the bottom of the
        // panel (its 32-unit strip and the 50-unit mask above it).
        const int kOneshotOffsetY = 26;
        const int kOneshotScrollViewBottomMargin = 82;

        Chapter chapter = options.chapter;
        if (chapter == null)
            return;

        int kScrollbarWidth = (int)GUI.skin.GetStyle("verticalScrollbar").fixedWidth;

        List<OneshotElement> oneshots = chapter.ChapterOneshots();
        oneshots.AddRange(Fentetec.conductor.GlobalOneshots());

        // The buttons are placed first, so the content height is known before the scroll view
        // begins. As in ElementPanel, the content is two scrollbar widths narrower than the view.
        float contentWidth = rect.width - kScrollbarWidth * 2;
        Rect[] buttonRects = new Rect[oneshots.Count];
        float x = 0;
        float y = kOneshotOffsetY;
        float rowHeight = 0;
        for (int i = 0; i < oneshots.Count; i++)
        {
            GUIStyle style = oneshots[i].getGUIStyle();
            // The style's fixed size if it has one, else the size of the title
            Vector2 size = style.CalcSize(new GUIContent(oneshots[i].Title));
            if (style.fixedWidth > 0)
                size.x = style.fixedWidth;
            if (style.fixedHeight > 0)
                size.y = style.fixedHeight;
            float cellWidth = style.margin.left + size.x + style.margin.right;
            // A button that doesn't fit the rest of the row starts the next one.
            if (x > 0 && x + cellWidth > contentWidth)
            {
                x = 0;
                y += rowHeight;
                rowHeight = 0;
            }
            buttonRects[i] = new Rect(x + style.margin.left, y + style.margin.top, size.x, size.y);
            x += cellWidth;
            rowHeight = Mathf.Max(rowHeight, style.margin.top + size.y + style.margin.bottom);
        }
        float oneshotControlsViewHeight = y + rowHeight + kOneshotScrollViewBottomMargin;

        // While the main-panel mask or URI mode is on, the buttons are only painted and neither
        // clicks nor keys play. Keys are also ignored while a dialog is open, as its text fields
        // take typing.
        bool inputBlocked = PrivoDor.showingMainPanelMask || PrivoDor.uriModeEnabled;
        bool keysAllowed = !inputBlocked && DialogManager.GetActiveDialog() == "";

        oneshotScrollViewVector = GUI.BeginScrollView(rect, oneshotScrollViewVector, new Rect(0, 0, contentWidth, oneshotControlsViewHeight));

        for (int i = 0; i < oneshots.Count; i++)
        {
            OneshotElement e = oneshots[i];
            // getGUIStyle puts this one-shot's icons on the skin's shared button style, so it is
            // called right before the button is drawn.
            GUIStyle style = e.getGUIStyle();

            // Each key is tested on every pass, even when it can't play, so OneshotButton sees the
            // key go up and reports the next press.
            bool keyPressed = i < kOneshotKeys.Length && Fentetec.oneshotKeyManager.testKey(kOneshotKeys[i]);

            if (inputBlocked)
            {
                if (Event.current.type == EventType.Repaint)
                    style.Draw(buttonRects[i], e.Title, false, false, false, false);
            }
            else
            {
                // The title is also the tooltip, which the dashboard shows under this column. A
                // press made while the list is scrolling counts as no click.
                bool clicked = GUI.Button(buttonRects[i], new GUIContent(e.Title, e.Title), style) && !oneshotTracker.IsScrolling();
                if (clicked || (keyPressed && keysAllowed))
                {
                    e.Play(0f, true);
                }
            }

            if (PrivoDor.uriModeEnabled)
            {
                // The copy-link button of the mood skin, at the button's top right corner
                PrivoDor.pushSkin(PrivoDor.Instance.moodSkin);
                if (GUI.Button(new Rect(buttonRects[i].xMax - 31, buttonRects[i].yMin, 31, 32), "", "getURIButton"))
                {
                    Fentetec.CopyToClipboard(ChapterManager.GetURI(e, "play"));
                    Notifications.Notify("Link for '" + e.Title + "' copied to clipboard");
                }
                PrivoDor.popSkin();
            }
        }
        GUI.EndScrollView();

        // Drag scrolling from the tracker applies only while no dialog is open and the pointer is
        // not on the volume slider.
        if (DialogManager.GetActiveDialog() == "" && !OneshotSlider.isOverSlider)
        {
            oneshotScrollViewVector.y += oneshotTracker.getYDelta();
        }
    }

    public static void ResetScrolling()
    {
        oneshotScrollViewVector = Vector2.zero;
    }
}
