/*
 * Serializable row classes that Newtonsoft fills from Supabase responses. Field names match the
 * snake_case columns, and columns without a field are ignored.
 */
using System;
using System.Collections.Generic;

// --- Строки таблиц Supabase (поля, которые читают сцены) ---

[Serializable]
public class RoomData
{
    public string game_state;
}

[Serializable]
public class PlayerDataSupabase
{
    public string id;
    public string name;
    public bool is_host;
    public int score;
    public bool is_disconnected;
    /// <summary>
    /// When read through SupabaseClient.Get, this is parsed as UTC.
    /// </summary>
    public DateTime last_active;
}

[Serializable]
public class RoundDataSupabase
{
    public int id;
    public string room_id;
    public int round_number;
    public int sub_round_number;
}

[Serializable]
public class AnswerDataSupabase
{
    public string player_id;
    public string player_name;
    public string answer_text;
}

[Serializable]
public class VoteDataSupabase
{
    public string voter_id;
    public string voter_name;
    public string voted_for_id;
}

[Serializable]
public class RoundStatsData
{
    public int round_number;
    /// <summary>
    /// An array nested in a round_stats row, with one entry per player.
    /// </summary>
    public List<PlayerRoundStats> player_data;
}

// Один игрок в round_stats.player_data
[Serializable]
public class PlayerRoundStats
{
    public string name;
    public string best_lie;
    public int lie_votes;
    public int total_score;
}
