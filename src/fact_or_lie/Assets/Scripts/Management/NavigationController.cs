/*
 * Shows and hides a menu panel from the keyboard. A key press in Update opens the panel, makes its
 * buttons interactable and, after a short delay, selects one of them through the EventSystem so
 * arrow keys can move focus. The hide key or the back key reverses this and clears the selection.
 * Start stores the current EventSystem; if there is none it logs a warning, and Update then does
 * nothing for the life of the component. ToggleMenu and IsMenuVisible let other scripts drive and
 * read the same isMenuVisible flag.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;

/// <summary>
/// Контроллер навигации для меню (поддержка клавиатуры)
/// </summary>
public class NavigationController : MonoBehaviour
{
    [Header("References")]
    public GameObject menuPanel;       // Панель меню для навигации
    public Button firstButton;          // Кнопка по умолчанию

    [Header("Settings")]
    public KeyCode showMenuKey = KeyCode.DownArrow;
    public KeyCode hideMenuKey = KeyCode.UpArrow;
    public KeyCode backKey = KeyCode.Escape;

    [Header("Animation")]
    public float focusDelay = 0.1f;

    /// <summary>
    /// Visibility is tracked only here; Start never reads the panel's active state, so a panel that
    /// begins active is still treated as hidden until the show key is pressed.
    /// </summary>
    private bool isMenuVisible = false;
    private EventSystem eventSystem;

    void Start()
    {
        eventSystem = EventSystem.current;
        
        if (eventSystem == null)
        {
            Debug.LogWarning("⚠️ EventSystem не найден! Добавьте его в сцену.");
            return;
        }
        
        // Скрываем меню при старте
        if (!isMenuVisible && menuPanel != null)
        {
            // The panel is left active here; only its buttons are disabled, so an already visible
            // panel cannot be clicked until ShowMenu runs.
            SetButtonsInteractable(false);
        }
    }

    void Update()
    {
        if (eventSystem == null) return;

        // Показ меню
        if (Input.GetKeyDown(showMenuKey) && !isMenuVisible)
        {
            ShowMenu();
        }
        // Скрытие меню
        else if (isMenuVisible && (Input.GetKeyDown(hideMenuKey) || Input.GetKeyDown(backKey)))
        {
            // Because this is an else branch, the frame that opens the menu cannot also close it,
            // even if both keys go down together.
            HideMenu();
        }
    }

    void ShowMenu()
    {
        isMenuVisible = true;
        
        if (menuPanel != null)
        {
            menuPanel.SetActive(true);
        }
        
        SetButtonsInteractable(true);
        // Selection happens in a coroutine after focusDelay seconds, so ShowMenu returns before
        // any button is selected.
        StartCoroutine(FocusFirstButton());
    }

    void HideMenu()
    {
        isMenuVisible = false;
        
        if (menuPanel != null)
        {
            menuPanel.SetActive(false);
        }
        
        SetButtonsInteractable(false);
        
        if (eventSystem != null)
        {
            // Clearing the selection stops the EventSystem from keeping focus on a button that has
            // just been disabled and hidden.
            eventSystem.SetSelectedGameObject(null);
        }
    }

    void SetButtonsInteractable(bool interactable)
    {
        if (menuPanel == null) return;
        
        // Passing true includes inactive children, so buttons under disabled sub-objects are
        // switched as well.
        Button[] buttons = menuPanel.GetComponentsInChildren<Button>(true);
        foreach (Button btn in buttons)
        {
            btn.interactable = interactable;
        }
    }
    
    IEnumerator FocusFirstButton()
    {
        yield return new WaitForSeconds(focusDelay);
        
        if (eventSystem == null) yield break;
        
        if (firstButton != null && firstButton.gameObject.activeInHierarchy)
        {
            eventSystem.SetSelectedGameObject(firstButton.gameObject);
        }
        else if (menuPanel != null)
        {
            // This fallback runs when firstButton is unset or inactive: the first active,
            // interactable button in hierarchy order gets focus, and if none qualifies nothing is
            // selected.
            Button[] buttons = menuPanel.GetComponentsInChildren<Button>(true);
            foreach (Button btn in buttons)
            {
                if (btn.gameObject.activeInHierarchy && btn.interactable)
                {
                    eventSystem.SetSelectedGameObject(btn.gameObject);
                    break;
                }
            }
        }
    }

    // Публичные методы для вызова из других скриптов
    public void ToggleMenu()
    {
        if (isMenuVisible)
            HideMenu();
        else
            ShowMenu();
    }
    
    public bool IsMenuVisible()
    {
        return isMenuVisible;
    }
}
