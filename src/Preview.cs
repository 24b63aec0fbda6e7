/*
 * Plays one audio preview fetched from a URL and halts any previous one. Play only prepares the
 * sound. Update starts it once the clip is ready and stops it after its duration, so Update must
 * be called every frame.
 */
using System;
using UnityEngine;

[Serializable]
public class Preview {
	public bool isPlaying = false;
	
	private ActiveSound previewSound;
	
	private bool hasStarted = false;
	private float startTime;
	private float duration;
	
	public virtual void OnMainVolumeChange() {
		if(previewSound != null) {
			previewSound.setVolume(1);
		}
	}
	
	public virtual void Play (string url) {
		Play(url, 0);
	}
	
	/// <summary>
	/// A positive duration is used as given. A duration of 0 with a .ogg URL becomes 30 s. Any
	/// other case stays 0, and Update later sets it to the clip length plus 1 s.
	/// </summary>
	public virtual void Play (string url, float duration) {
		if (previewSound != null) {
			previewSound.Halt();
			previewSound = null;
		}

		WWW www = new WWW(url);

		previewSound = new ActiveSound();

		previewSound.gameObject = new GameObject();
		previewSound.gameObject.name = "Preview";
		previewSound.audioSource = previewSound.gameObject.AddComponent<AudioSource>();
		previewSound.audioSource.loop = false;

		previewSound.audioSource.clip = www.GetAudioClip(false, true);

		previewSound.initialVolume = 1f;
		previewSound.setVolume(1f);

		this.duration = 0;
		if (duration > 0) {
			this.duration = duration;
		}
		if (duration == 0 && url.EndsWith(".ogg")) {
			this.duration = 30f;
		}

		isPlaying = true;
		hasStarted = false;
	}
	
	public virtual void Stop() {
    	if(previewSound != null) {
			previewSound.setVolume(0);
			previewSound.Halt();
			previewSound = null;
    	}

    	isPlaying = false;
    	hasStarted = false;
	}

	public virtual void Update() {
		if(isPlaying) {
			if(!hasStarted) {
				// Timing uses Time.time from the moment playback actually starts, not from the
				// Play call.
				if(previewSound.audioSource && !previewSound.audioSource.isPlaying && previewSound.audioSource.clip.isReadyToPlay) {
					previewSound.audioSource.Play();
					
					hasStarted = true;
					startTime = Time.time;
					if (duration == 0) {
						duration = previewSound.audioSource.clip.length + 1f;
					}
					Debug.Log("Started playing preview with duration " + duration.ToString() + "s");
				}
			} else {
				if (Time.time - startTime > duration) {
					this.Stop();
				}
			}
		}

		
	}
}
