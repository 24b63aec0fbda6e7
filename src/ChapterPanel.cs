/*
 * Draws the soundset chooser column. It shows either a scrolling list of the current campaign's
 * soundsets or, after the campaign button is pressed, a list of campaign names. Draw builds a
 * PrivoDor layout each frame, and the layout calls renderChapterButtons through a PrivoDorCustom
 * control, once to measure it (draw false) and once to paint it. Static fields carry state from
 * one frame to the next: the scroll offset, the button count that sets the next frame's content
 * height, the campaign-view flag and the free-only flag read by the App Store message. Pressing a
 * soundset button hands the selection to ChapterManager and resets the editing and panel state in
 * PrivoDor and the sibling panels.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;

[System.Serializable]
public class ChapterPanel : MonoBehaviour
{
    // keep track of panel settings that we must remember between redraws
    private static int oldChapterOptionsInt = 0;
    /// <summary>
    /// Number of buttons laid out on the last drawn pass. The content height is computed from it
    /// before the loop recounts it, so the scroll extent follows a filter change one frame later.
    /// </summary>
    private static int activeChapterButtonCount = 0;

    /// <summary>
    /// Starts true and is cleared by renderChapterButtons when it places a visible button for a
    /// non-free soundset. This file never sets it back to true.
    /// </summary>
    private static bool onlyHaveFreeChapters = true;

    // flag used to toggle between SoundSet and Campaign select views
    private static bool selectCampaignView = false;

    /// <summary>
    /// Drag tracker for the list: its vertical delta scrolls the view, and IsScrolling blocks
    /// selection while a drag is in progress.
    /// </summary>
    public static ScrollTracker chapterTracker = new ScrollTracker();

    /// <summary>
    /// Scroll offset kept between frames. Its y is written by the scroll view, by the custom
    /// scrollbar and by drags.
    /// </summary>
    private static Vector2 chapterScrollViewVector = Vector2.zero;

    // styles
    private static GUIStyle chapterButtonStyle;
    /// <summary>
    /// The styles below are fetched from GUI.skin on the first render and then cached. The cached
    /// objects get their overflow.right changed in place during drawing.
    /// </summary>
    private static GUIStyle refreshButtonStyle;
    private static GUIStyle logoutButtonStyle;
    private static GUIStyle updateButtonStyle;
    private static GUIStyle scrollBarStyle;

    private static GUIStyle activeButtonStyle;
    private static GUIStyle bwActiveButtonStyle;
    private static GUIStyle bwButtonStyle;

    private static GUIStyle dullButtonStyle;
    private static GUIStyle dullActiveButtonStyle;

    public static void Draw(Rect rect) {
        PrivoDor.pushSkin(PrivoDor.Instance.chapterSkin);

        PrivoDorLayout chapterPanelLayout = new PrivoDorLayout("ChapterPanel", "main");

        string currentCampaignTitle = ChapterManager.GetCurrentCampaign();

        // Logging out drops back to the soundset view, so the campaign list can't stay open
        // without a login.
        if (!Auth.isLoggedIn()) {
            selectCampaignView = false;
        }

        // Campaign select button
        if (Auth.isLoggedIn() && !selectCampaignView) {
        // Shows the current campaign name cut to 18 characters. Clicking it switches to the
        // campaign list, which is built on the next Draw.
        chapterPanelLayout.addChild(new PrivoDorButton(
            FentetecUtils.TruncateString(currentCampaignTitle, 18),
            "updateButton", () => {
                selectCampaignView = true;
            }));
        }

        // SoundSet search field
        if (!selectCampaignView) {
        // Only the term is stored here. renderChapterButtons filters by
        // PrivoDor.soundsetSearchResults, not by the term itself.
        chapterPanelLayout.addChild(new PrivoDorTextField("soundsetSearchField")
            .setOnChange((data, searchterm) => {
                PrivoDor.currentSoundsetSearchTerm = searchterm;
            }));
        }

        // Message for appstore users logged in with only free soundsets
        if (Fentetec.IsAppStoreBuild()) {
            if (!Auth.isLoggedIn()) {
                chapterPanelLayout.addChild(new PrivoDorLabel("Log in to access your SoundSets", "box")
                        .setWordWrap(true)
                        .setHeightFromContent()
                        .setAlignment(UIControlAlignment.Bottom));
            } else if (onlyHaveFreeChapters) {
                // Depends on onlyHaveFreeChapters as left by earlier list draws, so the message
                // can appear before any list has been drawn.
                chapterPanelLayout.addChild(new PrivoDorLabel("You have no other SoundSets", "box")
                        .setWordWrap(true)
                        .setHeightFromContent()
                        .setAlignment(UIControlAlignment.Bottom));
            }
        }

        // draw campaign or soundset select

        // campaign selection
        if (selectCampaignView) {
            PrivoDorLayout campaignPanel = new PrivoDorLayout("SelectCampaignLayout");
            String[] campaignNames = ChapterManager.GetCampaignNames();

            campaignPanel.setAllowScroll(true);

            foreach (string campaignName in campaignNames) {
                // The value getter returns false for every campaign, so no toggle shows as on.
                // Clicking one sets the campaign and returns to the soundset list.
                campaignPanel.addChild(new PrivoDorToggle(FentetecUtils.TruncateString(campaignName, 18), "updateButton")
                    .setOnGetValue((bool oldval, string data) => {
                        return (false);
                    }, campaignName)
                    .setOnClick((data) => {

                        Debug.Log("Campaign clicked: " + data);

                        ChapterManager.SetCurrentCampaign(data);
                        selectCampaignView = false;

                        return true;
                    }, campaignName)
                    .setName(campaignName));
            }

            chapterPanelLayout.addChild(campaignPanel);
        }

        // soundset selection
        else {
            // This is the only place renderChapterButtons is attached. The layout calls it with
            // draw false to get its size and with true to paint it.
            chapterPanelLayout.addChild(new PrivoDorCustom(renderChapterButtons));
        }

        LayoutManager.render(chapterPanelLayout, rect);

        // Pairs with the pushSkin at the top, so chapterSkin applies only to this panel.
        PrivoDor.popSkin();
    }

    private static Rect renderChapterButtons(Rect rect, bool draw) {
        // The index from GetCurrentSoundsetIndex and the one passed to SetCurrentSoundsetIndex
        // both refer to positions in this array. That is why i, not the button slot j, is compared
        // and stored.
        ChapterOptions[] chapterOptions = ChapterManager.GetCurrentCampaignSoundsets();
        int currentChapterIndex = ChapterManager.GetCurrentSoundsetIndex();
        int chaptersCount = chapterOptions.Length;

        // grab styles
        if (chapterButtonStyle == null) {
            chapterButtonStyle = GUI.skin.GetStyle("button");
        }

        if (refreshButtonStyle == null) {
            refreshButtonStyle = GUI.skin.GetStyle("refreshButton");
        }

        if (logoutButtonStyle == null) {
            logoutButtonStyle = GUI.skin.GetStyle("logoutButton");
        }

        if (updateButtonStyle == null) {
            updateButtonStyle = GUI.skin.GetStyle("updateButton");
        }

        if (scrollBarStyle == null) {
            scrollBarStyle = GUI.skin.GetStyle("verticalScrollbar");
        }

        if (activeButtonStyle == null) {
            activeButtonStyle = GUI.skin.GetStyle("activebutton");
        }

        if (bwActiveButtonStyle == null) {
            bwActiveButtonStyle = GUI.skin.GetStyle("bwactivebutton");
        }

        if (bwButtonStyle == null) {
            bwButtonStyle = GUI.skin.GetStyle("bwbutton");
        }

        if (dullButtonStyle == null) {
            dullButtonStyle = GUI.skin.GetStyle("dullbutton");
        }

        if (dullActiveButtonStyle == null) {
            dullActiveButtonStyle = GUI.skin.GetStyle("dullactivebutton");
        }

        // create a box to fit the list
        int scrollBarWidth = (int)scrollBarStyle.fixedWidth;
        // Example: fixedHeight 40, margin.bottom 4, 10 buttons gives 40*10 + 4*9 = 436. With zero
        // buttons it is 0, not one margin below.
        int contentHeight = Math.Max(0, (int)((chapterButtonStyle.fixedHeight * activeChapterButtonCount) + (chapterButtonStyle.margin.bottom * (activeChapterButtonCount - 1))));
        // boxRect is the content area inside the scroll view. scrollingRect widens the view by the
        // scrollbar width plus 1. For example, rect width 300 with a 12-pixel bar gives a 313-wide
        // view over 300-wide content.
        Rect boxRect = new Rect(0, 0, rect.width, contentHeight);
        Rect scrollingRect = new Rect(rect.x, rect.y, rect.width + scrollBarWidth + 1, rect.height);

        // On the measuring pass nothing is drawn and only scrollingRect is returned.
        if (draw) {
            // begin the scroll view
            chapterScrollViewVector = GUI.BeginScrollView(scrollingRect, chapterScrollViewVector, boxRect);

            // adjust button style right overflows to allow right side scroll bar
            chapterButtonStyle.overflow.right = scrollBarWidth;
            // Buttons are placed rect.width minus scrollBarWidth wide, and this overflow extends
            // their drawn background by the same amount back to full width.
            activeButtonStyle.overflow.right = scrollBarWidth;
            bwActiveButtonStyle.overflow.right = scrollBarWidth;
            bwButtonStyle.overflow.right = scrollBarWidth;
            dullButtonStyle.overflow.right = scrollBarWidth;
            dullActiveButtonStyle.overflow.right = scrollBarWidth;

            // j counts soundsets that pass the filters, including culled ones, and gives each one
            // its vertical slot. i is the soundset index.
            int j = 0; // index into the activeChapterButtonCount
            for (int i = 0; i != chaptersCount; i++) {
                ChapterOptions currentOption = chapterOptions[i % chaptersCount];

                // skip this soundset if it doesn't match the search
                if (PrivoDor.soundsetSearchResults != null &&
                    !PrivoDor.soundsetSearchResults.Contains(currentOption)
                   ) {
                    continue;
                }

                // skip all any soundsets the customer may hide
				if (Fentetec.ShouldHideUnpurchasedSoundsets() && !currentOption.canPlay() && !currentOption.IsPurchased && !currentOption.IsBundled && !currentOption.IsFree) {
					continue;
				}

                // skip any soundsets that are not viewable
                if (!currentOption.canView()) {
                    continue;
                }

                // for performance, early bail-out of the GUI processing the first button's just offscreen above
                if (j * (chapterButtonStyle.fixedHeight + chapterButtonStyle.margin.bottom) > chapterScrollViewVector.y + rect.height ||
                    j * (chapterButtonStyle.fixedHeight + chapterButtonStyle.margin.bottom) < chapterScrollViewVector.y - 60) {

                    j++;

                    continue;
                }

                string shortenedTitle = FentetecUtils.TruncateString(currentOption.Title, 25);

                Rect buttonRect = new Rect(0, j * (chapterButtonStyle.fixedHeight + chapterButtonStyle.margin.bottom), rect.width - scrollBarWidth, chapterButtonStyle.fixedHeight);

                j++;

                // Reached only for rows that are not culled, so a paid soundset scrolled out of
                // view does not clear the flag.
                if (!currentOption.IsFree) {
                    onlyHaveFreeChapters = false;
                }

                // Active soundset
                if (i == currentChapterIndex) {
                    // Activate is called on every drawn pass for the current soundset. The style
                    // reflects playable, downloadable or neither. A click only calls Init when the
                    // chapter is not yet loaded.
                    currentOption.Activate();
                    GUIStyle currentActiveStyle = null;
                    // set active button style
                    if (currentOption.canPlay()) {
                        currentActiveStyle = activeButtonStyle;
                    } else if (currentOption.canDownload()) {
                        currentActiveStyle = dullActiveButtonStyle;
                    } else {
                        currentActiveStyle = bwActiveButtonStyle;
                    }

                    if (GUI.Button(buttonRect, shortenedTitle, currentActiveStyle)) {
                        if (currentOption.chapter == null) {
                            currentOption.Init();
                        }
                    }
                }

                // Not active soundset
                else {
                    // set button style
                    GUIStyle currentStyle = null;

                    if (currentOption.canPlay()) {
                        currentStyle = chapterButtonStyle;
                    } else if (currentOption.canDownload()) {
                        currentStyle = dullButtonStyle;
                    } else {
                        currentStyle = bwButtonStyle;
                    }

                    // Clicks are ignored while the tracker reports scrolling, so ending a drag
                    // over a button does not select it. Selecting a soundset leaves mood editing,
                    // hides the info view, stops any preview and resets the other panels' scroll.
                    if (GUI.Button(buttonRect, shortenedTitle, currentStyle)) {
                        if (!chapterTracker.IsScrolling()) {
							ChapterManager.SetCurrentSoundsetIndex(i);
                            PrivoDor.isEditingMoods = false;
                            PrivoDor.showSoundsetInfo = false;

                            if (Fentetec.conductor.chapterPreview.isPlaying) {
                                Fentetec.conductor.chapterPreview.Stop();
                            }

                            MoodPanel.ResetScrolling();
                            ElementPanel.ResetScrolling();
                            OneshotPanel.ResetScrolling();
                        }
                    }
                }

                // Soundset update badge
                if (currentOption.canPlay() && currentOption.chapter != null && currentOption.chapter.UpdateAvailable) {
                    // The badge is a button-sized box shifted 6 right and 4 up, so it sits offset
                    // over the row.
                    GUI.Box(new Rect(buttonRect.xMin + 6, buttonRect.yMin - 4, buttonRect.width, buttonRect.height), "", "updateBadge");
                }

                // Soundset download progress bar
                if (currentOption.IsDownloading()) {
                    // Drawn only on Repaint. DownloadProgress is treated as a percentage: 45 gives
                    // 0.45. The fill texture is drawn full width inside a group clipped to
                    // width*progress, which crops it. The bar is 2 pixels high, 17 above the row's
                    // bottom.
                    if (Event.current.type.Equals(EventType.Repaint)) {
                        float progress = currentOption.DownloadProgress() / 100f;
                        Rect progressBgRect = new Rect(buttonRect.xMin + 10, buttonRect.yMax - 17, buttonRect.width - 10, 2);
                        GUI.DrawTexture(progressBgRect, PrivoDor.progressBarBgTexture);

                        PrivoDor.BeginGUIGroup(new Rect(progressBgRect.xMin, progressBgRect.yMin, progressBgRect.width * progress, progressBgRect.height));
                        GUI.DrawTexture(new Rect(0, 0, progressBgRect.width, progressBgRect.height), PrivoDor.progressBarTexture);
                        PrivoDor.EndGUIGroup();
                    }
                }
            }

            // Stored for the next pass's contentHeight.
            activeChapterButtonCount = j;

            // end the scroll view that we began above.
            GUI.EndScrollView();

            // adjust the scrollbar value, if needed
            float rightScrollBarY = boxRect.height - scrollingRect.height;
            float visibleScrollThumbRatio = 1f * scrollingRect.height / boxRect.height;

            // With no buttons the content height is 0, the ratio becomes infinite and this block
            // is skipped, so neither division runs.
            if (visibleScrollThumbRatio < 1f) {
                float normalizedScrollbarY = GUI.VerticalScrollbar(new Rect(rect.width - scrollBarWidth + 1, rect.y, scrollBarWidth, scrollingRect.height), chapterScrollViewVector.y / rightScrollBarY * (1 - visibleScrollThumbRatio), visibleScrollThumbRatio, 0f, 1f);

                chapterScrollViewVector.y = normalizedScrollbarY * rightScrollBarY / (1 - visibleScrollThumbRatio);
            }

            // Allow the chapterScrollViewVector's y to be changed by a drag.
            if (DialogManager.GetActiveDialog() == "" && PrivoDor.chapterPanelCurrentPos == PrivoDor.chapterColumnWidth) {
                chapterTracker.setRect(scrollingRect);
                chapterScrollViewVector.y += chapterTracker.getYDelta();
            }
        }

        // Returned on both passes, so the layout gets the same size when measuring and when
        // painting.
        return scrollingRect;
    }

}
