/*
 * Tests SupabaseClient's Get, Insert, Patch, Delete and DeleteWhere coroutines through a
 * GameHarness. The harness seeds rows with Post, runs each coroutine with RunCoroutine, and reads
 * stored rows back with Rows and an optional filter. Callbacks write into locals, and the asserts
 * check them right after RunCoroutine returns, so each call must have finished by then.
 * Assert.Fail is passed as the callback that should not fire, so a call that takes the wrong
 * branch fails the test.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// SupabaseClient against the Supabase stand-in, each call as the scenes make it
public class SupabaseClientTests
{
    [Fact]
    public void GetReadsTypedRowsMatchingTheFilter()
    {
        using var game = new GameHarness();
        // A null is_disconnected must not break typed parsing, and the Z-suffixed last_active is
        // expected to come back as a UTC DateTime.
        game.Post("players", "{\"id\":\"p1\",\"room_id\":\"ROOM\",\"name\":\"Аня\",\"is_host\":true,\"score\":30,\"is_disconnected\":null,\"last_active\":\"2026-12-10T10:00:00Z\"}");
        // This player is in room OTHER, so the room_id=eq.ROOM filter must leave it out for
        // Assert.Single to see only p1.
        game.Join("OTHER", "p2", "Борис");
        game.Post("round_stats", "{\"room_id\":\"ROOM\",\"round_number\":2,\"player_data\":[{\"name\":\"Аня\",\"best_lie\":\"Луна\",\"lie_votes\":3,\"total_score\":30}]}");

        List<PlayerDataSupabase> players = null;
        List<RoundStatsData> stats = null;
        game.RunCoroutine(SupabaseClient.Instance.Get<PlayerDataSupabase>("players", rows => players = rows, Assert.Fail, "room_id=eq.ROOM"));
        game.RunCoroutine(SupabaseClient.Instance.Get<RoundStatsData>("round_stats", rows => stats = rows, Assert.Fail, "room_id=eq.ROOM"));

        PlayerDataSupabase anya = Assert.Single(players);
        Assert.Equal(("p1", "Аня", true, 30), (anya.id, anya.name, anya.is_host, anya.score));
        Assert.Equal(new DateTime(2026, 12, 10, 10, 0, 0, DateTimeKind.Utc), anya.last_active);
        Assert.Equal(2, stats[0].round_number);
        Assert.Equal(("Луна", 3), (stats[0].player_data[0].best_lie, stats[0].player_data[0].lie_votes));
    }

    [Fact]
    public void InsertAnswersWithTheStoredRowAndItsId()
    {
        using var game = new GameHarness();
        // With one row already stored, the inserted row is the second, so both the response text
        // and the table are expected to give it id 2.
        game.Post("rounds", "{\"room_id\":\"ROOM\",\"round_number\":1,\"sub_round_number\":1}");

        string response = null;
        game.RunCoroutine(SupabaseClient.Instance.Insert("rounds", "{\"room_id\":\"ROOM\",\"round_number\":1,\"sub_round_number\":2}", r => response = r, Assert.Fail));

        Assert.Contains("\"id\":2", response);
        Assert.Equal(2, (int)game.Rows("rounds", "sub_round_number=eq.2")[0]["id"]);
    }

    [Fact]
    public void PatchMergesFieldsIntoTheRow()
    {
        using var game = new GameHarness();
        game.Post("rooms", "{\"id\":\"ROOM\",\"game_state\":\"lobby\",\"current_round\":0}");

        bool patched = false;
        // Only game_state is sent, and current_round is expected to keep its 0, so the patch must
        // merge into the row rather than replace it.
        game.RunCoroutine(SupabaseClient.Instance.Patch("rooms", "ROOM", "{ \"game_state\": \"round1_1\" }", _ => patched = true, Assert.Fail));

        Assert.True(patched);
        var room = game.Rows("rooms", "id=eq.ROOM")[0];
        Assert.Equal(("round1_1", 0), ((string)room["game_state"], (int)room["current_round"]));
    }

    [Fact]
    public void DeleteRemovesByIdAndDeleteWhereByFilter()
    {
        using var game = new GameHarness();
        game.Post("rooms", "{\"id\":\"AAAA\"}");
        game.Post("rooms", "{\"id\":\"BBBB\"}");
        game.Post("answers", "{\"round_id\":7,\"player_id\":\"p1\"}");
        game.Post("answers", "{\"round_id\":8,\"player_id\":\"p1\"}");

        int done = 0;
        // Delete matches on id and DeleteWhere on a filter; done reaches 2 only if both success
        // callbacks fired.
        game.RunCoroutine(SupabaseClient.Instance.Delete("rooms", "AAAA", () => done++, Assert.Fail));
        game.RunCoroutine(SupabaseClient.Instance.DeleteWhere("answers", "round_id=eq.7", () => done++, Assert.Fail));

        Assert.Equal(2, done);
        Assert.Equal("BBBB", (string)Assert.Single(game.Rows("rooms"))["id"]);
        Assert.Equal(8, (int)Assert.Single(game.Rows("answers"))["round_id"]);
    }

    [Fact]
    public void ErrorsGoToOnError()
    {
        using (var game = new GameHarness())
        {
            string error = null;
            // A body that is not JSON is expected to be rejected, with status 400 in the error
            // text.
            game.RunCoroutine(SupabaseClient.Instance.Insert("rooms", "не json", _ => Assert.Fail("успех"), e => error = e));
            Assert.Contains("400", error);
        }

        // With no server no request can succeed, so this case only requires a non-null error, not
        // a particular status code.
        using (var offline = new GameHarness(withServer: false))
        {
            string error = null;
            offline.RunCoroutine(SupabaseClient.Instance.Get<RoomData>("rooms", _ => Assert.Fail("успех"), e => error = e, "id=eq.ROOM"));
            Assert.NotNull(error);
        }
    }
}
