/*
 * Turns an element's playlist entries into live ActiveSound objects placed around the main camera.
 * Each sound's volume is the product of an automatic fade level, a manual level driven by the UI
 * control, and the chapter gain. Stop fades out and shortens each sound's expected end, and
 * CleanUp halts and drops expired sounds, emitting "stopped" when the last one goes. Update must
 * run every frame, because all easing and clean-up happen there.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using Random = UnityEngine.Random;


[Serializable]
public class Element : EventBase {
	public bool addWaitToRTI = false;
	public List<object> amplitudes = new List<object>();
	public bool BypassPosition = false;
	public string Credits = "";
	public string IconFile = null;
	public string IconFileHires = null;
	public string IconHoverFile = null;
	public string IconHoverFileHires = null;
	public string IconActiveFile = null;
	public string IconActiveFileHires = null;
	public float InitialGain;
	public float MaxAngle;
	public float MaxDistance;
	public float MinAngle;
	public float MinDistance;
	public string MixpanelChapterLicensor;
	public string MixpanelChapterStatus;
	public string MixpanelChapterTitle;
	public PlaylistEntry[] Playlist = new PlaylistEntry[0];
	public string Slug;
	public float Speed = 0;
	public string Title;
	public bool isActive;
	public string ReverbPreset;

	/// <summary>
	/// Highest effective amplitude this element has ever reported. It only grows, and GetAmplitude
	/// divides by it.
	/// </summary>
	protected float maxAmplitude = 0;
	protected int[] oldShuffledOrder;
	protected int[] shuffledOrder;
	/// <summary>
	/// Sounds still playing or fading. makeSound adds a sound only once its clip has arrived, and
	/// CleanUp replaces the list each frame with the survivors.
	/// </summary>
	protected List<ActiveSound> activeSounds = new List<ActiveSound>();
	protected Chapter chapter;

	/// <summary>
	/// setUIControlTarget gives UIControlValue and manualVolumeCurrent the same target. The UI
	/// value eases over the caller's ramp time, while the manual volume always takes
	/// MANUAL_VOLUME_CHANGE_DURATION.
	/// </summary>
	public float UIControlValue;
	protected float UIControlValueTarget;
	protected float UIControlValueChangeAmount;
	protected float UIControlValueChangeTime;
	protected float UIControlValueChangeDuration;

	public float manualVolumeCurrent;
	float manualVolumeTarget;
	protected float manualVolumeChangeAmount;
	protected float manualVolumeChangeTime;
	protected static float MANUAL_VOLUME_CHANGE_DURATION = 1.0f;

	protected float autoVolumeCurrent = 1.0f;
	protected float autoVolumeTarget = 1.0f;
	protected float autoVolumeChangeAmount;
	protected float autoVolumeChangeTime;
	protected float autoVolumeChangeDuration;
	protected static float AUTO_VOLUME_CHANGE_DURATION = 5.0f;

	protected float stoppedTime = 0f;

	/// <summary>
	/// Null means unseeded. After every draw, generateRandomRange replaces it with the next seed in
	/// the chain.
	/// </summary>
	public int? RandomSeed = null;

	/// <summary>
	/// One lock shared by all elements, since every draw may reseed Unity's single global Random
	/// state.
	/// </summary>
	private static object MONITOR = new object();

	/// <summary>
	/// Any value above -1, including 0, replaces the chapter's InitialGain when sounds get their
	/// volume. -1 leaves the chapter gain in use.
	/// </summary>
	public float overrideChapterInitialGain = -1;

	/// <summary>
	/// Entries are initialised first so that they hold the chapter. An element already flagged
	/// active keeps its volume state and only halts sounds whose entry has left the playlist. An
	/// inactive element has its UI and manual levels snapped to InitialGain without easing.
	/// </summary>
	public virtual void Init(Chapter chapter) {
		this.chapter = chapter;

		foreach (PlaylistEntry entry in this.Playlist) {
			entry.Init(chapter, this);
		}

		if (isActive) {
			this.HaltStaleSounds();
		} else {
			UIControlValue = UIControlValueTarget = manualVolumeTarget = manualVolumeCurrent = InitialGain;
		}
	}

	/// <summary>
	/// Does nothing if the element is already active, and creates no sounds itself. It resets
	/// stoppedTime and calls SetNormalExpectedEnd on each surviving sound.
	/// </summary>
	public virtual void Play(float waitTime = 0, bool sendMixpanelEvent = false) {
		if (this.isActive == true) {
			return;
		}

		Debug.Log("Play Element: " + this.Title + " (" + this.chapter.Title + ")");

		Fentetec.isStopped = false;
		this.isActive = true;
		this.stoppedTime = 0;

		foreach (ActiveSound sound in activeSounds) {
			sound.SetNormalExpectedEnd();
		}

		if (Fentetec.IS_SOUNDSET_CREATOR) {
			addWaitToRTI = true;
			Fentetec.cmdHandler.addWaitToRTI = true;
		}

		Emit("started");
	}

	public virtual void SkipToNextPlaylistItem() {
	}

	public virtual bool hasActiveSounds() {
		return (this.activeSounds.Count > 0);
	}

	/// <summary>
	/// Starts a linear fade of the automatic level from its current value, and rampVolumes does the
	/// stepping. Example: current 1, target 0 and duration 5 give a change amount of -1, so the
	/// level is 0.5 after 2.5 s.
	/// </summary>
	public virtual void FadeTo(float target, float duration) {
		this.autoVolumeTarget = target;
		this.autoVolumeChangeAmount = target - this.autoVolumeCurrent;
		this.autoVolumeChangeTime = Time.fixedTime;
		this.autoVolumeChangeDuration = duration;
	}

	public virtual void FadeTo(float target) {
		this.FadeTo(target, AUTO_VOLUME_CHANGE_DURATION);

	}

	public virtual float GetAutoVolume() {
		return this.autoVolumeCurrent;
	}

	/// <summary>
	/// Jumps straight to the target. Because current now equals target, rampVolumes skips this
	/// level and does not refresh the sounds for it.
	/// </summary>
	public virtual void SetAutoVolume(float target) {
		this.autoVolumeTarget = target;
		this.autoVolumeCurrent = target;
		this.autoVolumeChangeAmount = 0;
	}

	/// <summary>
	/// The automatic level heads to 0 over AUTO_VOLUME_CHANGE_DURATION, and each sound's expected
	/// end is capped at that moment, never extended. Example: stopped at t=100, a sound due at
	/// t=130 now ends at t=105, while one due at t=102 keeps 102. If sounds remain, CleanUp emits
	/// "stopped" later instead of this method.
	/// </summary>
	public virtual void Stop() {
		if (!this.isActive) {
			return;
		}

		Debug.Log("Stop Element: " + this.Title + " (" + this.chapter.Title + ")");
		this.isActive = false;
		this.FadeTo(0);
		this.stoppedTime = Time.fixedTime;

		foreach (ActiveSound sound in activeSounds) {
			float expectedEnd = this.stoppedTime + AUTO_VOLUME_CHANGE_DURATION;
			if (sound.expectedEnd > expectedEnd) {
				sound.expectedEnd = expectedEnd;
			}
		}

		if (Fentetec.IS_SOUNDSET_CREATOR) {
			foreach (PlaylistEntry entry in this.Playlist) {
				entry.Sample.addWaitToRTI = true;
				entry.addWaitToRTI = true;
			}
			addWaitToRTI = true;
			Fentetec.cmdHandler.addWaitToRTI = true;
		}

		if (this.activeSounds.Count == 0) {
			Emit("stopped");
		}
	}

	/// <summary>
	/// Immediate stop: each sound is halted and its end is set to now, so the next CleanUp drops
	/// it. Unlike Stop, this also runs on an inactive element and always emits "stopped".
	/// </summary>
	public virtual void Halt() {
		this.isActive = false;
		foreach (ActiveSound sound in activeSounds) {
			sound.expectedEnd = Time.fixedTime;
			sound.Halt();
		}
		Emit("stopped");
	}

	/// <summary>
	/// Halts sounds whose playlistItem, compared by reference, is no longer in Playlist, and
	/// returns how many it halted. Those sounds stay in activeSounds until CleanUp finds that their
	/// expected end has passed.
	/// </summary>
	public virtual int HaltStaleSounds() {
		Debug.Log("Element::HaltStaleSounds");
		int numRemoved = 0;

		foreach (ActiveSound sound in this.activeSounds) {
			bool exists = false;
			foreach (PlaylistEntry item in this.Playlist) {
				if (sound.playlistItem == item) {
					exists = true;
					break;
				}
			}
			if (!(exists)) {
				Debug.Log("Element::HaltStaleSounds: " + sound.soundSample.Title + " no longer exists - halting");
				sound.Halt();
				numRemoved++;
			}
		}
		return numRemoved;
	}

	/// <summary>
	/// Moves every sound forward by numSecs: playback advances and the expected end comes that much
	/// sooner. A negative value moves back.
	/// </summary>
	public virtual void Skip(int numSecs) {
		foreach (ActiveSound sound in this.activeSounds) {
			sound.expectedEnd -= numSecs;
			sound.audioSource.time += numSecs;
		}
	}

	public virtual float GetManualVolume() {
		return manualVolumeCurrent;
	}

	/// <summary>
	/// Both change amounts are measured from UIControlValue, so the manual volume also eases from
	/// that value. Example: UI value 0.2, target 0.8 and ramp 3 give +0.6; the UI value reaches 0.8
	/// after 3 s and the manual volume after 1 s.
	/// </summary>
	public virtual void setUIControlTarget(float target, float rampTime) {
		UIControlValueTarget = manualVolumeTarget = target;
		UIControlValueChangeAmount = manualVolumeChangeAmount = target - UIControlValue;
		UIControlValueChangeTime = manualVolumeChangeTime = Time.fixedTime;
		UIControlValueChangeDuration = rampTime;

		Emit("element_volume_changed");
	}

	public virtual float getUIControlTarget() {
		return UIControlValueTarget;
	}

	/// <summary>
	/// Example: auto 0.5, manual 0.8 and chapter gain 1 give each sound 0.4. With
	/// overrideChapterInitialGain set to 0, every sound gets 0.
	/// </summary>
	public virtual void updateSampleVolumes() {
		foreach (ActiveSound activeSound in activeSounds) {
			var chapterInitialGain = chapter.InitialGain;
			if (overrideChapterInitialGain > -1) {
				chapterInitialGain = overrideChapterInitialGain;
			}

			activeSound.setVolume(autoVolumeCurrent * manualVolumeCurrent * chapterInitialGain);
		}
	}

	/// <summary>
	/// Linear ease from target - delta to target over duration in fixed time. Example: target 1,
	/// delta 0.8, 2.5 s into 5 s gives 0.8*0.5+1-0.8=0.6. Once the duration has passed it returns
	/// target exactly, which ends rampVolumes' inequality tests. A zero duration returns target at
	/// once.
	/// </summary>
	private static float ease(float target, float delta, float startTime, float duration) {
		if (Time.fixedTime - startTime >= duration) {
			return target;
		}
		return delta * (Time.fixedTime - startTime) / duration + target - delta;
	}

	/// <summary>
	/// Sound volumes are rewritten only when the manual or automatic level moved, or when
	/// Fentetec.currentVolume differs from Fentetec.mainVolume. A change in the UI value alone does
	/// not touch the sounds.
	/// </summary>
	protected virtual void rampVolumes() {
		bool updateSounds = false;

		if (this.UIControlValue != this.UIControlValueTarget) {
			this.UIControlValue = ease(this.UIControlValueTarget, this.UIControlValueChangeAmount, this.UIControlValueChangeTime, this.UIControlValueChangeDuration);
		}

		if (this.manualVolumeCurrent != this.manualVolumeTarget) {
			this.manualVolumeCurrent = ease(this.manualVolumeTarget, this.manualVolumeChangeAmount, this.manualVolumeChangeTime, MANUAL_VOLUME_CHANGE_DURATION);

			updateSounds = true;
		}

		if (this.autoVolumeCurrent != this.autoVolumeTarget) {
			this.autoVolumeCurrent = ease(
				this.autoVolumeTarget,
				this.autoVolumeChangeAmount,
				this.autoVolumeChangeTime,
				this.autoVolumeChangeDuration
			);

			// Emitted on every frame the automatic level moves, not just once per fade.
			Emit("element_volume_changed");

			updateSounds = true;
		}

		if (Fentetec.currentVolume != Fentetec.mainVolume) {
			updateSounds = true;
		}

		if (updateSounds) {
			this.updateSampleVolumes();
		}
	}

	/// <summary>
	/// Volumes are ramped before CleanUp so that surviving sounds get this frame's level. CleanUp
	/// runs before the per-sound updates so that halted sounds are not updated.
	/// </summary>
	public virtual void Update() {
		this.rampVolumes();
		this.CleanUp();

		foreach (ActiveSound sound in activeSounds) {
			sound.Update();
		}
	}

	/// <summary>
	/// Builds a new list because activeSounds is being enumerated. "stopped" fires only on the
	/// frame an inactive element loses its last sounds, so it does not repeat once the list is
	/// empty.
	/// </summary>
	protected virtual void CleanUp() {
		List<ActiveSound> temp = new List<ActiveSound>();
		foreach (ActiveSound sound in activeSounds) {
			if (sound.expectedEnd > Time.fixedTime) {
				temp.Add(sound);
			} else {
				sound.Halt();
			}
		}

		if (isActive == false && activeSounds.Count > 0 && temp.Count == 0) {
			Emit("stopped");
		}

		this.activeSounds = temp;
	}

	/// <summary>
	/// Plays one entry immediately, whatever isActive is. It emits "started" even when the entry
	/// has no sample and no sound was made.
	/// </summary>
	public virtual void PlayEntry(PlaylistEntry playlistItem, Action<PlaylistEntry> callback) {
		this.makeSound(playlistItem, true, null);
		Emit("started");
	}

	public virtual void PlayEntry(PlaylistEntry playlistItem) {
		this.PlayEntry(playlistItem, null);
	}

	/// <summary>
	/// Sets the end outright to five seconds from now, so this can shorten or lengthen a sound. No
	/// fade is started here.
	/// </summary>
	public virtual void StopEntry(PlaylistEntry playlistItem) {
		foreach (ActiveSound sound in activeSounds) {
			if (sound.playlistItem == playlistItem) {
				sound.expectedEnd = Time.fixedTime + AUTO_VOLUME_CHANGE_DURATION;
			}
		}
	}

	/// <summary>
	/// Returns null when the entry has no sample. Otherwise the returned sound already has its
	/// object, source and reverb. Its clip, volume and place in activeSounds come only when getClip
	/// invokes the callback.
	/// </summary>
	protected virtual ActiveSound makeSound(PlaylistEntry playlistItem, bool play, Action<ActiveSound> callback = null) {
		if (playlistItem.Sample != null) {
			var sound = new ActiveSound();
			sound.gameObject = this.makeGameObject();
			sound.gameObject.name = playlistItem.Sample.Title + " at " + Mathf.Round(Vector3.Distance(sound.gameObject.transform.position, new Vector3(0, 0, 0))).ToString() + "m";
			sound.soundSample = playlistItem.Sample;
			sound.audioSource = sound.gameObject.AddComponent<AudioSource>();
			sound.audioSource.loop = false;
			sound.speed = this.Speed;
			sound.playlistItem = playlistItem;

            // 3D samples are fully spatialised. Other samples keep the source's default spatial
            // blend and get a 180 degree spread.
            if (playlistItem.Sample.Is3d) {
                sound.audioSource.spatialBlend = 1;
            }
            else
            {
                sound.audioSource.spread = 180;
            }

			// Reverb is chosen in this order: the sample's override from Fentetec.reverbPresets,
			// then the element's named preset from the chapter, then the chapter's default. An
			// override name that is not found gives no reverb and does not fall back.
			if (!BypassPosition && playlistItem.Sample.Is3d) {
				 if (sound.soundSample.ReverbPresetOverride != null) {
					string presetName = sound.soundSample.ReverbPresetOverride;
					if (presetName != null) {
						if (Fentetec.reverbPresets.ContainsKey(presetName)) {
							Debug.Log("Element::makeSound: Applying reverb preset " + presetName + " to " + sound.soundSample.Title);
							sound.reverb = Fentetec.reverbPresets[presetName].addReverb(sound.gameObject);

							// Add the reverb decay time to the expected end of the sound, giving it time to fade inside the game object
							sound.expectedEnd += sound.reverb.decayTime;
						} else {
							Debug.Log("Element::makeSound: Warning: Reverb preset " + presetName + " not found");
						}
					}
				} else if (this.ReverbPreset != null && this.ReverbPreset != "") {
					var presetName = this.ReverbPreset;
					ReverbPreset reverbPreset = this.chapter.GetReverbPresetByName(presetName);

					if (reverbPreset != null) {
						sound.reverb = reverbPreset.addReverb(sound.gameObject);

						// Add the reverb decay time to the expected end of the sound, giving it time to fade inside the game object
						sound.expectedEnd += sound.reverb.decayTime;
					}
				} else if (this.chapter.ReverbPreset != null) {
					sound.reverb = this.chapter.ReverbPreset.addReverb(sound.gameObject);

					// Add the reverb decay time to the expected end of the sound, giving it time to fade inside the game object
					sound.expectedEnd += sound.reverb.decayTime;
				}
			}

			sound.initialVolume = this.generateRandomRange(playlistItem, playlistItem.MinGain, playlistItem.MaxGain);

			var initialGain = this.chapter.InitialGain;


			// The override gain is read when the clip arrives, not when the request is made.
			playlistItem.Sample.getClip(sound, (AudioClip clip) => {
				if (overrideChapterInitialGain > -1) {
					initialGain = overrideChapterInitialGain;
				}
				sound.setVolume(autoVolumeCurrent * manualVolumeCurrent * initialGain);

				sound.audioSource.clip = clip;
				sound.SetNormalExpectedEnd();

				if (play) {
					sound.Play();
				}

				this.activeSounds.Add(sound);

				if (callback != null) {
					callback(sound);
				}
			});

			return sound;
		}

		return null;
	}

	/// <summary>
	/// Example: angle 90 and distance 10 turn forward into (1,0,0), so the object sits 10 units
	/// along world x from the camera.
	/// </summary>
	protected virtual GameObject makeGameObject() {
		var gameObject = new GameObject();
		if (!this.BypassPosition) {
			float angle = this.generateRandomRange(this, this.MinAngle, this.MaxAngle);
			float distance = this.generateRandomRange(this, this.MinDistance, this.MaxDistance);
			Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward;
			gameObject.transform.position = new Vector3(0, 0, 0) + new Vector3(direction.x * distance, direction.y * distance, direction.z * distance) + Camera.main.gameObject.transform.position;
			Debug.Log("makeGameObject: distance=" + distance.ToString() + ", angle=" + angle.ToString() + ", position=" + gameObject.transform.position.ToString() + ", speed=" + Speed.ToString());
			// Moving objects face the camera and are then turned left or right (side is -1 or 1)
			// by between angleMin and 45 degrees. angleMin = asin(0.5/distance) keeps a straight
			// line along that heading at least 0.5 units from the camera. Distance 10 gives about
			// 2.9 degrees and distance 1 gives 30.
			if(Speed !=0) {
				gameObject.transform.LookAt(Camera.main.gameObject.transform);
				float angleMin = (float)(Mathf.Asin(0.5f / distance) * 180 / Math.PI);
				if (angleMin > 45f) {
					angleMin = 45f;
				}
				int side = (int)((Mathf.Round(this.generateRandomRange(this, 0, 1)) * 2) - 1);
				gameObject.transform.rotation *= Quaternion.AngleAxis(this.generateRandomRange(this, angleMin, 45) * side, Vector3.up);
			}
		}
		return gameObject;
	}

	public virtual float TimeToWait() {
		return 0;
	}

	public virtual float WaitPercent() {
		return 1;
	}

	/// <summary>
	/// Longest time left among matching sounds, where null matches every sound. Returns 0 when no
	/// sound matches or all ends have passed.
	/// </summary>
	public virtual float GetSampleTimeRemaining(PlaylistEntry entry) {

		var max = 0f;
		foreach (ActiveSound sound in activeSounds) {
			if (entry == null || sound.playlistItem == entry) {

				var n = sound.expectedEnd - Time.fixedTime;
				if (n > max) {
					max = n;
				}

			}
		}

		return max;
	}

	public virtual float GetSampleTimeRemaining() {
		return GetSampleTimeRemaining(null);
	}


	/// <summary>
	/// Takes the loudest non-halted sound, divides it by the loudest level ever seen and raises the
	/// result to 0.2, so quiet levels read high. Example: 0.032 against a peak of 1 gives about
	/// 0.5.
	/// </summary>
	public virtual float GetAmplitude() {
		float amp = 0;
		for (int i = 0; i < this.activeSounds.Count; i++) {
			if (this.activeSounds[i].halted == false) {
				float se_amp = this.activeSounds[i].GetEffectiveAmplitude();
				if (se_amp > amp) {
					amp = se_amp;
				}
			}
		}

		if (amp > this.maxAmplitude) {
			this.maxAmplitude = amp;
		}

		if (this.maxAmplitude > 0) {
			return Mathf.Pow((amp / this.maxAmplitude), 0.2f);
		}

		return 0f;
	}

	public virtual Chapter GetChapter() {
		return this.chapter;
	}

	public virtual PlaylistEntry GetPlaylistEntryByUuid(string uuid) {
		foreach (var item in Playlist) {
			if (item.Uuid == uuid) {
				return item;
			}
		}

		return null;
	}

	/// <summary>
	/// If a PlaylistEntry or Element has a seed, the generator is reseeded with it first. Either
	/// way, such an object then stores a fresh seed for its next call, so after its first draw it
	/// follows a repeatable chain. Other objects get a plain draw. The next seed is 0-999 when
	/// Fentetec.IS_SOUNDSET_CREATOR is true.
	/// </summary>
	public virtual float generateRandomRange(System.Object @object, float min, float max) {
		System.Threading.Monitor.Enter(Element.MONITOR);

		int? randomSeed = null;

		if (@object is PlaylistEntry) {
			randomSeed = (@object as PlaylistEntry).RandomSeed;
		} else if (@object is Element) {
			randomSeed = (@object as Element).RandomSeed;
		}

		if (randomSeed != null) {
			Random.InitState((int)randomSeed);

			if (Fentetec.DEBUG_LOGS_INCLUDE_RANDOMISATION) {
				Debug.Log("Called Random.InitState() for " + @object + " with random seed: " + randomSeed);
			}
		} else {
			if (Fentetec.DEBUG_LOGS_INCLUDE_RANDOMISATION) {
				Debug.Log("Did not call Random.InitState() for " + @object + " because we have no random seed");
			}
		}

		var ret = Random.Range(min, max);

		var randForNext = Fentetec.IS_SOUNDSET_CREATOR == true ? Random.Range(0, 1000) : Random.Range(Int32.MinValue, Int32.MaxValue);
		if (@object is PlaylistEntry) {
			(@object as PlaylistEntry).RandomSeed = randForNext;
		} else if (@object is Element) {
			(@object as Element).RandomSeed = randForNext;
		}

		if (Fentetec.DEBUG_LOGS_INCLUDE_RANDOMISATION) {
			Debug.Log("Set new random seed for " + @object + " for next time: " + randForNext);
		}

		System.Threading.Monitor.Exit(Element.MONITOR);

		return ret;
	}

	/// <summary>
	/// Truncates toward zero and caps the result at max - 1, because the float draw can return max
	/// itself. Example: with min 0 and max 3, 2.7 gives 2 and 3.0 also gives 2.
	/// </summary>
	public virtual int generateRandomIntRange(System.Object @object, int min, int max) {
		return Math.Min((int)this.generateRandomRange(@object, min, max), (max - 1));
	}
}
