// Mixpanel: a stand-in for the analytics service's client, written from its callers in src/.
// The service is not rebuilt, so it sends nothing: with EnableLogging on, each event is only
// printed to the console, together with the super properties and the distinct id.

using System;
using System.Collections;
using System.Collections.Generic;

public static class Mixpanel
{
    public static string Token;
    public static bool EnableLogging;
    public static string DistinctID;

    // Sent along with every event.
    public static Hashtable SuperProperties = new Hashtable();

    public static void SetDistinctID(string id)
    {
        DistinctID = id;
    }

    public static void SendEvent(string eventName)
    {
        SendEvent(eventName, null);
    }

    public static void SendEvent(string eventName, Hashtable properties)
    {
        if (!EnableLogging)
        {
            return;
        }
        // An event's own properties win over super properties of the same name.
        Hashtable all = new Hashtable(SuperProperties);
        if (properties != null)
        {
            foreach (DictionaryEntry entry in properties)
            {
                all[entry.Key] = entry.Value;
            }
        }
        List<string> parts = new List<string>();
        foreach (DictionaryEntry entry in all)
        {
            parts.Add(entry.Key + "=" + entry.Value);
        }
        Console.WriteLine("Mixpanel event (not sent): " + eventName + ", distinct_id=" + DistinctID + ", {" + string.Join(", ", parts.ToArray()) + "}");
    }
}
