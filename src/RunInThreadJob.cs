/*
 * Runs callback in ThreadFunction and keeps its return value in result.
 */
using System;
using UnityEngine;

public class RunInThreadJob : ThreadedJob.ThreadedJob {
	public Func<System.Object> callback;
	public System.Object result;
	protected override void ThreadFunction() {
		this.result = callback();
	}
}
