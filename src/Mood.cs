/*
 * Snapshots and replays which elements play and at what volume. Mood.Init binds each
 * ElementParameter to a chapter, and Start applies every parameter. Parameters marked Plays ramp
 * their element's UI control to Volume over 3 s and play it, and the rest are stopped. Stop stops
 * every parameter's element regardless of Plays.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

[Serializable]
public class ElementParameter {
	public string ElementSlug;
	public float Volume;
	public bool Plays;
	public string ChapterSlug;
	private Chapter chapter;

	/// <summary>
	/// Also overwrites ChapterSlug with the bound chapter's slug.
	/// </summary>
	public virtual void Init(Chapter chapter) {
		this.chapter = chapter;
		this.ChapterSlug = chapter.Slug;
	}

	public virtual void Apply() {
		Element element = this.getElement(this.ElementSlug);
		if(element != null) {
			if(this.Plays) {
				element.setUIControlTarget(this.Volume, 3);
				element.Play(-1, false);
			} else {
				element.Stop();
			}
		}
	}
	
	public virtual void UnApply() { 
		Element element = this.getElement(ElementSlug);
		if (element != null) {
			element.Stop();
		}
	}

	private Element getElement(string slug) {
		return this.chapter == null ? null : this.chapter.getElement(slug);
	} 
}

[Serializable]
public class Mood {
	public string Title;
	public ElementParameter[] ElementParameters;
	public bool isAdHoc = false;
	public bool isCustom = false;

	private Chapter chapter;
	
	/// <summary>
	/// Parameters that point to another chapter are bound to it. If that chapter is not loaded, the
	/// parameter stays without a chapter and Apply and UnApply skip it.
	/// </summary>
	public virtual void Init(Chapter chapter) {
		this.chapter = chapter;

		foreach (var p in this.ElementParameters) {
			// An empty slug or this chapter's own slug binds the parameter to this chapter.
			if (!string.IsNullOrEmpty(p.ChapterSlug) && p.ChapterSlug != chapter.Slug)
			{
				var chapterOptions = ChapterManager.GetChapterBySlug(p.ChapterSlug);
				if (chapterOptions != null && chapterOptions.chapter != null){
					p.Init(chapterOptions.chapter);
				}
			}
			else{
				p.Init(chapter);
			}
		}
	}

	public virtual void Update() {

	}
	
	public virtual void Start() {
		Debug.Log("Start Mood: " + this.Title + " (" + this.chapter.Title + ")");
		foreach (ElementParameter parameter in this.ElementParameters) {
			parameter.Apply();
		}
	}
	
	public virtual void Stop() {
		Debug.Log("Stop Mood: " + this.Title + " (" + this.chapter.Title + ")");
		foreach (ElementParameter parameter in this.ElementParameters) {
			parameter.UnApply();
		}
	}

	public virtual Chapter GetChapter() { 
		return this.chapter;
	}

	/// <summary>
	/// The chapter is set before UpdateAdHoc because that method compares against it. Init runs
	/// afterwards so the freshly built parameters get bound.
	/// </summary>
	public virtual void InitAdHoc(Chapter chapter) {
		this.Title = "Ad-Hoc Mood";
		this.isAdHoc = true;
		this.chapter = chapter;

		UpdateAdHoc();

		this.Init(chapter);
	}
	
	/// <summary>
	/// Captures every non-oneshot element of the editor chapter, if there is one. From each loaded
	/// chapter it then takes the active elements, plus all elements of this mood's own chapter.
	/// Each entry records the element's UI control target and whether it is active, and the result
	/// replaces ElementParameters as a whole.
	/// </summary>
	public virtual void UpdateAdHoc() {
		List<ElementParameter> elementParameters = new List<ElementParameter>();
		if (Fentetec.editorChapter != null) {
			foreach(var element in Fentetec.editorChapter.NonOneshotElements()) {
				ElementParameter elementParameter = new ElementParameter();
				elementParameter.ChapterSlug = Fentetec.editorChapter.Slug;
				elementParameter.ElementSlug = element.Slug;
				elementParameter.Volume = element.getUIControlTarget();
				elementParameter.Plays = element.isActive;
				elementParameters.Add(elementParameter);
			}
		}

		foreach (var chapterOptions in ChapterManager.chapterOptions) {
			var chapter = chapterOptions.chapter;
			if (chapter != null) {
				foreach (var element in chapter.NonOneshotElements()) {
					if (element.isActive || chapter == this.chapter) {
						ElementParameter elementParameter = new ElementParameter();
						elementParameter.ChapterSlug = chapter.Slug;
						elementParameter.ElementSlug = element.Slug;
						elementParameter.Volume = element.getUIControlTarget();
						elementParameter.Plays = element.isActive;
						elementParameters.Add(elementParameter);

					}
				}
			}
		}	
		
		this.ElementParameters = elementParameters.ToArray();
	}
}
