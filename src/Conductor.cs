/*
 * Runs the current mood and passes engine-wide calls to every loaded chapter. PlayMood stops
 * chapters outside the new mood, starts the mood and records its start time. StopMood stops it,
 * and both report the mood's start or stop, with play time, to Mixpanel. Update, Stop, skipping,
 * volume changes and halting go to each chapter in ChapterManager.chapterOptions, and most also
 * reach the preview or the editor chapter. Update also eases the shared current volume toward the
 * main volume each frame.
 */
using System;
using System.Collections;
using SimpleJSON;
using UnityEngine;

[Serializable]
public class Conductor {
	public Mood currentMood;
	// Time that the current mood started in seconds: Needed for Mixpanel events!
	public float currentMoodStartTime;
	public Preview chapterPreview;

	public static float EASINGMULTIPLIER = 8f;

	public Conductor() {
		chapterPreview = new Preview();
	}

	public virtual void PlayMood(Mood mood) {
		// Sends the stop event for the previous mood before currentMood is replaced.
		StopOtherChapters(mood);
		currentMood = mood;
		if (currentMood != null) {
			currentMood.Start();
			currentMoodStartTime = Time.time;
			// An empty licensor is reported as "None".
			string licensor = currentMood.GetChapter().Licensor;
			var eventName = "Mood Started";
			var metaData = new Hashtable();
			metaData.Add("Status", currentMood.GetChapter().Status);
			metaData.Add("Licensor", String.IsNullOrEmpty(licensor) ? "None" : licensor);
			metaData.Add("Chapter", currentMood.GetChapter().Title);
			metaData.Add("Mood", currentMood.Title);
			Mixpanel.SendEvent(eventName, metaData);
		}
	}

	public virtual void StartAdHocMood(Chapter chapter) {
		Mood mood = new Mood();
		mood.InitAdHoc(chapter);
		PlayMood(mood);
	}

	public virtual void StopMood() {
		if (currentMood != null) {
			// Play time in seconds since PlayMood recorded the start.
			float playTime = Time.time - currentMoodStartTime;

			// Stop mood event
			string licensor = currentMood.GetChapter().Licensor;
			var eventName = "Mood Stopped";
			var metaData = new Hashtable();
			metaData.Add("Status", currentMood.GetChapter().Status);
			metaData.Add("Licensor", String.IsNullOrEmpty(licensor) ? "None" : licensor);
			metaData.Add("Chapter", currentMood.GetChapter().Title);
			metaData.Add("Mood", currentMood.Title);
			metaData.Add("PlayTime (sec)", playTime);
			Mixpanel.SendEvent(eventName, metaData);

			currentMood.Stop();
			currentMood = null;
		}
	}

	public virtual void StopOtherChapters(Mood mood) {
		// Prepare stop event, in case we are stopping a mood...
		if (currentMood != null) {
			float playTime = Time.time - currentMoodStartTime;

			// Stop mood event
			string licensor = currentMood.GetChapter().Licensor;
			var eventName = "Mood Stopped";
			var metaData = new Hashtable();
			metaData.Add("Status", currentMood.GetChapter().Status);
			metaData.Add("Licensor", String.IsNullOrEmpty(licensor) ? "None" : licensor);
			metaData.Add("Chapter", currentMood.GetChapter().Title);
			metaData.Add("Mood", currentMood.Title);
			metaData.Add("PlayTime (sec)", playTime);
			Mixpanel.SendEvent(eventName, metaData);

			// Do not reset Current mood and mood start time here, it will be taken care of in StopMood() above or in PlayMood() below.
		}

		foreach (ChapterOptions chapterOptions in ChapterManager.chapterOptions) {
			// Nothing is stopped when mood is null. Otherwise every chapter other than the new
			// mood's own is stopped.
			if (chapterOptions.chapter != null && mood != null && chapterOptions.chapter != mood.GetChapter()) {
				chapterOptions.chapter.Stop();
			}
		}
	}

	public virtual void HaltSounds() {
		foreach (ChapterOptions chapterOptions in ChapterManager.chapterOptions) {
			if (chapterOptions.chapter != null) {
				chapterOptions.chapter.Halt();
			}
		}
		if (Fentetec.editorChapter != null) {
			Fentetec.editorChapter.Halt();
		}
	}

	public virtual void Update() {
		foreach (ChapterOptions chapterOptions in ChapterManager.chapterOptions) {
			if (chapterOptions.chapter != null) {
				chapterOptions.chapter.Update();
			}
		}
		chapterPreview.Update();
		if (Fentetec.editorChapter != null) {
			Fentetec.editorChapter.Update();
		}
		// Writes the main volume to PlayerPrefs only when it differs from the stored value.
		if (PlayerPrefs.GetFloat("mainVolume") != Fentetec.mainVolume) {
			PlayerPrefs.SetFloat("mainVolume", Fentetec.mainVolume);
		}
		if (Fentetec.currentVolume != Fentetec.mainVolume) {
			// currentVolume approaches mainVolume one step per frame until MainVolumeChanging
			// snaps it to the target.
			Fentetec.currentVolume = MainVolumeChanging();
		}
	}

	public virtual void Stop() {
		StopMood();
		chapterPreview.Stop();
		foreach (ChapterOptions chapterOptions in ChapterManager.chapterOptions) {
			if (chapterOptions.chapter != null) {
				chapterOptions.chapter.Stop();
			}
		}
		if (Fentetec.editorChapter != null) {
			Fentetec.editorChapter.Stop();
		}
	}

	public virtual void skipAudio(int numSecs) {
		foreach (ChapterOptions chapterOptions in ChapterManager.chapterOptions) {
			if (chapterOptions.chapter != null) {
				// Each chapter shifts its own schedules by numSecs; the preview is not skipped.
				chapterOptions.chapter.Skip(numSecs);
			}
		}
		if (Fentetec.editorChapter != null) {
			Fentetec.editorChapter.Skip(numSecs);
		}
	}

	public virtual void OnMainVolumeChange() {
		foreach (ChapterOptions chapterOptions in ChapterManager.chapterOptions) {
			if (chapterOptions.chapter != null) {
				chapterOptions.chapter.OnMainVolumeChange();
			}
		}
		chapterPreview.OnMainVolumeChange();
	}

	public virtual void OnOneshotVolumeChange() {
		// In the creator, only the editor chapter is told; otherwise every loaded chapter is.
		if (Fentetec.IS_SOUNDSET_CREATOR) {
			Fentetec.editorChapter.OnOneshotVolumeChange();
		} else {
			foreach (ChapterOptions chapterOptions in ChapterManager.chapterOptions) {
				if (chapterOptions.chapter != null) {
					chapterOptions.chapter.OnOneshotVolumeChange();
				}
			}
		}
	}

	public virtual float MainVolumeChanging() {
		float curentVolume = 0f;
		// Snaps once both values agree to two decimals: 0.996 and 1 both round to 100.
		if (Mathf.Round(Fentetec.currentVolume * 100f) == Mathf.Round(Fentetec.mainVolume * 100f)) {
			curentVolume = Fentetec.mainVolume;
		} else {
			// From 0.5 toward 1 with deltaTime 0.02, t is 0.16 and the result is about 0.534. A t
			// of 1 or more jumps straight to the target.
			curentVolume = Mathf.SmoothStep(Fentetec.currentVolume, Fentetec.mainVolume, Time.deltaTime * EASINGMULTIPLIER);
		}
		return curentVolume;
	}

	// retrives global oneshots of running chapters
	public virtual System.Collections.Generic.List<OneshotElement> GlobalOneshots() {
		// Collects the oneshot elements flagged global from every loaded chapter, in chapter
		// order.
		System.Collections.Generic.List<OneshotElement> oneshots = new System.Collections.Generic.List<OneshotElement>();
		foreach (ChapterOptions chapterOptions in ChapterManager.chapterOptions) {
			if (chapterOptions.chapter != null) {
				foreach (OneshotElement oneshotElement in chapterOptions.chapter.OneshotElements) {
					if (oneshotElement.IsGlobalOneshot) {
						oneshots.Add(oneshotElement);
					}
				}
			}
		}
		return oneshots;
	}

}
