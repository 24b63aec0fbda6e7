/*
 * Builds the mood panel for the current chapter and the dialog for saving a custom mood. Draw
 * reuses a layout cached under a key of chapter slug, edit mode and URI mode for up to 0.2 s;
 * otherwise it builds one row per mood, caches the layout and renders it. Each row has a play/stop
 * button, plus reorder and delete buttons in edit mode or a copy-link button in URI mode. Outside
 * edit mode an add button opens the dialog, whose Save passes through OnMoodSaveClicked to
 * SaveCustomMood.
 */
using UnityEngine;

[System.Serializable]
public class MoodPanel : MonoBehaviour {

    public static void SaveCustomMood(Chapter chapter, string moodName) {
        Mood mood = null;
        Mood existingMood = chapter.GetMoodByName(moodName);
        // Only a custom mood with the same name is reused; if a non-custom mood has that name, a
        // new Mood is created and added alongside it.
        if(existingMood != null && existingMood.isCustom) { //User can overwrite existing mood
            mood = existingMood;
        }
        else {  //Save a new mood
            mood = new Mood();
        }

        // The title and flags are set after InitAdHoc(chapter), so they hold over whatever that
        // call assigns, for both an overwrite and a new save.
        mood.InitAdHoc(chapter);
        mood.isAdHoc = false;
        mood.isCustom = true;
        mood.Title = moodName;
        // This repeats the test above so that the chapter updates the mood it already holds
        // instead of adding a second copy.
        if(existingMood != null && existingMood.isCustom) { //User can overwrite existing mood
            chapter.UpdateCustomMood(mood);
        }
        else {  //Save a new mood
            chapter.AddCustomMood(mood);
        }
    }

    public static void OnMoodSaveClicked(Chapter chapter) {
        // The name is trimmed before being cut to 30 characters, so a 35-character entry keeps its
        // first 30, and an entry of only spaces becomes empty and is rejected below.
        string moodName = FormStateManager.getFormValueAsString("AddCustomMood", "name").Trim();
        if(moodName.Length > 30) {
            moodName = moodName.Substring(0, 30);
        }
        if(moodName == "") {
            Notifications.Notify("You need to enter a name for your new mood");
            return;
        }

        
        // Any mood with this name triggers the prompt, including a non-custom one, which
        // SaveCustomMood then saves as a new mood.
        if(chapter.GetMoodByName(moodName) != null) {
            PrivoDor.ShowConfirmationDialog("Overwrite existing mood?", "", "Overwrite", delegate() {
                SaveCustomMood(chapter, moodName);
                DialogManager.HideActiveDialog();
            },
            "Cancel", delegate {
                // Cancel reopens the dialog with resetForm false, so the AddCustomMood form values
                // are not cleared.
                ShowAddCustomMoodDialog(chapter, false);
            });
        }
        else {
            SaveCustomMood(chapter, moodName);
            DialogManager.HideActiveDialog();
        }
    }

    /// <summary>
    /// The layout is named AddCustomMood, which is the form OnMoodSaveClicked reads the name field
    /// from; resetForm clears those values before the dialog is shown.
    /// </summary>
    public static void ShowAddCustomMoodDialog(Chapter chapter, bool resetForm) {
        var addCustomMoodLayout = new PrivoDorLayout("AddCustomMood");
        addCustomMoodLayout.
        addChildren(
            new PrivoDorLabel("Save custom mood", "headingText").setWordWrap(true).setHeightFromContent(),
            new PrivoDorSpacer(0, 20),
            new PrivoDorLayout().setDirection(UILayoutDirection.Horiz).addChildren(
                new PrivoDorLabel("Mood name").setWidth(120),
                new PrivoDorTextField("name").setDefaultFocus(true)
            ),
            new PrivoDorSpacer(0, 10),
            new PrivoDorLayout().addChildren(
                new PrivoDorButton("Save").setIsDefaultAction(true).setWidthByPercent(0.5f).setHeightFromContent().setAlignment(UIControlAlignment.Right).setOnClick(delegate { OnMoodSaveClicked(chapter); }),
                new PrivoDorButton("Cancel").expandWidth().setHeightFromContent().setOnClick(delegate { DialogManager.HideActiveDialog(); })
            ).setDirection(UILayoutDirection.Horiz)
        );
        if(resetForm) {
            FormStateManager.resetFormValues("AddCustomMood");
        }
        DialogManager.SetActiveDialog("CustomMoodDialog", addCustomMoodLayout, 400, PrivoDor.Instance.dialogSkin, true);
    }

    public static void Draw(Rect rect) {
        if(ChapterManager.GetCurrentSoundset() == null) {
            return;
        }
        var chapter = ChapterManager.GetCurrentSoundset().chapter;
        if(chapter == null || chapter.Moods == null) {
            return;
        }

        // Edit and URI modes are part of the key, so toggling either one builds a separate layout
        // at once. The current mood and the mask flag are not in the key, so changes to them
        // appear only once the cached entry is 0.2 s old.
        var hashKey = "MoodPanel_" + chapter.Slug + "_" + PrivoDor.isEditingMoods + "_" + PrivoDor.uriModeEnabled;
        var mainLayout = LayoutManager.getCachedLayout(hashKey, 0.2f) as PrivoDorLayout;
        if(mainLayout != null) {
            LayoutManager.render(mainLayout, rect);
            return;
        }

        mainLayout = new PrivoDorLayout("MoodPanel").setAllowScroll(true);
        mainLayout.addChild(new PrivoDorSpacer(0, PrivoDor.Instance.moodPanelVerticalOffset));
        for(int i = 0; i < chapter.Moods.Length; i++) {
            Mood mood = chapter.Moods[i % chapter.Moods.Length];
            var horizLayout = new PrivoDorLayout("moodPanelRow");
            horizLayout.setDirection(UILayoutDirection.Horiz).
                        setAnimate(true).
                        setName(mood.Title);
            mainLayout.addChild(horizLayout);
            // The tie line is a custom control that draws a 3-pixel box 50 px right of and 31 px
            // below the row's origin. It is 300 px wide for custom moods and 240 px for others,
            // and it reports a zero rect.
            if(PrivoDor.isEditingMoods && PrivoDor.Instance.drawMoodEditTieLine) {
                horizLayout.addChild(
                    new PrivoDorCustom(delegate(Rect rect2, bool draw, Mood data) {
                        if(draw) {
                            GUI.Box(new Rect(rect2.xMin + 50, rect2.yMin + 31, data.isCustom ? 300 : 240, 3), "", "box");
                        }
                        return new Rect(0, 0, 0, 0);
                    }, mood)
                );
            }
            horizLayout.addChild(
                new PrivoDorButton(
                    mood.Title,
                    Fentetec.conductor.currentMood == mood ? "activebutton" : "button").
                    setIsDisabled(PrivoDor.showingMainPanelMask || PrivoDor.uriModeEnabled).
                    setMinWidth(100).
                    setMaxWidth(180).
                    setOnClick(delegate (Mood data) {
                        var theMood = data;
                        if(Fentetec.conductor.currentMood == theMood) {
                            Fentetec.conductor.StopMood();
                        }
                        else {
                            Fentetec.conductor.PlayMood(theMood);
                        }
                    }, mood).setAlpha(PrivoDor.uriModeEnabled ? 0.7f : 1.0f)
            );
            // The first row's up button and the last row's down button are disabled and dimmed to
            // 0.5; with a single mood, both are.
            if(PrivoDor.isEditingMoods) {
                horizLayout.addChild(
                    new PrivoDorButton(
                        "",
                        i == 0 ? "moodUpDisabled" : "moodUpButton").
                        setIsDisabled(i == 0).
                        setOnClick(delegate (int index) {
                            chapter.ReorderMoods(index, true);
                        }, i).setAlpha(i == 0 ? 0.5f : 1.0f)
                );
                horizLayout.addChild(
                    new PrivoDorButton(
                        "",
                        i == chapter.Moods.Length - 1 ? "moodDownDisabled" : "moodDownButton").
                        setIsDisabled(i == chapter.Moods.Length - 1).
                        setOnClick(delegate (int index) {
                            chapter.ReorderMoods(index, false);
                        }, i).setAlpha(i == chapter.Moods.Length - 1 ? 0.5f : 1.0f)
                );
                if(mood.isCustom) {
                    horizLayout.addChild(
                        new PrivoDorButton(
                            "",
                            "moodDeleteButton").
                            setOnClick(delegate (int index) {
                                // Deletion asks for confirmation first; both choices close the
                                // dialog.
                                PrivoDor.ShowConfirmationDialog("Are you sure you want to delete this custom mood?", "", "Delete", delegate() {
                                    chapter.DeleteMoodAtIndex(index);
                                    DialogManager.HideActiveDialog();
                                },
                                "Cancel", delegate {
                                    DialogManager.HideActiveDialog();
                                });
                                
                            }, i)
                    );
                }
            }
            else if(PrivoDor.uriModeEnabled) {
                horizLayout.addChild(
                    new PrivoDorButton(
                        "",
                        "getURIButton").
                            setOnClick(delegate (Mood mood2) {
                                // Copies the play URI for this row's mood and confirms with a
                                // notification naming it.
                                Fentetec.CopyToClipboard(ChapterManager.GetURI(mood2, "play"));
                                Notifications.Notify("Link for '" + mood2.Title + "' copied to clipboard");
                            }, mood).setOffset(new Vector2(-40, -8))
                );
            }
        }
        if(!PrivoDor.isEditingMoods) {
            var btnLayout = new PrivoDorLayout().setDirection(UILayoutDirection.Horiz);
            btnLayout.addChild(new PrivoDorSpacer(rect.width / 2 - 24, 0)); //24 accounts for the default button width
            // The add button is disabled unless a non-one-shot sound is playing, and it is
            // disabled in URI mode; with a rect width of 300, the spacer before it is 126 px.
            bool disabled = !chapter.isNonOneshotPlaying() || PrivoDor.isEditingMoods || PrivoDor.uriModeEnabled;
            btnLayout.addChild(    //Add
                new PrivoDorButton("", "addMoodButton").
                        setIsDisabled(disabled).
                        setOnClick(delegate(Chapter data) {
                            ShowAddCustomMoodDialog(data, true);
                        }, chapter).
                        setAlpha(disabled ? 0.5f : 1.0f)
            );
            mainLayout.addChild(new PrivoDorSpacer(0, -12));
            mainLayout.addChild(btnLayout);
        }
        // The layout is cached before rendering, so even this first render skips saving its form
        // state.
        LayoutManager.cacheLayout(hashKey, mainLayout);
        LayoutManager.render(mainLayout, rect);
    }

    public static void ResetScrolling() {
        // Clears the form values stored under MoodPanel, the name the main layout is created with.
        FormStateManager.resetFormValues("MoodPanel");
    }
}
