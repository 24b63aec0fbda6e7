/*
 * Opens the configured m_Url through Application.OpenURL when GoToUrl runs.
 */
using UnityEngine;

public class GoToUrlCtrl : MonoBehaviour
{
    public string m_Url;

    public void GoToUrl()
    {
        Application.OpenURL(m_Url);
    }
}
