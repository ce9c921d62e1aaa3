/*
 * Drifts a soft glowing spot around its parent canvas. Start builds a radial falloff texture in
 * code and sizes the image. The spot then moves toward random targets that stay within the canvas
 * edges. A new target is picked every changeDirectionTime seconds or on arrival, and the spot's
 * alpha pulses gently each frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class SoftLightSpot : MonoBehaviour
{
    [Header("Settings")]
    public float moveSpeed = 150f;
    public float spotSize = 400f;
    public float spotIntensity = 0.8f;
    public Color spotColor = new Color(1f, 0.95f, 0.8f);
    
    [Header("Movement")]
    public float changeDirectionTime = 3f;
    public float edgeOffset = 50f;
    
    private RectTransform rectTransform;
    private Image spotImage;
    private Vector2 currentDirection;
    private Vector2 targetPosition;
    private RectTransform canvasRect;
    private Sprite spotSprite;
    
    void Start()
    {
        rectTransform = GetComponent<RectTransform>();
        spotImage = GetComponent<Image>();
        
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            canvasRect = canvas.GetComponent<RectTransform>();
        }
        
        CreateSoftSpotTexture();
        
        // Sets the starting alpha only; Update rewrites the alpha on every frame with the pulse.
        spotColor.a = spotIntensity;
        spotImage.color = spotColor;
        
        rectTransform.sizeDelta = new Vector2(spotSize, spotSize);
        
        SetRandomDirection();
        // Retargets on a fixed schedule as well as on arrival in Update, whichever comes first.
        InvokeRepeating(nameof(SetRandomDirection), changeDirectionTime, changeDirectionTime);
    }
    
    void CreateSoftSpotTexture()
    {
        int width = 512;
        int height = 512;
        
        Texture2D texture = new Texture2D(width, height);
        Color[] pixels = new Color[width * height];
        
        Vector2 center = new Vector2(width / 2f, height / 2f);
        float maxRadius = width / 2f;
        
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Vector2 pixelPos = new Vector2(x, y);
                float distance = Vector2.Distance(pixelPos, center);
                
                // Alpha falls from 1 at the center to 0 at the edge and stays 0 in the corners; at
                // half radius it is 0.5^1.5, about 0.35, with brightness 0.75.
                float alpha = Mathf.Clamp01(1f - (distance / maxRadius));
                alpha = Mathf.Pow(alpha, 1.5f);
                
                float brightness = 1f - (distance / maxRadius) * 0.5f;
                pixels[y * width + x] = new Color(brightness, brightness, brightness, alpha);
            }
        }
        
        texture.SetPixels(pixels);
        texture.Apply();
        
        spotSprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
        spotImage.sprite = spotSprite;
        spotImage.maskable = false;
    }
    
    void SetRandomDirection()
    {
        float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
        currentDirection = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        
        if (canvasRect != null)
        {
            // Keeps the whole spot inside the margin, e.g. a 1920x1080 canvas with a 50 offset and
            // 400 size gives x within ±710 and y within ±290.
            float boundsX = canvasRect.rect.width / 2 - edgeOffset - spotSize / 2;
            float boundsY = canvasRect.rect.height / 2 - edgeOffset - spotSize / 2;
            targetPosition = new Vector2(
                Random.Range(-boundsX, boundsX),
                Random.Range(-boundsY, boundsY)
            );
        }
    }
    
    void Update()
    {
        if (rectTransform == null) return;
        
        Vector2 currentPos = rectTransform.anchoredPosition;
        Vector2 newPos = Vector2.MoveTowards(currentPos, targetPosition, moveSpeed * Time.deltaTime);
        
        // Picks a new target once within 10 units, so the spot keeps drifting rather than
        // stopping.
        if (Vector2.Distance(newPos, targetPosition) < 10f)
        {
            SetRandomDirection();
        }
        
        rectTransform.anchoredPosition = newPos;
        
        // The multiplier swings between 0.85 and 0.95, so the default 0.8 intensity gives an alpha
        // from 0.68 to 0.76.
        float pulse = 0.9f + Mathf.Sin(Time.time * 2f) * 0.05f;
        spotImage.color = new Color(spotColor.r, spotColor.g, spotColor.b, spotIntensity * pulse);
    }
    
    // Текстура и спрайт созданы в Start — уничтожаем их вместе с пятном
    void OnDestroy()
    {
        if (spotSprite != null)
        {
            Destroy(spotSprite.texture);
            Destroy(spotSprite);
        }
    }
}
