/*
 * Tracks preloaded sound samples in least-recently-used order and unloads old ones when their
 * total size passes Fentetec.MAX_SAMPLE_MEMORY_USAGE megabytes. Registered chapters report
 * preloads and starts through their events. Each report moves the sample to the end of an
 * OrderedDictionary, so the front holds the least recently used. Update checks the limit on each
 * call, unloads at most one non-playing sample per check, and forces a garbage collection about
 * every 10 seconds.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SampleMemoryManager
{
    OrderedDictionary sampleCacheExpiryDict;
    int memoryUsage;
    float lastRefresh;

    public SampleMemoryManager()
    {
        sampleCacheExpiryDict = new OrderedDictionary();
    }

    public virtual void RegisterChapter(ChapterOptions co)
    {
        if (co.chapter != null)
        {
            RegisterChapter(co.chapter);
        }
    }

    public virtual void RegisterChapter(Chapter chapter)
    {
        chapter.On("sample_preloaded", (d, f) => onSamplePreloaded((Chapter)d, (Hashtable)f));
        chapter.On("sample_started", (d, f) => onSampleStarted((Chapter)d, (Hashtable)f));
    }

    public virtual int GetSampleMemoryUsage()
    {
        return memoryUsage;
    }

    public virtual int GetSampleCount()
    {
        return sampleCacheExpiryDict.Count;
    }

    void onSamplePreloaded(Chapter caller, Hashtable @params)
    {
        SoundSample sample = @params["sample"] as SoundSample;
        // Preloading again only moves the sample to the end; its memory is counted once, on first
        // preload.
        if (sampleCacheExpiryDict.Contains(sample.Uuid))
        {
            sampleCacheExpiryDict.Remove(sample.Uuid);
            sampleCacheExpiryDict.Add(sample.Uuid, sample);
        }
        else
        {
            sampleCacheExpiryDict.Add(sample.Uuid, sample);
            memoryUsage += sample.GetMemoryUsage();
        }
    }

    void onSampleStarted(Chapter caller, Hashtable @params)
    {
        SoundSample sample = @params["sample"] as SoundSample;
        Debug.Log("SampleMemoryManager::sample_started: " + sample.Title );
        // Starting a sample moves it to the end only if it is already tracked; untracked samples
        // are ignored.
        if (sampleCacheExpiryDict.Contains(sample.Uuid))
        {
            sampleCacheExpiryDict.Remove(sample.Uuid);
            sampleCacheExpiryDict.Add(sample.Uuid, sample);
        }
    }

    void checkMemoryUsage()
    {
        // The megabyte limit is multiplied by 1024 twice, so 64 gives 67108864, and compared
        // against the summed GetMemoryUsage values.
        int maxAdjustedMemoryUsage = (int)(Fentetec.MAX_SAMPLE_MEMORY_USAGE * 1024f * 1024f);
        if (memoryUsage > maxAdjustedMemoryUsage && sampleCacheExpiryDict.Count > 0)
        {
            for (int i = 0; i < sampleCacheExpiryDict.Count; i++)
            {
                SoundSample sample = sampleCacheExpiryDict[i] as SoundSample;
                if (sample.IsPlaying())
                {
                    Debug.Log("SampleMemoryManager: not purging " + sample.Title + " because it's currently playing!");
                    continue;
                }

                Debug.Log("SampleMemoryManager: purging " + sample.Title +
                    " from soundset " + sample.GetChapter().Title);
                memoryUsage -= sample.GetMemoryUsage();
                sampleCacheExpiryDict.Remove(sample.Uuid);
                sample.unload();
                // Stops after one purge, so the loop never continues over the shortened
                // collection; a large excess is worked off over several Updates.
                break;
            }
        }
    }

    public virtual void Update()
    {
        checkMemoryUsage();

        if (Time.time - lastRefresh > 10f)
        {
            lastRefresh = Time.time;
            GC.Collect();
        }
    }
}
