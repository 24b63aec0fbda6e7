/*
 * Wraps one playing sound on its own GameObject and shapes its volume each frame. Play only
 * requests playback, and Update starts it once the clip is ready. Update also applies fade-in,
 * fade-out and main-volume scaling to audioSource.volume, and moves the object forward when speed
 * is set. The fade window fields are set by SetFadeInOutTime or FadeOut and read by Update.
 * SetNormalExpectedEnd computes expectedEnd so callers can judge when the sound is over, and Halt
 * stops the sound, releases the clip and destroys the object.
 */
using System;
using UnityEngine;

[Serializable]
public class ActiveSound {
	public GameObject gameObject;
	public AudioSource audioSource;
	public SoundSample soundSample;
	public float expectedEnd;
	public AudioReverbFilter reverb;
	public float initialVolume;
	public float speed;
	public PlaylistEntry playlistItem;

	public bool halted = false;

	/// <summary>
	/// Buffer for GetAmplitude's output reads, allocated once in the constructor.
	/// </summary>
	protected int sampleCount = 1024;
	protected float[] samples;
	bool playWhenPossible;

	int fadeInSamples;
	int fadeOutSamples;
	int fadeInDelay;
	int totalSamples;

	float currentVolume;
	float lastVolume = -1f;
	float lastUpdate;

	public ActiveSound() {
		samples = new float[sampleCount];
	}

	public virtual void setVolume(float vol) {
		// Squares all three factors: initialVolume 0.5, vol 1 and main volume 1 give 0.25. Update
		// applies the result on its next call.
		this.currentVolume = initialVolume * initialVolume * vol * vol * Fentetec.currentVolume * Fentetec.currentVolume;
	}

	public virtual void Play() {
		this.playWhenPossible = true;
	}

	public virtual void Update() {
		if (!audioSource) {
			return;
		}
		float attenuation = 1f;

		int pos = audioSource.timeSamples;

		// Silent before fadeInDelay, a linear ramp up during fade-in, and a linear ramp down
		// inside the last fadeOutSamples before totalSamples. A position still in fade-in never
		// gets the fade-out.
		if (pos < fadeInDelay) {
			attenuation = 0f;
		} else if (pos - fadeInDelay < fadeInSamples) {
			float fade = (pos - fadeInDelay) * 1f / fadeInSamples;
			attenuation = Mathf.Lerp(0f, 1f, fade);
		} else if (totalSamples > 0 && pos > totalSamples - fadeOutSamples) {
			float fade = (totalSamples - pos) * 1f / fadeOutSamples;
			attenuation = Mathf.Lerp(0f, 1f, fade);
		}

		// Eases the linear value: 0.5 becomes sqrt(0.5), about 0.71, while 0 and 1 stay unchanged.
		attenuation = Mathf.Sqrt(0.5f - 0.5f * Mathf.Cos(attenuation * Mathf.PI)); // ease in/out

		// Skips writing the volume when nothing changed and no fade is under way.
		if (lastVolume != currentVolume || attenuation < 1f) {
			this.lastVolume = this.currentVolume;
			audioSource.volume = currentVolume * attenuation;
		}

		if (playWhenPossible && audioSource.clip && audioSource.clip.isReadyToPlay && !audioSource.isPlaying) {
			audioSource.Play();
			soundSample.Emit("started");
			this.playWhenPossible = false;
		}

		if (audioSource.isPlaying && this.speed != 0f) {
			// The first moving frame only records the time, so the object advances speed units per
			// second from the second frame on.
			if (lastUpdate != 0f) {
				gameObject.transform.position += (Time.time - lastUpdate) * speed * gameObject.transform.forward;
			}
			lastUpdate = Time.time;
		}
	}

	public virtual void SetNormalExpectedEnd() {
		if (audioSource && audioSource.loop) {
			// Looping sounds get an end far in the future so they are not taken as finished.
			this.expectedEnd = Time.fixedTime + 315360000;
			return;
		} else if (audioSource && audioSource.clip) {
			if (this.soundSample.Duration != 0) {
				// Duration is in milliseconds; the clip length is used when it is zero.
				this.expectedEnd = Time.fixedTime + this.soundSample.Duration * 1f / 1000f;
			} else {
				this.expectedEnd = Time.fixedTime + audioSource.clip.length;
			}
		} else {
			if (gameObject) {
				Debug.Log("can't find clip for " + gameObject.name);
			}
			this.expectedEnd = Time.fixedTime + 3; // safety net for sounds without duration
		}

		if (reverb) {
			this.expectedEnd += reverb.decayTime;
		}

		if (Fentetec.IS_SOUNDSET_CREATOR) {
			// Wait for previous play command as well in Chapter Creator!
			this.soundSample.addWaitToRTI = true;
			this.playlistItem.addWaitToRTI = true;
			Fentetec.cmdHandler.addWaitToRTI = true;
		}
	}

	public virtual void Halt() {
		if (audioSource) {
			audioSource.Stop();
			if (soundSample != null) {
				soundSample.Emit("stopped");
				soundSample.releaseClip(this);
			}
		}
		MonoBehaviour.Destroy(gameObject);
		this.halted = true;
	}

	public virtual float GetAmplitude() {
		if (audioSource && audioSource.clip) {
			// RMS over the latest sampleCount output values of the first channel.
			audioSource.GetOutputData(samples, 0);
			float sum = 0;
			for (int i = 0; i < sampleCount; i++) {
				sum += samples[i] * samples[i];
			}

			float rmsValue = Mathf.Sqrt(sum / sampleCount);
			return rmsValue;
		}

		return 0;
	}

	public virtual float GetEffectiveAmplitude() {
		return GetAmplitude() * audioSource.volume;
	}

	public virtual void SetFadeInOutTime(float inSec, float outSec) {
		// Fade times arrive negative, because AutoTriggerElement passes its negative trigger wait,
		// so the minus sign makes them positive. Duration 20000, frequency 44100 and inSec -2 give
		// totalSamples 882000 and fadeInSamples 88200. Since dur is at least 10, fadeInDelay
		// becomes 44100 samples, one second of silence.
		float dur = this.soundSample.Duration * 1f / 1000f;
		this.totalSamples = (int)(audioSource.clip.frequency * dur);
		this.fadeInSamples = (int)(-1f * (inSec / dur) * this.totalSamples);
		this.fadeOutSamples = (int)(-1f * (outSec / dur) * this.totalSamples);
		this.fadeInDelay = 0;

		if (dur >= 10) {
			this.fadeInDelay = (int)((1f / dur) * this.totalSamples);
		}
	}

	public virtual void FadeOut(float waitSec, float fadeSec) {
		// Places the fade-out window relative to the current position. At sample 0 with 44100 Hz,
		// waitSec 0 and fadeSec 1, totalSamples and fadeOutSamples are both 44100, so volume
		// reaches zero one second later.
		int currentSample = audioSource.timeSamples;
		this.fadeOutSamples = (int)(audioSource.clip.frequency * fadeSec);
		this.totalSamples = (int)(currentSample + audioSource.clip.frequency * (waitSec + fadeSec));
	}
}
