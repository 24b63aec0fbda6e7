/*
 * Manages the device's sign-in state: a device identifier, an auth key, a username and a blessed
 * flag, each cached in a static field and persisted through PlayerPrefs. DrawLogin builds the
 * login dialog, and its Sign In button runs onSignInClicked, which calls Authenticate.
 * Authenticate's response handler checks a signed token against the response body and the device
 * identifier before it stores the key and username. checkUUID compares the current identifier with
 * the first one saved and logs out a signed-in device whose identifier has changed. Logout clears
 * the key and refreshes.
 */
using UnityEngine;
using System;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

[System.Serializable]
public static class Auth {
	/// <summary>
	/// _key and _username cache PlayerPrefs values; an empty string counts as not cached, so reads
	/// fall back to the stored preference.
	/// </summary>
	private static string _key;
	private static string _uuid;
	private static string _username;
	private static bool _blessed;
	
    /// <summary>
    /// Relative paths appended to the server root when building request and browser URLs.
    /// </summary>
    public static string AUTH_URL = "account/get-key/";
    public static string VERIFY_EDITOR_KEY_URL = "account/verify-key/";
    public static string FORGOT_PASSWORD_URL = "admin/password-reset/";
    public static string REGISTER_URL = "account/register/";
    public static int windowWidth = 400;
    public static int windowHeight = 250;

	//
	// Getters/Setters
	//
	public static string UUID(){
		// Computed once and cached; an empty result from DeviceManager leaves the cache empty, so
		// the next call asks again.
		if(String.IsNullOrEmpty(Auth._uuid)){
			Auth._uuid = DeviceManager.GetDeviceId();
            Debug.Log("Auth::UUID: GetDeviceId(): " + _uuid);
			if(Fentetec.IS_SOUNDSET_CREATOR){
				// Soundset creator builds replace the raw id with the lowercase hex SHA-256 of
				// salt plus id: 32 hash bytes, each written as two digits (byte 10 becomes "0a"),
				// give a 64-character string.
				byte[] bytes = Encoding.UTF8.GetBytes(DeviceManager.GetSalt() + _uuid);
				SHA256 sha256 = new SHA256Managed();
				byte[] hash = sha256.ComputeHash(bytes);
				
				StringBuilder sb = new StringBuilder();
				foreach(byte i in hash){
					sb.Append(i.ToString("x2"));
				}						
				Auth._uuid = sb.ToString();
			}
            Debug.Log("Auth::UUID: Got UUID=" + _uuid);
		}
		return Auth._uuid;
	}
	
	public static bool getBlessed() {
		return _blessed;
	}
	/// <summary>
	/// Persists the flag, but getBlessed reads only the in-memory field and never the stored
	/// preference.
	/// </summary>
	public static void setBlessed(bool v) {
		PlayerPrefs.SetInt("Blessed", v ? 1 : 0);
		PlayerPrefs.Save();
		
		_blessed = v;
	}
    public static void checkUUID()
    {
        string uuid = UUID();
        Debug.Log("Auth::checkUUID: current=" + uuid);
        string authKey = getAuthKey();
        // FirstUUID records the identifier seen first; a changed identifier forces a logout only
        // while an auth key is present.
        if (PlayerPrefs.HasKey("FirstUUID"))
        {
            string oldUuid = PlayerPrefs.GetString("FirstUUID");
            Debug.Log("Auth::checkUUID: got old UUID=" + oldUuid);
            if (!String.IsNullOrEmpty(authKey) && uuid != oldUuid)
            {
                Debug.Log("Auth::checkUUID: UUID has changed: old uuid="+oldUuid+", new uuid="+uuid);
                PrivoDor.ShowErrorDialog("Attention!", "Your device ID has changed. This can happen sometimes. Please login again to re-bless your device automatically.");
                Auth.Logout();
            }
        }
        else
        {
            PlayerPrefs.SetString("FirstUUID", uuid);
            PlayerPrefs.Save();
            Debug.Log("Auth::checkUUID: UUID not cached, saving");
        }
        Fentetec.Refresh();
    }
    public static string getAuthKey() {
		// cached?
		if(!String.IsNullOrEmpty(_key)) {
			return _key;
		}
		
		// Returns "" when no key is stored; after Logout both the stored and the cached key are
		// empty, so every call reaches this lookup.
		string key = PlayerPrefs.GetString("AuthKey", "");
		if(!String.IsNullOrEmpty(key)) {
			_key = key;
			return key;
		}
		
		return "";
	}
	public static void setAuthKey(string v) {
		PlayerPrefs.SetString("AuthKey", v);
		PlayerPrefs.Save();
		_key = v;
	}
	
	public static string getUsername() {
		if(String.IsNullOrEmpty(_username)) {
			_username = PlayerPrefs.GetString("Username", "");
		}
		return _username;
	}
	public static void setUsername(string v) {
		PlayerPrefs.SetString("Username", v);
		PlayerPrefs.Save();
		_username = v;
	}
	
	// check whether logged in or not
	public static bool isLoggedIn() {
		// Reads the stored preference directly, not the _key cache.
		return (PlayerPrefs.GetString("AuthKey", "") != "");
	}

	//
	// Functionality
	//
	public static void Authenticate(String username, String password, bool allow_offline_login) {
		// url carries the same credentials as a query string and is passed on only when offline
		// login is allowed; the form posted to bUrl is the main request.
		string url = Fentetec.URL_ROOT + Auth.AUTH_URL;
		if (url.Contains("?")) {
			url += "&uuid=" + WWW.EscapeURL(UUID()) + "&email=" + WWW.EscapeURL(username) + "&password=" + WWW.EscapeURL(password);
		} else {
			url += "?uuid=" + WWW.EscapeURL(UUID()) + "&email=" + WWW.EscapeURL(username) + "&password=" + WWW.EscapeURL(password);
		}
		
        String bUrl = Fentetec.URL_ROOT + Auth.AUTH_URL;
        WWWForm form = new WWWForm();
		// old_uuid is sent only when the first recorded identifier differs from the current one.
		if (PlayerPrefs.HasKey("FirstUUID") && PlayerPrefs.GetString("FirstUUID") != UUID()) {
			form.AddField("old_uuid", PlayerPrefs.GetString("FirstUUID"));
		}
		form.AddField("device_name", Fentetec.DEVICE_NAME);
		form.AddField("uuid", UUID());
		form.AddField("email", username);
		form.AddField("password", password);
		form.AddField("version", Fentetec.PLAYER_VERSION);
		
		// Response handler; it returns null on every path.
		Func<WWW, Texture> w = ((WWW www) => {
			// check for errors
			if(!String.IsNullOrEmpty(www.error)) {
				Notifications.Notify("Could not authenticate; check your Internet connection and try again.");
				return null;
			}

			// check for invalid response
			XMLNode responseTree = new XMLParser().Parse(www.text);
			// A server Error element means the credentials were rejected, and no token is checked
			// in that case.
			string errMessage = responseTree.GetValue("Response>0>Error>0>_text");
			if(!String.IsNullOrEmpty(errMessage)) {
				Debug.Log(errMessage);
				Notifications.Notify("Your username and password did not match our records. Do you need to register?");
			} else {
				bool verified = false;
				string token = responseTree.GetValue("Response>0>Token>0>_text");

				CryptoUtils.JWS jws = ChapterManager.jws;
				string errcode = "";
				// verified stays false, with an empty error code, when the token is missing or
				// fails signature verification.
				if (!String.IsNullOrEmpty(token) && jws.DecodeAndVerify(token)) {
					
					string generated_uuid = (string)jws.payload["uuid"];
					string generated_hash = (string)jws.payload["hash"];
					
					// Calculate MD5 sum of XML file, without token element.
					string STripped = Regex.Replace(www.text, @"(?s)\n\s+<Token>.*?</Token>", "");
					string STrippedHash = FentetecUtils.Md5Sum(STripped);
					
					// calculate when the hash was generated
					DateTime dateStart = DateTime.Parse((string)jws.payload["generated"]);
					double second_diff = (DateTime.Now - dateStart).TotalSeconds;

					verified = true;

					Debug.Log("recieved  "+STrippedHash+"    expected   "+generated_hash +"  uuid " + UUID() + "  expected_uuid  "+ generated_uuid);

					// The token's hash must equal the MD5 of the body after the Token element and
					// its preceding newline and indentation are removed, and its uuid must equal
					// this device's; code 100 marks a body mismatch and 101 an identifier
					// mismatch.
					if (STrippedHash != generated_hash) {
						verified = false;
						errcode = "100";
					} else if (UUID() != generated_uuid) {
						verified = false;
						errcode = "101";
					}
				}
				
				if(verified) {
					// yes, the response is valid
					setAuthKey(responseTree.GetValue("Response>0>Key>0>_text"));
					
					Mixpanel.SetDistinctID(responseTree.GetValue("Response>0>MixpanelDistinctID>0>_text"));

					// mixpanel
					Mixpanel.SuperProperties["LoggedIn"] = true;
					Mixpanel.SendEvent("Authenticated");
					
					setUsername(username);
					FormStateManager.resetFormValues("Login");
					if(DialogManager.GetActiveDialog() == "loginDialog") {
						DialogManager.HideActiveDialog();
					}
					Notifications.Notify("Signed in successfully");
					// Storing the current identifier as FirstUUID before checkUUID keeps that
					// check from seeing a change and logging the new session straight back out.
					PlayerPrefs.SetString("FirstUUID", UUID());
					checkUUID ();
					Fentetec.Refresh();
				} else {
					Notifications.Notify("Login failed. Response was invalid. [" + errcode + "]");
				}
			}
			return null;
		});
		
		// With offline login the request goes through WWWElseFile, which also receives the
		// query-string URL; otherwise only the form POST is made.
		if(allow_offline_login) {
			FentetecUtils.WWWElseFile(bUrl, form, url, w);
			return;
		}
		WWWCallback.InitAndAddComponent(FentetecUtils.wwwgo, bUrl, form, w);

    }
	
	public static void Logout() {
		Mixpanel.SendEvent("Logout");
		// Storing an empty key is what makes isLoggedIn return false.
		setAuthKey("");
		Mixpanel.SuperProperties["LoggedIn"] = false;
		Fentetec.Refresh();
	}
	
	public static string BlessURL() {
		// Builds the device-add URL from the identifier, the current key and the device name.
		return Fentetec.URL_ROOT + "account/devices/" + UUID() + "/add/?key=" + WWW.EscapeURL(getAuthKey()) + "&uuid=" + WWW.EscapeURL(UUID()) + "&device_name=" + WWW.EscapeURL(Fentetec.DEVICE_NAME);
	}
	public static void onSignInClicked() {
		string email = FormStateManager.getFormValue("Login", "email") as string;
		string password = FormStateManager.getFormValue("Login", "password") as string;
		// Both fields must be non-empty. Values are cut to the text field limits set in DrawLogin,
		// so a 300-character email sends its first 255 characters, and offline login is not
		// allowed from this path.
		if(!String.IsNullOrEmpty(email) && !String.IsNullOrEmpty(password)) {
			Auth.Authenticate(
				email.Substring(0, Math.Min(email.Length, 255)),
				password.Substring(0, Math.Min(password.Length, 4096)), false);
		} else {
			Notifications.Notify("You need to enter your Fentetec.com email and password");
		}
	}
	public static void onSignInCancelClicked() {
		ChapterManager.GetCurrentSoundset();
		FormStateManager.resetFormValues("Login");
		DialogManager.HideActiveDialog();
	}
	
	/// <summary>
	/// initial adds first-launch text and labels the cancel button "Not now..."; both buttons clear
	/// or submit the form through the static handlers.
	/// </summary>
	public static void DrawLogin(bool initial) {
		PrivoDorLayout layout = new PrivoDorLayout("Login");
		PrivoDorLayout layoutButtonsDiv = new PrivoDorLayout();
		layout.addChildren(new PrivoDorControl[] {
			new PrivoDorLabel("Sign in to Fentetec", "headingText").setWordWrap(true).setHeightFromContent()
		});
		if(initial) {
			layout.addChildren(new PrivoDorControl[] {
				new PrivoDorSpacer(0, 10),
				new PrivoDorLabel("You are not currently logged in. You will need to log in before you can access your purchased soundsets.  Otherwise click 'Not now' to play the free soundsets.", "multilinelabel").setWordWrap(true).setHeightFromContent(),
				new PrivoDorSpacer(0, 10)
			});
		} else {
			layout.addChild(new PrivoDorSpacer(0, 20));
		}
		layout.addChildren(new PrivoDorControl[] {
			new PrivoDorLayout().setDirection(UILayoutDirection.Horiz).setChildren(new PrivoDorControl[] {
				new PrivoDorLabel("Email").setWidth(100),
				new PrivoDorTextField("email", 255).setText(getUsername()).setDefaultFocus(true)
			}),
			new PrivoDorLayout().setDirection(UILayoutDirection.Horiz).setChildren(new PrivoDorControl[] {
				new PrivoDorLabel("Password").setWidth(100),
				new PrivoDorPasswordField("password", 4096)
			}),
			new PrivoDorSpacer(0, 10),
			new PrivoDorLayout().setDirection(UILayoutDirection.Horiz).setChildren(new PrivoDorControl[] {
				layoutButtonsDiv.setWidthByPercent(0.5f),
				new PrivoDorLayout().setChildren(new PrivoDorControl[] {
					new PrivoDorButton("Sign In").setIsDefaultAction(true).setHeightFromContent().setOnClick(new Action(onSignInClicked)),
					new PrivoDorButton(initial ? "Not now..." : "Cancel").setHeightFromContent().setOnClick(delegate() {
						onSignInCancelClicked();
					})
				})
			})
		}).setAllowScroll(true);
		
		// layoutButtonsDiv is already placed in the layout above, and buttons added here still
		// appear because the same object is referenced. Register is offered only outside app store
		// builds.
		if(!Fentetec.IsAppStoreBuild()) {
			layoutButtonsDiv.addChild(new PrivoDorButton("Register", "textonlybutton", delegate() {
				Fentetec.OpenURL(Fentetec.URL_ROOT + REGISTER_URL);
			}).setWidthByPercent(0.5f).setHeightFromContent());
		}

			layoutButtonsDiv.addChild(new PrivoDorButton("Forgot password?", "textonlybutton", delegate () {
				Fentetec.OpenURL(Fentetec.URL_ROOT + FORGOT_PASSWORD_URL);
			}).setWidthByPercent(0.5f).setHeightFromContent());

		// Registers the dialog as "loginDialog", the name Authenticate checks before hiding it on
		// success.
		DialogManager.SetActiveDialog("loginDialog", layout, 400, PrivoDor.Instance.dialogSkin, true);
	}

	/// <summary>
	/// Non-initial form, with a Cancel button and no first-launch text.
	/// </summary>
	public static void DrawLogin() {
		DrawLogin(false);
	}
}
