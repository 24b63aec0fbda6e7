/*
 * Bridges notification and audio-control state to Android Java classes through Unity's Java
 * wrapper. ShowNotification replaces an empty message with the current chapter's title once
 * chapters have loaded, then asks a Java activity instance to display the notification. GetStatus
 * and SetStatus read and reset a static status integer on a Java receiver class.
 */
using UnityEngine;

[System.Serializable]
public class AndroidNotifications : MonoBehaviour {
	private static Element e;
	private static bool Playing;
    // Use this for initialization

    public virtual void Start() {
    }
    public static void ShowNotification(string Message,bool ShowControls,bool IsPlaying, bool IsSticky){
		if (ChapterManager.hasLoaded) {
			ChapterOptions options = ChapterManager.GetCurrentSoundset ();
			if (options != null && options.chapter != null) {
				Element[] elems = options.chapter.Elements ();
				if (Message == "") {
					Message = options.chapter.Title;
				}
                e = elems[0];

            }
		}

        string classname = "com.quavilio.Fentetec.UnityPlayerActivity";
        AndroidJavaObject UNI = new AndroidJavaObject(classname);
        UNI.Call("DisplayNotification",Message,IsPlaying,ShowControls, IsSticky);
        Playing = IsPlaying;
    }

    public static int GetStatus(){
        string classname = "com.unity.plugins.AudioControlsReceiver";

        AndroidJavaObject UNI = new AndroidJavaObject(classname);

        // Reads a static Java field, so the value belongs to the receiver class and not to the new
        // instance.
        int status = UNI.GetStatic<int>("status");

        return status;
	}

    public static void SetStatus()
    {
        string classname = "com.unity.plugins.AudioControlsReceiver";

        AndroidJavaObject UNI = new AndroidJavaObject(classname);

        UNI.Call("resetStatus");
    }

    public virtual void Update() {
    }
}
