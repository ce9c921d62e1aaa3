/*
 * Plays one randomly chosen voice clip from a given array as a coroutine and avoids repeating
 * clips. One history of played clips covers every array passed in, so phrases stay fresh across
 * different banks until ResetUsedClips clears it. The last clip and the last index also guard
 * against an immediate repeat. Callers yield on PlayRandom to wait for the optional delay plus the
 * full clip length.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class VoicePlayer : MonoBehaviour
{
    private AudioSource audioSource;
    /// <summary>
    /// Slot in whichever filtered array the previous call used, so the check below compares
    /// positions, not clips.
    /// </summary>
    private int lastIndex = -1;
    
    // ✅ История ВСЕХ использованных фраз
    private List<AudioClip> usedClips = new List<AudioClip>();
    private AudioClip lastClip;

    void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
            audioSource = gameObject.AddComponent<AudioSource>();
        
        // ✅ ОТКЛЮЧАЕМ локальное автовоспроизведение
        audioSource.playOnAwake = false;
    }
    
    // ✅ Сброс истории (вызывать при старте раунда)
    public void ResetUsedClips()
    {
        usedClips.Clear();
        lastClip = null;
        lastIndex = -1;
    }

    public IEnumerator PlayRandom(AudioClip[] clips, float delay = 0f)
    {
        if (clips == null || clips.Length == 0)
        {
            Debug.LogWarning("⚠️ VoicePlayer: clips array is null or empty");
            yield break;
        }

        // ✅ Фильтруем уже использованные фразы
        AudioClip[] availableClips = clips;
        if (usedClips.Count > 0 && clips.Length > 1)
        {
            // Example: with clips A, B, C where A and B are already used, only C is left; once C
            // is used too, the filter comes back empty and the history is cleared.
            availableClips = System.Array.FindAll(clips, clip => !usedClips.Contains(clip));
            
            // ✅ Если все фразы использованы — очищаем историю и используем все снова
            if (availableClips.Length == 0)
            {

                usedClips.Clear();
                availableClips = clips;
            }
        }
        
        // ✅ Исключаем последнюю воспроизведённую фразу
        if (lastClip != null && availableClips.Length > 1)
        {
            // After a history reset this drops the clip just played, so with A, B, C and last clip
            // C the choice is between A and B.
            AudioClip[] filtered = System.Array.FindAll(availableClips, clip => clip != lastClip);
            if (filtered.Length > 0)
                availableClips = filtered;
        }

        // ✅ Выбираем случайную фразу
        int index = UnityEngine.Random.Range(0, availableClips.Length);
        
        // ✅ Если индекс совпал с прошлым — берём следующий
        if (availableClips.Length > 1 && index == lastIndex)
        {
            index = (index + 1) % availableClips.Length;
        }
        
        AudioClip selected = availableClips[index];
        
        // Returns before the history is updated, so a null entry leaves lastClip, lastIndex and
        // usedClips unchanged.
        if (selected == null)
        {
            Debug.LogWarning("⚠️ VoicePlayer: selected clip is null");
            yield break;
        }

        lastIndex = index;
        lastClip = selected;
        
        // ✅ Добавляем в историю использованных
        usedClips.Add(selected);

        if (delay > 0f)
            yield return new WaitForSeconds(delay);

        audioSource.PlayOneShot(selected);
        // PlayOneShot lets clips overlap; this wait makes the coroutine last as long as the clip.
        yield return new WaitForSeconds(selected.length);
    }
}
