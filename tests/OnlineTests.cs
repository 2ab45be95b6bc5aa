/*
 * Some tests run the whole host through Play with an account and, for two-player games, an
 * opponent name, then check the "room:", "scene:" and "leaderboard:" output lines and the saved
 * prefs. Others stay in this process: Manager sets the same environment variables that Play gives
 * the child process, boots an empty "Main" scene and attaches a GameManager, which a test then
 * drives directly. Messages are words joined by ':', with a name first and then numbers. The
 * resend test routes console output into a StringWriter, reads what each frame printed and
 * restores the console afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GooglePlayGames;
using GooglePlayGames.BasicApi.Multiplayer;
using UnityEngine;
using Xunit;

/// <summary>Sign-in, two-player matches, pause and resume, the banner: jobs 18 to 22.</summary>
public class OnlineTests
{
    [Fact]
    public void TwoPlayerGameStartsAfterTheHandshake()
    {
        // ToWaiting brings the signed-in player to the waiting screen; with "bob" as the opponent
        // the room can connect.
        var play = new Play(Play.ToWaiting + "; frames 60; show Screen; frames 300; show TextPlayerName", "alice", "bob");

        // Concat requires the multiplayer screen at the origin and no title screen line.
        Assert.Equal(new[] { "show: MultiplayerScreen (0.00, 0.00, 0.00)" }, play.Shown("MultiplayerScreen").Concat(play.Shown("TitleScreen")));
        // Confirmed at once by the mirror, the start command goes out a single time.
        Assert.Equal(new[] { "room: connected with bob", "room: send GAME_START_CMD", "room: send GAME_START_CNF" }, play.Lines("room:"));
        // Main is loaded at the boot, then Battle once the handshake is done.
        Assert.Equal(new[] { "scene: Main", "scene: Battle" }, play.Lines("scene:"));
        Assert.EndsWith("\"bob\"", play.Shown("TextPlayerName").Single());
    }

    [Fact]
    public void CancelLeavesTheQuickGameAndSlidesBackToTheTitle()
    {
        // The 300 frames after the cancel leave time to confirm that no battle loads later.
        var play = new Play(Play.ToWaiting + "; frames 60; click OnClickCancel; frames 60; show Screen; frames 300", "alice", "bob");

        // Cancelled 60 frames after the search, the room has not yet connected, so its only output
        // is that it was left.
        Assert.Equal(new[] { "room: left" }, play.Lines("room:"));
        Assert.Equal(new[] { "show: TitleScreen (0.00, 0.00, 0.00)" }, play.Shown("TitleScreen").Concat(play.Shown("MultiplayerScreen")));
        Assert.Empty(play.Lines("scene: Battle"));

        // The waiting screen of a game that Play restarts takes the confirmed cancel the same way.
        var restart = new Play(ToRivalBattle + "; frames 400; click OnClickPlay; frames 60; click OnClickCancel; frames 60; show Screen", "alice", "bob");

        Assert.Equal(new[] { "show: TitleScreen (0.00, 0.00, 0.00)" }, restart.Shown("TitleScreen").Concat(restart.Shown("MultiplayerScreen")));
    }

    [Fact]
    public void ARoomThatFailsToConnectCancelsTheGame()
    {
        // Without an opponent name, the room reports no opponent and the game returns to the title
        // within 200 frames.
        var play = new Play(Play.ToWaiting + "; frames 200; show Screen", "alice");

        Assert.Equal(new[] { "room: no opponent" }, play.Lines("room:"));
        Assert.Equal(new[] { "show: TitleScreen (0.00, 0.00, 0.00)" }, play.Shown("TitleScreen").Concat(play.Shown("MultiplayerScreen")));
    }

    /// <summary>
    /// The seed fixes the level; the tap and 950 frames bring the battle to the rival boss, whose
    /// state is printed.
    /// </summary>
    private const string ToRivalBattle = "seed 28; " + Play.ToWaiting + "; frames 300; tap 270 200; frames 950; show EnemyBoss";

    [Fact]
    public void TheRivalIsBuiltFromTheOtherPlayersStatsAndItsLeavingEndsTheBattle()
    {
        // "leave" makes the opponent leave the room during the battle.
        var play = new Play(ToRivalBattle + "; leave; frames 60; show TextVictory", "alice", "bob");

        // The mirror answers with this player's own hero, level and exp; the score is exp * 100.
        string[] stats = play.Lines("room: send BATTLE_START_CNF").First().Split(':');
        // The line "room: send BATTLE_START_CNF:h:l:e" splits on ':' into two words of prefix and
        // then hero, level and exp. Appending "00" multiplies exp by 100, so exp 12 gives "1200".
        string score = stats[4] + "00";
        // With fresh prefs, the hero id is 0.
        Assert.Equal("0", stats[2]);
        Assert.True(int.Parse(stats[3]) > 1);
        Assert.Contains("[RunState]", play.Shown("EnemyBoss").Single());
        Assert.Single(play.Shown("TextVictory(Clone)"));
        Assert.Equal(new[] { "leaderboard: report " + score + " to leaderboard_placeholder_multiplayer" }, play.Lines("leaderboard:"));
        // The win is counted only under the multiplayer keys; no singleplayer "games" key is
        // written.
        Assert.Equal("1", play.Saved["games_multiplayer"]);
        Assert.Equal("1", play.Saved["wins_multiplayer"]);
        Assert.Equal(score, play.Saved["highscore_multiplayer"]);
        Assert.False(play.Saved.ContainsKey("games"));
    }

    [Fact]
    public void ARivalOfEqualLevelDefeatsTheHeroAndTheQuitIsSent()
    {
        var play = new Play(ToRivalBattle + "; frames 400; show Hero ; show TextDefeat", "alice", "bob");

        // 400 frames after the boss appears, the hero has reached EndState.
        Assert.Contains("EndState", play.Shown("Hero ").Single());
        Assert.Single(play.Shown("TextDefeat(Clone)"));
        // Confirmed by the mirror, the battle start went out once.
        Assert.Single(play.Lines("room: send BATTLE_START_CMD"));
        // stats keeps the leading ':', for example ":0:5:12". Split(':') then gives "", "0", "5",
        // "12", so [3] is the exp, and the expected line becomes "room: send
        // PLAYER_QUIT_IND:0:5:12:1200".
        string stats = play.Lines("room: send BATTLE_START_CNF").First().Substring("room: send BATTLE_START_CNF".Length);
        // Skip keeps only the last two room lines: the quit and the leave.
        Assert.Equal(new[] { "room: send PLAYER_QUIT_IND" + stats + ":" + stats.Split(':')[3] + "00", "room: left" }, play.Lines("room:").Skip(play.Lines("room:").Length - 2));
        Assert.Equal("1", play.Saved["losses_multiplayer"]);
    }

    [Fact]
    public void PlayAfterATwoPlayerBattleRestartsTheHandshakeFromTheWaitingScreen()
    {
        // Clicking Play after the battle goes back to the waiting screen, and 400 more frames let
        // the second handshake finish.
        var play = new Play(ToRivalBattle + "; frames 400; click OnClickPlay; frames 60; show Screen; frames 400", "alice", "bob");

        Assert.Equal(new[] { "scene: Main", "scene: Battle", "scene: Main", "scene: Battle" }, play.Lines("scene:"));
        Assert.Equal(new[] { "show: MultiplayerScreen (0.00, 0.00, 0.00)" }, play.Shown("MultiplayerScreen").Concat(play.Shown("TitleScreen")));
        // The room connects once for each game and sends one start command for each.
        Assert.Equal(2, play.Count("room: connected with bob"));
        Assert.Equal(2, play.Count("room: send GAME_START_CMD"));
    }

    [Fact]
    public void PauseOnTheWaitingScreenLeavesTheRoomAndStopsTheResends()
    {
        // Connected at once after the search, paused before the first start command goes out.
        var play = new Play(Play.ToWaiting + "; frames 150; pause; frames 200; show Screen", "alice", "bob");

        // Paused between the connection and the first start command, the room only connects and is
        // left; no start command follows.
        Assert.Equal(new[] { "room: connected with bob", "room: left" }, play.Lines("room:"));
        Assert.Equal(new[] { "show: TitleScreen (0.00, 0.00, 0.00)" }, play.Shown("TitleScreen").Concat(play.Shown("MultiplayerScreen")));
    }

    [Fact]
    public void ResumeOnTheWaitingScreenSlidesBackToTheTitle()
    {
        // A pause followed at once by a resume still ends on the title screen.
        var play = new Play(Play.ToWaiting + "; frames 60; pause; resume; frames 60; show Screen", "alice", "bob");

        Assert.Equal(new[] { "show: TitleScreen (0.00, 0.00, 0.00)" }, play.Shown("TitleScreen").Concat(play.Shown("MultiplayerScreen")));
    }

    [Fact]
    public void PauseInATwoPlayerBattleSendsTheQuitAndEndsTheBattleWhenReady()
    {
        // The quit comes before the battle starts: the battle ends once this side is ready.
        var play = new Play("seed 28; " + Play.ToWaiting + "; frames 300; tap 270 200; frames 100; pause; frames 1300; show TextVictory", "alice", "bob");

        string[] room = play.Lines("room:");
        // The quit goes out with hero 0 and a trailing score of 0, since the battle never started.
        Assert.StartsWith("room: send PLAYER_QUIT_IND:0:", room[room.Length - 2]);
        Assert.EndsWith(":0", room[room.Length - 2]);
        Assert.Equal("room: left", room.Last());
        // No battle start command or confirmation was sent at all.
        Assert.Empty(play.Lines("room: send BATTLE_START"));
        Assert.Single(play.Shown("TextVictory(Clone)"));
        Assert.Equal("1", play.Saved["games_multiplayer"]);
    }

    [Fact]
    public void TheBannerIsLoadedAgainEvery600Seconds()
    {
        // At 60 frames a second, 600 s is 36000 frames, so the reload falls in Part(1), between
        // frames 35990 and 36020, and the boot's banner falls in Part(0).
        var play = new Play("frames 35990; " + Play.Mark + "; frames 30");

        Assert.Single(play.Part(0).Lines("ad: banner 320x50 Top"));
        Assert.Single(play.Part(1).Lines("ad: banner 320x50 Top"));
    }

    // The rules of the message protocol, on a game manager of a scene built here.
    private static GameManager Manager(string account = null, string opponent = null)
    {
        // A new empty prefs file keeps each test's saved values apart; a null account or opponent
        // clears the variable.
        Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", Play.Prefs());
        Environment.SetEnvironmentVariable("PLAYGAMES_ACCOUNT", account);
        Environment.SetEnvironmentVariable("PLAYGAMES_OPPONENT", opponent);
        // The scene builder adds nothing, so the GameManager created next is the only object in
        // the scene.
        Engine.RegisterScene("Main", () => { });
        Engine.Boot("Main");
        return new GameObject("GameManager").AddComponent<GameManager>();
    }

    /// <summary>
    /// The message goes in as reliable, from the participant id "p_bob", encoded as bytes with
    /// Encoding.Default.
    /// </summary>
    private static void Receive(GameManager manager, string message) => manager.OnRealTimeMessageReceived(true, "p_bob", Encoding.Default.GetBytes(message));

    [Fact]
    public void RivalStatsWithTooFewWordsOrNotNumbersAreIgnored()
    {
        GameManager manager = Manager();
        // Only this first message is well formed, so it alone sets hero 4, level 7 and exp 9.
        Receive(manager, "BATTLE_START_CNF:4:7:9");
        // The following four messages have too few words or a word that is not a number, and each
        // of them leaves the stored values unchanged.
        Receive(manager, "BATTLE_START_CNF:5:8");
        Receive(manager, "BATTLE_START_CNF:5:x:10");
        Receive(manager, "PLAYER_QUIT_IND:5:8");
        Receive(manager, "PLAYER_QUIT_IND:5:8:y:100");

        Assert.Equal((4, 7, 9), (manager.GetHeroEvil(), manager.GetHeroEvilLevel(), manager.GetHeroEvilExp()));
    }

    /// <summary>
    /// A listener whose callbacks all do nothing, so the room runs with no game reacting to it.
    /// </summary>
    private class SilentOpponent : RealTimeMultiplayerListener
    {
        public void OnRoomSetupProgress(float percent) { }
        public void OnRoomConnected(bool success) { }
        public void OnLeftRoom() { }
        public void OnParticipantLeft(Participant participant) { }
        public void OnPeersConnected(string[] participantIds) { }
        public void OnPeersDisconnected(string[] participantIds) { }
        public void OnRealTimeMessageReceived(bool isReliable, string senderId, byte[] data) { }
    }

    [Fact]
    public void TheStartCommandIsResentEveryTwoSecondsUpTo30Times()
    {
        GameManager manager = Manager("alice", "bob");
        var output = new StringWriter();
        var sent = new List<int>();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            manager.SignIn();
            // A quick game for exactly one opponent, with variant 0 and the silent listener.
            PlayGamesPlatform.Instance.RealTime.CreateQuickGame(1, 1, 0, new SilentOpponent());
            // The loop runs the room setup plus 120 * 32 = 3840 frames, room for 32 resends at 2 s
            // each, so a limit of 30 can show.
            for (int frame = 0; frame < RealTimeClient.RoomSetupFrames + 120 * 32; frame++)
            {
                if (frame == RealTimeClient.RoomSetupFrames)
                {
                    // The player reports ready exactly when the room setup ends, which starts the
                    // resends.
                    manager.SendPlayerReady();
                }
                // The output length is taken before each frame, so only the text that this frame
                // printed is checked for the start command.
                int before = output.ToString().Length;
                Engine.Frame();
                if (output.ToString().Substring(before).StartsWith("room: send GAME_START_CMD"))
                {
                    sent.Add(frame);
                }
            }
            // The room is left while output is still captured, so its lines stay out of the test
            // log.
            PlayGamesPlatform.Instance.RealTime.LeaveRoom();
        }
        finally
        {
            // The console is restored even when a step throws, so later tests write to the real
            // output.
            Console.SetOut(console);
        }

        // 30 sends were seen even though the loop leaves room for 32.
        Assert.Equal(30, sent.Count);
        // Each frame lasts 1/60 s: 2 s is 120 frames (121 where the float sum falls just short).
        Assert.All(sent.Zip(sent.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 120, 121));
    }
}
