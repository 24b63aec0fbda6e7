/*
 * Builds and draws the horizontal bottom dashboard each frame. It holds settings, info and edit
 * buttons for a playable soundset, the oneshot tooltip, stop and copy-stop-link controls, an
 * element/oneshot panel switch and the main volume slider. Most buttons toggle PrivoDor or
 * Fentetec flags that other panels read. The volume is synced between Fentetec.mainVolume and the
 * "dashboard"/"mainVolumeSlider" form value before the layout renders. The input rect is returned
 * unchanged.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;

[System.Serializable]
public class Dashboard : MonoBehaviour
{

    public static Rect Draw(Rect rect, int oneshotPanelWidth)
    {
        PrivoDorLayout dashLayout = new PrivoDorLayout("dashboard")
            .setDirection(UILayoutDirection.Horiz);

        // Spacers shrink from 15 to 8 pixels when the element toggle is shown.
        int spacerWidth = 15;
        if (PrivoDor.drawElementToggle) {
            spacerWidth = 8;
        }

        dashLayout.addChildren(new  PrivoDorSpacer(spacerWidth),
                               new  PrivoDorButton("", "dashboardSettingsBtn",
                               () =>  {
                                     SettingsDialog.ShowSettingsDialog();
                               }));

        ChapterOptions currChapter = ChapterManager.GetCurrentSoundset();

        // The info, edit and tooltip controls need a current soundset. The stop controls and the
        // volume slider are added without one.
        if (currChapter != null) {
            if (currChapter.canPlay()) {
                // info about chapter button
                dashLayout.addChildren(new PrivoDorSpacer(spacerWidth),
                                       new PrivoDorButton("", "dashboardAboutBtn",
                                       () => {
                                           // The lambda returns the result of the assignment,
                                           // which is the flipped value.
                                           return PrivoDor.showSoundsetInfo = !PrivoDor.showSoundsetInfo;
                                       }));
            }

            // edit button
            if (PrivoDor.isEditingMoods) {
                // The Done button appears while editing even if the soundset is not playable. Edit
                // appears only for a playable one.
                dashLayout.addChildren(new PrivoDorSpacer(spacerWidth),
                                       new PrivoDorButton("", "dashboardEditDoneBtn",
                                       () => {
                                           return PrivoDor.isEditingMoods = false;
                                       }));
            } else if (currChapter.canPlay()) {
                dashLayout.addChildren(new PrivoDorSpacer(spacerWidth),
                                       new PrivoDorButton("", "dashboardEditBtn",
                                       () => {
                                           return PrivoDor.isEditingMoods = true;
                                       }));
            }

            // oneshot tooltip text
            if (oneshotPanelWidth > 0 && currChapter.canPlay()) {
                // GUI.tooltip is read while the layout is being built, before this frame's
                // controls render. The label holds whatever text the tooltip has at that point.
                dashLayout.addChildren(new PrivoDorLabel(GUI.tooltip, "Label")
                                       .setWidth(oneshotPanelWidth)
                                       .setHeight(PrivoDor.dashboardHeight)
                                       .setAlignment(UIControlAlignment.Right));
            }
        }

        // stop button
        if (Fentetec.isStopped) {
            // The Stopped button has no action and is disabled, so it only shows state.
            dashLayout.addChildren(new PrivoDorSpacer(spacerWidth),
                                   new PrivoDorButton("Stopped", "stoppedButton", (Func<bool>)null)
                                   .setIsDisabled(true));
        } else {
            // In URI mode Stop is disabled, and the copy-link control below offers the stop action
            // instead.
            dashLayout.addChildren(new PrivoDorSpacer(spacerWidth),
                                   new PrivoDorButton("Stop", "stopButton", () => {
                                       Fentetec.Stop();
                                   }).setIsDisabled(PrivoDor.uriModeEnabled));
        }

        if (PrivoDor.uriModeEnabled) {
            // grab the stop URI button
            dashLayout.addChild(
                new PrivoDorCustom((rect2, draw) => {
                    // The control returns an empty rect, so the layout reserves no space for it.
                    // Its 31x32 button is drawn 10 pixels left of its slot and copies the
                    // "stop-all" URI with a null soundset.
                    if (draw) {
                        PrivoDor.pushSkin(PrivoDor.Instance.moodSkin);

                        Rect getBtnRect = new Rect(rect2.xMin - 10, rect2.yMin, 31, 32);

                        if (GUI.Button(getBtnRect, "", "getURIButton")) {
                            string uri = ChapterManager.GetURI(null, "stop-all");
                            Fentetec.CopyToClipboard (uri);
                            Notifications.Notify("Link for 'stop' copied to clipboard");
                        }
                        PrivoDor.popSkin();
                    }

                    return new Rect(0, 0, 0, 0);
                })
            );
        }

        // The label and style name the panel the click switches to.
        if (currChapter != null && currChapter.canPlay() && PrivoDor.drawElementToggle) {
            // element panel button
            dashLayout.addChildren(new PrivoDorSpacer(15).setAlignment(UIControlAlignment.Right), new PrivoDorButton(PrivoDor.showElementPanel ? "Oneshots" : "Elements", PrivoDor.showElementPanel ? "dashboardOneshotsBtn" : "dashboardElementsBtn", () => {
                if (PrivoDor.showElementPanel) {
                    PrivoDor.showElementPanel = false;
                } else {
                    PrivoDor.showElementPanel = true;
                }
                // Opening or closing the element panel also closes an open chapter panel, and both
                // transitions are flagged.
                PrivoDor.elementPanelTransitioning = true;
                if (PrivoDor.showChapterPanel) {
                    PrivoDor.showChapterPanel = false;
                    PrivoDor.chapterPanelTransitioning = true;
                }
            }).setAlignment(UIControlAlignment.Right));
        }

        // The slider covers 0 to 1, sizes between 50 and 350 pixels and is hidden when it doesn't
        // fit.
        dashLayout.addChildren(
            new PrivoDorSpacer(spacerWidth),
            new PrivoDorHorizontalSlider("mainVolumeSlider", 0, 1)
            .setMinWidth(50)
            .setMaxWidth(350)
            .setHideOnOverflow(true)
        );

        // Draw everything
        GUI.Box(rect, "", "dashboard");

        // horiz slider value, workaround for the Knob reset bug
        float prevMainVol = Fentetec.mainVolume;

        // Seeds the form value from the current volume only once. After that, the form value is
        // what gets read.
        if (!FormStateManager.keyExists("dashboard", "mainVolumeSlider")) {
            FormStateManager.setFormValue("dashboard", "mainVolumeSlider", Fentetec.mainVolume.ToString());
        }

        Fentetec.mainVolume = FormStateManager.getFormValueAsFloat("dashboard", "mainVolumeSlider");

        // if the main volume changes, update fade timings on any active mood players
        if (prevMainVol != Fentetec.mainVolume) {
            // Only a real change triggers the fade-timing update, not every frame.
            Fentetec.conductor.OnMainVolumeChange();
        }

        LayoutManager.render(dashLayout, rect);

        return rect;
    }
}
