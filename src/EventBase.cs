using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Named events for Chapter, ChapterOptions, Element and SoundSample. On registers a handler; Emit
/// calls the handlers of that name in the order they were registered, with (this, params).
/// Handlers are never removed.
/// </summary>
[Serializable]
public class EventBase {
	// Private, so XmlSerializer leaves it out of the chapter data.
	private Dictionary<string, List<Action<object, object>>> handlers = new Dictionary<string, List<Action<object, object>>>();

	public virtual void On(string ev, Action<object, object> handler) {
		List<Action<object, object>> list;
		if (!handlers.TryGetValue(ev, out list)) {
			list = new List<Action<object, object>>();
			handlers[ev] = list;
		}
		list.Add(handler);
	}

	public virtual void Emit(string ev) {
		Emit(ev, null);
	}

	public virtual void Emit(string ev, Hashtable p) {
		List<Action<object, object>> list;
		if (!handlers.TryGetValue(ev, out list)) {
			return;
		}
		// A copy, so a handler that registers another one does not change this round.
		foreach (Action<object, object> handler in list.ToArray()) {
			handler(this, p);
		}
	}
}
