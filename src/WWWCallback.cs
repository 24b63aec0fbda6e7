using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Runs one WWW request on a host object and hands the finished WWW to its callback (errors are
/// in www.error), then removes itself. Live requests are counted in
/// FentetecUtils.wwwConcurrencyCount.
/// </summary>
[Serializable]
public class WWWCallback : MonoBehaviour
{
    public WWW www;

    Func<WWW, Texture> callback;
    bool finished = false;

    // Starts the request: a POST of the form's fields when a form is given, else a GET.
    public static WWWCallback InitAndAddComponent(GameObject go, string url, WWWForm form, Func<WWW, Texture> callback)
    {
        WWWCallback wwwcb = go.AddComponent<WWWCallback>();
        wwwcb.callback = callback;
        wwwcb.www = (form != null) ? new WWW(url, form) : new WWW(url);
        FentetecUtils.wwwConcurrencyCount++;
        wwwcb.StartCoroutine(wwwcb.WaitForRequest());
        return wwwcb;
    }

    IEnumerator WaitForRequest()
    {
        yield return www;
        if (finished)
            yield break;
        Finish();
        Destroy(this);
        // The WWW is not disposed: callers keep it (a sample's audio lives in it).
        if (callback != null)
            callback(www);
    }

    // Stops the request; the callback is not called.
    public virtual void Cancel()
    {
        if (finished)
            return;
        Finish();
        www.Dispose();
        Destroy(this);
    }

    public virtual void OnDestroy()
    {
        // Destroyed with its host while running: the slot is given back.
        if (!finished)
            Finish();
    }

    void Finish()
    {
        finished = true;
        FentetecUtils.wwwConcurrencyCount--;
    }
}
