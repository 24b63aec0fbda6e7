/*
 * Stores privacy-policy acceptance in PlayerPrefs under a fixed key. On Awake and after
 * AcceptPrivacyPolicy, a stored value above zero hides the privacy window and sends
 * HasAcceptedPrivacy to the linked component.
 */
using UnityEngine;

public class CheckPrivacyAcceptedCtrl : MonoBehaviour
{
    public GameObject m_PrivacyWindow;
    public MonoBehaviour m_SurinGUi;
    string m_ppKeyHasAcceptedPrivacy = "3ced4f3b-82d6-43cf-863d-a3ddac453733";

    private void Awake()
    {
        checkIfAccepted();
    }


    void checkIfAccepted()
    {
        if( PlayerPrefs.GetInt(m_ppKeyHasAcceptedPrivacy, 0) > 0 )
        {
            if (m_PrivacyWindow)
                m_PrivacyWindow.SetActive(false);

            if (m_SurinGUi)
                m_SurinGUi.SendMessage("HasAcceptedPrivacy", true);
        }
    }

    public void AcceptPrivacyPolicy()
    {
        // Save writes the flag to disk right away, so acceptance persists even if the app then
        // stops abruptly.
        PlayerPrefs.SetInt(m_ppKeyHasAcceptedPrivacy, 1);
        PlayerPrefs.Save();

        checkIfAccepted();
    }
}
