/*
 * Holds a serialisable chapter of sound content: music, SFX and oneshot elements, moods, reverb
 * presets and sound samples, along with the runtime state for playback, preloading and the values
 * GetRTI reports. Init links each element and sample to the chapter and subscribes to their
 * started, stopped and preloaded events, which are then re-emitted as chapter-level events. Update
 * and the bulk calls such as Stop, Halt and Skip pass through every element array. JSON parameters
 * from a Cue create or update elements, samples and playlists at runtime. UpdateAmplitudes
 * collects amplitude readings between calls to GetRTI, which averages and clears them and returns
 * only the values that changed since its last report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
[System.Xml.Serialization.XmlRootAttribute("Chapter")]
public class Chapter : EventBase
{
	public string FormatVersion; 
	public Category Category;
	public string Credits;
	public DateTime Created;
	public string CreatorUrl;
	/// <summary>
	/// The element, mood, preset and sample arrays start empty rather than null, so the foreach
	/// loops and Length sums below work before anything is assigned. The Add and Remove methods
	/// replace these arrays with new copies rather than resizing them.
	/// </summary>
	public MusicElement[] MusicElements = new MusicElement[0];
	public SFXElement[] SfxElements = new SFXElement[0];
	public OneshotElement[] OneshotElements = new OneshotElement[0];
	public string IconImageFile;
	public float InitialGain;
	public string Licensor;
	public Mood[] Moods = new Mood[0];
	public ReverbPreset ReverbPreset;
	public ReverbPreset[] ReverbPresets = new ReverbPreset[0];
	public SoundSample[] Samples = new SoundSample[0];
	public string Slug;
	public string Status;
	public Tag[] Tags;
	public string Title;
	public DateTime Updated;
	public DateTime DownloadUpdated;
	public string Uuid;
	public string Version;

	/// <summary>
	/// Set from ChapterOptions.IsBundled in Init and never reset to false there; SetUpdateAvailable
	/// skips bundled chapters.
	/// </summary>
	public bool isBundled;
	public ChapterOptions chapterOptions; 
	public string[] MoodNames; 

	public bool UpdateAvailable;

	/// <summary>
	/// The full amplitude and wait dictionaries from the previous GetRTI call, taken before change
	/// filtering. They are used to send a single zero for a key that stopped reporting, and are
	/// null until the first GetRTI.
	/// </summary>
	private Dictionary<string, float> last_amps;
	private Dictionary<string, float> last_durations;
	/// <summary>
	/// The last rounded value sent for each key, keyed as prefix, underscore, id (for example
	/// "amp_" plus a sample uuid), so the same id in different categories doesn't collide.
	/// </summary>
	protected Dictionary<string, float> lastRTI = new Dictionary<string, float>();
	private bool isPreloading;
	/// <summary>
	/// Samples whose preload was started and that have not yet raised "preloaded", keyed by Uuid;
	/// isPreloading tracks whether this set is non-empty.
	/// </summary>
	private Dictionary<string, SoundSample> samplesToPreload = new Dictionary<string, SoundSample>();

	/// <summary>
	/// Builds a fresh array on each call: music and SFX elements first (via NonOneshotElements),
	/// then oneshots. With 2 music, 1 SFX and 3 oneshots the result holds 6 entries in that order,
	/// and changing the returned array doesn't change the chapter.
	/// </summary>
	public virtual Element[] Elements()
	{
		Element[] newArray = new Element[NonOneshotElements().Length + OneshotElements.Length];
		int i = 0;
		foreach(Element e in NonOneshotElements())
		{
			newArray[i] = e;
			i++;
		}
		foreach(Element e in OneshotElements)
		{
			newArray[i] = e;
			i++;
		}
		return newArray;
	}

	public virtual Element[] NonOneshotElements()
	{
		Element[] newArray = new Element[MusicElements.Length + SfxElements.Length];
		int i = 0;
		foreach(Element e in MusicElements)
		{
			newArray[i] = e;
			i++;
		}
		foreach(Element e in SfxElements)
		{
			newArray[i] = e;
			i++;
		}
		return newArray;	
	}

	/// <summary>
	/// Options are optional; with null, the licensor, status and bundle flag keep their
	/// deserialised values. Elements and samples get their chapter reference and have their events
	/// forwarded to this chapter's handlers, so listeners on the chapter see element_started,
	/// sample_preloaded and the rest.
	/// </summary>
	public virtual void Init(ChapterOptions co)
	{
		if (co != null)
		{
			chapterOptions = co;
			if (chapterOptions.IsBundled)
			{
				isBundled = true;
			}
			Licensor = co.Licensor;
			Status = co.Status;

		}

		foreach(Element e in Elements())
		{
			e.Init(this);

			e.On("started", (o, b) => {
				OnElementStarted((Element)o, (Hashtable) b);
			});

			e.On("stopped", (o, b) => {
				OnElementStopped((Element)o, (Hashtable) b);
			});
		}

		foreach(Mood m in Moods) {
			m.Init(this);
		}

		foreach(SoundSample s in Samples)
		{
			s.Init(this);

			s.On("preloaded", (o, b) => {
				OnSamplePreloaded((SoundSample)o, (Hashtable) b);
			});

			s.On("started", (o, b) => {
				OnSampleStarted((SoundSample)o, (Hashtable) b);
			});

			s.On("stopped", (o, b) => {
				OnSampleStopped((SoundSample)o, (Hashtable) b);
			});
		}
		// Runs last so it sees the options and the bundle flag that were just applied.
		SetUpdateAvailable();
	}

	public virtual bool IsPreloading()
	{
		return isPreloading;
	}

	public virtual void SetUpdateAvailable()
	{
		UpdateAvailable = false;
		
		if (!isBundled && chapterOptions != null)
		{
			// Compares the chapter's DownloadUpdated with the one stored in the options. A gap of
			// more than 120 seconds in either direction marks an update: 90 s apart gives false
			// and 150 s apart gives true. Fentetec.GET_FROM_WEB forces true whatever the gap.
			TimeSpan t = DownloadUpdated - chapterOptions.DownloadUpdated;

			if (Fentetec.GET_FROM_WEB || Mathf.Abs(Convert.ToInt32(t.TotalSeconds)) > 120)
			{
				UpdateAvailable = true;
			} 
		} 
	}

	/// <summary>
	/// Options are updated before elements and moods on each tick.
	/// </summary>
	public virtual void Update()
	{
		if (chapterOptions != null)
		{
			chapterOptions.Update(this);
		}

		foreach(Element e in Elements())
		{
			e.Update();
		}

		foreach(Mood m in Moods)
		{
			m.Update();
		}
	}

	/// <summary>
	/// Linear search in Elements order; returns the first element whose Slug matches, or null.
	/// </summary>
	public virtual Element getElement(string slug)
	{
		foreach(Element e in Elements())
		{
			if (e.Slug == slug)
			{
				return e;
			}
		}

		return null;
	}

	public virtual Mood getMood(string title)
	{
		foreach(Mood m in Moods)
		{
			if (m.Title == title)
			{
				return m;
			}
		}

		return null;
	}

	/// <summary>
	/// The argument is matched against Uuid; returns the first match or null.
	/// </summary>
	public virtual SoundSample getSample(string file)
	{
		foreach (SoundSample s in Samples)
		{
			if (s.Uuid == file)
			{
				return s;
			}
		}
		return null;
	}

	public virtual void Stop()
	{
		foreach(MusicElement m in MusicElements)
		{
			m.Stop();
		}

		foreach(SFXElement s in SfxElements)
		{
			s.Stop();
		}

		foreach(OneshotElement o in OneshotElements)
		{
			o.Stop();
		}
	}

	public virtual void Halt()
	{
		foreach(MusicElement m in MusicElements)
		{
			m.Halt();
		}

		foreach(SFXElement s in SfxElements)
		{
			s.Halt();
		}

		foreach(OneshotElement o in OneshotElements)
		{
			o.Halt();
		}
	}

	public virtual void Skip(int numSecs)
	{
		foreach(MusicElement m in MusicElements)
		{
			m.Skip(numSecs);
		}

		foreach(SFXElement s in SfxElements)
		{
			s.Skip(numSecs);
		}

		foreach(OneshotElement o in OneshotElements)
		{
			o.Skip(numSecs);
		}
	}

	public virtual void OnMainVolumeChange()
	{
		foreach(MusicElement m in MusicElements)
		{
			m.updateSampleVolumes();
		}

		foreach(SFXElement s in SfxElements)
		{
			s.updateSampleVolumes();
		}
		
		foreach(OneshotElement o in OneshotElements)
		{
			o.updateSampleVolumes();
		}		
	}

	public virtual void OnOneshotVolumeChange()
	{
		foreach (OneshotElement e in OneshotElements)
		{
			// Each oneshot's auto volume is set from the current Fentetec.OneshotVolume() before
			// its sample volumes are recomputed, so the new level takes effect at once.
			e.SetAutoVolume(Fentetec.OneshotVolume());
			e.updateSampleVolumes();
		}
	}

	/// <summary>
	/// Returns the oneshots not flagged IsGlobalOneshot, in array order.
	/// </summary>
	public virtual List<OneshotElement> ChapterOneshots()
	{
		List<OneshotElement> newList = new List<OneshotElement>();
		foreach(OneshotElement e in OneshotElements)
		{
			if (!e.IsGlobalOneshot)
			{
				newList.Add(e);
			}
		}
		return newList;
	}

	public virtual bool isPlaying()
	{
		foreach(MusicElement m in MusicElements)
		{
			if (m.isActive)
			{
				return true;
			}
		}

		foreach(SFXElement s in SfxElements)
		{
			if (s.isActive)
			{
				return true;
			}
		}

		foreach(OneshotElement o in OneshotElements)
		{
			if (o.isActive)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Same as isPlaying but ignores oneshot elements.
	/// </summary>
	public virtual bool isNonOneshotPlaying()
	{
		foreach(MusicElement m in MusicElements)
		{
			if (m.isActive)
			{
				return true;
			}
		}

		foreach(SFXElement s in SfxElements)
		{
			if (s.isActive)
			{
				return true;
			}
		}

		return false;
	}

	public virtual void AddCustomMood(Mood mood)
	{
		// The mood is appended at the end and settings are saved before the event goes out through
		// Mixpanel.SendEvent. Unlike AddMood, the mood is not passed to Init here.
		List<Mood> moodList = new List<Mood>(Moods);
		moodList.Add(mood);
		Moods = moodList.ToArray();
		ChapterManager.SaveCustomSettings();
		
		// Mixpanel event 
		string evName = "Custom Mood Added";
		Hashtable evProps = new Hashtable();
		evProps.Add("Chapter", mood.GetChapter().Title);
		evProps.Add("Mood name", mood.Title);
		Mixpanel.SendEvent(evName, evProps);
	}

	public virtual void RestoreCustomMoods(List<Mood> moods)
	{
		// Rebuilds Moods as the native moods followed by the given list, so custom moods already
		// present are replaced rather than merged. Each restored mood is initialised against this
		// chapter, and settings are not saved here.
		List<Mood> moodList = new List<Mood>(NativeMoods());
		foreach (Mood m in moods)
		{
			m.Init(this);
			moodList.Add(m);
		}
		Moods = moodList.ToArray();
	}
	public virtual void ReorderMoods(int index, bool up)
	{
		List<Mood> moodList = new List<Mood>(Moods);
		Debug.Log("ReorderMoods: index=" + index + " up=" + up);
		Mood m = moodList[index];
		moodList.Remove(m);
		// Moves one mood by one place. With [A,B,C], index 2 and up, C is removed and reinserted
		// at index 1, giving [A,C,B]. Moving the first mood up or the last one down is clamped and
		// leaves the order unchanged. The index must be in range, or moodList[index] throws.
		int newIndex = index + (up ? -1 : 1);
		if (newIndex < 0) newIndex = 0;
		if (newIndex > moodList.Count) newIndex = moodList.Count;
		moodList.Insert(newIndex, m);
		Moods = moodList.ToArray();
		ChapterManager.SaveCustomSettings();
	}

	public virtual List<String> GetMoodOrdering()
	{
		List<string> moodList = new List<string>();
		for (int i=0; i < Moods.Length; i++)
		{
			moodList.Add(Moods[i].Title);
		}
		return moodList;
	}

	public virtual void SetMoodOrdering(List<string> ordering)
	{
		List<Mood> moodList = new List<Mood>(Moods);
		List<Mood> newList = new List<Mood>();

		// Moods whose titles appear in ordering come first; each title claims the first unclaimed
		// mood with that title, and names with no match are skipped. For example, Moods [A,B,C]
		// with ordering ["C","X","A"] yields [C,A,B]. Settings are not saved here.
		foreach (string name in ordering)
		{
			foreach (Mood m in moodList)
			{
				if (m.Title == name)
				{
					newList.Add(m);
					// Removing while enumerating works only because the loop breaks straight
					// afterwards.
					moodList.Remove(m);
					break;
				}
			}
		}

		// any left (e.g. new chapter/bundle update), put them in the list
		foreach (Mood m in moodList)
		{
			newList.Add(m);
		}
		
		Moods = newList.ToArray();
	}

	public virtual void DeleteMoodAtIndex(int index)
	{
		List<Mood> moodList = new List<Mood>(Moods);
		// The index must be valid; the mood is removed from the list and settings are saved
		// afterwards.
		Mood m = moodList[index];
		moodList.Remove(m);
		Moods = moodList.ToArray();
		ChapterManager.SaveCustomSettings();
	}

	public virtual void UpdateCustomMood(Mood mood)
	{
		ChapterManager.SaveCustomSettings();
		// Mixpanel event 
		string evName = "Custom Mood Updated";
		Hashtable evProps = new Hashtable();
		evProps.Add("Chapter", mood.GetChapter().Title);
		evProps.Add("Mood name", mood.Title);
		Mixpanel.SendEvent(evName, evProps);
	}

	/// <summary>
	/// NativeMoods and CustomMoods split Moods by isCustom, each keeping array order.
	/// </summary>
	public virtual List<Mood> NativeMoods()
	{
		List<Mood> moodList = new List<Mood>();
		foreach (Mood m in Moods)
		{
			if (!m.isCustom)
			{
				moodList.Add(m);
			}
		}
		return moodList;
	}

	public virtual List<Mood> CustomMoods()
	{
		List<Mood> newList = new List<Mood>();
		foreach (Mood m in Moods)
		{
			if (m.isCustom)
			{
				newList.Add(m);
			}
		}
		return newList;
	}

	public virtual Mood GetMoodByName(string name)
	{
		foreach (Mood m in Moods)
		{
			if (m.Title == name)
			{
				return m;
			}
		}
		return null;
	}

	public virtual ReverbPreset GetReverbPresetByName(string name)
	{
		foreach (ReverbPreset r in ReverbPresets) {
			if (r.Name == name) {
				return r;
			}
		}

		return null;

	}

	// creates a sample using the json params from a Cue
	public virtual SoundSample CreateOrUpdateSample(string sample_uuid, SimpleJSON.JSONNode jsonParams)
	{
		// Reuses a sample with the same Uuid when one exists, so its event subscriptions stay in
		// place; only new samples go through AddSample, which initialises and subscribes them.
		// Is3d defaults to true when is_3d is absent.
		SoundSample s = GetSoundSampleByUuid(sample_uuid);
		bool isNew = false;
		if (s == null) { 
			s = new SoundSample();
			s.Uuid = sample_uuid;
			isNew = true;
		}
		s.Is3d = jsonParams.ContainsKey("is_3d") ? jsonParams["is_3d"].AsBool : true;
		s.Title = jsonParams["name"].Value;
		// len is in seconds and Duration in milliseconds: len 2.5 gives 2500.
		s.Duration = System.Convert.ToInt32(jsonParams["len"].AsFloat*1000);
		s.FilePathOverride = jsonParams["file"].Value;
		s.VersionString = jsonParams["file"].Value; // new sample generated, so can guarantee this is newest version
		s.URL = jsonParams["url"].Value;
		
		if (isNew) {
			AddSample(s);
		}

		return s;
	}

	/// <summary>
	/// Builds a oneshot whose slug is the sample id, with unit gain, zero speed and angles and a
	/// fixed distance of 1. It then gives it a one-entry playlist that points at the sample and
	/// reuses the sample id as the entry Uuid. GetRTI and UpdateAmplitudes skip elements with this
	/// title.
	/// </summary>
	public virtual Element PlayManualSample(SimpleJSON.JSONNode jsonParams)
	{
		string sample_uuid = jsonParams["id"].Value;
		OneshotElement e = new OneshotElement();
		e.Title = "(dynamic element)";
		e.Slug = sample_uuid;
		e.InitialGain = 1.0f;
		e.Speed = 0;
		e.MinAngle = 0;
		e.MaxAngle = 0;
		e.MinDistance = 1;
		e.MaxDistance = 1;
		e.RandomSeed = jsonParams["random_seed"].AsInt;
		// AddElement initialises and subscribes the element while its playlist is still empty; the
		// later Init runs again once the playlist entry exists.
		AddElement(e);

		CreateOrUpdateSample(sample_uuid, jsonParams);
    
    // link sample & element into playlist
		List<PlaylistEntry> playlist = new List<PlaylistEntry>(e.Playlist);
		PlaylistEntry pe = new PlaylistEntry();
		pe.SampleFile = sample_uuid;
		pe.Uuid = sample_uuid;
		pe.MinGain = 1.0f;
		pe.MaxGain = 1.0f;
		pe.RandomSeed = e.RandomSeed;
		playlist.Add(pe);
		e.Playlist = playlist.ToArray();
    
		e.Init(this);
		return e;
	}

	public virtual Element CreateOrUpdateElement(SimpleJSON.JSONNode jsonParams)
	{
		// update or create local element from params
		AutoTriggerElement e = null;
		string preset = null;
		string type = jsonParams["type"].Value;
		AutoTriggerElement existing = null;
		// The JSON id is the element slug. A new object is created only when no element has that
		// slug or the existing one's class doesn't match type. Any type other than "oneshot" or
		// "music" maps to SFXElement.
		existing = (AutoTriggerElement)getElement(jsonParams["id"].Value);
		if (type == "oneshot") {
			if ((existing == null) || !(existing is OneshotElement)) {
				e = new OneshotElement();
			}
		} else if (type == "music") {
			if ((existing == null) || !(existing is MusicElement)) {
				e = new MusicElement();
			}
		} else if ((existing == null) || !(existing is SFXElement)) {
			e = new SFXElement();
		}
		// A non-null e here means the existing element has the wrong class, so it is halted and
		// removed and a fresh one takes its slug. Otherwise e is null and the existing object is
		// reused, keeping its playlist position and subscriptions.
		if (existing != null) {
			if (e != null) {
				// wrong type, remove and regen
				Debug.Log("CreateOrUpdateElement:: Removing existing element " + existing.Slug);
				existing.Halt();
				RemoveElement(existing);
				existing = null;
			} else {
				// keep existing object
				Debug.Log("CreateOrUpdateElement:: Using existing element " + existing.Slug);
				e = existing;
			}
		} 
		if (existing == null) {
			e.Slug = jsonParams["id"].Value;
			Debug.Log("CreateOrUpdateElement:: Creating new element " + e.Slug);

			AddElement(e);
		}

		e.Title = jsonParams["name"].Value;
		// The 1.0 gain defaults apply only when the keys are absent.
		e.InitialGain = jsonParams.ContainsKey("initial_volume") ? jsonParams["initial_volume"].AsFloat : 1.0f;
		e.overrideChapterInitialGain = jsonParams.ContainsKey("soundset_initial_gain") ? jsonParams["soundset_initial_gain"].AsFloat : 1.0f;


		if (jsonParams["reverb_preset"] != null) {
			preset = jsonParams["reverb_preset"].Value;
		}
		// With position_samples false the position fields are not read and BypassPosition is set.
		bool positionSamples = jsonParams.ContainsKey("position_samples") ? jsonParams["position_samples"].AsBool : true;
		if (positionSamples) {
			e.Speed = jsonParams["speed"].AsFloat;
			e.MinAngle = jsonParams["min_angle"].AsFloat;
			e.MaxAngle = jsonParams["max_angle"].AsFloat;
			e.MinDistance = jsonParams["min_distance"].AsFloat;
			e.MaxDistance = jsonParams["max_distance"].AsFloat;
		}
		e.BypassPosition = !positionSamples;
		e.AllowPlaylistOverlap = jsonParams.ContainsKey("allow_samples_to_overlap") ? jsonParams["allow_samples_to_overlap"].AsBool : false;
		// Unlike the fields above, these wait and delay keys are read without a ContainsKey check.
		e.MinTriggerWait = jsonParams["min_wait"].AsFloat;
		e.MaxTriggerWait = jsonParams["max_wait"].AsFloat;
		e.MinStartDelay = jsonParams["min_start_delay"].AsFloat;
		e.MaxStartDelay = jsonParams["max_start_delay"].AsFloat;
		e.RepeatPlaylist = jsonParams.ContainsKey("repeat_playlist") ? jsonParams["repeat_playlist"].AsBool : true;
		e.RandomSeed = jsonParams["random_seed"].AsInt;

		// An unrecognised order string leaves RandomisePlaylist as it was.
		string playlist_order = jsonParams["playlist_order"].Value;
		if (playlist_order != null) {
			switch(playlist_order) {
				case "sequential":
					Debug.Log("CreateOrUpdateElement: setting sequential play order");
				    e.RandomisePlaylist = PlaylistOrder.inorder;
				    break;
				case "random":
					Debug.Log("CreateOrUpdateElement: setting random play order");
				    e.RandomisePlaylist = PlaylistOrder.random;
				    break;
				case "shuffle":
					Debug.Log("CreateOrUpdateElement: setting shuffle play order");
				    e.RandomisePlaylist = PlaylistOrder.shuffle;
				    break;
			}
		}


		// playlist & samples
		List<PlaylistEntry> playlist = new List<PlaylistEntry>();
		foreach (SimpleJSON.JSONNode item in jsonParams["playlist"].AsArray)
		{
			// Each item updates the shared sample keyed by s_id and also becomes a playlist entry
			// keyed by its own id.
			SoundSample s = this.CreateOrUpdateSample(item["s_id"].Value, item);

			// save separately so accessible via samples
			// use sample-specific over element-level if exists
			string samplePreset = preset;
			// An item's reverb_preset overrides the element-level one; an empty result leaves the
			// sample's existing override untouched.
			if (item["reverb_preset"] != null) {	
				samplePreset = item["reverb_preset"].Value;
			}

			if (!string.IsNullOrEmpty(samplePreset)) {
				s.ReverbPresetOverride = samplePreset;
			}

			PlaylistEntry pe = null;
			// Reusing the element's existing entry object by Uuid keeps its state, and this is
			// what lets the active-entry search below match by reference.
			pe = e.GetPlaylistEntryByUuid(item["id"].Value);

			if (pe == null)
			{
				pe = new PlaylistEntry();

				// track editor sends on create, but not execution otherwise
				// track editor sends "" if not given
				pe.Uuid = item["id"].Value;
			}

			pe.SampleFile = s.Uuid;
			pe.MinGain = item.ContainsKey("min_gain") ? item["min_gain"].AsFloat : 1.0f;
			pe.MaxGain = item.ContainsKey("max_gain") ? item["max_gain"].AsFloat : 1.0f;
			pe.RandomSeed = e.RandomSeed;
			playlist.Add(pe);			
		}

		// update playlist position if must, so consistent when app restarts
		if (e.RandomisePlaylist != PlaylistOrder.shuffle) { // if its a shuffle we expect it to get written out from the json and we won't be able to find any matches when in runtime
			// Moves the position to the currently active entry's index in the new list, so
			// reordering keeps playback on the same entry. If there is no match, the old position
			// is kept.
			PlaylistEntry activePlaylistEntry = e.GetActivePlaylistEntry();
			if (activePlaylistEntry != null) {
				int index = -1;
				for(int i=0; i < playlist.Count; i++) {
					if (playlist[i] == activePlaylistEntry) {
						index = i;
						break;
					}
				}				
				if (index != -1) {
					e.SetPlaylistPosition(index);
				}
			}
		}

		// Handles playlists that shrank: with 3 entries and position 5, the position resets to 0.
		if (e.GetPlaylistPosition() >= playlist.Count) {
			e.SetPlaylistPosition(0);
		}

		e.Playlist = playlist.ToArray();

		// Init runs after Playlist is replaced so the element sees the new entries; the three
		// chapter strings are set afterwards.
		e.Init(this);

		e.MixpanelChapterLicensor = jsonParams["chapter_licensor"].Value;
		e.MixpanelChapterStatus = jsonParams["chapter_status"].Value;
		e.MixpanelChapterTitle = jsonParams["chapter_title"].Value;

		return e;
	}

	public virtual SoundSample GetSoundSampleByUuid(string uuid)
	{
		foreach (SoundSample currSample in this.Samples) {
			if (currSample.Uuid == uuid) {
				return currSample;
			}
		}

		return null;
	}

	/// <summary>
	/// Gets the first element in any playlist containing that sound sample uuid
	/// </summary>
	/// <returns>The element by sound sample uuid.</returns>
	/// <param name="uuid">Uuid.</param>
	public virtual Element GetElementBySoundSampleUuid(string uuid, bool oneshotOnly)
	{
		// Searches elements in Elements order; with oneshotOnly set, only OneshotElement instances
		// are checked, and the first element with a matching entry wins.
		foreach (Element currElement in this.Elements()) {
			if (!oneshotOnly || currElement is OneshotElement) {
				foreach (PlaylistEntry pe in currElement.Playlist) {
					if (pe.Sample.Uuid == uuid) {
						return currElement;
					}
				}
			}
		}

		return null;
	}

	public virtual Element GetElementBySoundSampleUuid(string uuid)
	{
		return GetElementBySoundSampleUuid(uuid, false);
	}

	/// <summary>
	/// Gets the first playlist entry in any element containing that playlist entry uuid
	/// </summary>
	/// <returns>The playlist entry by uuid.</returns>
	/// <param name="uuid">Uuid.</param>
	public virtual PlaylistEntry GetPlaylistEntryByUuid(string uuid)
	{
		foreach (Element currElement in this.Elements()) {
			foreach (PlaylistEntry pe in currElement.Playlist) {
				if (pe.Uuid == uuid) {
					return pe;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// The sample is initialised and subscribed with the same three forwarders Init uses, so
	/// samples added at runtime behave like loaded ones.
	/// </summary>
	public virtual void AddSample(SoundSample s)
	{
		List<SoundSample> sampleList = new List<SoundSample>(Samples);
		sampleList.Add(s);
		Samples = sampleList.ToArray();		

		s.Init(this);

		s.On("preloaded", (o, f) =>
		{
			OnSamplePreloaded((SoundSample)o, (Hashtable)f);
		});

		s.On("started", (o, f) =>
		{
			OnSampleStarted((SoundSample)o, (Hashtable)f);
		});

		s.On("stopped", (o, f) =>
		{
			OnSampleStopped((SoundSample)o, (Hashtable)f);
		});
	}

	public virtual void AddSfxElement(SFXElement e)
	{
		List<SFXElement> elementList = new List<SFXElement>(SfxElements);
		elementList.Add(e);
		SfxElements = elementList.ToArray();		

		e.Init(this);

		e.On("started", (o, f) => {
			OnElementStarted((Element)o, (Hashtable)f);
		});

		e.On("stopped", (o, f) => {
			OnElementStopped((Element)o, (Hashtable)f);
		});
	}

	public virtual void AddOneshotElement(OneshotElement e)
	{
		List<OneshotElement> elementList= new List<OneshotElement>(OneshotElements);
		elementList.Add(e);
		OneshotElements = elementList.ToArray();		

		e.Init(this);

		e.On("started", (o, f) => {
			OnElementStarted((Element)o, (Hashtable)f);
		});

		e.On("stopped", (o, f) => {
			OnElementStopped((Element)o, (Hashtable)f);
		});
	}

	public virtual void AddMusicElement(MusicElement e)
	{
		List<MusicElement> elementList = new List<MusicElement>(MusicElements);
		elementList.Add(e);
		MusicElements = elementList.ToArray();		

		e.Init(this);

		e.On("started", (o, f) => {
			OnElementStarted((Element)o, (Hashtable)f);
		});

		e.On("stopped", (o, f) => {
			OnElementStopped((Element)o, (Hashtable)f);
		});
	}

	/// <summary>
	/// An Element that is none of the three classes is ignored without being added.
	/// </summary>
	public virtual void AddElement(Element e)
	{
		if (e is SFXElement) {
			AddSfxElement(e as SFXElement);
		} else if (e is OneshotElement) {
			AddOneshotElement(e as OneshotElement);
		} else if (e is MusicElement) {
			AddMusicElement(e as MusicElement);
		}
	}

	/// <summary>
	/// Removes the first matching occurrence; if there is none, the array is rebuilt unchanged.
	/// </summary>
	public virtual void RemoveSfxElement(SFXElement e)
	{
		List<SFXElement> elementList = new List<SFXElement>(SfxElements);
		elementList.Remove(e);
		SfxElements = elementList.ToArray();		
	}

	public virtual void RemoveOneshotElement(OneshotElement e)
	{
		List<OneshotElement> elementList= new List<OneshotElement>(OneshotElements);
		elementList.Remove(e);
		OneshotElements = elementList.ToArray();		
	}

	public virtual void RemoveMusicElement(MusicElement e)
	{
		List<MusicElement> elementList = new List<MusicElement>(MusicElements);
		elementList.Remove(e);
		MusicElements = elementList.ToArray();		
	}

	public virtual void RemoveElement(Element e)
	{
		if (e != null) {
			if (e is SFXElement) {
				RemoveSfxElement(e as SFXElement);
			} else if (e is OneshotElement) {
				RemoveOneshotElement(e as OneshotElement);
			} else if (e is MusicElement) {
				RemoveMusicElement(e as MusicElement);
			}
		}
	}

	/// <summary>
	/// Unlike AddCustomMood, this initialises the mood and neither saves settings nor sends an
	/// event.
	/// </summary>
	public virtual void AddMood(Mood mood)
	{
		List<Mood> moodList = new List<Mood>(Moods);
		moodList.Add(mood);
		Moods = moodList.ToArray();

		mood.Init(this);
	}

	/// <summary>
	/// Emits sample_preloaded first, then drops the sample from the pending set; isPreloading turns
	/// false once the last pending sample reports.
	/// </summary>
	public virtual void OnSamplePreloaded(SoundSample caller, Hashtable @params)
	{
		Emit("sample_preloaded", new Hashtable { { "sample", caller },});

		samplesToPreload.Remove(caller.Uuid);

		if (samplesToPreload.Count > 0)
		{
			isPreloading = true;
		} 
		else 
		{
			isPreloading = false;
		}
	}

	public virtual void OnSampleStarted(SoundSample caller, Hashtable @params)
	{
		Emit("sample_started", new Hashtable { { "sample", caller },});
	}

	public virtual void OnSampleStopped(SoundSample caller, Hashtable @params)
	{
		Emit("sample_stopped", new Hashtable { { "sample", caller },});
	}

	public virtual void OnElementStarted(Element caller, Hashtable @params)
	{
		Emit("element_started", new Hashtable { { "element", caller }, });
	}

	public virtual void OnElementStopped(Element caller, Hashtable @params)
	{
		Emit("element_stopped", new Hashtable { { "element", caller }, });
	}

	public virtual void OnElementVolumeChanged(Element caller, Hashtable @params)
	{
		Emit("element_volume_changed", new Hashtable { { "element", caller }, });
	}

	/// <summary>
	/// Merges a flat id-to-value map into out_dict as id mapped to {key: value}, creating inner
	/// tables as needed. For example, amps {s1:0.5} and then waits {s1:3} give {s1:{amp:0.5,
	/// wait:3}}.
	/// </summary>
	private void CombineRTI(Dictionary<string, float> in_dict, Hashtable out_dict, string key)
	{
		if (in_dict.Keys.Count > 0)
		{
			foreach(string s in in_dict.Keys)
			{
				Hashtable inner_dict = null;
				if (out_dict.ContainsKey(s))
				{
					inner_dict = out_dict[s] as Hashtable;
					inner_dict[key] = in_dict[s];
				}
				else
				{
					inner_dict = new Hashtable();
					inner_dict[key] = in_dict[s];
					out_dict[s] = inner_dict;
				}
			}
		}
	}

	/// <summary>
	/// Values are rounded to two decimals before comparison, so 0.123 followed by 0.1249 both
	/// become 0.12 and the second is not reported. A key seen for the first time is remembered but
	/// reported only if non-zero; after that any change, including to zero, is reported.
	/// </summary>
	protected virtual Dictionary<string, float> GetUpdatedRTI(Dictionary<string, float> info, string key_prefix)
	{
		Dictionary<string, float> updated = new Dictionary<string, float>();

		foreach (string key in info.Keys)
		{
			// on key removal send out even for zero

			string checkKey = key_prefix + "_" + key;
			float new_value = (float)System.Math.Round(info[key],2);

			if (lastRTI.ContainsKey(checkKey))
			{
				if (lastRTI[checkKey] != new_value)
				{
					lastRTI[checkKey] = new_value;
					updated.Add(key, new_value);
				}
			}
			else
			{
				lastRTI.Add(checkKey, new_value);
				if (new_value != 0)
				{ // only sending on first change (and then on each subsequent), not on init 				
					updated.Add(key, new_value);	
				} 
			}
		}

		return updated;
	}

	/// <summary>
	/// Items are unboxed as float, so every entry must be a boxed float; an empty list returns 0
	/// instead of dividing by zero.
	/// </summary>
	private float GetAverageAmplitude(List<object> amps)
	{
		float t = 0;
		foreach(float a in amps)
		{
			t += a;
		}
		if (amps.Count == 0)
		{
			return 0;
		}
		return t/amps.Count;
	}

	/// <summary>
	/// Works with UpdateAmplitudes, which gathers the readings: each amplitude list is averaged
	/// here and replaced with a new list, so each reading is counted once. Sample, playlist entry
	/// and element values share one id space in the result.
	/// </summary>
	public virtual Hashtable GetRTI()
	{
		// update element and sample amplitudes and waits
		float waitTime;
		Dictionary <string, float> amps = new Dictionary<string, float>();
		Dictionary <string, float> vols = new Dictionary<string, float>();
		Dictionary <string, float> waits = new Dictionary<string, float>();

		Dictionary <string, float> resetWaits = new Dictionary<string, float>();

		Element e = null;
		PlaylistEntry pe = null;

		foreach(SoundSample s in Samples)
		{
			// Finds the element and playlist entry of a playing source for this sample. A dynamic
			// element ends the search; otherwise the last playing source wins. pe is then passed
			// to GetTimeRemaining below.
			foreach(ActiveSound a in s.GetActiveSounds())
			{
				if (a.audioSource.isPlaying)
				{
					e = a.playlistItem.GetElement();
					pe = a.playlistItem;
					if (e.Title == "(dynamic element)")
					{
						break;
					}
				}
			}

			if (s.IsPlaying())
			{	
				amps[s.Uuid] = GetAverageAmplitude(s.amplitudes);
				s.amplitudes = new List<object>();


				waitTime = s.GetTimeRemaining(pe);
				if (waitTime > 0)
				{
					waits[s.Uuid] = waitTime;	
					// addWaitToRTI acts as a one-shot flag: the wait is sent once under wait_reset
					// and the flag is cleared.
					if (s.addWaitToRTI)
					{
						resetWaits[s.Uuid] = waitTime;
						s.addWaitToRTI = false;
					}					
				}
			}
		}

		foreach (Element currElement in this.Elements ()) {
			e = currElement;
			if (e.Title == "(dynamic element)")
			{
				continue;
			}

			foreach (PlaylistEntry currPlaylistEntry in e.Playlist) {
				pe = currPlaylistEntry;
				// Entries without a Uuid are skipped because they have no key in the result.
				if (!(string.IsNullOrEmpty(pe.Uuid) || pe.Uuid == ""))
				{

					// make sure we don't put zero amp over and overridden amp by sound playing
					// but allow it to go zero if actually zero!
					float amp = GetAverageAmplitude(pe.amplitudes);
					pe.amplitudes = new List<object>();
					// A zero entry amplitude must not overwrite a value a playing sample already
					// stored under the same id, but it is still stored when nothing else holds
					// that id.
					if (amp > 0 || !amps.ContainsKey(pe.Uuid))
					{
						amps[pe.Uuid] = amp;						
					}
					waitTime = pe.GetTimeRemaining();
					if (waitTime > 0)
					{
						waits[pe.Uuid] = waitTime;
						if (pe.addWaitToRTI)
						{
							resetWaits[pe.Uuid] = waitTime;
							pe.addWaitToRTI = false;
						}				
					}
				}			
			}



			// element indicators
			if (e.Slug.StartsWith("element"))
			{
				amps[e.Slug] = GetAverageAmplitude(e.amplitudes);
				e.amplitudes = new List<object>();
				vols[e.Slug] = e.GetManualVolume();
				waitTime = e.TimeToWait();
				waits[e.Slug] = waitTime;
				if (e.addWaitToRTI)
				{
					resetWaits[e.Slug] = waitTime;
					e.addWaitToRTI = false;
				}
			} 
		}

		// let running values decay to zero once before no longer sent

		if (last_amps != null)
		{
			// A key that reported a non-zero value last time but is missing now is given 0 once,
			// so listeners see it drop. For example, s1 at 0.4 that then stops: this call sends 0
			// and later calls send nothing.
			foreach (string key in last_amps.Keys)
			{
				// on going zero values already sent before, otherwise never sent
				if (last_amps[key] != 0 && !amps.ContainsKey(key))
				{
					amps[key] = 0;
				}
			}
		}

		if (last_durations != null)
		{
			foreach (string key in last_durations.Keys)
			{
				if (last_durations[key] != 0 && !waits.ContainsKey(key))
				{
					waits[key] = 0;
				}
			}
		}

		// Stored before filtering, so the decay check compares against everything that was
		// measured, not only what was sent.
		last_amps = amps;
		last_durations = waits;
		
		// then only send out differences from last update for everything except shim values
		amps = GetUpdatedRTI(amps, "amp");
		waits = GetUpdatedRTI(waits, "wait");
		// vols have no decay step, and resetWaits skip change filtering, so they are always sent.
		vols = GetUpdatedRTI(vols, "vol");

		// turn nested set of dictionaries into single nested hashtable for LordemexEvent
		Hashtable result = new Hashtable();
		CombineRTI(amps, result, "amp");
		CombineRTI(waits, result, "wait");
		CombineRTI(vols, result, "vol");
		CombineRTI(resetWaits, result, "wait_reset");

		return result;
	}

	/// <summary>
	/// Appends one reading per call to the amplitude lists of playing samples, keyed playlist
	/// entries and elements whose slug starts with "element"; GetRTI later averages and clears
	/// them. It uses the same dynamic-element and slug rules as GetRTI, so both work with the same
	/// keys.
	/// </summary>
	public virtual void UpdateAmplitudes()
	{
		// get amps from sources, so RTI doesn't impact
		Element e = null;

		foreach(SoundSample s in Samples)
		{
			AudioClip currClip = null;
			foreach(ActiveSound a in s.GetActiveSounds())
			{
				if (a.audioSource.isPlaying)
				{
					e = a.playlistItem.GetElement();
					// The clip of the chosen playing source goes to GetEffectiveAmplitude; it
					// stays null if no source is playing.
					currClip = a.audioSource.clip;
					if (e.Title == "(dynamic element)")
					{
						break;
					}
				}
			}

			if (s.IsPlaying())			
			{	
				s.amplitudes.Add(s.GetEffectiveAmplitude(currClip));
			}
		}

		foreach (Element currElement in this.Elements ()) {
			e = currElement;
			if (e.Title == "(dynamic element)")
			{
				continue;
			}

			foreach (PlaylistEntry currPlaylistEntry in e.Playlist) {
				if (!(string.IsNullOrEmpty(currPlaylistEntry.Uuid) || currPlaylistEntry.Uuid == ""))
				{
					currPlaylistEntry.amplitudes.Add(currPlaylistEntry.GetAmplitude());
				}
			}

			// element indicators
			if (e.Slug.StartsWith("element"))
			{
				e.amplitudes.Add(e.GetAmplitude());
			} 
		}
	}

	/// <summary>
	/// Adds each sample whose preload() returns true and that isn't already pending. isPreloading
	/// is raised only here and is cleared by OnSamplePreloaded once the set is empty.
	/// </summary>
	public virtual void PreloadSamples()
	{
		Debug.Log(this.Title + ": PreloadSamples");
		foreach(SoundSample s in Samples)
		{
			if (s.preload() && !samplesToPreload.ContainsKey(s.Uuid))
			{
				samplesToPreload.Add(s.Uuid, s);
			}
		}

		if (samplesToPreload.Count > 0)
		{
			isPreloading = true;
		} 
	}

	/// <summary>
	/// Counts the samples reporting IsPreloaded, separately from the pending set.
	/// </summary>
	public virtual int GetPreloadedSampleCount()
	{
		int tot = 0;
		foreach(SoundSample s in Samples)
		{
			if (s.IsPreloaded())
			{
				tot++;
			}
		}
		return tot;
	}

	/// <summary>
	/// Sums each sample's GetMemoryUsage, in whatever unit it returns.
	/// </summary>
	public virtual int GetSampleMemoryUsage()
	{
		int mem = 0;
		foreach(SoundSample s in Samples)
		{
			mem += s.GetMemoryUsage();
		}
		return mem;
	}
}
