/*
 * Wraps a single Unity Rect in a reference-type holder.
 */
using System;
using System.Xml.Serialization;

using UnityEngine;

[Serializable]
public class RectObject
{
	public Rect rect;

	public RectObject(Rect rect)
	{
		this.rect = rect;
	}
}
