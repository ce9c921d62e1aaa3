/*
 * Loads the GameRound scene as soon as this component starts.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneTest : MonoBehaviour
{
    void Start()
    {
        SceneManager.LoadScene("GameRound");
    }
}
