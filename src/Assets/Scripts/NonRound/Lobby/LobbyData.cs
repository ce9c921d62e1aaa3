using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

// --- Статический класс для хранения данных лобби ---
public static class LobbyData
{
    // Код комнаты для передачи между сценами
    public static string RoomCode { get; set; } = "";

    // Текущий раунд
    public static int CurrentRound { get; set; } = 1;
}
