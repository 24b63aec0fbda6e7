using System;
using System.Collections;
using Newtonsoft.Json;

/// <summary>
/// JSON text of the messages sent on the online-player socket: nested Hashtables and
/// dictionaries become objects, lists arrays; strings, numbers (invariant culture) and bools are
/// written as JSON values.
/// </summary>
public static class JSONUtils
{
    public static string HashtableToJSON(Hashtable h)
    {
        return JsonConvert.SerializeObject(h);
    }
}
