using System;
using UnityEngine;

/// <summary>
/// A request waiting in FentetecUtils' queue until a slot is free. onStart gets the WWWCallback
/// once it runs; onComplete gets the finished WWW.
/// </summary>
[Serializable]
public class PendingWWWRequest
{
    public string url;
    public WWWForm form;
    public Action<WWWCallback> onStart;
    public Action<WWW> onComplete;

    public PendingWWWRequest(string url, WWWForm form, Action<WWWCallback> onStart, Action<WWW> onComplete)
    {
        this.url = url;
        this.form = form;
        this.onStart = onStart;
        this.onComplete = onComplete;
    }

    public override string ToString()
    {
        return "PendingWWWRequest(" + url + ")";
    }
}
