/*
 * A fade kept across scenes. FadeToScene records the target and, unless a fade is already running,
 * starts one coroutine. That coroutine fades fadeGroup in, loads the scene, waits a frame and
 * fades out, repeating while new targets arrive. Only the first instance survives Awake.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Затемнение при смене сцен (живёт между сценами)
/// </summary>
public class FadeTransition : MonoBehaviour
{
    public static FadeTransition Instance { get; private set; }

    [Header("UI Elements")]
    public CanvasGroup fadeGroup;

    [Header("Settings")]
    public float fadeDuration = 0.5f;

    private bool isFading = false;
    private string nextScene;

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        if (fadeGroup != null)
        {
            fadeGroup.alpha = 0f;
            fadeGroup.blocksRaycasts = false;
        }
    }

    public void FadeToScene(string sceneName)
    {
        // Запрос во время перехода не теряется: на экране остаётся последняя запрошенная сцена
        nextScene = sceneName;
        if (isFading) return;
        StartCoroutine(FadeAndLoad());
    }

    IEnumerator FadeAndLoad()
    {
        isFading = true;
        while (nextScene != null)
        {
            yield return Fade(0f, 1f);

            string sceneName = nextScene;
            nextScene = null;
            SceneManager.LoadScene(sceneName);
            // Waiting one frame lets the deferred scene load finish before the fade out begins.
            yield return null;

            yield return Fade(1f, 0f);
        }
        isFading = false;
    }

    IEnumerator Fade(float from, float to)
    {
        if (fadeGroup == null) yield break;

        fadeGroup.blocksRaycasts = true;
        float elapsed = 0f;

        while (elapsed < fadeDuration)
        {
            fadeGroup.alpha = Mathf.Lerp(from, to, elapsed / fadeDuration);
            // Elapsed grows after alpha is set. With 0.5 s and 0.1 s frames, alpha goes 0, 0.2,
            // 0.4, 0.6, 0.8, and then becomes exactly 1 after the loop.
            elapsed += Time.deltaTime;
            yield return null;
        }

        fadeGroup.alpha = to;
        // After fading in, raycasts stay blocked until the fade out ends.
        fadeGroup.blocksRaycasts = to > 0f;
    }
}
