/*
 * Tells single clicks from double clicks per string key, using a pending-click time in a static
 * dictionary shared by all instances. Update must be called every frame for a key. A click with
 * nothing pending starts a wait. A second click while pending fires onDblClickFn at once.
 * Otherwise the first non-click call after dblClickTimeout fires onClickFn. With timeout 0.3, a
 * click at 1.0 followed by no click until 1.35 fires a single click.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Xml.Serialization;

[System.Serializable]
public class DoubleClickTracker
{
    protected static Dictionary<string, float> lastClickTime = new Dictionary<string, float>();
    public float dblClickTimeout;

    public DoubleClickTracker(float dblClickTimeout)
    {
        this.dblClickTimeout = dblClickTimeout;
    }

    // Fires a callback for double click and single click
    public virtual void Update(string key, bool clicked, Action onClickFn, Action onDblClickFn)
    {
        if (lastClickTime.ContainsKey(key))
        {
            if (clicked)
            {
                if (onDblClickFn != null)
                {
                    onDblClickFn();
                }
                // Removing the entry ends the pair, so a third click starts a new wait.
                lastClickTime.Remove(key);
            }
            else if (Time.time - lastClickTime[key] > dblClickTimeout)
            {
                if (onClickFn != null)
                {
                    onClickFn();
                }
                lastClickTime.Remove(key);
            }
        }
        else if (clicked)
        {
            lastClickTime[key] = Time.time;
        }
    }
}
