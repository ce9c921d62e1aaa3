using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Пульсация логотипа в главном меню
/// Создаёт эффект спокойного "дыхания" когда меню активно
/// </summary>
public class PulsLogo : MonoBehaviour
{
    [Header("Основные настройки")]
    public Image logoImage;          // Картинка логотипа (если есть)
    public TMP_Text logoText;         // Текст логотипа
    public float pulseSpeed = 2f;     // Скорость пульсации (циклов в секунду)
    public float minScale = 0.95f;    // Минимальный масштаб
    public float maxScale = 1.05f;    // Максимальный масштаб
    
    [Header("Эффект свечения")]
    public bool enableGlow = true;
    public Color glowColor = new Color(1f, 0.85f, 0.4f); // Золотистый
    public float glowIntensity = 0.5f;
    
    private RectTransform rectTransform;
    private float timeOffset;
    private Material originalMaterial;
    private Material glowMaterial;

    void Start()
    {
        // Update scales this RectTransform every frame, so the object must have one.
        rectTransform = GetComponent<RectTransform>();
        timeOffset = Random.Range(0f, Mathf.PI * 2f); // Сдвиг для разнообразия
        
        // Сохраняем оригинальный материал
        if (logoText != null && enableGlow)
        {
            originalMaterial = logoText.fontMaterial;
            // Создаём экземпляр материала для изменения свечения
            glowMaterial = new Material(originalMaterial);
            // A copy is assigned so glow changes do not alter the shared font material of other
            // texts.
            logoText.fontMaterial = glowMaterial;
        }
    }

    void Update()
    {
        // Пульсация через масштаб
        float scale = minScale + (Mathf.Sin(Time.time * pulseSpeed + timeOffset) + 1f) / 2f * (maxScale - minScale);
        // (sin + 1) / 2 runs 0..1, so scale stays within [minScale, maxScale]; with the defaults,
        // sin = 0 gives 1.0. Sin takes radians, so pulseSpeed 2 gives one cycle every 2π/2 ≈ 3.14
        // s.
        rectTransform.localScale = Vector3.one * scale;
        
        // Эффект свечения (только для текста)
        if (enableGlow && logoText != null && glowMaterial != null)
        {
            // Glow runs 1.5 times faster and ignores timeOffset, ranging from 0.5 to 0.5 +
            // glowIntensity, which is 1.0 by default.
            float glowPower = 0.5f + (Mathf.Sin(Time.time * pulseSpeed * 1.5f) + 1f) / 2f * glowIntensity;
            glowMaterial.SetFloat("_GlowPower", glowPower);
            glowMaterial.SetColor("_GlowColor", glowColor);
        }
    }
    
    // Восстановление материала при уничтожении, созданный материал удаляем
    void OnDestroy()
    {
        if (logoText != null && originalMaterial != null)
        {
            logoText.fontMaterial = originalMaterial;
        }
        if (glowMaterial != null)
        {
            Destroy(glowMaterial);
        }
    }
}
