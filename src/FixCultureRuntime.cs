/*
 * Before the first scene loads, switches the current thread to the invariant culture so that
 * number formatting and parsing do not follow the device locale.
 */
using UnityEngine;

public static class FixCultureRuntime
{
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	static void FixCulture()
	{
		Debug.Log("Current runtime culture: " + System.Globalization.CultureInfo.CurrentCulture.EnglishName);
		System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
		Debug.Log("Changed runtime culture to: " + System.Globalization.CultureInfo.CurrentCulture.EnglishName);
	}        
}
