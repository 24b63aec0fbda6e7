/*
 * Loads a scene either by the configured name, which is skipped when null or empty, or by build
 * index.
 */
using UnityEngine;

public class LoadSceneCtrl : MonoBehaviour
{
    public string m_SceneName;
    public int m_SceneIdx;

    public void LoadSceneWithName()
    {
        if (string.IsNullOrEmpty(m_SceneName))
        {
            return;
        }

        Application.LoadLevel(m_SceneName);
    }

    public void LoadSceneWithIdx()
    {
        Application.LoadLevel(m_SceneIdx);
    }
}
