// Stand-in for the Google Play Games plug-in (GooglePlayGames), not the real service. Sign-in
// succeeds for the player named by PLAYGAMES_ACCOUNT; best scores are kept per leaderboard for the
// run; a quick game finds the opponent named by PLAYGAMES_OPPONENT, after two seconds' search. That opponent is a mirror:
// whatever is sent to all comes back from it on a later frame, as if its device, running this same
// game, had sent it. Room events also come on a later frame, and nothing comes after the room is left.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.Multiplayer;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
    public class PlayGamesPlatform : ISocialPlatform, ILocalUser
    {
        private static PlayGamesPlatform instance;
        private readonly Dictionary<string, long> bestScores = new Dictionary<string, long>();
        private string account;

        public static PlayGamesPlatform Instance => instance ?? (instance = new PlayGamesPlatform());

        public static bool DebugLogEnabled { get; set; }

        public RealTimeClient RealTime { get; } = new RealTimeClient();

        public ILocalUser localUser => this;

        public static void InitializeInstance(PlayGamesClientConfiguration configuration) => _ = Instance;

        public static PlayGamesPlatform Activate()
        {
            Social.Active = Instance;
            return Instance;
        }

        public void Authenticate(Action<bool> callback)
        {
            account = Environment.GetEnvironmentVariable("PLAYGAMES_ACCOUNT");
            bool success = !string.IsNullOrEmpty(account);
            Console.WriteLine(success ? "playgames: signed in as " + account : "playgames: sign-in failed");
            RealTime.selfName = account;
            callback(success);
        }

        public void ReportScore(long score, string board, Action<bool> callback)
        {
            if (!bestScores.TryGetValue(board, out long best) || score > best)
            {
                bestScores[board] = score;
            }
            Console.WriteLine("leaderboard: report " + score + " to " + board);
            callback(true);
        }

        public void ShowLeaderboardUI(string board)
        {
            Console.WriteLine("leaderboard: show " + board + (bestScores.TryGetValue(board, out long best) ? ": " + account + " " + best : ": no scores"));
        }
    }

    public class RealTimeClient
    {
        /// <summary>How long the search for an opponent takes, in frames (two seconds).</summary>
        public const int RoomSetupFrames = 120;

        private RealTimeMultiplayerListener listener;
        private bool inRoom, connected, opponentGone;
        private Participant self, opponent;
        internal string selfName;

        public void CreateQuickGame(uint minOpponents, uint maxOpponents, uint variant, RealTimeMultiplayerListener listener)
        {
            this.listener = listener;
            inRoom = true;
            connected = false;
            string opponentName = Environment.GetEnvironmentVariable("PLAYGAMES_OPPONENT");
            Engine.Later(() =>
            {
                if (!inRoom)
                {
                    return;
                }
                connected = !string.IsNullOrEmpty(opponentName);
                inRoom = connected;
                opponentGone = false;
                self = new Participant("p_" + selfName, selfName);
                opponent = connected ? new Participant("p_" + opponentName, opponentName) : null;
                Console.WriteLine(connected ? "room: connected with " + opponentName : "room: no opponent");
                listener.OnRoomConnected(connected);
            }, RoomSetupFrames);
        }

        public bool IsRoomConnected() => connected;

        public Participant GetSelf() => self;

        /// <summary>The players in the room, sorted by participant id.</summary>
        public List<Participant> GetConnectedParticipants()
        {
            return new[] { self, opponentGone ? null : opponent }.Where(p => p != null).OrderBy(p => p.ParticipantId, StringComparer.Ordinal).ToList();
        }

        public void SendMessageToAll(bool reliable, byte[] data)
        {
            if (!connected || opponentGone)
            {
                return;
            }
            Console.WriteLine("room: send " + Encoding.Default.GetString(data));
            byte[] copy = (byte[])data.Clone();
            Engine.Later(() =>
            {
                if (connected && !opponentGone)
                {
                    listener.OnRealTimeMessageReceived(reliable, opponent.ParticipantId, copy);
                }
            });
        }

        public void LeaveRoom()
        {
            if (!inRoom)
            {
                return;
            }
            inRoom = false;
            connected = false;
            Console.WriteLine("room: left");
            Engine.Later(() => listener.OnLeftRoom());
        }

        /// <summary>The opponent leaves the room: the service reports it as peers disconnected and a participant left.</summary>
        public void OpponentLeaves()
        {
            if (!connected || opponentGone)
            {
                return;
            }
            Engine.Later(() =>
            {
                opponentGone = true;
                Console.WriteLine("room: " + opponent.DisplayName + " left");
                listener.OnPeersDisconnected(new[] { opponent.ParticipantId });
                if (connected)
                {
                    listener.OnParticipantLeft(opponent);
                }
            });
        }
    }
}

namespace GooglePlayGames.BasicApi
{
    public class PlayGamesClientConfiguration
    {
        public class Builder
        {
            public PlayGamesClientConfiguration Build() => new PlayGamesClientConfiguration();
        }
    }
}

namespace GooglePlayGames.BasicApi.Multiplayer
{
    public class Participant
    {
        public string ParticipantId { get; }
        public string DisplayName { get; }

        public Participant(string participantId, string displayName)
        {
            ParticipantId = participantId;
            DisplayName = displayName;
        }
    }

    public interface RealTimeMultiplayerListener
    {
        void OnRoomSetupProgress(float percent);
        void OnRoomConnected(bool success);
        void OnLeftRoom();
        void OnParticipantLeft(Participant participant);
        void OnPeersConnected(string[] participantIds);
        void OnPeersDisconnected(string[] participantIds);
        void OnRealTimeMessageReceived(bool isReliable, string senderId, byte[] data);
    }
}
