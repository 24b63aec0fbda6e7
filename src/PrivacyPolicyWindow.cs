/*
 * Shows a dialog asking the user to accept a privacy policy and stores that acceptance in
 * PlayerPrefs. Draw builds a PrivoDorLayout with a heading, the message, a button that opens the
 * policy URL, and Accept and Quit buttons, then hands it to DialogManager as the active dialog.
 * Accept hides the dialog and saves a flag of 1 that HasAccepted reads back, while Quit closes the
 * application.
 */
using UnityEngine;

[System.Serializable]
public class PrivacyPolicyWindow : MonoBehaviour
{
	public static string privacyPolicyUrl = "https://soundapp.example/privacy-policy/";
    /// <summary>
    /// The acceptance flag is stored under this key, so changing it leaves earlier acceptances
    /// unread and users are asked again.
    /// </summary>
    private static string ppKeyHasAcceptedPrivacy = "3ced4f3b-82d6-43cf-863d-a3ddac453733064";
    
    public static int HasAccepted()
    {
        // Returns 1 once Accept has been clicked, and 0 before that because 0 is the default for a
        // missing key.
        return PlayerPrefs.GetInt(ppKeyHasAcceptedPrivacy, 0);
    }
    
    public static void Draw()
    {
        string title = "User Agreement";
        string message = "Please accept the Privacy Policy to continue";
        string closeButtonLabel = "Accept";
        string denyButtonLabel = "Quit";
        string privacyPolicyButtonTitle = "Privacy Policy";
        PrivoDorLayout privacyPolicyDialog = new PrivoDorLayout("PrivacyPolicyDialog");
        privacyPolicyDialog.addChildren(new PrivoDorControl[] {
                new PrivoDorLabel(title, "headingText")
                    .setWordWrap(true)
                    .setHeightFromContent(),
                new PrivoDorSpacer(0,10),
                new PrivoDorTexture(PrivoDor.horizontalRuleTexture).setHeight(1),
                new PrivoDorSpacer(0,10)
            });
        
        // With an empty message the message label and the Privacy Policy button are left out,
        // leaving only Accept and Quit.
        if (!string.IsNullOrEmpty(message)) {
            privacyPolicyDialog.addChildren(new PrivoDorControl[]
            {
                new PrivoDorLabel(message, "multilinelabel")
                    .setWordWrap(true)
                    .setHeightFromContent(),
                new PrivoDorSpacer(0,10),
                new PrivoDorTexture(PrivoDor.horizontalRuleTexture).setHeight(1),
                new PrivoDorSpacer(0,10),
                new PrivoDorButton(privacyPolicyButtonTitle)
                    .setWidthFromContent()
                    .setHeightFromContent()
                    .setAlignment(UIControlAlignment.Center)
                    .setOnClick(onBtnPrivacyPolicyClicked) // Send the user to the privacy policy page
            });
        }
        privacyPolicyDialog.addChildren(new PrivoDorControl[] {
            new PrivoDorLayout()
                .addChildren(new PrivoDorControl[]
                {
                    // Buttons
                    new PrivoDorButton(closeButtonLabel)
                        .setWidthFromContent()
                        .setHeightFromContent()
                        .setAlignment(UIControlAlignment.Right)
                        .setOnClick(onAcceptClicked),
                        new PrivoDorButton(denyButtonLabel)
                        .setWidthFromContent()
                        .setHeightFromContent()
                        .setAlignment(UIControlAlignment.Right)
                        .setOnClick(onQuitClicked)
                })
                .setDirection(UILayoutDirection.Horiz)
        });
        DialogManager.SetActiveDialog("PrivacyPolicyDialog", privacyPolicyDialog, 400, PrivoDor.Instance.dialogSkin, true);
    }
    
    static void onBtnPrivacyPolicyClicked()
    {
        Application.OpenURL(privacyPolicyUrl);
    }
    
    static void onQuitClicked()
    {
        Application.Quit();
    }
    
    static void onAcceptClicked()
    {
        DialogManager.HideActiveDialog();
        PlayerPrefs.SetInt(ppKeyHasAcceptedPrivacy, 1);
        // Save writes the flag to storage now instead of at a normal exit, so the acceptance is
        // kept even if the app is killed.
        PlayerPrefs.Save();
    }
}
