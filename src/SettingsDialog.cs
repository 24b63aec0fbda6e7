/*
 * Builds the settings dialog and the sub-dialogs it opens: speaker mode, soundset updates,
 * clearing soundset data and 3rd party app integration. Each Show method assembles a
 * PrivoDorLayout tree and hands it to DialogManager.SetActiveDialog, which replaces whatever
 * dialog was active. Settings, updates and clear-data layouts go through LayoutManager's cache
 * under a fixed key, and any handler that changes what those layouts display purges that key
 * before the next Show call so the tree is rebuilt from current state. Sub-dialogs return to
 * Settings through their Close buttons. The speaker-mode table and the chosen mode's label are
 * static and shared by every method here.
 */
using System.Collections;
using UnityEngine;

using System;


// ------------------------------------------------------------------------------------------------
[Serializable]
public class SettingsDialog:MonoBehaviour
{
	/// <summary>
	/// Label of the active speaker mode, shown in the Settings dialog; set when a mode is picked,
	/// or lazily by ShowSettingsDialog from the current AudioSettings.speakerMode when still null
	/// or empty.
	/// </summary>
	public static string currentSpeakerModeName;
	/// <summary>
	/// Each entry holds a "label" string and a "mode" AudioSpeakerMode; the array order is the
	/// order the toggles appear in the speaker mode dialog.
	/// </summary>
	public static Hashtable[] speakerModes;
	/// <summary>
	/// Filled once, before any static member is used, so speakerModes is never null when the Show
	/// methods iterate it.
	/// </summary>
	static SettingsDialog(){
		// speaker mode data
		speakerModes = new Hashtable[]{
			new Hashtable{
				{ "label", "Mono" },
				{ "mode", AudioSpeakerMode.Mono }
			},
			new Hashtable{
				{ "label", "Stereo" },
				{ "mode", AudioSpeakerMode.Stereo }
			},
			new Hashtable{
				{ "label", "Quad" },
				{ "mode", AudioSpeakerMode.Quad }
			},
			new Hashtable{
				{ "label", "Surround" },
				{ "mode", AudioSpeakerMode.Surround }
			},
			new Hashtable{
				{ "label", "5.1 Surround" },
				{ "mode", AudioSpeakerMode.Mode5point1 }
			},
			new Hashtable{
				{ "label", "7.1 Surround" },
				{ "mode", AudioSpeakerMode.Mode7point1 }
			}
		};
	}
	// ------------------------------------------------------------------------------------------------
	public static void ShowSetSpeakerModeDialog(){
		// This dialog is not cached: the toggle list is built afresh on every call, so the " *"
		// marker and checked states follow the current driver and settings.
		PrivoDorLayout formSetSpeakerModeDialog = new PrivoDorLayout("SetSpeakerModeDialogForm");
		// One toggle per table entry, six in all.
		foreach(Hashtable modeData in speakerModes){
			// The casts rely on every entry having both keys with these types; a missing key would
			// make the unboxing cast throw.
			AudioSpeakerMode mode = (AudioSpeakerMode)modeData["mode"];
			string name = (string)modeData["label"];
			// The toggle text gets " *" when its mode equals the driver's reported capability,
			// e.g. "Stereo *", matching the footer note below.
			formSetSpeakerModeDialog.addChild(
				new PrivoDorToggle(name +
				                  (mode == AudioSettings.driverCapabilities ? " *" : ""))
				.setOnGetValue(
					delegate(bool oldval,
					         Hashtable data){
						// Evaluated from the per-toggle Hashtable rather than the loop variables,
						// so each toggle compares its own mode with the live
						// AudioSettings.speakerMode; the old value argument is ignored.
						return ((AudioSpeakerMode)data["speakerMode"] ==
						        AudioSettings.speakerMode) ? true : false;
					},
					new Hashtable{
						{ "speakerMode", mode },
						{ "label", name }
					})
				.setOnClick(
					delegate(Hashtable data){
						// Applies the mode, remembers its label for the Settings row and persists
						// the choice through ChapterManager.SaveCustomSettings.
						AudioSettings.speakerMode = (AudioSpeakerMode)data["speakerMode"];
						currentSpeakerModeName = (string)data["label"];
						ChapterManager.SaveCustomSettings();
						// The Settings layout shows the mode's name, so it is built afresh.
						LayoutManager.purgeCachedLayout("SettingsDialog");
						return true;
					},
					new Hashtable{
						{ "speakerMode", mode },
						{ "label", name }
					})
				.setWidth(150)
				.setName(name)
			);
		}
		
		// Fixed header and footer rows come first; the scrollable toggle form is added last so it
		// fills the space left between them.
		PrivoDorLayout layoutSetSpeakerModeDialog = new PrivoDorLayout();
		layoutSetSpeakerModeDialog.addChildren(new PrivoDorControl[]{
			new PrivoDorLabel("Set Active Speaker Mode",
			                 "headingText")
			.setWordWrap(true)
			.setHeightFromContent(),
			
			new PrivoDorSpacer(0,
			                  10),
			
			new PrivoDorTexture(PrivoDor.horizontalRuleTexture)
			.setHeight(1),
			
			new PrivoDorSpacer(0,
			                  10),
			
			new PrivoDorLayout()
			.addChildren(new PrivoDorControl[]
			             {
			             	new PrivoDorButton("Close")
			             	.setWidthFromContent()
			             	.setHeightFromContent()
			             	.setAlignment(UIControlAlignment.Right)
			             	.setOnClick(
			             		delegate(){
			             			// Close returns to the Settings dialog rather than hiding, so
			             			// the user lands back on the screen that opened this one.
			             			ShowSettingsDialog();
			             		}
			             	),
			             	
			             	new PrivoDorLabel("* Default speaker mode")
			             })
			.setDirection(UILayoutDirection.Horiz)
			.setAlignment(UIControlAlignment.Bottom),

			
			new PrivoDorSpacer(0,
			                  5)
			.setAlignment(UIControlAlignment.Bottom),

			new PrivoDorTexture(PrivoDor.horizontalRuleTexture)
			.setHeight(1)
			.setAlignment(UIControlAlignment.Bottom),
			
			new PrivoDorSpacer(0,
			                  5)
			.setAlignment(UIControlAlignment.Bottom),
			
			formSetSpeakerModeDialog.setAllowScroll(true)
		});
		
		DialogManager.SetActiveDialog("SetSpeakerModeDialog",
		                              layoutSetSpeakerModeDialog,
		                              350,
		                              PrivoDor.Instance.dialogSkin,
		                              true);
	}
	/// <summary>
	/// Lists every playable soundset that has an update, with Install or Cancel for each. The
	/// layout is cached, so progress and button text only change when the cache entry is rebuilt,
	/// as it is after Install or Cancel.
	/// </summary>
	public static void ShowInstallSoundsetUpdateDialog(){
		// Builder that returns the cached layout when present, otherwise builds, caches and
		// returns a new one; it is invoked once below.
		Func<PrivoDorLayout> sc = delegate{
			PrivoDorLayout layoutInstallSoundsetUpdateDialog = LayoutManager.getCachedLayout("InstallSoundsetUpdateDialog",2);
			if(layoutInstallSoundsetUpdateDialog != null){
				return layoutInstallSoundsetUpdateDialog;
			}

			// The named outer layout holds heading, Close row and rules; rows go into the
			// scrollable form added last.
			layoutInstallSoundsetUpdateDialog = new PrivoDorLayout("InstallSoundsetUpdateDialog");
			PrivoDorLayout formInstallSoundsetUpdateDialog = new PrivoDorLayout().setAllowScroll(true);

			layoutInstallSoundsetUpdateDialog.addChildren(new PrivoDorControl[]{
					new PrivoDorLabel("Soundset Updates","headingText").setWordWrap(true).setHeightFromContent(),
					new PrivoDorSpacer(0,20),
					new PrivoDorTexture(PrivoDor.horizontalRuleTexture)
					.setHeight(1),
					new PrivoDorSpacer(0,10),
					new PrivoDorLayout()
					.addChild(
						new PrivoDorButton("Close")
						.setWidthFromContent()
						.setHeightFromContent()
						.setAlignment(UIControlAlignment.Right)
						.setOnClick( delegate(){
							// Close goes back to Settings; any download started here keeps
							// running, since nothing is cancelled on close.
							ShowSettingsDialog();
						})
					)
					.setDirection(UILayoutDirection.Horiz)
					.setAlignment(UIControlAlignment.Bottom),
					new PrivoDorSpacer(0,10)
					.setAlignment(UIControlAlignment.Bottom),
					new PrivoDorTexture(PrivoDor.horizontalRuleTexture)
					.setHeight(1)
					.setAlignment(UIControlAlignment.Bottom),
					new PrivoDorSpacer(0,10)
					.setAlignment(UIControlAlignment.Bottom),
					formInstallSoundsetUpdateDialog
				});

			// co is declared inside the loop body, so each row's closures and arguments refer to
			// that row's own ChapterOptions.
			for(int i = 0; i < ChapterManager.chapterOptions.Length; i++){
				ChapterOptions co = ChapterManager.chapterOptions[i % ChapterManager.chapterOptions.Length];
				// co.chapter is checked for null before UpdateAvailable is read, so soundsets
				// without chapter data are skipped rather than throwing.
				if(co.canPlay() && co.chapter != null && co.chapter.UpdateAvailable){
					PrivoDorLayout layoutUpdates = new PrivoDorLayout().setDirection(UILayoutDirection.Horiz);
					// Snapshot taken at build time; both the button text and the click action
					// below use it, so they stay consistent with each other for the life of this
					// cached layout.
					bool downloading = co.IsDownloading();
					string updateMessage = "";

					if(downloading){
						// A negative progress value is shown as 0, e.g. -1 becomes "Title\n(0% of
						// <size>)".
						int dp = co.DownloadProgress();
						if(dp < 0){ dp = 0; }
						updateMessage = co.Title + "\n(" + dp.ToString() + "% of " + co.getFormattedDownloadSize() + ")";
					}
					else{
						updateMessage = co.Title + "\n(" + co.getFormattedDownloadSize() + ")";
					}
					layoutUpdates.addChildren(new PrivoDorControl[]{
							new PrivoDorButton(downloading?"Cancel":"Install")
							.setWidthFromContent()
							.setHeightFromContent()
							.setAlignment(UIControlAlignment.Right)
							.setOnClick( delegate(ChapterOptions data){
								if(data != null){
									if(downloading){
										data.CancelDownload();
									}
									else{
										data.CommenceDownload();
									}
								}
								// Without the purge, the reopen would return the cached tree whose
								// buttons still say Install or Cancel from before the click.
								LayoutManager.purgeCachedLayout("InstallSoundsetUpdateDialog");
								ShowInstallSoundsetUpdateDialog();
							}, co),
							new PrivoDorLabel(FentetecUtils.TruncateString(updateMessage, 25))
						});
					
					// Each qualifying soundset adds exactly one horizontal row, so the child count
					// below equals the number of listed updates.
					formInstallSoundsetUpdateDialog.addChild(layoutUpdates);
				}
			}
			
			// When no soundset qualified, a message is shown in place of an empty scroll area.
			if(formInstallSoundsetUpdateDialog.getChildren().Count == 0){
				formInstallSoundsetUpdateDialog.addChild(
					new PrivoDorLabel("There are no Soundset updates available.","multilinelabel")
					.setWordWrap(true).setWidthFromContent().setHeightFromContent()
				);
			}
			LayoutManager.cacheLayout("InstallSoundsetUpdateDialog", layoutInstallSoundsetUpdateDialog);
			return layoutInstallSoundsetUpdateDialog;
		};
		
		DialogManager.SetActiveDialog("InstallSoundsetUpdateDialog", 
		                              sc(),
                          350,
                          PrivoDor.Instance.dialogSkin,
                          true
                         );
	} // SettingsDialog.ShowInstallSoundsetUpdateDialog
	public static void ShowClearSoundsetDataDialog(){
		// Same cache-or-build pattern as the updates dialog, under its own key.
		Func<PrivoDorLayout> sc = delegate{
			PrivoDorLayout layoutClearSoundsetDataDialog = LayoutManager.getCachedLayout("ClearSoundsetDataDialog",2);
			if(layoutClearSoundsetDataDialog != null){
				return layoutClearSoundsetDataDialog;
			}
			layoutClearSoundsetDataDialog = new PrivoDorLayout("ClearSoundsetDataDialog");
			PrivoDorLayout formClearSoundsetDataDialog = new PrivoDorLayout().setAllowScroll(true);

			// The Close row is built first so it can be placed before the optional Clear All and
			// Refresh All row.
			PrivoDorLayout layoutButtons = new PrivoDorLayout().addChild(
				new PrivoDorButton("Close")
				.setWidthFromContent()
				.setHeightFromContent()
				.setAlignment(UIControlAlignment.Right)
				.setOnClick(
					delegate(){
						// Close returns to Settings without purging this dialog's cache.
						ShowSettingsDialog();
					}
				)
			);

			layoutClearSoundsetDataDialog.addChildren(new PrivoDorControl[]{
					new PrivoDorLabel("Clear SoundSet Data","headingText").setWordWrap(true).setHeightFromContent(),
					new PrivoDorSpacer(0,10),
					new PrivoDorTexture(PrivoDor.horizontalRuleTexture).setHeight(1),
					new PrivoDorSpacer(0,10),
					layoutButtons.setDirection(UILayoutDirection.Horiz).setAlignment(UIControlAlignment.Bottom)
				});

			// Only soundsets that report stored data get a Clear Data row.
			for(int i = 0; i < ChapterManager.chapterOptions.Length; i++){
				ChapterOptions co = ChapterManager.chapterOptions[i % ChapterManager.chapterOptions.Length];
				if(co.HasData()){
					PrivoDorLayout layoutForm = new PrivoDorLayout();
						layoutForm.addChildren(new PrivoDorControl[]{
								new PrivoDorButton("Clear Data")
								.setWidthFromContent()
								.setHeightFromContent()
								.setAlignment(UIControlAlignment.Right)
								.setOnClick(
									delegate(ChapterOptions data){
										// The message uses the captured co, while the Yes handler
										// gets data through the dialog's argument. Both point to the
										// row's soundset.
										PrivoDor.ShowConfirmationDialog("Please confirm!",
										                               "Are you sure you want to clear the data for '"+co.Title+"' from this device?",
										                               "Yes!",
										                               delegate(ChapterOptions cd){
										                               	// The confirmation passes data back as cd; a null cd
										                               	// skips clearing but the dialog is still rebuilt.
										                               	if(cd != null){
										                               		cd.ClearData();
										                               	}
										                               	// Reopened after clearing from a fresh layout, so
										                               	// the cleared row is gone.
										                               	LayoutManager.purgeCachedLayout("ClearSoundsetDataDialog");
										                               	ShowClearSoundsetDataDialog();
										                               },
										                               "No wait...",
										                               delegate(){
										                               	// Declining reopens this dialog from the cache,
										                               	// which still matches since nothing was cleared.
										                               	ShowClearSoundsetDataDialog();
										                               },
										                               data);
									},
									co
								),
								new PrivoDorLabel(co.Title)
							})
						.setDirection(UILayoutDirection.Horiz);
					formClearSoundsetDataDialog.addChild(layoutForm);
				}
			}

			// An empty form gets a message, and the bulk buttons are left out because there is
			// nothing to act on.
			if(formClearSoundsetDataDialog.getChildren().Count == 0){
				formClearSoundsetDataDialog.addChild(
					new PrivoDorLabel("There are no SoundSets to remove.","centeredText")
					.setWordWrap(true).setHeightFromContent()
				);
			}
			else{
				// Clear All and Refresh All exist only when at least one row was listed; their row
				// sits after Close and before the bottom rule.
				PrivoDorControl clearAll = new PrivoDorButton("Clear All")
					.setWidthFromContent()
					.setHeightFromContent()
					.setAlignment(UIControlAlignment.Right)
					.setOnClick(
					delegate(){
						// Both bulk actions go through a confirmation dialog, which replaces this
						// one until Yes or No is picked.
						PrivoDor.ShowConfirmationDialog("Please confirm!",
						                               "Are you sure you want to remove all SoundSet data from this device?",
						                               "Yes!",
						                               delegate(){
						// The dialog is hidden after this instead of being reopened, since the
						// list would no longer match; its cached layout goes too.
						ChapterManager.ClearAllData();
						LayoutManager.purgeCachedLayout("ClearSoundsetDataDialog");
						DialogManager.HideActiveDialog();
						},
						"No wait...",
						delegate(){
							// Declining returns to this dialog as it was cached.
							ShowClearSoundsetDataDialog();
						});


					}
				);

				PrivoDorControl refreshAll = new PrivoDorButton("Refresh All")
					.setWidthFromContent()
					.setHeightFromContent()
					.setAlignment(UIControlAlignment.Right)
					.setOnClick(
					delegate(){
						PrivoDor.ShowConfirmationDialog("Please confirm!",
						                               "This will remove all soundset data from this device and download it again. Are you sure you want to do this?",
						                               "Yes!",
						                               delegate(){
						// After the refresh is requested the active dialog is hidden rather than
						// reopened.
						ChapterManager.RefreshAllSoundsets();
						DialogManager.HideActiveDialog();
						},
						"No wait...",
						delegate(){
							// Declining reopens this dialog from the cache.
							ShowClearSoundsetDataDialog();
						});
					}
				);

				layoutClearSoundsetDataDialog.addChild(
					new PrivoDorLayout().addChildren(new PrivoDorControl[]{
						clearAll,
						refreshAll
					}).setDirection(UILayoutDirection.Horiz).setAlignment(UIControlAlignment.Bottom)
				);
			}
			// The spacer, rule and form are appended after the optional bulk row, keeping the
			// scroll form last in every case.
			layoutClearSoundsetDataDialog.addChildren(new PrivoDorControl[]{
					new PrivoDorSpacer(0,10)
					.setAlignment(UIControlAlignment.Bottom),
					new PrivoDorTexture(PrivoDor.horizontalRuleTexture)
					.setHeight(1)
					.setAlignment(UIControlAlignment.Bottom),
					new PrivoDorSpacer(0,10)
					.setAlignment(UIControlAlignment.Bottom),
					formClearSoundsetDataDialog
				});

			// Stored only after the tree is complete, so a cache hit always returns a fully built
			// layout.
			LayoutManager.cacheLayout("ClearSoundsetDataDialog", layoutClearSoundsetDataDialog);
			return layoutClearSoundsetDataDialog;
		};
		
		DialogManager.SetActiveDialog("ClearSoundsetDataDialog", 
		                              sc(),
                          380,
                          PrivoDor.Instance.dialogSkin,
                          true
                         );
	} // SettingsDialog.ShowClearSoundsetDataDialog
	public static void ShowURIModeDialog(){
		// Built fresh on each call with no cache; its contents are fixed text and buttons.
		PrivoDorLayout layoutURIModeDialog = new PrivoDorLayout("URIModeDialog");

		layoutURIModeDialog.addChildren(new PrivoDorControl[]{
				new PrivoDorLabel("3rd party app integration","headingText").setHeightFromContent().setWordWrap(true),
				new PrivoDorSpacer(0,10),
				new PrivoDorTexture(PrivoDor.horizontalRuleTexture).setHeight(1),
				new PrivoDorSpacer(0,10),
				new PrivoDorLayout("URIModeDialogMessage")
				.setAllowScroll(true)
				.addChild(
					new PrivoDorLabel("Click the + button above a mood or oneshot to copy a 3rd party app link to the clipboard. Hit ESC or click the Cancel button in settings to exit 3rd party app integration mode.",
	                 "subHeadingText")
					.expandWidth()
					.setHeightFromContent()
					.setWordWrap(true)),
				new PrivoDorSpacer(0,10),
				new PrivoDorTexture(PrivoDor.horizontalRuleTexture).setHeight(1),
				new PrivoDorSpacer(0,10),
				new PrivoDorLayout().addChildren(new PrivoDorControl[]{
						new PrivoDorButton("Ok")
						.setIsDefaultAction(true)
						.setWidthFromContent()
						.setHeightFromContent()
						.setAlignment(UIControlAlignment.Right)
						.setOnClick(
							delegate(){
								// Ok only hides the dialog; URI mode stays as the caller set it.
								DialogManager.HideActiveDialog();
							}
						),
						new PrivoDorButton("More Info")
						.setWidthFromContent()
						.setHeightFromContent()
						.setAlignment(UIControlAlignment.Right)
						.setOnClick(
							delegate(){
								// Opens an external help page and leaves the dialog open.
								Fentetec.OpenURL("http://audio-vendor.example/3rd-party-app-integration");
							}
						)
				}).setDirection(UILayoutDirection.Horiz).setAlignment(UIControlAlignment.Bottom)
		
			});

		DialogManager.SetActiveDialog("URIModeDialog", layoutURIModeDialog,
		                              450,
		                              PrivoDor.Instance.dialogSkin,
		                              true);
	}
	// ------------------------------------------------------------------------------------------------
	public static void ShowSettingsDialog(){
		// Resolves the label once when unset by matching the live speaker mode against the table;
		// if no entry matches, it stays unset and the lookup runs again on the next call.
		if(String.IsNullOrEmpty(currentSpeakerModeName)){
			foreach(Hashtable modeData in speakerModes){
				// Both sides are compared as ints, so the boxed enum is unboxed through its
				// underlying type.
				if((int)modeData["mode"] == (int)AudioSettings.speakerMode){
					currentSpeakerModeName = (string)modeData["label"];
					break;
				}
			}
		}

		Func<PrivoDorLayout> sc = delegate {

			// Text such as Login/Logout, Reload/Loading..., the zoom percent and button enablement
			// are captured when this tree is built and change only after a purge of
			// "SettingsDialog".
			PrivoDorLayout layoutSettingsDialog = LayoutManager.getCachedLayout("SettingsDialog",1);
			if(layoutSettingsDialog != null){
				return layoutSettingsDialog;
			}

			layoutSettingsDialog = new PrivoDorLayout("SettingsDialog");
			// Holds the Login, Reload and Close buttons, placed above the scrollable settings
			// rows.
			PrivoDorLayout layoutMainControls = new PrivoDorLayout("SettingsDialogButtons");

			layoutMainControls.setDirection(UILayoutDirection.Horiz).setAlignment(UIControlAlignment.Bottom);

			PrivoDorLayout formSettingsDialog  = new PrivoDorLayout("SettingsDialogMain").setAllowScroll(true);

			layoutSettingsDialog.addChildren(new PrivoDorControl[]{

					new PrivoDorLabel("Settings","headingText").setWordWrap(true).setHeightFromContent(),
					new PrivoDorSpacer(0,10),
					new PrivoDorTexture(PrivoDor.horizontalRuleTexture).setHeight(1),
					new PrivoDorSpacer(0,10),
					layoutMainControls,
					new PrivoDorSpacer(0,5)
					.setAlignment(UIControlAlignment.Bottom),
					new PrivoDorTexture(PrivoDor.horizontalRuleTexture).setHeight(1)
					.setAlignment(UIControlAlignment.Bottom),
					new PrivoDorSpacer(0,5)
					.setAlignment(UIControlAlignment.Bottom),
					formSettingsDialog,
				});


				formSettingsDialog.addChild(
					new PrivoDorLayout()
					.setDirection(UILayoutDirection.Horiz)
					.setChildren(new PrivoDorControl[]{
						new PrivoDorLabel(Fentetec.PLAYER_VERSION).setWidthFromContent().setAlignment(UIControlAlignment.Right),
						new PrivoDorLabel("Player version:").setWidthFromContent().setHeightFromContent()
					})
				);

				formSettingsDialog.addChild(
					new PrivoDorLayout()
					.setDirection(UILayoutDirection.Horiz)
					.setChildren(new PrivoDorControl[]{
						new PrivoDorLabel("Speaker Mode:").setWidthFromContent(),
						new PrivoDorButton("Change")
						.setWidthFromContent()
						.setHeightFromContent()
						.setAlignment(UIControlAlignment.Right)
						.setOnClick(
							delegate(){
								ShowSetSpeakerModeDialog();
							}
						),
						new PrivoDorLabel(currentSpeakerModeName)
						.setWidthFromContent()
					})

				);

				
				// The row appears only with pending updates; 1 gives "1 update available", 3 gives
				// "3 updates available".
				if(ChapterManager.numChapterUpdates > 0){
					string plural = ChapterManager.numChapterUpdates>1?"s":"";
					formSettingsDialog.addChild(
					new PrivoDorLayout()
					.setDirection(UILayoutDirection.Horiz)
					.setChildren(new PrivoDorControl[]{
						new PrivoDorButton("Show")
						.setWidthFromContent()
						.setHeightFromContent()
						.setAlignment(UIControlAlignment.Right)
						.setOnClick(
							delegate(){
								ShowInstallSoundsetUpdateDialog();
							}
						),
						new PrivoDorLabel(ChapterManager.numChapterUpdates.ToString()+" update"+plural+" available")
					}
					)
				);
				}

				formSettingsDialog.addChild(
					new PrivoDorLayout()
					.setDirection(UILayoutDirection.Horiz)
					.setChildren(new PrivoDorControl[]{
						new PrivoDorButton("Show")
						.setWidthFromContent()
						.setHeightFromContent()
						.setAlignment(UIControlAlignment.Right)
						.setOnClick(
							delegate(){
								ShowClearSoundsetDataDialog();
							}
						),
						new PrivoDorLabel("Clear SoundSet data")
					}
					)
				);

				// The integration row is offered only off mobile and when Fentetec reports the
				// mode is available.
				if(!Fentetec.IsMobileDevice() && Fentetec.Instance.isURIModeEnabled() ){

					formSettingsDialog.addChild(
					new PrivoDorLayout()
					.setDirection(UILayoutDirection.Horiz)
					.setChildren(new PrivoDorControl[]{
						new PrivoDorButton(PrivoDor.uriModeEnabled?"Cancel":"Enable")
						.setWidthFromContent()
						.setHeightFromContent()
						.setAlignment(UIControlAlignment.Right)
						.setOnClick(
							delegate(){
								// The button text was chosen from uriModeEnabled at build time,
								// while this branch reads it at click time, so the action follows
								// the live state.
								if(PrivoDor.uriModeEnabled){
									PrivoDor.DisableURIMode();
									Notifications.Notify("3rd party app integration mode cancelled");
								}
								else{
									PrivoDor.EnableURIMode();
									ShowURIModeDialog();
								}
								// Purged after either branch so the next Settings build shows
								// Enable or Cancel to match.
								LayoutManager.purgeCachedLayout("SettingsDialog");
							}
						),

						new PrivoDorLabel("3rd party app integration")
					}
					)
				);

				}

				formSettingsDialog.addChild(
					new PrivoDorLayout()
					.setDirection(UILayoutDirection.Horiz)
					.setChildren(new PrivoDorControl[]{
						new PrivoDorButton("+")
						.setIsDisabled(PrivoDor.uiZoomLevel < 200?false:true)
						.setMinWidth(35)
						.setWidthFromContent()
						.setHeightFromContent()
						.setAlignment(UIControlAlignment.Right)
						.setOnClick(
							delegate(){
								// Steps by 10 and clamps, e.g. 195 becomes 205 and then 200.
								PrivoDor.uiZoomLevel += 10;
								if(PrivoDor.uiZoomLevel > 200){
									PrivoDor.uiZoomLevel = 200;
								}
								// Pushes the new level to Fentetec, rescales the UI, then purges
								// so the label and button states are rebuilt on the next Show.
								Fentetec.GuiZoomLevel(PrivoDor.uiZoomLevel);
								PrivoDor.resetScaling();
								LayoutManager.purgeCachedLayout("SettingsDialog");
							}
						),
						new PrivoDorButton("-")
						.setIsDisabled(PrivoDor.uiZoomLevel > 80?false:true)
						.setMinWidth(35)
						.setWidthFromContent()
						.setHeightFromContent()
						.setAlignment(UIControlAlignment.Right)
						.setOnClick(
							delegate(){
								// Steps down by 10 and clamps, e.g. 85 becomes 75 and then 80.
								PrivoDor.uiZoomLevel -= 10;
								if(PrivoDor.uiZoomLevel < 80){
									PrivoDor.uiZoomLevel = 80;
								}
								Fentetec.GuiZoomLevel(PrivoDor.uiZoomLevel);
								PrivoDor.resetScaling();
								LayoutManager.purgeCachedLayout("SettingsDialog");
							}
						),

						new PrivoDorLabel("Interface size: "+PrivoDor.uiZoomLevel.ToString()+"%")
					}
					)
				);

				// The debug row is added only when Fentetec.DEBUG is set at build time.
				if(Fentetec.DEBUG){
					formSettingsDialog.addChild(
						new PrivoDorLayout()
						.setDirection(UILayoutDirection.Horiz)
						.setChildren(new PrivoDorControl[]{
						new PrivoDorButton("Toggle")
							.setWidthFromContent()
							.setHeightFromContent()
							.setAlignment(UIControlAlignment.Right)
							.setOnClick(
							delegate(){
								PrivoDor su = PrivoDor.Instance;
								// Flips the flag on the shared PrivoDor instance; the cache is not
								// purged because the row's text does not depend on it.
								su.showDebugPanel = !su.showDebugPanel;
							}
							),
							new PrivoDorLabel("Toggle debug panel")
						}
						)
					);
				}

				layoutMainControls.addChild(new PrivoDorButton(Auth.isLoggedIn()?"Logout":"Login")
					.setWidthFromContent()
					.setHeightFromContent()
					.setOnClick(
						delegate(){
							// Login state is read again at click time, so the action is right even
							// if the cached label is out of date.
							if(Auth.isLoggedIn()){
								Auth.Logout();
							}
							else{
								Auth.DrawLogin();
							}
						}
				));

				// While ChapterManager reports a refresh in progress, the button is disabled and
				// reads "Loading..." until the layout is rebuilt.
				layoutMainControls.addChild(
					new PrivoDorButton(ChapterManager.isRefreshing?"Loading...":"Reload")
					.setIsDisabled(ChapterManager.isRefreshing)
					.setWidthFromContent()
					.setHeightFromContent()
					.setOnClick(
						delegate(){
							Fentetec.Refresh(true);
						}
					)

				);

				layoutMainControls.addChild(
					new PrivoDorButton("Close")
					.setWidthFromContent()
					.setHeightFromContent()
					.setAlignment(UIControlAlignment.Right)
					.setOnClick(
						delegate(){
							// Close hides Settings outright, unlike the sub-dialogs' Close buttons
							// that return here.
							DialogManager.HideActiveDialog();
						}
					)
				);
			// Cached under the key every Settings handler above purges.
			LayoutManager.cacheLayout("SettingsDialog", layoutSettingsDialog);
			return layoutSettingsDialog;
		};


		// Unlike the other dialogs, sc is passed as the delegate itself rather than its result.
		DialogManager.SetActiveDialog("SettingsDialog", sc,
		                              450,
		                              PrivoDor.Instance.dialogSkin,
		                              true);
	} // ShowSettingsDialog

	/// <summary>
	/// Brings the UI zoom in line with the value Fentetec reports. On a change it rescales and
	/// purges the cached Settings layout so the size label and the +/- states are rebuilt.
	/// </summary>
	public static void CheckZoomLevel(){
		// Fentetec.GuiZoomLevel() is the external source of truth; nothing runs when the values
		// already agree.
		if(PrivoDor.uiZoomLevel != Fentetec.GuiZoomLevel()){
			PrivoDor.uiZoomLevel = Fentetec.GuiZoomLevel();
			PrivoDor.resetScaling();
			LayoutManager.purgeCachedLayout("SettingsDialog");
		}
	} // CheckZoomLevel
} // SettingsDialog
