/*
 * Holds the player's global settings and shared static state, and drives startup and the per-frame
 * loop. Start picks server endpoints from environment variables and builds the root URLs. It then
 * chooses soundset-creator or regular player mode by whether an EditorUI exists, sets up the
 * matching subsystems and sends an analytics start event. It creates the conductor last. Other
 * threads never touch the UI directly: they queue messages or set flags under the two mutexes, and
 * Update drains and applies them on the main thread. Update then runs periodic work at most ten
 * times a second.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using System.Threading;
using SimpleJSON;

/// <summary>
/// Meant to sit on one GameObject in the scene. Awake stores it in Instance, so static helpers such
/// as GetBuildType can read its inspector fields.
/// </summary>
[Serializable] 
public class Fentetec : MonoBehaviour {
   
   //---- Editable fields
   public static string PLAYER_VERSION = "1.4.13-p0";

   // Version of Player data structures, e.g. caches
   public static string PLAYER_DATA_VERSION = "1.2.1";
   
   // Version of Editor required, derived from results of getLatestVersionAvailable and includes
   // for instance the patch git tag:
   public static string EDITOR_VERSION = "1.4.13-p0";

   /// <summary>
   /// Set per build in the inspector. GetBuildType returns it, and Start sends it as the playerType
   /// analytics property.
   /// </summary>
   public string BuildType = "fantasy";

   // Public key used to verify signatures in google in app purchases
   public string GooglePlayPublicKey = "";

   // Enable various debug flags
   public static bool DEBUG = false;

   // Whether to print status messages to the log
   public static bool DEBUG_LOGS_INCLUDE_STATUS = true;

   // Whether to print commands and responses to the log
   public static bool DEBUG_LOGS_INCLUDE_COMMANDS = false;

   // Whether to print communications to the log
   public static bool DEBUG_LOGS_INCLUDE_COMMS = false;

   // Whether to print randomisation calculation details to the log
   public static bool DEBUG_LOGS_INCLUDE_RANDOMISATION = false;

   // Scheme, domain and subdomain vars for various server endpoints...
   public static string SCHEME = "https";
   /// <summary>
   /// Start inserts this directly between "://" and DOMAIN, so any separator it needs must be part
   /// of the value itself.
   /// </summary>
   public static string BASIC_AUTH = "";
   /// <summary>
   /// Can be overridden by a FENTETEC_ENV preset, by FENTETEC_DOMAIN, or by server_host in
   /// SetRunTimeSettings. Start also picks the analytics token by the suffix of this value.
   /// </summary>
   public static string DOMAIN = "fentetec.example";
   public static string SUBDOMAIN = "";
   /// <summary>
   /// Holds its own leading colon, such as ":8000", because it is concatenated straight after
   /// DOMAIN. An empty value leaves the scheme's default port.
   /// </summary>
   public static string PORT = "";
   /// <summary>
   /// Uses the same ":port" form as PORT. SetRunTimeSettings builds it as ":" plus the given port
   /// number.
   /// </summary>
   public static string PORT_WS = "";
   /// <summary>
   /// Built in Start as scheme, auth, domain, port and a trailing "/". SetRunTimeSettings replaces
   /// it with url_root, adding a slash if one is missing.
   /// </summary>
   public static string URL_ROOT = "";

   // If true, force the player to load soundsets from remote source.
   public static bool GET_FROM_WEB = false;

   // Force 'mobile' features even if not on a mobile device, e.g. we are on the
   // GearVR or a mobile emulator
   public static bool FORCE_MOBILE = false;

   /// <summary>
   /// Set in Start to whether an EditorUI instance exists. It selects the creator branches in
   /// Start, Update, MaybeRefresh, IsAuthenticated and ShouldLoadFromWeb.
   /// </summary>
   public static bool IS_SOUNDSET_CREATOR = false;

   /// <summary>
   /// Start copies the final DOMAIN into this. SetRunTimeSettings can overwrite it and DOMAIN
   /// together.
   /// </summary>
   public static string EDITOR_SERVER_HOST = "";
   /// <summary>
   /// Only SetRunTimeSettings changes this default in this class.
   /// </summary>
   public static int EDITOR_SERVER_PORT = 7977;
   /// <summary>
   /// Start and SetRunTimeSettings always assign this together with URL_ROOT, so the two hold the
   /// same value.
   /// </summary>
   public static string EDITOR_URL_ROOT = "";

   // If true, the in-app billing UI will be enabled in the player
   public static bool ENABLE_IN_APP_BILLING = false;

   // Skip authentication when working with local editor
   public static bool BYPASS_EDITOR_AUTHENTICATION = false;

   // Maximum amount of megabytes to use for preloading samples.
   // There may be some overhead above this figure, but changing
   // it only supports reducing memory usage.
   public static float MAX_SAMPLE_MEMORY_USAGE = 200f;


   //---- Internal fields

   // Enable publicly to make it easier to stop and start audio when
   // the app is hidden.
   public static Conductor conductor;

   /// <summary>
   /// Created only in the regular-player branch of Start, so it stays null in creator mode.
   /// </summary>
   public static OneshotKeyManager oneshotKeyManager;

   /// <summary>
   /// The PlayerPrefs key read by the volume getter and written by the setter.
   /// </summary>
   public static string ppKeyOneshotVolume = "oneshotVolume";
   public static float OneshotVolume() 
   {
      // Returns 0.5 until a value has been stored under the key.
      return PlayerPrefs.GetFloat(ppKeyOneshotVolume, 0.5f);
   }
   public static void OneshotVolume(float value)
   {
      // This compares against the getter's value, 0.5 when unset. Setting only when the value
      // changes avoids redundant conductor notifications. conductor must already exist, which
      // happens at the end of Start.
      if (OneshotVolume() != value)
      {
         PlayerPrefs.SetFloat(ppKeyOneshotVolume, value);
         conductor.OnOneshotVolumeChange();
         Debug.Log("Set oneshot volume to " + value);
      }
   }

   // Main volume amount [0.f - 1.f]
   public static float mainVolume = 1.0f;
   /// <summary>
   /// A static initializer sets this once, to 1.0. Start later loads mainVolume from PlayerPrefs,
   /// and that does not change this field.
   /// </summary>
   public static float currentVolume = Fentetec.mainVolume;

   public static string ppKeyGuiZoomLevel = "guiZoomLevel";
   /// <summary>
   /// Returns 100 when no zoom level has been stored.
   /// </summary>
   public static int GuiZoomLevel() 
   {
      return PlayerPrefs.GetInt(ppKeyGuiZoomLevel, 100);
   }
   /// <summary>
   /// Stores the value as given. The getter returns it on later calls and later runs.
   /// </summary>
   public static void GuiZoomLevel(int value)
   {
      PlayerPrefs.SetInt(ppKeyGuiZoomLevel, value);
   }



   /// <summary>
   /// Starts as true, and Stop sets it to true. SetPlayerStatus sends its value as is_stopped in
   /// the linkup request.
   /// </summary>
   public static bool isStopped = true;

   // Cache dir for downloaded files, used by editor mode
   public static string editorMediaDir = "";

   /// <summary>
   /// Only setLatestVersion sets this, to true, when a newer version is reported. That method never
   /// sets it back to false.
   /// </summary>
   public static bool updateAvailable = false;
   /// <summary>
   /// Filled in Start from GetOSType.
   /// </summary>
   public static string osType = "unknown";

   /// <summary>
   /// Time.fixedTime of the last throttled update block in Update. Starting at 0 lets the first
   /// block run once fixedTime reaches 0.1.
   /// </summary>
   public static float lastUpdateTime = 0;
   /// <summary>
   /// Time.time of the last refresh decision in MaybeRefresh. It starts at 0, so the first interval
   /// is measured from app start.
   /// </summary>
   public static float lastRefresh = 0;
   /// <summary>
   /// While this is true, MaybeRefresh uses the short expectedChangeRefreshPeriodSecs interval
   /// instead of waiting for the general period.
   /// </summary>
   public static bool expectingChapterListUpdate = false;
   /// <summary>
   /// Seconds between refreshes while a chapter list change is expected.
   /// </summary>
   public static float expectedChangeRefreshPeriodSecs = 10;
   /// <summary>
   /// Seconds between general refreshes. A value of 0 or less turns the general refresh off in both
   /// branches of MaybeRefresh.
   /// </summary>
   public static float generalRefreshPeriodSecs = 60;
   /// <summary>
   /// Time.time when ExpectChapterListUpdate was last called. The timeout is measured from this
   /// point.
   /// </summary>
   public static float expectingChapterListUpdateTime = 0;
   /// <summary>
   /// Once a refresh fires more than this many seconds after the expectation began, MaybeRefresh
   /// clears expectingChapterListUpdate.
   /// </summary>
   public static float expectingChapterListUpdateTimeoutSecs = 300;
   /// <summary>
   /// A value of 0 means nothing has been written yet. UpdateKeepAlive treats that as due and
   /// writes on its first call.
   /// </summary>
   public static float lastKeepAliveTime = 0;

   public static List<string> purchasableSkus = new List<string>();

   public static SampleMemoryManager sampleMemoryManager;
   public static SoundsetSearchEngine soundsetSearchEngine;

   /// <summary>
   /// Holds URI request strings queued by ReceiveURIRequest. Update drains it every frame and
   /// re-adds requests that ask to be retried.
   /// </summary>
   public static Queue uriRequestQueue = new Queue();

   /// <summary>
   /// Set to true only in Update, when auth details from SetAuthDetails are applied. In creator
   /// mode IsAuthenticated returns it.
   /// </summary>
   public static bool isEditorAuthenticated = false;
   /// <summary>
   /// When true, log lines are forwarded to the browser console. Start then skips InitEditor, and
   /// player state goes to setPlayerState through ExternalCall.
   /// </summary>
   public static bool isWebPlayer = false;

   /// <summary>
   /// Base64 bodies of DER certificates without PEM header lines. InitEditor decodes each one into
   /// FentetecSSLCertCollection. The line breaks inside the literals are harmless because
   /// Convert.FromBase64String skips whitespace.
   /// </summary>
   public static string[] rootCertData = {@"
MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcNAQELBQAw
TzELMAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2Vh
cmNoIEdyb3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMTUwNjA0MTEwNDM4
WhcNMzUwNjA0MTEwNDM4WjBPMQswCQYDVQQGEwJVUzEpMCcGA1UEChMgSW50ZXJu
ZXQgU2VjdXJpdHkgUmVzZWFyY2ggR3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBY
MTCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54rVygc
h77ct984kIxuPOZXoHj3dcKi/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+
0TM8ukj13Xnfs7j/EvEhmkvBioZxaUpmZmyPfjxwv60pIgbz5MDmgK7iS4+3mX6U
A5/TR5d8mUgjU+g4rk8Kb4Mu0UlXjIB0ttov0DiNewNwIRt18jA8+o+u3dpjq+sW
T8KOEUt+zwvo/7V3LvSye0rgTBIlDHCNAymg4VMk7BPZ7hm/ELNKjD+Jo2FR3qyH
B5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ55tukmi8mxdAQ4Q7e2RCOFvu396j3x+UC
B5iPNgiV5+I3lg02dZ77DnKxHZu8A/lJBdiB3QW0KtZB6awBdpUKD9jf1b0SHzUv
KBds0pjBqAlkd25HN7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJEadao0xAH0ahmbWn
OlFuhjuefXKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uBQE3xDk3SzynTn
jh8BCNAw1FtxNrQHusEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaHWBfEbwrbw
qHyGO0aoSCqI3Haadr8faqU9GY/rOPNk3sgrDQoo//fb4hVC1CLQJ13hef4Y53CI
rU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNV
HRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl5AFzgAiIyBpY9umbbjANBgkq
hkiG9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHYGmkgJykIrGF1XIpu+ILlaS/V9lZL
ubhzEFnTIZd+50xx+7LSYK05qAvqFyFWhfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ
3BebYhtF8GaV0nxvwuo77x/Py9auJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KK
NFtY2PwByVS5uCbMiogziUwthDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5
ORAzI4JMPJ+GslWYHb4phowim57iaztXOoJwTdwJx4nLCgdNbOhdjsnvzqvHu7Ur
TkXWStAmzOVyyghqpZXjFaH3pO3JLF+l+/+sKAIuvtd7u+Nxe5AW0wdeRlN8NwdC
jNPElpzVmbUq4JUagEiuTDkHzsxHpFKVK7q4+63SM1N95R1NbdWhscdCb+ZAJzVc
oyi3B43njTOQ5yOf+1CceWxG1bQVs5ZufpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq
4RgqsahDYVvTH9w7jXbyLeiNdd8XM2w9U/t7y0Ff/9yi0GE44Za4rF2LN9d11TPA
mRGunUHBcnWEvgJBQl9nJEiU0Zsnvgc/ubhPgXRR4Xq37Z0j4r7g1SgEEzwxA57d
emyPxgcYxn/eR44/KJ4EBs+lVDR3veyJm+kXQ99b21/+jh5Xos1AnX5iItreGCc=
", @"
MIIFjTCCA3WgAwIBAgIRANOxciY0IzLc9AUoUSrsnGowDQYJKoZIhvcNAQELBQAw
TzELMAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2Vh
cmNoIEdyb3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMTYxMDA2MTU0MzU1
WhcNMjExMDA2MTU0MzU1WjBKMQswCQYDVQQGEwJVUzEWMBQGA1UEChMNTGV0J3Mg
RW5jcnlwdDEjMCEGA1UEAxMaTGV0J3MgRW5jcnlwdCBBdXRob3JpdHkgWDMwggEi
MA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCc0wzwWuUuR7dyXTeDs2hjMOrX
NSYZJeG9vjXxcJIvt7hLQQWrqZ41CFjssSrEaIcLo+N15Obzp2JxunmBYB/XkZqf
89B4Z3HIaQ6Vkc/+5pnpYDxIzH7KTXcSJJ1HG1rrueweNwAcnKx7pwXqzkrrvUHl
Npi5y/1tPJZo3yMqQpAMhnRnyH+lmrhSYRQTP2XpgofL2/oOVvaGifOFP5eGr7Dc
Gu9rDZUWfcQroGWymQQ2dYBrrErzG5BJeC+ilk8qICUpBMZ0wNAxzY8xOJUWuqgz
uEPxsR/DMH+ieTETPS02+OP88jNquTkxxa/EjQ0dZBYzqvqEKbbUC8DYfcOTAgMB
AAGjggFnMIIBYzAOBgNVHQ8BAf8EBAMCAYYwEgYDVR0TAQH/BAgwBgEB/wIBADBU
BgNVHSAETTBLMAgGBmeBDAECATA/BgsrBgEEAYLfEwEBATAwMC4GCCsGAQUFBwIB
FiJodHRwOi8vY3BzLnJvb3QteDEubGV0c2VuY3J5cHQub3JnMB0GA1UdDgQWBBSo
SmpjBH3duubRObemRWXv86jsoTAzBgNVHR8ELDAqMCigJqAkhiJodHRwOi8vY3Js
LnJvb3QteDEubGV0c2VuY3J5cHQub3JnMHIGCCsGAQUFBwEBBGYwZDAwBggrBgEF
BQcwAYYkaHR0cDovL29jc3Aucm9vdC14MS5sZXRzZW5jcnlwdC5vcmcvMDAGCCsG
AQUFBzAChiRodHRwOi8vY2VydC5yb290LXgxLmxldHNlbmNyeXB0Lm9yZy8wHwYD
VR0jBBgwFoAUebRZ5nu25eQBc4AIiMgaWPbpm24wDQYJKoZIhvcNAQELBQADggIB
ABnPdSA0LTqmRf/Q1eaM2jLonG4bQdEnqOJQ8nCqxOeTRrToEKtwT++36gTSlBGx
A/5dut82jJQ2jxN8RI8L9QFXrWi4xXnA2EqA10yjHiR6H9cj6MFiOnb5In1eWsRM
UM2v3e9tNsCAgBukPHAg1lQh07rvFKm/Bz9BCjaxorALINUfZ9DD64j2igLIxle2
DPxW8dI/F2loHMjXZjqG8RkqZUdoxtID5+90FgsGIfkMpqgRS05f4zPbCEHqCXl1
eO5HyELTgcVlLXXQDgAWnRzut1hFJeczY1tjQQno6f6s+nMydLN26WuU4s3UYvOu
OsUxRlJu7TSRHqDC3lSE5XggVkzdaPkuKGQbGpny+01/47hfXXNB7HntWNZ6N2Vw
p7G6OfY+YQrZwIaQmhrIqJZuigsrbe3W+gdn5ykE9+Ky0VgVUsfxo52mwFYs1JKY
2PGDuWx8M6DlS6qQkvHaRUo0FMd8TsSlbF0/v965qGFKhSDeQoMpYnwcmQilRh/0
ayLThlHLN81gSkJjVrPI0Y8xCVPB4twb1PFUd2fPM3sA1tJ83sZ5v8vgFv2yofKR
PB0t6JzUA81mSqM3kxl5e+IZwhYAyO0OTg3/fs8HqGTNKd9BqoUwSRBzp06JMg5b
rUCGwbCUDI0mxadJ3Bz4WxR6fyNpBK2yAinWEsikxqEt", @"
MIIDSjCCAjKgAwIBAgIQRK+wgNajJ7qJMDmGLvhAazANBgkqhkiG9w0BAQUFADA/
MSQwIgYDVQQKExtEaWdpdGFsIFNpZ25hdHVyZSBUcnVzdCBDby4xFzAVBgNVBAMT
DkRTVCBSb290IENBIFgzMB4XDTAwMDkzMDIxMTIxOVoXDTIxMDkzMDE0MDExNVow
PzEkMCIGA1UEChMbRGlnaXRhbCBTaWduYXR1cmUgVHJ1c3QgQ28uMRcwFQYDVQQD
Ew5EU1QgUm9vdCBDQSBYMzCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEB
AN+v6ZdQCINXtMxiZfaQguzH0yxrMMpb7NnDfcdAwRgUi+DoM3ZJKuM/IUmTrE4O
rz5Iy2Xu/NMhD2XSKtkyj4zl93ewEnu1lcCJo6m67XMuegwGMoOifooUMM0RoOEq
OLl5CjH9UL2AZd+3UWODyOKIYepLYYHsUmu5ouJLGiifSKOeDNoJjj4XLh7dIN9b
xiqKqy69cK3FCxolkHRyxXtqqzTWMIn/5WgTe1QLyNau7Fqckh49ZLOMxt+/yUFw
7BZy1SbsOFU5Q9D8/RhcQPGX69Wam40dutolucbY38EVAjqr2m7xPi71XAicPNaD
aeQQmxkqtilX4+U9m5/wAl0CAwEAAaNCMEAwDwYDVR0TAQH/BAUwAwEB/zAOBgNV
HQ8BAf8EBAMCAQYwHQYDVR0OBBYEFMSnsaR7LHH62+FLkHX/xBVghYkQMA0GCSqG
SIb3DQEBBQUAA4IBAQCjGiybFwBcqR7uKGY3Or+Dxz9LwwmglSBd49lZRNI+DT69
ikugdB/OEIKcdBodfpga3csTS7MgROSR6cz8faXbauX+5v3gTt23ADq1cEmv8uXr
AvHRAosZy5Q6XkjEGB5YGV8eAlrwDPGxrancWYaLbumR9YbK+rlmM6pZW87ipxZz
R8srzJmwN0jP41ZL9c8PDHIyh8bwRLtTcm1D9SZImlJnt1ir/md2cXjbDaJWFBM5
JDGFoqgCWjBH4d1QB7wCCZAA62RjYJsWvIjJEubSfZGL+T0yjWW06XyxV3bqxbYo
Ob8VZRzI9neWagqNdwvYkQsEjgfbKbYK7p2CNTUQ", @"
MIIEkjCCA3qgAwIBAgIQCgFBQgAAAVOFc2oLheynCDANBgkqhkiG9w0BAQsFADA/
MSQwIgYDVQQKExtEaWdpdGFsIFNpZ25hdHVyZSBUcnVzdCBDby4xFzAVBgNVBAMT
DkRTVCBSb290IENBIFgzMB4XDTE2MDMxNzE2NDA0NloXDTIxMDMxNzE2NDA0Nlow
SjELMAkGA1UEBhMCVVMxFjAUBgNVBAoTDUxldCdzIEVuY3J5cHQxIzAhBgNVBAMT
GkxldCdzIEVuY3J5cHQgQXV0aG9yaXR5IFgzMIIBIjANBgkqhkiG9w0BAQEFAAOC
AQ8AMIIBCgKCAQEAnNMM8FrlLke3cl03g7NoYzDq1zUmGSXhvb418XCSL7e4S0EF
q6meNQhY7LEqxGiHC6PjdeTm86dicbp5gWAf15Gan/PQeGdxyGkOlZHP/uaZ6WA8
SMx+yk13EiSdRxta67nsHjcAHJyse6cF6s5K671B5TaYucv9bTyWaN8jKkKQDIZ0
Z8h/pZq4UmEUEz9l6YKHy9v6Dlb2honzhT+Xhq+w3Brvaw2VFn3EK6BlspkENnWA
a6xK8xuQSXgvopZPKiAlKQTGdMDQMc2PMTiVFrqoM7hD8bEfwzB/onkxEz0tNvjj
/PIzark5McWvxI0NHWQWM6r6hCm21AvA2H3DkwIDAQABo4IBfTCCAXkwEgYDVR0T
AQH/BAgwBgEB/wIBADAOBgNVHQ8BAf8EBAMCAYYwfwYIKwYBBQUHAQEEczBxMDIG
CCsGAQUFBzABhiZodHRwOi8vaXNyZy50cnVzdGlkLm9jc3AuaWRlbnRydXN0LmNv
bTA7BggrBgEFBQcwAoYvaHR0cDovL2FwcHMuaWRlbnRydXN0LmNvbS9yb290cy9k
c3Ryb290Y2F4My5wN2MwHwYDVR0jBBgwFoAUxKexpHsscfrb4UuQdf/EFWCFiRAw
VAYDVR0gBE0wSzAIBgZngQwBAgEwPwYLKwYBBAGC3xMBAQEwMDAuBggrBgEFBQcC
ARYiaHR0cDovL2Nwcy5yb290LXgxLmxldHNlbmNyeXB0Lm9yZzA8BgNVHR8ENTAz
MDGgL6AthitodHRwOi8vY3JsLmlkZW50cnVzdC5jb20vRFNUUk9PVENBWDNDUkwu
Y3JsMB0GA1UdDgQWBBSoSmpjBH3duubRObemRWXv86jsoTANBgkqhkiG9w0BAQsF
AAOCAQEA3TPXEfNjWDjdGBX7CVW+dla5cEilaUcne8IkCJLxWh9KEik3JHRRHGJo
uM2VcGfl96S8TihRzZvoroed6ti6WqEBmtzw3Wodatg+VyOeph4EYpr/1wXKtx8/
wApIvJSwtmVi4MFU5aMqrSDE6ea73Mj2tcMyo5jMd6jmeWUHK8so/joWUoHOUgwu
X4Po1QYz+3dszkDqMp4fklxBwXRsW10KXzPMTZ+sOPAveyxindmjkW8lGy+QsRlG
PfZ+G6Z6h7mjem0Y+iWlkYcV4PIWL1iwBi8saCbGS5jN2p8M+X+Q7UNKEkROb3N6
KOqkqm57TH2H3eDJAkSnh6/DNFu0Qg==", @"
MIIDfTCCAuagAwIBAgIDErvmMA0GCSqGSIb3DQEBBQUAME4xCzAJBgNVBAYTAlVT
MRAwDgYDVQQKEwdFcXVpZmF4MS0wKwYDVQQLEyRFcXVpZmF4IFNlY3VyZSBDZXJ0
aWZpY2F0ZSBBdXRob3JpdHkwHhcNMDIwNTIxMDQwMDAwWhcNMTgwODIxMDQwMDAw
WjBCMQswCQYDVQQGEwJVUzEWMBQGA1UEChMNR2VvVHJ1c3QgSW5jLjEbMBkGA1UE
AxMSR2VvVHJ1c3QgR2xvYmFsIENBMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIB
CgKCAQEA2swYYzD99BcjGlZ+W988bDjkcbd4kdS8odhM+KhDtgPpTSEHCIjaWC9m
OSm9BXiLnTjoBbdqfnGk5sRgprDvgOSJKA+eJdbtg/OtppHHmMlCGDUUna2YRpIu
T8rxh0PBFpVXLVDviS2Aelet8u5fa9IAjbkU+BQVNdnARqN7csiRv8lVK83Qlz6c
JmTM386DGXHKTubU1XupGc1V3sjs0l44U+VcT4wt/lAjNvxm5suOpDkZALeVAjmR
Cw7+OC7RHQWa9k0+bw8HHa8sHo9gOeL6NlMTOdReJivbPagUvTLrGAMoUgRx5asz
PeE4uwc2hGKceeoWMPRfwCvocWvk+QIDAQABo4HwMIHtMB8GA1UdIwQYMBaAFEjm
aPkr0rKV10fYIyAQTzOYkJ/UMB0GA1UdDgQWBBTAephojYn7qwVkDBF9qn1luMrM
TjAPBgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIBBjA6BgNVHR8EMzAxMC+g
LaArhilodHRwOi8vY3JsLmdlb3RydXN0LmNvbS9jcmxzL3NlY3VyZWNhLmNybDBO
BgNVHSAERzBFMEMGBFUdIAAwOzA5BggrBgEFBQcCARYtaHR0cHM6Ly93d3cuZ2Vv
dHJ1c3QuY29tL3Jlc291cmNlcy9yZXBvc2l0b3J5MA0GCSqGSIb3DQEBBQUAA4GB
AHbhEm5OSxYShjAGsoEIz/AIx8dxfmbuwu3UOx//8PDITtZDOLC5MH0Y0FWDomrL
NhGc6Ehmo21/uBPUR/6LWlxz/K7ZGzIZOKuXNBSqltLroxwUCEm2u+WR74M26x1W
b8ravHNjkOR/ez4iyz0H7V84dJzjA1BOoa+Y7mHyhD8S", @"
MIIDIDCCAomgAwIBAgIENd70zzANBgkqhkiG9w0BAQUFADBOMQswCQYDVQQGEwJV
UzEQMA4GA1UEChMHRXF1aWZheDEtMCsGA1UECxMkRXF1aWZheCBTZWN1cmUgQ2Vy
dGlmaWNhdGUgQXV0aG9yaXR5MB4XDTk4MDgyMjE2NDE1MVoXDTE4MDgyMjE2NDE1
MVowTjELMAkGA1UEBhMCVVMxEDAOBgNVBAoTB0VxdWlmYXgxLTArBgNVBAsTJEVx
dWlmYXggU2VjdXJlIENlcnRpZmljYXRlIEF1dGhvcml0eTCBnzANBgkqhkiG9w0B
AQEFAAOBjQAwgYkCgYEAwV2xWGcIYu6gmi0fCG2RFGiYCh7+2gRvE4RiIcPRfM6f
BeC4AfBONOziipUEZKzxa1NfBbPLZ4C/QgKO/t0BCezhABRP/PvwDN1Dulsr4R+A
cJkVV5MW8Q+XarfCaCMczE1ZMKxRHjuvK9buY0V7xdlfUNLjUA86iOe/FP3gx7kC
AwEAAaOCAQkwggEFMHAGA1UdHwRpMGcwZaBjoGGkXzBdMQswCQYDVQQGEwJVUzEQ
MA4GA1UEChMHRXF1aWZheDEtMCsGA1UECxMkRXF1aWZheCBTZWN1cmUgQ2VydGlm
aWNhdGUgQXV0aG9yaXR5MQ0wCwYDVQQDEwRDUkwxMBoGA1UdEAQTMBGBDzIwMTgw
ODIyMTY0MTUxWjALBgNVHQ8EBAMCAQYwHwYDVR0jBBgwFoAUSOZo+SvSspXXR9gj
IBBPM5iQn9QwHQYDVR0OBBYEFEjmaPkr0rKV10fYIyAQTzOYkJ/UMAwGA1UdEwQF
MAMBAf8wGgYJKoZIhvZ9B0EABA0wCxsFVjMuMGMDAgbAMA0GCSqGSIb3DQEBBQUA
A4GBAFjOKer89961zgK5F7WF0bnj4JXMJTENAKaSbn+2kmOeUJXRmm/kEd5jhW6Y
7qj/WsjTVbJmcVfewCHrPSqnI0kBBIZCe/zuf6IWUrVnZ9NA2zsmWLIodz2uFHdh
1voqZiegDfqnc1zqcPGUIWVEX/r87yloqaKHee9570+sB3c4", @"
MIIGNDCCBBygAwIBAgIBGzANBgkqhkiG9w0BAQsFADB9MQswCQYDVQQGEwJJTDEW
MBQGA1UEChMNU3RhcnRDb20gTHRkLjErMCkGA1UECxMiU2VjdXJlIERpZ2l0YWwg
Q2VydGlmaWNhdGUgU2lnbmluZzEpMCcGA1UEAxMgU3RhcnRDb20gQ2VydGlmaWNh
dGlvbiBBdXRob3JpdHkwHhcNMDcxMDI0MjA1NzA5WhcNMTcxMDI0MjA1NzA5WjCB
jDELMAkGA1UEBhMCSUwxFjAUBgNVBAoTDVN0YXJ0Q29tIEx0ZC4xKzApBgNVBAsT
IlNlY3VyZSBEaWdpdGFsIENlcnRpZmljYXRlIFNpZ25pbmcxODA2BgNVBAMTL1N0
YXJ0Q29tIENsYXNzIDIgUHJpbWFyeSBJbnRlcm1lZGlhdGUgU2VydmVyIENBMIIB
IjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA4k85L6GMmoWtCA4IPlfyiAEh
G5SpbOK426oZGEY6UqH1D/RujOqWjJaHeRNAUS8i8gyLhw9l33F0NENVsTUJm9m8
H/rrQtCXQHK3Q5Y9upadXVACHJuRjZzArNe7LxfXyz6CnXPrB0KSss1ks3RVG7RL
hiEs93iHMuAW5Nq9TJXqpAp+tgoNLorPVavD5d1Bik7mb2VsskDPF125w2oLJxGE
d2H2wnztwI14FBiZgZl1Y7foU9O6YekO+qIw80aiuckfbIBaQKwn7UhHM7BUxkYa
8zVhwQIpkFR+ZE3EMFICgtffziFuGJHXuKuMJxe18KMBL47SLoc6PbQpZ4rEAwID
AQABo4IBrTCCAakwDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMCAQYwHQYD
VR0OBBYEFBHbI0X9VMxqcW+EigPXvvcBLyaGMB8GA1UdIwQYMBaAFE4L7xqkQFul
F2mHMMo0aEPQQa7yMGYGCCsGAQUFBwEBBFowWDAnBggrBgEFBQcwAYYbaHR0cDov
L29jc3Auc3RhcnRzc2wuY29tL2NhMC0GCCsGAQUFBzAChiFodHRwOi8vd3d3LnN0
YXJ0c3NsLmNvbS9zZnNjYS5jcnQwWwYDVR0fBFQwUjAnoCWgI4YhaHR0cDovL3d3
dy5zdGFydHNzbC5jb20vc2ZzY2EuY3JsMCegJaAjhiFodHRwOi8vY3JsLnN0YXJ0
c3NsLmNvbS9zZnNjYS5jcmwwgYAGA1UdIAR5MHcwdQYLKwYBBAGBtTcBAgEwZjAu
BggrBgEFBQcCARYiaHR0cDovL3d3dy5zdGFydHNzbC5jb20vcG9saWN5LnBkZjA0
BggrBgEFBQcCARYoaHR0cDovL3d3dy5zdGFydHNzbC5jb20vaW50ZXJtZWRpYXRl
LnBkZjANBgkqhkiG9w0BAQsFAAOCAgEAbQjxXHkqUPtUY+u8NEFcuKMDITfjvGkl
LgrTuBW63grW+2AuDAZRo/066eNHs6QV4i5e4ujwPSR2dgggY7mOIIBmiDm2QRjF
5CROq6zDlIdqlsFZICkuONDNFpFjaPtZRTmuK1n6gywQgCNSIrbzjPcwR/jL/wow
bfwC9yGme1EeZRqvWy/HzFWacs7UMmWlRk6DTmpfPOPMJo5AxyTZCiCYQQeksV7x
UAeY0kWa+y/FV+eerOPUl6yy4jRHTk7tCySxrciZwYbd6YNLmeIQoUAdRC3CH3nT
B2/JYxltcgyGHMiPU3TtafZgLs8fvncv+wIF1YAF/OGqg8qmzoJ3ghM4upGdTMIu
8vADdmuLC/+dnbzknxX6QEGlWA8zojLUxVhGNfIFoizu/V/DyvSvYuxzzIkPECK5
gDoMoBTTMI/wnxXwulNPtfgF7/5AtDhA4GNAfB2SddxiNQAF7XkUHtMZ9ff3W6Xk
FldOG+NlLFqsDBG/KLckyFK36gq+FqNFCbmtmtXBGB5L1fDIeYzcMKG6hFQxhHS0
oqpdHhp2nWBfLlOnTNqIZNJzOH37OJE6Olk45LNFJtSrqIAZyCCfM6bQgoQvZuIa
xs9SIp+63ZMk9TxEaQj/KteaOyfaPXI9778U7JElMTz3Bls62mslV2I1C/A73Zyq
JZWQZ8NU4ds=", @"
MIIHyTCCBbGgAwIBAgIBATANBgkqhkiG9w0BAQUFADB9MQswCQYDVQQGEwJJTDEW
MBQGA1UEChMNU3RhcnRDb20gTHRkLjErMCkGA1UECxMiU2VjdXJlIERpZ2l0YWwg
Q2VydGlmaWNhdGUgU2lnbmluZzEpMCcGA1UEAxMgU3RhcnRDb20gQ2VydGlmaWNh
dGlvbiBBdXRob3JpdHkwHhcNMDYwOTE3MTk0NjM2WhcNMzYwOTE3MTk0NjM2WjB9
MQswCQYDVQQGEwJJTDEWMBQGA1UEChMNU3RhcnRDb20gTHRkLjErMCkGA1UECxMi
U2VjdXJlIERpZ2l0YWwgQ2VydGlmaWNhdGUgU2lnbmluZzEpMCcGA1UEAxMgU3Rh
cnRDb20gQ2VydGlmaWNhdGlvbiBBdXRob3JpdHkwggIiMA0GCSqGSIb3DQEBAQUA
A4ICDwAwggIKAoICAQDBiNsJvGxGfHiflXu1M5DycmLWwTYgIiRezul38kMKogZk
pMyONvg45iPwbm2xPN1yo4UcodM9tDMr0y+v/uqwQVlntsQGfQqedIXWeUyAN3rf
OQVSWff0G0ZDpNKFhdLDcfN1YjS6LIp/Ho/u7TTQEceWzVI9ujPW3U3eCztKS5/C
Ji/6tRYccjV3yjxd5srhJosaNnZcAdt0FCX+7bWgiA/deMotHweXMAEtcnn6RtYT
Kqi5pquDSR3l8u/d5AGOGAqPY1MWhWKpDhk6zLVmpsJrdAfkK+F2PrRt2PZE4XNi
HzvEvqBTViVsUQn3qqvKv3b9bZvzndu/PWa8DFaqr5hIlTpL36dYUNk4dalb6kMM
Av+Z6+hsTXBbKWWc3apdzK8BMewM69KN6Oqce+Zu9ydmDBpI125C4z/eIT574Q1w
+2OqqGwaVLRcJXrJosmLFqa7LH4XXgVNWG4SHQHuEhANxjJ/GP/89PrNbpHoNkm+
Gkhpi8KWTRoSsmkXwQqQ1vp5Iki/untp+HDH+no32NgN0nZPV/+Qt+OR0t3vwmC3
Zzrd/qqc8NSLf3Iizsafl7b4r4qgEKjZ+xjGtrVcUjyJthkqcwEKDwOzEmDyei+B
26Nu/yYwl/WL3YlXtq09s68rxbd2AvCl1iuahhQqcvbjM4xdCUsT37uMdBNSSwID
AQABo4ICUjCCAk4wDAYDVR0TBAUwAwEB/zALBgNVHQ8EBAMCAa4wHQYDVR0OBBYE
FE4L7xqkQFulF2mHMMo0aEPQQa7yMGQGA1UdHwRdMFswLKAqoCiGJmh0dHA6Ly9j
ZXJ0LnN0YXJ0Y29tLm9yZy9zZnNjYS1jcmwuY3JsMCugKaAnhiVodHRwOi8vY3Js
LnN0YXJ0Y29tLm9yZy9zZnNjYS1jcmwuY3JsMIIBXQYDVR0gBIIBVDCCAVAwggFM
BgsrBgEEAYG1NwEBATCCATswLwYIKwYBBQUHAgEWI2h0dHA6Ly9jZXJ0LnN0YXJ0
Y29tLm9yZy9wb2xpY3kucGRmMDUGCCsGAQUFBwIBFilodHRwOi8vY2VydC5zdGFy
dGNvbS5vcmcvaW50ZXJtZWRpYXRlLnBkZjCB0AYIKwYBBQUHAgIwgcMwJxYgU3Rh
cnQgQ29tbWVyY2lhbCAoU3RhcnRDb20pIEx0ZC4wAwIBARqBl0xpbWl0ZWQgTGlh
YmlsaXR5LCByZWFkIHRoZSBzZWN0aW9uICpMZWdhbCBMaW1pdGF0aW9ucyogb2Yg
dGhlIFN0YXJ0Q29tIENlcnRpZmljYXRpb24gQXV0aG9yaXR5IFBvbGljeSBhdmFp
bGFibGUgYXQgaHR0cDovL2NlcnQuc3RhcnRjb20ub3JnL3BvbGljeS5wZGYwEQYJ
YIZIAYb4QgEBBAQDAgAHMDgGCWCGSAGG+EIBDQQrFilTdGFydENvbSBGcmVlIFNT
TCBDZXJ0aWZpY2F0aW9uIEF1dGhvcml0eTANBgkqhkiG9w0BAQUFAAOCAgEAFmyZ
9GYMNPXQhV59CuzaEE44HF7fpiUFS5Eyweg78T3dRAlbB0mKKctmArexmvclmAk8
jhvh3TaHK0u7aNM5Zj2gJsfyOZEdUauCe37Vzlrk4gNXcGmXCPleWKYK34wGmkUW
FjgKXlf2Ysd6AgXmvB618p70qSmD+LIU424oh0TDkBreOKk8rENNZEXO3SipXPJz
ewT4F+irsfMuXGRuczE6Eri8sxHkfY+BUZo7jYn0TZNmezwD7dOaHZrzZVD1oNB1
ny+v8OqCQ5j4aZyJecRDjkZy42Q2Eq/3JR44iZB3fsNrarnDy0RLrHiQi+fHLB5L
EUTINFInzQpdn4XBidUaePKVEFMy3YCEZnXZtWgo+2EuvoSoOMCZEoalHmdkrQYu
L6lwhceWD3yJZfWOQ1QOq92lgDmUYMA0yZZwLKMS9R9Ie70cfmu3nZD0Ijuu+Pwq
yvqCUqDvr0tVk+vBtfAii6w0TiYiBKGHLHVKt+V9E9e4DGTANtLJL4YSjCMJwRuC
O3NJo2pXh5Tl1njFmUNj403gdy3hZZlyaQQaRwnmDwFWJPsfvw55qVguucQJAX6V
um0ABj6y6koQOdjQK/W/7HW/lwLFCRsI3FU34oH7N4RDYiDK51ZLZer+bMEkkySh
NOsF/5oirpt9P/FlUQqmMGqz9IgcgA38corog14="};

   public static string publicPlayerTrustKey = "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCoYRgOfM399bwQytoBJKJWdPmV81jgIw8AaPGpmqsJrMGs9VTFYk+P/vmSWiF4p37YmkXmnruLpmgEHudmbDRHh5Nc079vve7bffL5MBgjsmp4PNG4QHILDo13D/w4PlqHoa4qT86iqisntYlntsZpiARveQEQ4uQfkYqVeLtbVQIDAQAB";

   // X509 Certificate Collection containing Fentetec paths to root
   public static X509Certificate2Collection FentetecSSLCertCollection;

   /// <summary>
   /// Built in Start as device name, model and OS joined by ", ". It is sent in the linkup and
   /// unlink messages.
   /// </summary>
   public static string DEVICE_NAME = "";
   
   //---- Editor mode statics
   public static Queue messageQueue = new Queue();

   /// <summary>
   /// Holds outgoing JSON strings. Update writes them to the editor client only while the socket is
   /// open, so anything queued before connecting waits in order.
   /// </summary>
   public static Queue editorSocketQueue = new Queue();
   
   /// <summary>
   /// Created by InitEditor. Until then Update skips processing editor messages.
   /// </summary>
   public static EditorCommandHandler cmdHandler;
   /// <summary>
   /// A fresh chapter built by InitEditor with gain 1.0 and initialised with a null argument. It is
   /// registered with the sample memory manager when one exists.
   /// </summary>
   public static Chapter editorChapter;

   // Keep a map of preset names to property list so we can look
   // up the properties from JSON reverb name
   public static Dictionary<string, ReverbPreset> reverbPresets 
      = new Dictionary<string, ReverbPreset>();


   //---- Fields accessed from outside main thread, that are used to implement
   // message passing.
   public static System.Threading.Mutex playerStateMutex 
      = new System.Threading.Mutex();
   public static object EditorSocket;
   /// <summary>
   /// Written by SetPlayerStatus under playerStateMutex. Update reads it under the same mutex and
   /// passes it to the UI.
   /// </summary>
   public static string newPlayerState = "";
   /// <summary>
   /// Tells Update that newPlayerState holds a value not yet shown. If several statuses arrive
   /// between frames, only the last one is displayed.
   /// </summary>
   public static bool updatePlayerState = false;

   public static System.Threading.Mutex updateAuthDetailsMutex 
      = new System.Threading.Mutex();
   /// <summary>
   /// These four fields are written together by SetAuthDetails under updateAuthDetailsMutex. Update
   /// applies them under the same mutex and then clears the flag.
   /// </summary>
   public static string newAuthKey = "";
   public static string newUsername = "";
   public static bool newIsBlessed = false;
   public static bool updateAuthDetails = false;
   
   /// <summary>
   /// Set in Awake. It is null before any Awake runs or when no component exists, and GetBuildType
   /// and GetGooglePlayPublicKey handle that by returning "".
   /// </summary>
   public static Fentetec Instance;

   public virtual void Awake()
   {
      // Awake runs before any Start, so the static accessors already see this instance during
      // startup.
      Instance = this;
   }

   public virtual void OnEnable()
   {
      // Receives every log message while the component is enabled. OnDisable unregisters it by
      // passing null.
      Application.RegisterLogCallback(LogHandler);
   }

   public virtual void OnDisable()
   {
      Application.RegisterLogCallback(null);
   }

   /// <summary>
   /// Acts only in the web player. The stack trace and log type are ignored, so errors and plain
   /// logs are forwarded alike.
   /// </summary>
   public virtual void LogHandler(string logString, 
         string stackTrace, 
         LogType type)
   {
      if (isWebPlayer) 
      {
         // For example, a log line `C:\a "b"` becomes `C:\\a \"b\"` before it is embedded in the
         // script.
         String escapedString = logString
            .Replace(@"\", @"\\")
            .Replace(@"""", @"\""")
            .Replace("\r", @"\r")
            .Replace("\n", @"\n");
         // The string is evaluated as JavaScript inside a double-quoted literal. The backslashes
         // must be escaped before the quotes, otherwise the backslashes added in front of the
         // quotes would be doubled. Line breaks become escapes, as a literal can't hold them.
         Application.ExternalEval(@"console.log(""UNITY: " 
               + escapedString + @""");");
      }
   }
   /// <summary>
   /// Stops any playing sounds and closes the editor connection. Both steps are skipped when their
   /// object is absent.
   /// </summary>
   public virtual void OnDestroy()
   {
      if (conductor != null) conductor.HaltSounds();
      if (EditorClient.Instance) EditorClient.Instance.Disconnect();   
   }
   
   public virtual void OnApplicationQuit()
   {
      // this makes it easier for shell scripts to kill process if it's not running
      PlayerPrefs.DeleteKey("KeepAlive");
      // Writes the deletion to disk immediately.
      PlayerPrefs.Save();
   }   

   // Soundset Creator instructs us to set EDITOR_SERVER_HOST, EDITOR_SERVER_PORT
   // and EDITOR_URL_ROOT so that device calling will work over tethering.
   public virtual void SetRunTimeSettings(string json_msg) 
   {
      // Each key is applied only when its parsed node is non-null, so a message may carry any
      // subset of server_host, server_port and url_root.
      JSONNode settings = JSON.Parse(json_msg);          
      Debug.Log("SetRunTimeSettings: got " + json_msg + ", settings=" + settings);

      if (settings["server_host"] != null) 
      {
         // This chained assignment changes DOMAIN as well. URL_ROOT is not rebuilt from it here;
         // only url_root changes the URL roots.
         EDITOR_SERVER_HOST = DOMAIN = settings["server_host"].Value;
         Debug.Log("setting EDITOR_SERVER_HOST=" + EDITOR_SERVER_HOST);
      }

      if (settings["server_port"] != null) 
      {
         EDITOR_SERVER_PORT = settings["server_port"].AsInt;
         // For example, port 8080 gives PORT_WS ":8080". PORT is left unchanged.
         PORT_WS = ":" + EDITOR_SERVER_PORT;
         Debug.Log("setting EDITOR_SERVER_PORT=" + EDITOR_SERVER_PORT);
      }

      if (settings["url_root"] != null) 
      {
         String urlRoot = settings["url_root"].Value;
         if (urlRoot.Substring(urlRoot.Length - 1, 1) != @"/") urlRoot += @"/";
         EDITOR_URL_ROOT = URL_ROOT = urlRoot;
         Debug.Log("setting EDITOR_URL_ROOT=" + EDITOR_URL_ROOT);
      }
      // Runs on every call, even when no key was present. It rebuilds the editor chapter, the
      // command handler and the certificate collection, then calls Connect again.
      InitEditor();
   }

   // OK on standalone or editor, not in web player.
   public static void SetPlayerStatus(String status)
   {
      // Can be called off the main thread. If the mutex is not free within 1000 ms, the status is
      // dropped without notice.
      if (DEBUG_LOGS_INCLUDE_STATUS) 
         Debug.Log("<color='red'>SetPlayerStatus</color>: " + status);
      if (playerStateMutex.WaitOne(1000))
      {
         Hashtable playerState = new Hashtable();
         
         // On "Connected", a register message is queued first and then request_linkup. The queue
         // keeps this order when Update writes them out.
         if (status == "Connected") 
         {
            EditorUI.showSpinner = true;
            newPlayerState = "Requesting linkup (" + Auth.UUID() + ")";
            
            // Send a register message
            Hashtable registrationMessage = new Hashtable();
            registrationMessage.Add("message", "register");
            registrationMessage.Add("device_uuid", Auth.UUID());  
            // This only queues the text. The actual write happens on the main thread in Update
            // once the socket is connected.
            WriteToEditorSocket(JSONUtils.HashtableToJSON(registrationMessage));      
            
            Hashtable m = new Hashtable();
            m.Add("message", "request_linkup");
            m.Add("params", new Hashtable() 
                  { 
                     {"device_name", Fentetec.DEVICE_NAME },
                     {"player_version", PLAYER_VERSION },
                     {"is_stopped", isStopped}
                  });
            
            WriteToEditorSocket(JSONUtils.HashtableToJSON(m));
         } 
         else if (status == "activating")
         {
            EditorUI.showSpinner = true;
            newPlayerState = "Activating (" + Auth.UUID() + ")";

            Hashtable activationMessage = 
               new Hashtable() 
                 { 
                    {"message", "request_activate_device" },
                    {"params", new Hashtable() }
                 };
            WriteToEditorSocket(JSONUtils.HashtableToJSON(activationMessage));   
         }
         else if (status == "ready")
         {
            // "ready" hides the spinner and shows a fixed waiting message in place of the raw
            // status.
            EditorUI.showSpinner = false;
            newPlayerState = "Waiting for UI";
         }
         else
         {
            // Any other status string is shown as it is, with the spinner hidden.
            EditorUI.showSpinner = false;
            newPlayerState = status;           
         }
         // Update picks this up on a later frame and shows newPlayerState.
         updatePlayerState = true;
         playerStateMutex.ReleaseMutex();
      }
   }

   /// <summary>
   /// Sends unlink_device with this device's name and halts sounds. It then removes the stored
   /// analytics id and clears Mixpanel.DistinctID. conductor is used without a null check, so this
   /// must run after Start.
   /// </summary>
   public static void unlinkDevice()
   {
      Hashtable unlinkMessage = 
         new Hashtable() 
           { 
              {"message", "unlink_device" },
              {"params", new Hashtable() 
                { {"device_name", Fentetec.DEVICE_NAME }}}
           };
      WriteToEditorSocket(JSONUtils.HashtableToJSON(unlinkMessage));   
      conductor.HaltSounds();
      PlayerPrefs.DeleteKey("mixpanel_distinct_id");
      PlayerPrefs.Save();
      Mixpanel.DistinctID = null;
   }
   
   //---- Misc
   public static string GetOSType()
   {
      // Platforms not listed here, such as the web player or Linux, map to "unknown".
      switch(Application.platform)
      {
         case RuntimePlatform.WindowsPlayer:
         case RuntimePlatform.WindowsEditor:
            return "win";

         case RuntimePlatform.OSXPlayer:
         case RuntimePlatform.OSXEditor:
            return "mac";

         case RuntimePlatform.IPhonePlayer:
            return "ios";

         case RuntimePlatform.Android:
            return "android";

         default:
            return "unknown";
      }
   }
   
   // used in editor mode
   public static void InitEditor()
   {
      // The chapter is built before the sample memory manager is checked. In Start,
      // sampleMemoryManager is created before InitEditor runs, so registration happens on that
      // path.
      editorChapter = new Chapter();
      editorChapter.Title = "(dynamic soundset)";
      editorChapter.InitialGain = 1.0f;
      editorChapter.Init(null);
      
      if (sampleMemoryManager != null) 
         sampleMemoryManager.RegisterChapter(editorChapter);
      
      cmdHandler = new EditorCommandHandler();
      
      // The collection is rebuilt from scratch on each call. A string that is not valid base64
      // makes FromBase64String throw, which stops the rest of InitEditor.
      FentetecSSLCertCollection = new X509Certificate2Collection();
      foreach (String certData in rootCertData)
      {
         var certificate = 
            new X509Certificate2(System.Convert.FromBase64String(certData));
         FentetecSSLCertCollection.Add(certificate);
      }

      Auth.getUsername();

      // The path ends with "/" so file names can be appended directly. The directory is created
      // only if it does not exist yet.
      editorMediaDir = Application.persistentDataPath 
         + "/SoundsetCreator/Cache/";
      Debug.Log("Setting media directory to " + editorMediaDir);
      if (!Directory.Exists(editorMediaDir)) Directory.CreateDirectory(editorMediaDir);

      // Connects only when an EditorClient component is present.
      if (EditorClient.Instance) 
      {
         EditorClient.Instance.Connect();
      }
      
      // Resets the stored LastRunTime. UpdateKeepAlive overwrites it with elapsed seconds every 30
      // seconds.
      PlayerPrefs.SetString("LastRunTime", "0");
      PlayerPrefs.Save();
   }

   /// <summary>
   /// Runs once after Awake. Endpoints are settled first, then the mode is chosen, then the
   /// subsystems and analytics are set up. The conductor is created last, so code that runs before
   /// the end of Start sees it as null.
   /// </summary>
   public virtual void Start()
   {
      //---- Set up server path on dev or staging stacks.
      string fentetecEnv = Environment.GetEnvironmentVariable("FENTETEC_ENV");
      // Setting FENTETEC_ENV chooses a preset endpoint. The individual FENTETEC_* variables read
      // after this block override any field of that preset.
      if (fentetecEnv != null)
      {
         switch (fentetecEnv)
         {
            case "local" :
               SCHEME = "http";
               DOMAIN = "fentetec.lvh.me";
               PORT = ":80";
               PORT_WS = ":80";
               break;
            case "staging" :
               SCHEME = "https";
               DOMAIN = "staging.fentetec.example";
               PORT = "";
               PORT_WS = "";
               break;
            case "vm" :
               SCHEME = "http";
               DOMAIN ="fentetec.192.168.50.4.xip.io";
               PORT = ":8000";
               PORT_WS = ":58000";
               break;
            default: break;
         }
      }

      // True when FENTETEC_DEBUG is set to any value, including an empty one, or when running in
      // the Unity editor or a development build.
      DEBUG = Environment.GetEnvironmentVariable("FENTETEC_DEBUG") != null
         || Application.isEditor
         || Debug.isDebugBuild;
   
      string envScheme = Environment.GetEnvironmentVariable("FENTETEC_SCHEME");
      if (envScheme != null) SCHEME = envScheme;
      string envDomain = Environment.GetEnvironmentVariable("FENTETEC_DOMAIN");
      if (envDomain != null) DOMAIN = envDomain;
      string envPort = Environment.GetEnvironmentVariable("FENTETEC_PORT");
      if (envPort != null) PORT = envPort;
      string envPortWS = Environment.GetEnvironmentVariable("FENTETEC_PORT_WS");
      if (envPortWS != null) PORT_WS = envPortWS;

      EDITOR_SERVER_HOST = DOMAIN;

      //---- Set up server URLs
      EDITOR_URL_ROOT = URL_ROOT = SCHEME + @"://" + BASIC_AUTH + DOMAIN + PORT + @"/";
      
      //---- Misc initialisation.
      Application.runInBackground = true;

      // The mode depends only on whether an EditorUI instance already exists when Start runs.
      if (EditorUI.Instance)
      {
         Debug.Log("Starting soundset creator player");
         IS_SOUNDSET_CREATOR = true;  
      } 
      else 
      {
         Debug.Log("Starting regular player");      
         IS_SOUNDSET_CREATOR = false;
      }

      Debug.Log(Auth.UUID());

      // For example, name "Phone", model "M1" and OS "OS 9" give "Phone, M1, OS 9".
      DEVICE_NAME = SystemInfo.deviceName + ", " + SystemInfo.deviceModel + ", " + SystemInfo.operatingSystem;
      osType = GetOSType();
      
      if (!Application.isEditor)
      {
         Debug.Log("Running standalone player");
      } 
      else 
      {
         Debug.Log("Running in Unity editor");
      }

      // Unity ignores targetFrameRate while vSync is on, so vSync is turned off before the 24 fps
      // cap is set.
      QualitySettings.vSyncCount = 0;
      Application.targetFrameRate = 24;

      // Keeps the screen from dimming or sleeping while audio plays.
      Screen.sleepTimeout = SleepTimeout.NeverSleep;

      // FentetecUtils is initialised and the sample memory manager created before either mode
      // branch, so InitEditor can register its chapter.
      FentetecUtils.Init();
      sampleMemoryManager  = new SampleMemoryManager();

      // The previous run's time, read before it is reset to "0" below.
      string lastRunTime = PlayerPrefs.GetString("LastRunTime", "0");
      if (IS_SOUNDSET_CREATOR)
      {
         // In the web player, Start does not call InitEditor, so the command handler and editor
         // chapter stay null until InitEditor is called.
         if (!isWebPlayer) InitEditor();
      }
      else
      {
         Debug.Log("platform=" + Application.platform);
         Debug.Log("deviceType=" + SystemInfo.deviceType);
         Debug.Log("deviceModel=" + SystemInfo.deviceModel);
         
         // LastRunTime is set to "0" and saved; the Application Start event reports the value read
         // above.
         PlayerPrefs.SetString("LastRunTime", "0");
         PlayerPrefs.Save();

         // Falls back to full volume, 1.0, when no value is stored.
         mainVolume = PlayerPrefs.GetFloat("mainVolume", 1f);
         Debug.Log("Setting initial volume from player preferences: "
               + mainVolume);
         
         oneshotKeyManager = new OneshotKeyManager();

         // Adds the search engine as a component on this same GameObject.
         soundsetSearchEngine = (SoundsetSearchEngine)gameObject.AddComponent(
               typeof(SoundsetSearchEngine));

         Auth.checkUUID();

         //---- Make sure required cache dirs are in place before caching code - 
         // depends on directories already available.
         Directory.CreateDirectory(Application.persistentDataPath + "/Cache");
         Directory.CreateDirectory(ChapterManager.DATA_DIR);
         Directory.CreateDirectory(ChapterManager.DOWNLOAD_DIR);
      }
      
      // Chooses the analytics token by domain suffix. Any domain that matches neither suffix gets
      // the production token.
      if (DOMAIN.EndsWith("staging.fentetec.example")) {
         Mixpanel.Token = "MIXPANEL_STAGING_TOKEN";
      } else if (DOMAIN.EndsWith(".lvh.me")) {
         Mixpanel.Token = "MIXPANEL_LOCAL_TOKEN";
      } else {
         Mixpanel.Token = "MIXPANEL_TOKEN";
      }
      Mixpanel.EnableLogging = Application.isEditor;
      Mixpanel.SuperProperties.Add("platform", Application.platform.ToString());
      Mixpanel.SuperProperties.Add("quality", QualitySettings.names[QualitySettings.GetQualityLevel()]);
      Mixpanel.SuperProperties.Add("fullscreen", Screen.fullScreen);
      Mixpanel.SuperProperties.Add("resolution", Screen.width.ToString() + "x" + Screen.height.ToString());
      Mixpanel.SuperProperties.Add("unityVersion", Application.unityVersion);
      Mixpanel.SuperProperties.Add("fentetecVersion", PLAYER_VERSION);
      Mixpanel.SuperProperties.Add("playerType", GetBuildType());
      Mixpanel.SuperProperties.Add("deviceType", SystemInfo.deviceType.ToString());
      Mixpanel.SuperProperties.Add("deviceModel", SystemInfo.deviceModel);
      Mixpanel.SuperProperties.Add("deviceID", Auth.UUID());
      // This is evaluated once at startup. Update sets the same key after editor authentication.
      Mixpanel.SuperProperties.Add("loggedIn", IsAuthenticated());
      Mixpanel.SuperProperties.Add("debugEnabled", DEBUG);
      // Reports the LastRunTime read earlier, before this run reset it to "0".
      Mixpanel.SendEvent("Application Start", new Hashtable {
         { "LastRunTime", lastRunTime }
         });
      
      // Update checks conductor for null, but the OneshotVolume setter and unlinkDevice do not, so
      // they depend on this line having run.
      conductor = new Conductor();
   }

   // Called by editor command handler, eventually by cmdHandler's editor
   // socket handler.
   public static void ReceiveClientMessage(object msg)
   {
      // Only queues the message. Update processes it only in creator mode, and only once
      // cmdHandler exists.
      if (DEBUG_LOGS_INCLUDE_COMMS) Debug.Log("ReceiveClientMessage: message=" + msg);
      messageQueue.Enqueue(msg);
   }

   public static void ReceiveURIRequest(object msg)
   {
      // Serves as the callback for the URI file watcher, for both existing and new files.
      uriRequestQueue.Enqueue(msg);
   }
      
   public virtual void Update()
   {
      // When ProcessUriRequest returns true, the URL is queued again after one second instead of
      // right away. This lets the while loop end within the frame instead of spinning.
      while (uriRequestQueue.Count > 0)
      {
         // A queued item that is not a string comes out as null here.
         String url = uriRequestQueue.Dequeue() as String;
         if (ChapterManager.ProcessUriRequest(url)) {
            new CallLater(delegate() { 
               uriRequestQueue.Enqueue(url);
            }, 1.0f);
         }
      }

      if (IS_SOUNDSET_CREATOR)
      {
         if (cmdHandler != null) 
         {
            // The handler's own update runs before this frame's queued client messages are
            // processed.
            cmdHandler.Update();
            object message;
            while (messageQueue.Count > 0)
            {
               message = messageQueue.Dequeue();
               cmdHandler.ProcessClientMessage(message as string);
            }
         }
         // Stops when the socket closes, leaving the rest queued for a later frame. Without an
         // EditorClient instance, nothing is drained.
         while ((editorSocketQueue.Count > 0) && EditorSocketConnected())
         {
            string str = editorSocketQueue.Dequeue() as string;
            if (EditorClient.Instance) EditorClient.Instance.Write(str);
         }
         
         // Waits at most 50 ms. If the mutex is busy, the update is left for a later frame instead
         // of blocking.
         if (playerStateMutex.WaitOne(50))
         {
            if (updatePlayerState)
            {
               // The state is copied while the lock is held, so a concurrent SetPlayerStatus
               // cannot change it during display.
               string playerState = newPlayerState;
               Debug.Log(playerState);
               updatePlayerState = false;
               if (isWebPlayer)
               {
                  // In the web player, the state goes to the page's setPlayerState JavaScript
                  // function.
                  Application.ExternalCall("setPlayerState", playerState);
               } 
               else 
               {
                  EditorUI.SetStatus(playerState);
               }
            }
            playerStateMutex.ReleaseMutex();
         }
         
         if (updateAuthDetailsMutex.WaitOne(50))
         {
            if (updateAuthDetails)
            {         
               // Applies the details stored by SetAuthDetails on the main thread. It marks the
               // editor session as authenticated and switches the analytics identity to the auth
               // key.
               Auth.setAuthKey(newAuthKey);
               Auth.setUsername(newUsername);
               Auth.setBlessed(newIsBlessed);
               updateAuthDetails = false;
               isEditorAuthenticated = true;

               Mixpanel.DistinctID = newAuthKey;
               Mixpanel.SuperProperties["loggedIn"] = true;
               Mixpanel.SuperProperties["Username"] = newUsername;
               Mixpanel.SendEvent("Authenticated");
            }
            updateAuthDetailsMutex.ReleaseMutex();
         }
      }

      // Stop unity from calling these methods more than 10 times a second.
      if (Time.fixedTime - lastUpdateTime >= 0.1f)
      {
         // At the 24 fps target, frames are about 0.042 s apart, so this block runs roughly every
         // third frame.
         lastUpdateTime = Time.fixedTime;
         if (conductor != null) conductor.Update();
         FentetecUtils.Update();
         MaybeRefresh();
         UpdateKeepAlive();
         if (sampleMemoryManager != null) sampleMemoryManager.Update();
      }
   }
   
   public static void Stop()
   {
      // Marks the player stopped even when the conductor does not exist yet.
      isStopped = true;
      if (conductor != null) conductor.Stop();
   }

   // Optimistically request a chapter list refresh without forcing download.
   public static void Refresh()
   {
		// Refreshes without forcing, so ChapterManager receives false.
		Refresh(false);
	}

   public static void Refresh(bool force)
   {
      // Refresh() and MaybeRefresh both end up here.
      ChapterManager.CommenceRefresh(force);
   }
   
   public static void MaybeRefresh()
   {
      // Seconds since the last refresh decision, measured from app start on the first call.
      float currentRefreshPeriodSecs = Time.time - lastRefresh;

      // if we are PC player and logged in to editor then refresh periodically
      if (IS_SOUNDSET_CREATOR)
      {
         // In creator mode, this branch only resets lastRefresh once the general period has
         // passed. It does not start a chapter refresh.
         if (generalRefreshPeriodSecs > 0
               && currentRefreshPeriodSecs > generalRefreshPeriodSecs)
         {
            lastRefresh = Time.time;
            return;
         }
      }
      else // if we are a mobile player then ..
      {
         // For example, after ExpectChapterListUpdate at t=100, refreshes run about every 10 s.
         // The first refresh after t=400 clears the flag, and a logged-in user then returns to the
         // 60 s period.
         if ((expectingChapterListUpdate && currentRefreshPeriodSecs > expectedChangeRefreshPeriodSecs) 
            || (Auth.isLoggedIn() 
               && generalRefreshPeriodSecs > 0 
               && currentRefreshPeriodSecs > generalRefreshPeriodSecs))
         {
            lastRefresh = Time.time;
            Refresh();

            // The timeout is checked only when a refresh fires, so the flag is cleared on the
            // first refresh after the window ends.
            if (expectingChapterListUpdate 
               && Time.time - expectingChapterListUpdateTime > expectingChapterListUpdateTimeoutSecs) 
            {
               expectingChapterListUpdate = false;
            }
         }
      }
   }
     
   public static void UpdateKeepAlive() 
   {
      // Writes on the first call and then at most every 30 seconds. LastRunTime gets the seconds
      // since startup; KeepAlive gets the current UTC time in ISO 8601 form with milliseconds and
      // a Z suffix. OnApplicationQuit deletes KeepAlive again.
      if (Time.time - lastKeepAliveTime > 30.0f || lastKeepAliveTime == 0.0f)
      {
         if (DEBUG_LOGS_INCLUDE_COMMS) Debug.Log("Setting KeepAlive time");
         lastKeepAliveTime = Time.time;
         PlayerPrefs.SetString("LastRunTime", Time.time.ToString());
         PlayerPrefs.SetString("KeepAlive", 
            System.DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"));
         PlayerPrefs.Save();
      }
   }

   // At the moment this just sets a cursor for mobile devices.
   public static void SetCursor()
   {
      // The cursor is hidden only on Android and iOS; other platforms are left unchanged.
      if (Application.platform == RuntimePlatform.Android
            || Application.platform == RuntimePlatform.IPhonePlayer
         )
      {
         Cursor.visible = false;
      }
   }

   // Pass a string v of form "1.1.1" - compare to Fentetec.PLAYER_VERSION.
   public static void setLatestVersion(string v)
   {
      // A suffix such as "-p0" is dropped, so "1.4.13-p0" compares as 1.4.13.
      string[] my_split = Regex.Replace(Fentetec.PLAYER_VERSION, @"[^\d\.].*", "").Split(new char[]{'.'});
      string[] v_split = Regex.Replace(v, @"[^\d\.].*", "").Split(new char[]{'.'});

      // Parts are compared from left to right, and the first difference decides. A missing part
      // throws, is caught, and counts as 0. For example, with the player at 1.4.13: "1.5.0" sets
      // updateAvailable at the second part, while "1.4.2" stops at the third part without setting
      // it.
      for (int i = 0; i < Math.Max(v_split.Length, my_split.Length); i++) 
      {
         int my = 0;
         int other = 0;

         try 
         {
            my = int.Parse(my_split[i]);
         } 
         catch (Exception e) 
         {
            Debug.Log(e.ToString());
         }

         try 
         {
            // A part that does not parse is only logged and left at 0, so the loop still runs
            // through every position.
            other =  int.Parse(v_split[i]);
         } 
         catch (Exception e) 
         {
            Debug.Log(e.ToString());
         }

         if (my != other)
         {
            if (my < other)
            {
               updateAvailable = true;
            }
            break;
         }
      }
   }
   
   // compare with another version return true if we're compatible
   public static bool checkMinimumVersion(string v)
   {
      // Everything from the first character that is not a digit or a dot is dropped, so
      // "1.4.13-p0" compares as 1.4.13.
      string pattern = @"[^\d\.].*";
      string my_version = Regex.Replace(PLAYER_VERSION, pattern, "");
      v = Regex.Replace(v, pattern, "");
      string[] my_split = my_version.Split(new char[]{'.'});
      string[] v_split = v.Split(new char[]{'.'});

      for (int i = 0; i < Math.Max(v_split.Length, my_split.Length); i++) 
      {
         int my = 0;
         int other = 0;

         try 
         {
            my = int.Parse(my_split[i]);
         } 
         catch (Exception e) 
         {
            Debug.Log(e.ToString());
         }

         try 
         {
            other = int.Parse(v_split[i]);
         } 
         catch (Exception e) 
         {
            Debug.Log(e.ToString());
         }

         if (my != other)
         {
            if (my > other)
            {
               return true;
            }
            else
            {
               return false;
            }
         }
      }

      return true;
   }
   
   public static bool IsMobileDevice()
   {
      // Forced mobile mode wins over the reported device type.
      if (Fentetec.FORCE_MOBILE || SystemInfo.deviceType == DeviceType.Handheld)
         return true;
      return false;
   }
   
   public static void ExpectChapterListUpdate() 
   {
      // Starts the expectation window. MaybeRefresh then refreshes every
      // expectedChangeRefreshPeriodSecs until the timeout ends it.
      expectingChapterListUpdate = true;
      expectingChapterListUpdateTime = Time.time;
   }
   
   public static void ExpectChapterListUpdate(bool v) 
   {
      // Passing false clears the expectation at once. The start time is updated either way.
      expectingChapterListUpdate = v;
      expectingChapterListUpdateTime = Time.time;
   }

   // Open the specified URL using the system application.
   //
   // Adds appstore=1 URL parameter if is_appstore_build.
   public static void OpenURL(string url)
   {
      // For example, "a?b=1" becomes "a?b=1&appstore=1" and "a" becomes "a?appstore=1". Since
      // IsAppStoreBuild returns false, the last branch is the one taken.
      if (IsAppStoreBuild()) {
         if (url.Contains("?")) {
            Application.OpenURL(url + @"&appstore=1");
         } else {
            Application.OpenURL(url + @"?appstore=1");
         }
      } else {
         Application.OpenURL(url);
      }
   }
   
   // OK on editor, standalone, not in web player.
   public static bool IsAppStoreBuild()
   {
      // NOTE: this is a stupid check at the moment, but keep it here so that 
      // UI code can use this function.
      return false;
   }

   public static bool ShouldHideUnpurchasedSoundsets()
   {
      // IsAppStoreBuild returns false, so this returns false whatever ENABLE_IN_APP_BILLING holds.
      return ENABLE_IN_APP_BILLING && IsAppStoreBuild();
   }
     
   public static bool ShouldLoadFromWeb()
   {
      // Both the web player and the soundset creator load content from the web.
      return isWebPlayer || IS_SOUNDSET_CREATOR;
   }

   public static bool EditorSocketConnected()
   {
      if (EditorClient.Instance) {
         // Without an EditorClient the socket counts as closed, so Update keeps outgoing messages
         // queued.
         return EditorClient.Instance.IsOpen();   
      }      
      return false;
   }

   public static void WriteToEditorSocket(string data)
   {
      if (DEBUG_LOGS_INCLUDE_COMMS) Debug.Log("WriteToEditorSocket " + data);
      // Sending happens later, in Update, on the main thread.
      editorSocketQueue.Enqueue(data);
   }
   
   // OK on standalone or editor, not in web player.
   public static bool IsAuthenticated()
   {
      // In creator mode, only the flag set by Update counts. Otherwise the user must be both
      // logged in and blessed.
      if (IS_SOUNDSET_CREATOR)
      {
         return isEditorAuthenticated;
      } 

      return Auth.isLoggedIn() && Auth.getBlessed();
   }

   // Used to add parameters to new installation on server. Default is fantasy. 
   // Can be overriden in inspector by each build.
   public static string GetBuildType()
   {
      // Returns "" when no instance has run Awake yet.
      if (Fentetec.Instance)
      {
         return Fentetec.Instance.BuildType;
      }
      
      return "";
   }
   
   public static string GetGooglePlayPublicKey()
   {
      if (Fentetec.Instance)
      {
         return Fentetec.Instance.GooglePlayPublicKey;
      }
      
      return "";
   }

   // Intended for use by editor mode, to allow authentication to be handled
   // in console main thread and communicated to Unity as needed. 
   public static void SetAuthDetails(string authKey, 
         string username, 
         bool is_blessed)
   {
      // Waits up to 1000 ms for the mutex. If it does not get it in time, the new details are
      // dropped, and Update applies nothing.
      if (updateAuthDetailsMutex.WaitOne(1000))
      {
         newAuthKey = authKey;
         newUsername = username;
         newIsBlessed = is_blessed;
         updateAuthDetails = true;
         updateAuthDetailsMutex.ReleaseMutex();
      }
   }

   public static void CopyToClipboard(string s)
   {
      Debug.Log("CopyToClipboard: " + s);
      // SelectAll and Copy on a TextEditor holding the text are used here to place it on the
      // system clipboard.
      TextEditor te = new TextEditor();
      te.content = new GUIContent(s);
      te.SelectAll();
      te.Copy();
   }

   public virtual bool isURIModeEnabled()
   {
      // URI mode is on when a URIServer instance exists or a URIFileWatcher is on this GameObject.
      if (URIServer.Instance || GetComponent<URIFileWatcher>())
      {
         return true;
      }
      
      return false;
   }
   
   public virtual void initURIWatcher()
   {
      // Does nothing when this GameObject has no URIFileWatcher.
      URIFileWatcher watcher = GetComponent<URIFileWatcher>();
      if (watcher)
      {
         string dataPath = Application.persistentDataPath + "/URI";

         Directory.CreateDirectory(dataPath);
         // The URI directory is stored under the URIDataPath preference and saved immediately.
         PlayerPrefs.SetString("URIDataPath", dataPath);
         PlayerPrefs.Save();

         watcher.watchPath = dataPath;
         // Files already in the folder are handled before watching starts. Both steps route each
         // request through ReceiveURIRequest, so Update processes them in queue order.
         watcher.ProcessExisting(ReceiveURIRequest);
         StartCoroutine(watcher.StartWatching(ReceiveURIRequest));
      }
   }
}
