/*
 * A notification text whose expiry is fixed at construction: ttl seconds (5) after the current
 * fixed time.
 */
using System;
using UnityEngine;

[Serializable]
public class Message {
	public string message;
	public float ttl = 5;
	public float die_time;
	
	public Message(string message) {
		this.message = message;
		this.die_time = Time.fixedTime + this.ttl;
	}	
}
