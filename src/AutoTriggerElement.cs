/*
 * Plays a playlist of samples one after another while the element is active. Play sets
 * nextPlayTime. Once that time passes, Update picks the next entry through nextSample (in order,
 * shuffled or random) and plays it. When the play callback returns, nextPlayTime moves on by
 * getDelay, and waitingToPlayNextSample blocks a second pick until then. lastPlayTime and
 * nextPlayTime also drive TimeToWait and WaitPercent, and Skip shifts both.
 */
using System;
using UnityEngine;

[Serializable]
public class AutoTriggerElement : Element {
	public bool AllowPlaylistOverlap;
	public bool RepeatPlaylist;
	public float StartDelay;
	public float MinStartDelay;
	public float MaxStartDelay;
	public float MinTriggerWait;
	public float MaxTriggerWait;
	public PlaylistOrder RandomisePlaylist;
	protected float lastPlayTime;
	protected float nextPlayTime;
	protected bool waitingToPlayNextSample;
	protected int playlistPosition;

	public override void Init(Chapter chapter) {
		base.Init(chapter);

		// noPref falls back to in-order. A shuffle order is rebuilt only when it is missing or
		// sized for a different playlist.
		if (RandomisePlaylist == PlaylistOrder.noPref) {
			this.RandomisePlaylist = PlaylistOrder.inorder;
		} else if (this.RandomisePlaylist == PlaylistOrder.shuffle) {
			if (this.shuffledOrder == null || this.shuffledOrder.Length != Playlist.Length) {
				this.shufflePlaylist();
			}
		}
	}

	public override void Play(float waitTime, bool sendMixpanelEvent = false) {
		if (isActive || Playlist.Length == 0) {
			return;
		}

		// A negative waitTime lets the element choose its own delay: StartDelay, or a random value
		// between MinStartDelay and MaxStartDelay when either is non-zero.
		if (waitTime < 0) {
			waitTime = 0f;
			if (StartDelay != 0f)
				waitTime = StartDelay;
			if (MinStartDelay != 0f || MaxStartDelay != 0f) {
				waitTime = this.generateRandomRange(this, MinStartDelay, MaxStartDelay);
			}
			base.Play(waitTime, false);
			// With nothing sounding or nothing scheduled, the volume resets and the first pick is
			// scheduled. Otherwise playback resumes and only fades the volume back up.
			if (activeSounds.Count == 0 || nextPlayTime == 0) {
				this.SetAutoVolume(1f);
				this.nextPlayTime = Time.fixedTime + waitTime;
			} else {
				this.FadeTo(1f);
			}
		} else {
			if (activeSounds.Count == 0 || nextPlayTime == 0) {
				this.SetAutoVolume(1f);
				this.nextPlayTime = Time.fixedTime + waitTime;
			} else {
				this.FadeTo(1f);
			}
			base.Play(waitTime, false);
		}
	}

	public override void SkipToNextPlaylistItem()	{
		Debug.Log("Skip to next playlist item in element: " + this.Title + " (" + chapter.Title + ")");
		foreach(ActiveSound sound in this.activeSounds) {
			// Each sound fades out over the automatic volume change time, with its end extended by
			// any reverb decay. The next entry is then due at once.
			float expectedEnd = Time.fixedTime + Element.AUTO_VOLUME_CHANGE_DURATION;
			if (sound.reverb != null) {
				expectedEnd += sound.reverb.decayTime;
			}
			sound.expectedEnd = expectedEnd;
			sound.FadeOut(0f, Element.AUTO_VOLUME_CHANGE_DURATION);
		}

		this.SetAutoVolume(1);
		this.nextPlayTime = Time.fixedTime;
	}

	public override float TimeToWait()	{
		// Oneshots report the time left in their sample instead of the schedule.
		if (isActive && !(this is OneshotElement))
			return nextPlayTime - Time.fixedTime;
		else
			return this.GetSampleTimeRemaining();
	}

	public override float WaitPercent() {
		// A next entry due in the same tick as the last play has no wait to show.
		if (this.nextPlayTime == this.lastPlayTime) {
			return 1;
		}
		// Fraction of the gap already elapsed: last play at 10, next at 40 and now 25 give 1 -
		// 15/30 = 0.5.
		return 1 - (this.TimeToWait() / (this.nextPlayTime - this.lastPlayTime));
	}

	public override int HaltStaleSounds()	{
		int haltCount = base.HaltStaleSounds();
		// Any halted sound makes the next entry due immediately.
		if (haltCount > 0) {
			this.nextPlayTime = Time.fixedTime;
		}
		return haltCount;
	}

	public override void PlayEntry(PlaylistEntry playlistItem, Action<PlaylistEntry> callback) {
		this.SetAutoVolume(1f);
		this.makeSound(playlistItem, true, soundActive => {
			// Equal negative trigger waits mean entries overlap, so the new sound fades in and out
			// over that many seconds.
			if ((soundActive != null) && (this.MinTriggerWait == this.MaxTriggerWait) && (this.MinTriggerWait < 0))
				soundActive.SetFadeInOutTime(this.MinTriggerWait, this.MinTriggerWait);
			if (callback != null) {
				callback(playlistItem);
			}
		});
	}

	protected virtual PlaylistEntry nextSample() {
		PlaylistEntry playlistEntry = null;
		if (this.Playlist.Length == 0)
			return null;

		// Random mode picks any index and leaves playlistPosition untouched.
		if (RandomisePlaylist == PlaylistOrder.random) {
			return Playlist[this.generateRandomIntRange(this, 0, this.Playlist.Length)];
		}

		if (playlistPosition >= this.Playlist.Length && RepeatPlaylist) {
			playlistPosition = 0;
		} else if (playlistPosition >= this.Playlist.Length) {
			playlistPosition = 0;
			nextPlayTime = 0f;
			return null;
		}

		if (RandomisePlaylist == PlaylistOrder.shuffle) {
			// Each new pass through the list gets a fresh shuffle.
			if (playlistPosition == 0 || this.shuffledOrder == null) {
				shufflePlaylist();
			}
			playlistEntry = Playlist[shuffledOrder[playlistPosition]];
		} else {
			playlistEntry = Playlist[playlistPosition];
		}

		playlistPosition++;
		return playlistEntry;
	}

	protected virtual void playNextSample(Action<PlaylistEntry> callback) {
		PlaylistEntry nextSample = this.nextSample();
		// With no entry left the element stops and the callback is not called.
		if (nextSample == null) {
			this.Stop();
			waitingToPlayNextSample = false;
		} else {
			PlayEntry(nextSample, callback);

			if (Fentetec.IS_SOUNDSET_CREATOR) {
				// Wait for previous play command as well in Chapter Creator!
				nextSample.addWaitToRTI = true;
				addWaitToRTI = true;
				Fentetec.cmdHandler.addWaitToRTI = true;
			}
		}
	}

	protected virtual float getDelay(PlaylistEntry nextSample) {
		// Overlap case: a 30-second entry with trigger waits of -2 gives 28, so the next entry
		// starts two seconds before this one ends.
		if (this.MinTriggerWait == this.MaxTriggerWait  && this.MinTriggerWait < 0) {
			return nextSample.GetLength() + this.MinTriggerWait;
		}
		if (this.AllowPlaylistOverlap) {
			// With overlap allowed, the wait ignores the entry length and both bounds are raised
			// to at least 1 second.
			return this.generateRandomRange(this, Math.Max(this.MinTriggerWait, 1), Math.Max(this.MaxTriggerWait, 1));
		} else {
			// Otherwise the gap is the entry length plus a random wait, never less than 1 second.
			return Math.Max(nextSample.GetLength() + this.generateRandomRange(this, this.MinTriggerWait, this.MaxTriggerWait), 1);
		}
	}

	public virtual int GetPlaylistPosition() {
		return playlistPosition;
	}

	public virtual void SetPlaylistPosition(int pos) {
		if (pos >= this.Playlist.Length) {
			pos = 0;
		}
		playlistPosition = pos;
	}

	public virtual PlaylistEntry GetActivePlaylistEntry() {
		// nextSample advances playlistPosition after each pick, so this returns the entry at the
		// advanced position.
		if (isActive && playlistPosition < this.Playlist.Length) {
			if (RandomisePlaylist == PlaylistOrder.shuffle) {
				return Playlist[shuffledOrder[playlistPosition]];
			} else {
				return Playlist[playlistPosition];
			}
		}
		return null;
	}

	protected virtual void shufflePlaylist() {
		int i = 0;
		int j = 0;
		int swap = 0;
		this.oldShuffledOrder = this.shuffledOrder;
		this.shuffledOrder = new int[this.Playlist.Length];
		for (i = 0; i < this.Playlist.Length; i++) {
			this.shuffledOrder[i] = i;
		}
		if (this.shuffledOrder.Length > 1) {
			// Fisher–Yates shuffle; the inner loop redraws any index that falls outside the array.
			for (i = this.shuffledOrder.Length - 1; i > 0; i--) {
				while ((j = (int)this.generateRandomRange(this, 0f, i + 1)) >= this.shuffledOrder.Length) {
				}
				swap = this.shuffledOrder[i];
				this.shuffledOrder[i] = this.shuffledOrder[j];
				this.shuffledOrder[j] = swap;
			}
		}

		// Keeps a new pass from starting with the entry that ended the last one by swapping that
		// entry to the end.
		if (this.Playlist.Length > 1 && oldShuffledOrder != null && oldShuffledOrder.Length > 0) {
			if (shuffledOrder[0] == oldShuffledOrder[oldShuffledOrder.Length - 1]) {
				swap = this.shuffledOrder[0];
				this.shuffledOrder[0] = this.shuffledOrder[this.Playlist.Length - 1];
				this.shuffledOrder[this.Playlist.Length - 1] = swap;
			}
		}
	}

	public override void Skip(int numSecs) {
		base.Skip(numSecs);
		if (isActive) {
			// Moving both times back by numSecs brings the next pick closer by the same amount and
			// keeps WaitPercent's gap unchanged.
			nextPlayTime -= numSecs;
			lastPlayTime -= numSecs;
		}
	}

	public override void Update() {
		base.Update();
		// lastPlayTime marks the start of the gap that WaitPercent measures.
		if (isActive && nextPlayTime <= Time.fixedTime && !waitingToPlayNextSample) {
			lastPlayTime = Time.fixedTime;
			waitingToPlayNextSample = true;
			playNextSample(nextSample => {
				if (nextSample == null) {
					isActive = false;
				} else {
					// The delay is added to the previous due time rather than to now, so a late
					// frame does not shift later picks.
					nextPlayTime += getDelay(nextSample);
					waitingToPlayNextSample = false;
				}
			});
		}
	}
}
