/*
 * Serializable pair of a slug and a display title.
 */
using UnityEngine;

[System.Serializable]
public class Category {
  	public string Slug;
	public string Title;
}
