/*
 * Plays one playlist entry per Play call instead of on a timer, and supplies button textures for
 * its icon. Init defaults the order to shuffle and loads normal, hover and active textures, either
 * from bundled resources or by queued file requests. Play makes the sound for the current
 * position, optionally reports it to Mixpanel, then advances the position. Update keeps the
 * inherited timer from firing.
 */
using System;
using System.Collections;
using SimpleJSON;
using UnityEngine;

[Serializable]
public class OneshotElement : AutoTriggerElement {
	public enum ButtonState {
		Normal,
		Hover,
		Active
	}

	public bool IsGlobalOneshot;

	protected Texture2D textureNormal;
	protected Texture2D textureHover;
	protected Texture2D textureActive;

	public override void Init(Chapter chapter) {
		// Set before base.Init so the base builds a shuffled order instead of falling back to
		// in-order.
		if (RandomisePlaylist == PlaylistOrder.noPref) {
			this.RandomisePlaylist = PlaylistOrder.shuffle;
		}

		base.Init(chapter);

		loadTextures();
	}

	public virtual GUIStyle getGUIStyle() {
		// Changes the skin's shared button style. Hover and active fall back to the normal
		// texture, and with no normal texture the style is returned without changes.
		GUIStyle buttonStyle = GUI.skin.GetStyle("button");
		if (textureNormal)
		{
			buttonStyle.normal.background = textureNormal;
			if (textureHover)
				buttonStyle.hover.background = textureHover;
			else if (textureNormal)
				buttonStyle.hover.background = textureNormal;
			if (textureActive)
				buttonStyle.active.background = textureActive;
			else if (textureNormal)
				buttonStyle.active.background = textureNormal;
		}
		return buttonStyle;
	}

	public virtual void loadTextures() {
		Texture2D texture = null;

		Action<ButtonState, Action<WWW>> loadTexture = (state, cb) => {
			string fileName = IconFile;
			// High-resolution names are used only when the UI is scaled up and a high-resolution
			// normal icon exists.
			if ((GUIScaler.scale > 1.0f) && (!String.IsNullOrEmpty(IconFileHires))) {
				fileName = IconFileHires;
				if (state == ButtonState.Hover) {
					fileName = IconHoverFileHires;
				}
				if (state == ButtonState.Active) {
					fileName = IconActiveFileHires;
				}
			} else {
				if (state == ButtonState.Hover) {
					fileName = IconHoverFile;
				}
				if (state == ButtonState.Active) {
					fileName = IconActiveFile;
				}
			}
			// With no file name the callback is not invoked, so that texture field keeps its
			// previous value.
			if (String.IsNullOrEmpty(fileName)) {
				texture = null;
				return;
			}

			if (chapter.isBundled) {
				// Bundled icons load by path without extension. The result goes through the shared
				// texture variable because the callback receives null.
				string bundledFile = ChapterManager.BUNDLED_DATA_DIR + chapter.Slug + "/e/" + fileName.Split('.')[0];
				texture = Resources.Load(bundledFile) as Texture2D;
				cb(null);
			} else {
				// Unbundled icons load asynchronously, and the field is set when the request
				// completes.
				FentetecUtils.QueueWWWCallback(FentetecUtils.FILE_URL_PREFIX + chapter.chapterOptions.folder() + "/e/" + fileName, null, cb);
			}
		};

		loadTexture(ButtonState.Normal, (www) => {
			if (www != null)
				this.textureNormal = www.texture;
			else
				this.textureNormal = texture;
		});
		loadTexture(ButtonState.Hover, (www) => {
			if (www != null)
				this.textureHover = www.texture;
			else
				this.textureHover = texture;
		});
		loadTexture(ButtonState.Active, (www) => {
			if (www != null)
				this.textureActive = www.texture;
			else
				this.textureActive = texture;
		});
	}

	public override void Play(float waitTime, bool sendMixpanelEvent = false) {
		if (Playlist.Length == 0) {
			return;
		}

		// The sound below is made directly here, not through the inherited timer.
		base.Play(waitTime, false);
		this.SetAutoVolume(Fentetec.OneshotVolume());
		if (RandomisePlaylist == PlaylistOrder.random) {
			// Random mode stores the picked index in playlistPosition, which is then advanced past
			// it below.
			this.playlistPosition = this.generateRandomIntRange(this, 0, this.Playlist.Length);
			Debug.Log("picking a random playlist item: index=" + playlistPosition);
		}

		// Make sound and send Oneshot Played event if successful.
		ActiveSound activeSound = null;
		if (RandomisePlaylist == PlaylistOrder.shuffle) {
			activeSound = makeSound(Playlist[shuffledOrder[playlistPosition]], true);
		} else {
			activeSound = makeSound(Playlist[playlistPosition], true);
		}
		if (activeSound != null) {
			if (sendMixpanelEvent) {
				// Events go out outside the creator, or from the game master inside it.
				if (!Fentetec.IS_SOUNDSET_CREATOR || Fentetec.cmdHandler.isGameMaster) {
					string eventName = "";
					if (IsGlobalOneshot) {
						eventName = "Global Oneshot Played";
					} else {
						eventName = "Chapter Oneshot Played";
					}

					if (Fentetec.IS_SOUNDSET_CREATOR) {
						string licensor = MixpanelChapterLicensor;
						var metaData = new Hashtable();
						metaData.Add("Status", MixpanelChapterStatus);
						metaData.Add("Licensor", String.IsNullOrEmpty(licensor) ? "None" : licensor);
						metaData.Add("Chapter", MixpanelChapterTitle);
						metaData.Add("Oneshot", Title);
						// Duration is in milliseconds and is reported as seconds.
						metaData.Add("PlayTime (sec)", activeSound.soundSample.Duration / 1000d);
						Mixpanel.SendEvent(eventName, metaData);
					} else {
						string licensor = chapter.Licensor;
						var metaData = new Hashtable();
						metaData.Add("Status", chapter.Status);
						metaData.Add("Licensor", String.IsNullOrEmpty(licensor) ? "None" : licensor);
						metaData.Add("Chapter", chapter.Title);
						metaData.Add("Oneshot", Title);
						metaData.Add("PlayTime (sec)", activeSound.soundSample.Duration / 1000d);
						Mixpanel.SendEvent(eventName, metaData);
					}
				}
			}

			// When the sample stops, the element goes inactive and re-emits the event to its own
			// listeners.
			activeSound.soundSample.On("stopped", (caller, paramss) => {
				isActive = false;
				Emit("stopped");
			});
		}

		// Set to modulo of playlist length
		this.playlistPosition++;
		// Wrapping back to the start also reshuffles in shuffle mode.
		if (playlistPosition >= Playlist.Length) {
			this.playlistPosition = 0;
			if (this.RandomisePlaylist == PlaylistOrder.shuffle) {
				this.shufflePlaylist();
			}
		}
	}

	public override void Update() {
		// Pushing the due time far ahead every frame keeps the base Update from picking entries,
		// so sounds start only through Play.
		this.nextPlayTime = Time.fixedTime + 10000000;
		base.Update();
	}
}
