/*
 * Lets a caller close the running application through Application.Quit.
 */
using UnityEngine;

public class QuitApplicationCtrl : MonoBehaviour
{
    public void Quit()
    {
        Application.Quit();
    }
}
