/*
 * Runs a slide-out reset tab that sits mostly below its layout position. A click, or Enter/Space
 * while the tab is selected, first slides it up; the next click deletes the current room and
 * reloads the Lobby scene. Start caches sizes and positions and builds a masked shine overlay.
 * Update polls the mouse and keys and routes them to OnButtonClick or Toggle. Toggle and Animate
 * share isAnimating, so only one slide runs at a time. Animate starts the looping shine after
 * showing and stops it when hiding. ExecuteReset reaches RestartLobby either directly or through
 * DeleteRoomAndRestart.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using System.Collections;

public class ResetButtonController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Settings")]
    public KeyCode toggleKey = KeyCode.DownArrow;
    public float animationDuration = 0.5f;
    /// <summary>
    /// Height of the strip left in view while hidden; Start subtracts it from buttonHeight to get
    /// the hidden offset.
    /// </summary>
    public float tabHeight = 15f;
    
    [Header("Visual")]
    public bool startVisible = false;
    
    [Header("Shine Effect Settings")]
    public float shineSpeed = 2f;
    public float shineDelay = 1f;
    /// <summary>
    /// Peak alpha reached in the middle of a sweep; only the RGB of shineColor is used, and its
    /// alpha is replaced every frame.
    /// </summary>
    public float shineAlpha = 0.5f;
    public Color shineColor = new Color(1f, 1f, 1f, 0.5f);

    private RectTransform rectTransform;
    private CanvasGroup canvasGroup;
    private Vector2 hiddenPosition;
    private Vector2 visiblePosition;
    /// <summary>
    /// isVisible flips at the start of Toggle, before the slide finishes, while isAnimating stays
    /// true only as long as Animate runs.
    /// </summary>
    private bool isVisible;
    private bool isAnimating;
    private float buttonHeight;
    private float buttonWidth;
    
    private Image shineImage;
    /// <summary>
    /// Keeps StartShineEffect from launching a second sweep coroutine and doubles as the stop
    /// signal the sweep loops read each frame.
    /// </summary>
    private bool isShineActive = false;
    private Coroutine shineCoroutine;
    
    private Button buttonComponent;
    private Image buttonImage;
    private Vector3 originalScale;
    private bool isHovered = false;
    private RectMask2D mask;
    /// <summary>
    /// Read with isVisible in OnButtonClick to decide whether a click reveals the tab or runs the
    /// reset.
    /// </summary>
    private bool hasBeenShown = false;
    /// <summary>
    /// Starts at -1 so the very first click can never match Time.frameCount.
    /// </summary>
    private int lastClickFrame = -1;

    void Start()
    {
        rectTransform = GetComponent<RectTransform>();
        if (rectTransform == null) rectTransform = gameObject.AddComponent<RectTransform>();
        
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>();
        
        // Captured once; hover (×1.05) and press (×0.9) scales are both relative to it.
        originalScale = rectTransform.localScale;
        buttonImage = GetComponent<Image>();
        if (buttonImage == null)
        {
            buttonImage = gameObject.AddComponent<Image>();
            buttonImage.color = new Color(0.165f, 0.255f, 0.40f, 1f);
        }
        
        buttonHeight = rectTransform.rect.height;
        // Fallback sizes are used when the rect reports zero or negative size; they feed
        // hiddenPosition and the shine sweep distance.
        if (buttonHeight <= 0) buttonHeight = 70f;
        
        buttonWidth = rectTransform.rect.width;
        if (buttonWidth <= 0) buttonWidth = 280f;
        
        // The position the object has in the layout counts as the shown position.
        visiblePosition = rectTransform.anchoredPosition;
        // Lowered by buttonHeight − tabHeight, e.g. with the fallback height 70 and tabHeight 15
        // the tab moves down 55 units.
        hiddenPosition = new Vector2(visiblePosition.x, visiblePosition.y - buttonHeight + tabHeight);
        
        buttonComponent = GetComponent<Button>();
        if (buttonComponent == null)
        {
            buttonComponent = gameObject.AddComponent<Button>();
        }
        
        // Automatic navigation lets keyboard or controller selection reach the button; Update's
        // Enter/Space check only fires when it is the selected object.
        var nav = new Navigation();
        nav.mode = Navigation.Mode.Automatic;
        buttonComponent.navigation = nav;
        
        // Runtime listeners are cleared first so OnButtonClick is registered once; listeners set
        // in the Inspector are persistent and RemoveAllListeners does not remove them.
        buttonComponent.onClick.RemoveAllListeners();
        buttonComponent.onClick.AddListener(OnButtonClick);
        
        buttonComponent.interactable = true;
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;
        
        // With a colour-tint transition these tints multiply the Image colour, so a white normal
        // colour leaves the base colour as it is.
        ColorBlock colors = buttonComponent.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(0.8f, 0.9f, 1f, 1f);
        colors.pressedColor = new Color(0.5f, 0.7f, 1f, 1f);
        colors.selectedColor = new Color(0.7f, 0.85f, 1f, 1f);
        buttonComponent.colors = colors;
        
        // A hidden tab rests at 0.3 alpha, the same value Animate and OnPointerExit return to.
        if (!startVisible)
        {
            rectTransform.anchoredPosition = hiddenPosition;
            canvasGroup.alpha = 0.3f;
            isVisible = false;
            hasBeenShown = false;
        }
        else
        {
            rectTransform.anchoredPosition = visiblePosition;
            canvasGroup.alpha = 1f;
            isVisible = true;
            hasBeenShown = true;
        }
        
        // Created after the sizes are known, because the shine's start offset and sweep use
        // buttonWidth.
        CreateShineEffect();
        
        // Pointer enter/exit callbacks, the raycast in Update and selection all need an
        // EventSystem, so one is created if the scene has none.
        if (EventSystem.current == null)
        {
            GameObject eventSystem = new GameObject("EventSystem");
            eventSystem.AddComponent<EventSystem>();
            eventSystem.AddComponent<StandaloneInputModule>();
        }
    }

    void Update()
    {
        // Mouse release is checked by raycasting at the cursor, and every hit in the list is
        // compared, not only the first.
        if (Input.GetMouseButtonUp(0))
        {
            if (EventSystem.current != null)
            {
                PointerEventData pointerData = new PointerEventData(EventSystem.current);
                pointerData.position = Input.mousePosition;
                
                var raycastResults = new System.Collections.Generic.List<RaycastResult>();
                EventSystem.current.RaycastAll(pointerData, raycastResults);
                
                foreach (var result in raycastResults)
                {
                    if (result.gameObject == this.gameObject)
                    {
                        OnButtonClick();
                        // Returning ends the frame's handling so the same frame's keys cannot also
                        // toggle the tab.
                        return;
                    }
                }
            }
        }
        
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
        {
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == this.gameObject)
            {
                OnButtonClick();
                return;
            }
        }
        
        // The toggle key only reveals and Up/Escape only hide; during a slide no key changes the
        // state.
        if (!isAnimating)
        {
           
            if (Input.GetKeyDown(toggleKey) && !isVisible)
            {
                Toggle();
                return;
            }
            
            if (isVisible)
            {
    
                
                if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.Escape))
                {
                    Toggle();
                }
            }
        }
    }

  
    
    
    private void OnButtonClick()
    {
        // Одно нажатие (клик мыши — по отпусканию, как у кнопки) ловят и onClick кнопки, и проверка ввода в Update: в одном кадре выполняем его один раз
        if (lastClickFrame == Time.frameCount) return;
        lastClickFrame = Time.frameCount;
        
        // With startVisible false the first click reveals and the second resets; with startVisible
        // true the first click already resets.
        if (!hasBeenShown || !isVisible)
        {
            ShowButton();
        }
        else
        {
            ExecuteReset();
        }
    }

    private void ShowButton()
    {
        // Also reached when the toggle key has already revealed the tab: no slide runs, the click
        // only marks it shown and selects it, so the next click resets.
        if (!isVisible)
        {
            Toggle();
        }
        hasBeenShown = true;
        
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(this.gameObject);
        }
    }

    /// <summary>
    /// The press bounce and the hide slide start as coroutines on this object, then the room code
    /// decides between deleting the room first or reloading at once.
    /// </summary>
    private void ExecuteReset()
    {
        StartCoroutine(PressAnimation());
        
        if (isVisible)
        {
            StartCoroutine(Animate(false));
        }
        
        // A null or empty room code skips the delete and reloads straight away.
        string roomCode = LobbyData.RoomCode;
        
        if (!string.IsNullOrEmpty(roomCode))
        {
            SupabaseClient supabase = SupabaseClient.Instance;
            
            if (supabase != null)
            {
                StartCoroutine(DeleteRoomAndRestart(supabase, roomCode));
            }
            else
            {
                Debug.LogWarning("⚠️ SupabaseClient не найден, просто перезагружаем лобби");
                RestartLobby();
            }
        }
        else
        {
            Debug.LogWarning("⚠️ Нет кода комнаты, просто перезагружаем лобби");
            RestartLobby();
        }
    }

    /// <summary>
    /// Hover enlarges the tab by 5% and gives it full alpha even while hidden; exit restores the
    /// scale and the alpha for the current state.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        isHovered = true;
        rectTransform.localScale = originalScale * 1.05f;
        canvasGroup.alpha = 1f;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isHovered = false;
        rectTransform.localScale = originalScale;
        canvasGroup.alpha = isVisible ? 1f : 0.3f;
    }

    /// <summary>
    /// A RectMask2D child stretched over the button clips a button-sized shine image, which starts
    /// one width to the left and is therefore fully out of view.
    /// </summary>
    private void CreateShineEffect()
    {
        GameObject maskObj = new GameObject("ShineMask", typeof(RectTransform));
        maskObj.transform.SetParent(transform, false);
        
        mask = maskObj.AddComponent<RectMask2D>();
        
        RectTransform maskRect = maskObj.GetComponent<RectTransform>();
        maskRect.anchorMin = new Vector2(0f, 0f);
        maskRect.anchorMax = new Vector2(1f, 1f);
        maskRect.offsetMin = Vector2.zero;
        maskRect.offsetMax = Vector2.zero;
        maskRect.pivot = new Vector2(0.5f, 0.5f);
        maskRect.anchoredPosition = Vector2.zero;
        
        GameObject shineObj = new GameObject("Shine", typeof(RectTransform));
        shineObj.transform.SetParent(maskObj.transform, false);
        
        shineImage = shineObj.AddComponent<Image>();
        // Off so the overlay does not take pointer events meant for the button.
        shineImage.raycastTarget = false;
        // Alpha stays 0 until a sweep sets it.
        shineImage.color = new Color(shineColor.r, shineColor.g, shineColor.b, 0f);
        
        shineImage.sprite = CreateShineSprite();
        
        RectTransform shineRect = shineObj.GetComponent<RectTransform>();
        shineRect.anchorMin = new Vector2(0f, 0f);
        shineRect.anchorMax = new Vector2(1f, 1f);
        shineRect.pivot = new Vector2(0.5f, 0.5f);
        shineRect.offsetMin = Vector2.zero;
        shineRect.offsetMax = Vector2.zero;
        shineRect.anchoredPosition = new Vector2(-buttonWidth, 0f);
    }

    /// <summary>
    /// Builds a 128×64 texture whose rows are identical and whose alpha per column is
    /// sin(x/128·π)^1.5: 0 at x=0, about 0.59 at x=32 and 1 at x=64.
    /// </summary>
    private Sprite CreateShineSprite()
    {
        int width = 128;
        int height = 64;
        Texture2D texture = new Texture2D(width, height);
        
        Color[] pixels = new Color[width * height];
        
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float xNormalized = (float)x / width;
                float shineGradient = Mathf.Sin(xNormalized * Mathf.PI);
                shineGradient = Mathf.Pow(shineGradient, 1.5f);
                
                Color pixel = new Color(1f, 1f, 1f, Mathf.Clamp01(shineGradient));
                pixels[y * width + x] = pixel;
            }
        }
        
        texture.SetPixels(pixels);
        texture.Apply();
        
        return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// A sweep already running is left alone; otherwise any old coroutine is stopped before a new
    /// one starts.
    /// </summary>
    private void StartShineEffect()
    {
        if (shineImage == null || isShineActive) return;
        
        isShineActive = true;
        
        if (shineCoroutine != null)
        {
            StopCoroutine(shineCoroutine);
        }
        
        shineCoroutine = StartCoroutine(ShineEffectCoroutine());
    }

    /// <summary>
    /// Called when hiding begins and on destroy; it clears the flag, stops the coroutine and makes
    /// the overlay transparent.
    /// </summary>
    private void StopShineEffect()
    {
        isShineActive = false;
        
        if (shineCoroutine != null)
        {
            StopCoroutine(shineCoroutine);
            shineCoroutine = null;
        }
        
        if (shineImage != null)
        {
            shineImage.color = new Color(shineColor.r, shineColor.g, shineColor.b, 0f);
        }
    }

    private IEnumerator ShineEffectCoroutine()
    {
       
        // The delay is waited once; after it sweeps repeat until the tab is hidden or the shine is
        // stopped.
        yield return new WaitForSeconds(shineDelay);
        
        if (shineImage == null) yield break;
        
        RectTransform shineRect = shineImage.GetComponent<RectTransform>();
        
        // The shine rect is as wide as the button, so moving it from −width to +width starts and
        // ends each pass fully outside the mask.
        float startX = -buttonWidth;
        float endX = buttonWidth;
        
        while (isVisible && isShineActive && shineImage != null)
        {
            float time = 0f;
            float duration = 3f / shineSpeed;
            
            float fadeInDuration = 0.15f;
            float fadeOutStart = 0.75f;
            
            while (time < duration && isVisible && isShineActive)
            {
                float t = time / duration;
                
                // Quadratic ease-in-out: t=0.25 gives 0.125 and t=0.75 gives 1 − 0.5²/2 = 0.875.
                float easedT = t < 0.5f ? 
                    2f * t * t : 
                    1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f;
                
                float currentX = Mathf.Lerp(startX, endX, easedT);
                shineRect.anchoredPosition = new Vector2(currentX, 0f);
                
                // Triangle envelope from 0.2·shineAlpha at the ends to shineAlpha at t=0.5; at
                // t=0.1 the factor is 0.2 + 0.8·0.2 = 0.36, i.e. 0.18 with shineAlpha 0.5.
                float alpha = shineAlpha * (0.2f + 0.8f * (1f - Mathf.Abs((t - 0.5f) * 2f)));
                
                // Smoothstep fade over the first 15%: at t=0.1, fadeInT≈0.667 gives ≈0.741, so the
                // 0.18 above becomes ≈0.133.
                if (t < fadeInDuration)
                {
                   
                    float fadeInT = t / fadeInDuration;
                    float smoothFadeIn = fadeInT * fadeInT * (3f - 2f * fadeInT);
                    alpha *= smoothFadeIn;
                }
                
                // Smoothstep fade to 0 over the last 25%: at t=0.875 the factor is 0.5, and the
                // envelope 0.4·shineAlpha becomes 0.2·shineAlpha.
                if (t > fadeOutStart)
                {
                   
                    float fadeOutT = (t - fadeOutStart) / (1f - fadeOutStart);
                    float smoothFadeOut = 1f - (fadeOutT * fadeOutT * (3f - 2f * fadeOutT));
                    alpha *= smoothFadeOut;
                }
                
                shineImage.color = new Color(shineColor.r, shineColor.g, shineColor.b, Mathf.Clamp01(alpha));
                
                time += Time.deltaTime;
                yield return null;
            }
            
            yield return new WaitForSeconds(0.3f / shineSpeed);
        }
        
        // On leaving the loop the overlay is hidden and the flag cleared, so a later
        // StartShineEffect can run again.
        if (shineImage != null)
        {
            shineImage.color = new Color(shineColor.r, shineColor.g, shineColor.b, 0f);
        }
        isShineActive = false;
    }

    /// <summary>
    /// Ignored mid-slide; isVisible flips before the slide so Update and clicks see the new state
    /// at once.
    /// </summary>
    public void Toggle()
    {
        if (isAnimating) return;
        
        isVisible = !isVisible;
        StartCoroutine(Animate(isVisible));
    }

    /// <summary>
    /// Cubic ease-out slide between the current position and the target; at t=0.5 the tab has
    /// covered 1 − 0.5³ = 0.875 of the distance.
    /// </summary>
    IEnumerator Animate(bool show)
    {
        isAnimating = true;
        float elapsed = 0f;
        Vector2 startPos = rectTransform.anchoredPosition;
        Vector2 targetPos = show ? visiblePosition : hiddenPosition;

        if (!show)
        {
            // The shine is stopped as soon as hiding begins, so no sweep runs over the moving tab.
            StopShineEffect();
        }
        
        while (elapsed < animationDuration)
        {
            float t = elapsed / animationDuration;
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            rectTransform.anchoredPosition = Vector2.Lerp(startPos, targetPos, eased);
            
            // When hiding, alpha is left alone for the first half, then goes from 1 to 0.3; at
            // t=0.75 it is 0.65. When showing, it rises linearly from 0.3 to 1.
            if (!show && t > 0.5f)
            {
                float fadeT = (t - 0.5f) / 0.5f;
                canvasGroup.alpha = Mathf.Lerp(1f, 0.3f, fadeT);
            }
            else if (show)
            {
                canvasGroup.alpha = Mathf.Lerp(0.3f, 1f, t);
            }
            
            elapsed += Time.deltaTime;
            yield return null;
        }
        
        // Snaps to the exact target, because the last frame usually stops short of t=1; an
        // animationDuration of 0 or less skips the loop and snaps at once.
        rectTransform.anchoredPosition = targetPos;
        canvasGroup.alpha = show ? 1f : 0.3f;
        
        if (show)
        {
            // Once fully shown the shine loop starts and the button is selected, so Enter/Space
            // can trigger it.
            StartShineEffect();
            
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(this.gameObject);
            }
        }
        
        // Cleared last so Toggle stays blocked until the slide and its final state are complete.
        isAnimating = false;
    }

    IEnumerator PressAnimation()
    {
        // Shrinks to 90% for 0.1 s, then returns to the hover size if the pointer is still over
        // the button, otherwise to the original scale.
        rectTransform.localScale = originalScale * 0.9f;
        yield return new WaitForSeconds(0.1f);
        rectTransform.localScale = isHovered ? originalScale * 1.05f : originalScale;
    }

    IEnumerator DeleteRoomAndRestart(SupabaseClient supabase, string roomCode)
    {
        // Both the success and the error callback set completed, so a failed delete is only logged
        // and the reload still happens.
        bool completed = false;
        StartCoroutine(supabase.Delete("rooms", roomCode, 
            () => {
                completed = true;
            },
            (error) => {
                Debug.LogError($"❌ Ошибка удаления комнаты: {error}");
                completed = true;
            }
        ));
        
        // Waits for the callback or for 5 s of frame time, whichever comes first.
        float timeout = 5f;
        while (!completed && timeout > 0)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }
        
        RestartLobby();
    }

    private void RestartLobby()
    {
        // Clears the room and restarts the round counter at 1 before leaving.
        LobbyData.RoomCode = null;
        LobbyData.CurrentRound = 1;
        
        
        try
        {
            // Any exception from the reset is swallowed, so the scene change still happens.
            QuestionManager.Reset();
        }
        catch { }
        
        // Goes through the fade when a FadeTransition instance exists, otherwise loads Lobby
        // directly.
        if (FadeTransition.Instance != null)
        {
            FadeTransition.Instance.FadeToScene("Lobby");
        }
        else
        {
            SceneManager.LoadScene("Lobby");
        }
    }
    private void OnDestroy()
    {
        StopShineEffect();
    }
}
