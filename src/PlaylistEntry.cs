/*
 * One playlist item: looks up its sample by file name in the chapter, gives its length in seconds,
 * and asks its sample and element for amplitude and remaining time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PlaylistEntry {
	private Chapter chapter;
	private Element element;
	public bool addWaitToRTI = false;

	public List<object> amplitudes;
	public float MaxGain;
	public float MinGain;
	public string SampleFile;
	public string Uuid;
	public SoundSample Sample;
	public int? RandomSeed = null;

	public virtual void Init(Chapter chapter, Element element) {
		this.chapter = chapter;
		this.element = element;
		// Init must run before the sample-based calls below.
		this.Sample = chapter.getSample(this.SampleFile);
	}

	public virtual void Init(Chapter chapter) {
		this.Init(chapter, null);
	}

	public virtual float GetLength() {
		if (this.Sample != null) {
			if (this.Sample.Duration != 0) {
				// Converts milliseconds to seconds; a missing sample or zero duration gives 3
				// seconds.
				return Sample.Duration * 1f / 1000f;
			} else {
				Debug.Log("*** WARNING ***: No duration for sample " + Sample.Title);
			}
		}
		Debug.Log("!No clip!");
		return 3;
	}

	public virtual Chapter GetChapter() {
		return this.chapter;
	}

	public virtual Element GetElement() {
		return this.element;
	}

	public virtual float GetAmplitude() {
		return this.Sample.GetEffectiveAmplitude(this);
	}

	public virtual float GetTimeRemaining() {
		// Uses the element given to Init.
		return this.element.GetSampleTimeRemaining(this);
	}

	public PlaylistEntry() {
		this.amplitudes = new List<object>();
		this.Uuid = "";
	}
}
