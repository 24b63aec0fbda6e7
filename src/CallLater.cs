using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Runs an action once, on the main thread, the given number of seconds later. Callers create it
/// and drop it: the wait runs as a coroutine on a shared host object.
/// </summary>
public class CallLater {
	private static Host host;

	public CallLater(Action action, float seconds) {
		// The host is made again when a scene change has destroyed it.
		if (!host) {
			host = new GameObject("CallLater").AddComponent<Host>();
		}
		host.StartCoroutine(Run(action, seconds));
	}

	private static IEnumerator Run(Action action, float seconds) {
		yield return new WaitForSeconds(seconds);
		action();
	}

	private class Host : MonoBehaviour {
	}
}
