/*
 * Serializable pair of a slug and a display title.
 */
using UnityEngine;

[System.Serializable]
public class Tag {
	public string Slug;
	public string Title;
}
