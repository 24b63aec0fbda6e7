/*
 * Runs func on a RunInThreadJob, waits for it in a coroutine, hands the result to onFinished and
 * then removes itself. Start only sets a flag and the next Update starts the work once, so func
 * and onFinished must be set before that first Update.
 */
using System;
using System.Collections;
using UnityEngine;

[Serializable]
public class RunInThreadManager : MonoBehaviour
{
    public Func<object> func;
    public Action<object> onFinished;
    bool start;
    bool started;

    // Update is called once per frame
    public virtual void Update()
    {
        if (start && ! started) {
            started = true;
            StartCoroutine(DoThread());
        }
    }

    public virtual void Start()
    {
        start = true;
    }

    public virtual IEnumerator DoThread()
    {
        RunInThreadJob job = new RunInThreadJob();
        job.callback = func;
        job.Start();
        yield return StartCoroutine(job.WaitFor());
        if (onFinished != null)
        {
            onFinished(job.result);
        }
        // Destroy(this) removes only this component, not its GameObject.
        Destroy(this);
    }
}
