/*
 * Runs the app's persistent game state, Google Play Games sign-in and leaderboards, real-time
 * two-player matchmaking, and a periodically reloaded banner ad. Every field is static, so each
 * GameManager instance in any scene reads and writes the same state; Awake decides what to reset
 * according to the active scene. A match goes through a handshake: CreateQuickGame sets mState,
 * GAME_START and BATTLE_START command and confirm messages clear bits of it, and each stage fires
 * a listener callback when its bits reach zero. Update resends the pending command every two
 * seconds until the peer answers or the retry count runs out. Counters and settings are saved to
 * PlayerPrefs as they change and loaded once, on the first Awake.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.Multiplayer;
using System.Collections.Generic;
using System.Text;

using GoogleMobileAds.Api;

/// <summary>
/// Acts as the RealTimeMultiplayerListener passed to CreateQuickGame, so the Play Games callbacks
/// below arrive on this instance.
/// </summary>
public class GameManager : MonoBehaviour, RealTimeMultiplayerListener {

    //============================================================
    // Interfaces
    //============================================================

    public interface GameLevelListener {
        // Callbacks invoked by the GameManager.
        void OnPlayerReady();
    }

    /// <summary>
    /// Each listener slot holds one object at a time; a later Set call replaces the earlier one,
    /// and Awake clears slots when a scene loads.
    /// </summary>
    private static GameLevelListener mGameLevelListener = null;

    public interface GamePlayerListener {
        // Callbacks invoked by the GameManager.
        void OnPlayerQuit();
    }

    private static GamePlayerListener mGamePlayerListener = null;

    public interface GameSetupListener {
        // Callbacks invoked by the GameManager.
        void OnGameCancel();
        void OnGameStart();
        void OnPlayerEntered(string name);
    }

    private static GameSetupListener mGameSetupListener = null;

    //============================================================
    // Attributes
    //============================================================

    // Memory get/gets

    private static int mHero = 0;

    /// <summary>
    /// Local hero stats; Awake resets them to level 1, 0 exp and 0 score whenever the Main or
    /// Battle scene loads.
    /// </summary>
    private static int mHeroLevel = 1;
    private static int mHeroExp = 0;
    private static int mHeroScore = 0;

    /// <summary>
    /// The opponent's hero and stats, filled only by TryReadHeroEvilStats from BATTLE_START_CNF or
    /// PLAYER_QUIT_IND messages.
    /// </summary>
    private static int mHeroEvil = 0;

    private static int mHeroEvilLevel = 1;
    private static int mHeroEvilExp = 0;

    private static int mHighScore = 0;
    private static int mGames = 0;
    private static int mWins = 0;
    private static int mLosses = 0;

    private static int mHighScoreMultiplayer = 0;
    private static int mGamesMultiplayer = 0;
    private static int mWinsMultiplayer = 0;
    private static int mLossesMultiplayer = 0;

    /// <summary>
    /// Set at the end of the first Awake so PlayerPrefs are loaded once, even though Awake runs
    /// again for the GameManager in each later scene.
    /// </summary>
    private static bool mIsInitialized = false;
    private static string mPlayer1Name = string.Empty;
    private static string mPlayer2Name = string.Empty;

    private static bool mIsMultiplayer = false;
    private static bool mIsMultiplayerRestart = false;

    //============================================================

    private static bool mIsSignedIn = false;

    /// <summary>
    /// Holds the multiplayer handshake bits defined below; it is zero both before a match and after
    /// a stage has completed.
    /// </summary>
    private static int mState = 0;   // States.

    //============================================================

    private static int mSleepTimeout = 0;

    //============================================================
    // Ads

    private static BannerView bannerView = null;
    /// <summary>
    /// Counts down in Update; starts full, so the first reload in Update comes about 600 seconds
    /// after launch.
    /// </summary>
    private static float mAdTimer = AD_TIMEOUT_MAX;

    private const float AD_TIMEOUT_MAX = 600.0f;

    //============================================================
    // Particle Effects

    private static int isParticleEffects = 1;

    //============================================================
    // Messages.

    private const int GAME_TICK_IND     = 0;
    /// <summary>
    /// Each value is an index into MESSAGES, and the string at that index is the wire tag that
    /// OnRealTimeMessageReceived switches on.
    /// </summary>
    private const int GAME_START_CMD    = 1;
    private const int GAME_START_CNF    = 2;
    private const int BATTLE_START_CMD  = 3;
    private const int BATTLE_START_CNF  = 4;
    private const int PLAYER_QUIT_IND   = 5;

    /// <summary>
    /// The order must match the index constants above, since senders pick the tag by index and the
    /// receiver matches on the text.
    /// </summary>
    private readonly string[] MESSAGES = { "GAME_TICK_IND",
                                           "GAME_START_CMD",
                                           "GAME_START_CNF",
                                           "BATTLE_START_CMD",
                                           "BATTLE_START_CNF",
                                           "PLAYER_QUIT_IND" };

    //============================================================
    // Multiplayer states (bit flags).

    private const int MP_STATE_NONE                   = 0;
    /// <summary>
    /// Each stage is a pair of bits: one waits for the peer's command and one for the peer's
    /// confirm.
    /// </summary>
    private const int MP_STATE_GAME_START_CMD_SENT    = 2;
    private const int MP_STATE_GAME_START_CNF_SENT    = 4;
    /// <summary>
    /// Equals 2 | 4, so entering matchmaking means waiting for both GAME_START_CMD and
    /// GAME_START_CNF.
    /// </summary>
    private const int MP_STATE_MATCH_SEARCH           = 6;
    private const int MP_STATE_BATTLE_START_CMD_SENT  = 8;
    private const int MP_STATE_BATTLE_START_CNF_SENT  = 16;
    /// <summary>
    /// Equals 8 | 16; once the game-start pair clears, the state becomes this value, which waits
    /// for both BATTLE_START messages.
    /// </summary>
    private const int MP_STATE_GAME_START             = 24;

    /// <summary>
    /// The resend counter is the number of sends left, and the delay timer is the time in seconds
    /// until the next one; a counter of zero means resending is off.
    /// </summary>
    private static int mGameStartResendTimer = 0;
    private static float mGameStartResendDelayTimer = 0.0f;

    /// <summary>
    /// With 30 sends spaced 2 seconds apart, the peer is asked for about 60 seconds after the
    /// resend is armed.
    /// </summary>
    private const int GAME_START_CMD_RESEND_COUNT   = 30;
    private const float GAME_START_CMD_RESEND_DELAY = 2.0f;  // 2 sec timeout

    private static int mBattleStartResendTimer = 0;
    private static float mBattleStartResendDelayTimer = 0.0f;

    private const int BATTLE_START_CMD_RESEND_COUNT = 30;
    private const float BATTLE_START_CMD_RESEND_DELAY = 2.0f;  // 2 sec timeout

    public GameManager () {

    }

    /// <summary>
    /// Creates a standard-size banner pinned to the top of the screen; the banner does not load
    /// anything until LoadAd is called on it.
    /// </summary>
    private void RequestBanner ()
    {
        bannerView = new BannerView("ca-app-pub-0000000000000000/0000000000", AdSize.Banner, AdPosition.Top);
    }

    /// <summary>
    /// Expects a colon-split message of the form tag:hero:level:exp, with at least four words. It
    /// writes the three opponent fields only if all three parse as integers, so a short or
    /// malformed message leaves the old values and returns false. Extra words, such as the score in
    /// PLAYER_QUIT_IND, are ignored.
    /// </summary>
    private static bool TryReadHeroEvilStats (string[] words)
    {
        int hero, level, exp;
        if (words.Length < 4
            || !int.TryParse(words[1], out hero)
            || !int.TryParse(words[2], out level)
            || !int.TryParse(words[3], out exp))
        {
            return false;
        }

        mHeroEvil = hero;
        mHeroEvilLevel = level;
        mHeroEvilExp = exp;
        return true;
    }

    /// <summary>
    /// Sends reliably to every room participant; when the player is not signed in it does nothing.
    /// </summary>
    private void SendByteDataMessage (string message)
    {
        if (IsSignedIn())
        {
            byte[] messageToSend = Encoding.Default.GetBytes(message);
            PlayGamesPlatform.Instance.RealTime.SendMessageToAll(true, messageToSend);
        }
    }

    //============================================================
    // Public Methods
    //============================================================

    public void CancelQuickGame ()
    {
        // Leaving the room makes the platform call OnLeftRoom, which stops the resends and
        // notifies the listeners.
        if (IsSignedIn())
        {
            PlayGamesPlatform.Instance.RealTime.LeaveRoom();
        }
    }

    /// <summary>
    /// Asks for exactly one opponent in variant 0; the result comes back asynchronously through
    /// OnRoomConnected.
    /// </summary>
    public void CreateQuickGame ()
    {
        if (IsSignedIn())
        {
            // Arms the game-start handshake before the room exists, so any GAME_START messages
            // that arrive later can clear its two bits.
            mState = MP_STATE_MATCH_SEARCH;

            uint minOpponents = 1;
            uint maxOpponents = 1;
            uint variation = 0; // game type 0

            PlayGamesPlatform.Instance.RealTime.CreateQuickGame(minOpponents, maxOpponents, variation, this);
        }
    }

    //-----------------------------------------------------------------

    public int GetGames ()
    {
        // The getters for games, wins, losses and high score choose the single-player or
        // multiplayer counter by the current mIsMultiplayer flag.
        if (IsMultiplayer())
        {
            return mGamesMultiplayer;
        }
        else
        {
            return mGames;
        }
    }
    
    //-----------------------------------------------------------------

    public int GetHero () // Shared
    {
        return mHero;
    }

    public int GetHeroLevel () // Local
    {
        return mHeroLevel;
    }

    public int GetHeroExp () // Local
    {
        return mHeroExp;
    }

    public int GetHeroScore () // Local
    {
        return mHeroScore;
    }

    //-----------------------------------------------------------------

    public int GetHeroEvil () // Shared
    {
        return mHeroEvil;
    }

    public int GetHeroEvilLevel () // Local
    {
        return mHeroEvilLevel;
    }

    public int GetHeroEvilExp () // Local
    {
        return mHeroEvilExp;
    }

    //-----------------------------------------------------------------

    public int GetHighScore ()
    {
        if (IsMultiplayer ())
        {
            return mHighScoreMultiplayer;
        }
        else
        {
            return mHighScore;
        }
    }

    public int GetScoreSingleplayer ()
    {
        return mHighScore;
    }

    public int GetScoreMultiplayer ()
    {
        return mHighScoreMultiplayer;
    }
    
    //-----------------------------------------------------------------

    public int GetLosses ()
    {
        if (IsMultiplayer())
        {
            return mLossesMultiplayer;
        }
        else
        {
            return mLosses;
        }
    }

    /// <summary>
    /// Player 0 returns the local player's name as set in OnRoomConnected; any other value returns
    /// the opponent's name.
    /// </summary>
    public string GetPlayerName (int player)
    {
        if (player == 0)
        {
            return mPlayer1Name;
        }
        else
        {
            return mPlayer2Name;
        }
    }
    
    //-----------------------------------------------------------------

    public int GetWins ()
    {
        if (IsMultiplayer())
        {
            return mWinsMultiplayer;
        }
        else
        {
            return mWins;
        }
    }

    public bool IsMultiplayer ()
    {
        return mIsMultiplayer;
    }

    public bool IsMultiplayerRestart ()
    {
        return mIsMultiplayerRestart;
    }

    /// <summary>
    /// The flag is stored as an int so it can go straight into PlayerPrefs; only the value 1 counts
    /// as on.
    /// </summary>
    public bool IsParticleEffectsOn ()
    {
        if (isParticleEffects == 1)
            return true;
        return false;
    }

    public bool IsSignedIn ()
    {
        return mIsSignedIn;
    }

    public void SetNoSleep ()
    {
        // Saves the current sleep setting before overriding it. SetSleep restores only this saved
        // value, so calling SetSleep without a prior SetNoSleep writes back the initial 0.
        mSleepTimeout = Screen.sleepTimeout;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
    }

    public void SetSleep ()
    {
        Screen.sleepTimeout = mSleepTimeout;
    }

    public void SendPlayerQuit (int score)
    {
        if (IsSignedIn())
        {
            // The wire form is colon-separated, for example hero 2, level 5, exp 30 and score 900
            // give PLAYER_QUIT_IND:2:5:30:900, which the receiver splits on ':'.
            string message =  MESSAGES[PLAYER_QUIT_IND]
                                            + ":" + GetHero()
                                            + ":" + GetHeroLevel()
                                            + ":" + GetHeroExp()
                                            + ":" + score;

            byte[] messageToSend = Encoding.Default.GetBytes(message);
            PlayGamesPlatform.Instance.RealTime.SendMessageToAll(true, messageToSend);
            // The message is queued before the room is left; leaving triggers OnLeftRoom, which
            // notifies this side's listeners.
            PlayGamesPlatform.Instance.RealTime.LeaveRoom();
        }
    }

    public void SendPlayerReady ()
    {
        if (IsSignedIn())
        {
            // Only arms the resend loop and sends nothing right away; Update sends the first
            // GAME_START_CMD once the 2-second delay has elapsed.
            mGameStartResendTimer = GAME_START_CMD_RESEND_COUNT;
            mGameStartResendDelayTimer = GAME_START_CMD_RESEND_DELAY;
        }
    }

    public void SendPlayerReady2 ()
    {
        // Unlike SendPlayerReady, it arms the loop even when the player is not signed in, and it
        // sends one BATTLE_START_CMD at once before Update's resends.
        mBattleStartResendTimer = BATTLE_START_CMD_RESEND_COUNT;
        mBattleStartResendDelayTimer = BATTLE_START_CMD_RESEND_DELAY;

        if (IsSignedIn())
        {
            SendByteDataMessage(MESSAGES[BATTLE_START_CMD]);
        }
    }

    public void SetGameLevelListener (GameLevelListener gameLevelListener)
    {
        mGameLevelListener = gameLevelListener;
    }

    public void SetGamePlayerListener (GamePlayerListener gamePlayerListener)
    {
        mGamePlayerListener = gamePlayerListener;
    }

    public void SetGameSetupListener (GameSetupListener gameSetupListener)
    {
        mGameSetupListener = gameSetupListener;
    }

    /// <summary>
    /// The comments Shared and Local mark which values travel to the peer: the hero id goes into
    /// BATTLE_START_CNF and PLAYER_QUIT_IND, and level and exp are sent too.
    /// </summary>
    public void SetHero (int hero) // Shared
    {
        mHero = hero;
    }

    public void SetHeroStats (int level, int exp, int score) // Local
    {
        mHeroLevel = level;
        mHeroExp = exp;
        mHeroScore = score;
    }

    public void SetMultiplayer (bool isMultiplayer)
    {
        mIsMultiplayer = isMultiplayer;
    }

    public void SetMultiplayerRestart (bool isMultiplayerRestart)
    {
        mIsMultiplayerRestart = isMultiplayerRestart;
    }

    public void SetParticleEffectsOff ()
    {
        isParticleEffects = 0;
        // Persisted right away so the next Awake, which runs on a fresh launch, reads the same
        // setting.
        PlayerPrefs.SetInt ("particle_effects", isParticleEffects);
    }

    public void SetParticleEffectsOn ()
    {
        isParticleEffects = 1;
        PlayerPrefs.SetInt ("particle_effects", isParticleEffects);
    }

    /// <summary>
    /// Updates the counters of the current mode and saves each one as it changes. A game is counted
    /// as either a win or a loss, so games equals wins plus losses as long as every game goes
    /// through here.
    /// </summary>
    public void SetScoreToLeaderboard (int score, bool isWin)
    {
        if (!IsMultiplayer ())
        {
            mGames++;
            PlayerPrefs.SetInt ("games", mGames);

            if (isWin)
            {
                mWins++;
                PlayerPrefs.SetInt ("wins", mWins);
            }
            else
            {
                mLosses++;
                PlayerPrefs.SetInt ("losses", mLosses);
            }

            // Replaced only if the score is strictly higher; an equal score leaves the saved value
            // unchanged.
            if (score > mHighScore)
            {
                mHighScore = score;
                PlayerPrefs.SetInt ("highscore", mHighScore);
            }

            if (IsSignedIn())
            {
                // The score is reported even when it is below the local high score, and the empty
                // callback ignores whether the report succeeded.
                Social.ReportScore(score, GPGSIds.leaderboard_leaderboard, success => {
                });
            }
        }
        else
        {
            mGamesMultiplayer++;
            PlayerPrefs.SetInt ("games_multiplayer", mGamesMultiplayer);

            if (isWin)
            {
                mWinsMultiplayer++;
                PlayerPrefs.SetInt ("wins_multiplayer", mWinsMultiplayer);
            }
            else
            {
                mLossesMultiplayer++;
                PlayerPrefs.SetInt ("losses_multiplayer", mLossesMultiplayer);
            }

            if (score > mHighScoreMultiplayer)
            {
                mHighScoreMultiplayer = score;
                PlayerPrefs.SetInt ("highscore_multiplayer", mHighScoreMultiplayer);
            }

            if (IsSignedIn())
            {
                Social.ReportScore(score, GPGSIds.leaderboard_leaderboard_multiplayer, success => {
                });
            }
        }
    }

    public void ShowLeaderboard ()
    {
        // Show leaderboard UI
        if (IsSignedIn())
        {
            if (!IsMultiplayer ())
            {
                PlayGamesPlatform.Instance.ShowLeaderboardUI(GPGSIds.leaderboard_leaderboard);
            }
            else
            {
                PlayGamesPlatform.Instance.ShowLeaderboardUI(GPGSIds.leaderboard_leaderboard_multiplayer);
            }
        }
    }

    public void ShowLeaderboardSingleplayer ()
    {
        if (IsSignedIn())
        {
            PlayGamesPlatform.Instance.ShowLeaderboardUI(GPGSIds.leaderboard_leaderboard);
        }
    }

    public void ShowLeaderboardMultiplayer ()
    {
        if (IsSignedIn())
        {
            PlayGamesPlatform.Instance.ShowLeaderboardUI(GPGSIds.leaderboard_leaderboard_multiplayer);
        }
    }

    public void SignIn ()
    {
        // Select the Google Play Games platform as our social platform implementation
        PlayGamesClientConfiguration config = new PlayGamesClientConfiguration.Builder().Build();
        // The instance must be initialized and activated before Social.localUser, so that
        // Authenticate goes through Play Games.
        PlayGamesPlatform.InitializeInstance(config);
        PlayGamesPlatform.DebugLogEnabled = true;
        PlayGamesPlatform.Activate();

        // Sign in to Google Play Games
        Social.localUser.Authenticate(success => {
            // The result arrives asynchronously, so IsSignedIn stays false, and every signed-in
            // guard skips its work, until this callback runs.
            if (success) {
                mIsSignedIn = true;
                // Sign-in successful
            } else {
                mIsSignedIn = false;
                // Sign-in failed
            }
        });
    }

    //============================================================
    // Monobehavior methods
    //============================================================

    public void Awake ()
    {
        // Missing keys default to zero counters and to particle effects on.
        if (!mIsInitialized)
        {
            // First create.

            mHighScore = PlayerPrefs.GetInt ("highscore", 0);
            mGames = PlayerPrefs.GetInt ("games", 0);
            mWins = PlayerPrefs.GetInt ("wins", 0);
            mLosses = PlayerPrefs.GetInt ("losses", 0);

            mHighScoreMultiplayer = PlayerPrefs.GetInt ("highscore_multiplayer", 0);
            mGamesMultiplayer = PlayerPrefs.GetInt ("games_multiplayer", 0);
            mWinsMultiplayer = PlayerPrefs.GetInt ("wins_multiplayer", 0);
            mLossesMultiplayer = PlayerPrefs.GetInt ("losses_multiplayer", 0);

            isParticleEffects = PlayerPrefs.GetInt ("particle_effects", 1);
        }

        // Going back to Main drops the battle-side listeners and resets names and stats so a new
        // match starts clean. Loading Battle drops only the setup listener, which keeps the names
        // set during matchmaking. Any other scene keeps everything.
        if (SceneManager.GetActiveScene().name == "Main")
        {
            mGamePlayerListener = null;
            mGameLevelListener = null;

            mPlayer1Name = string.Empty;
            mPlayer2Name = string.Empty;

            mHeroLevel = 1;
            mHeroExp = 0;
            mHeroScore = 0;

            mHeroEvilLevel = 1;
            mHeroEvilExp = 0;
        }
        else if (SceneManager.GetActiveScene().name == "Battle")
        {
            mGameSetupListener = null;

            mHeroLevel = 1;
            mHeroExp = 0;
            mHeroScore = 0;

            mHeroEvilLevel = 1;
            mHeroEvilExp = 0;
        }

        mIsInitialized = true;
    }

    public void OnApplicationPause (bool pause)
    {
        if (pause)
        {
            // Pausing stops both resend loops; otherwise Update would resume sending old commands
            // when the app returns.
            mGameStartResendDelayTimer = 0.0f;
            mGameStartResendTimer = 0;

            mBattleStartResendDelayTimer = 0.0f;
            mBattleStartResendTimer = 0;

            if (mGamePlayerListener != null)
            {
                mGamePlayerListener.OnPlayerQuit();
            }

            // In Main, a connected room means matchmaking is in progress, so it is cancelled; in
            // Battle, a multiplayer match is left with a quit message that carries a score of 0.
            if (SceneManager.GetActiveScene().name == "Main")
            {
                if (PlayGamesPlatform.Instance.RealTime.IsRoomConnected())
                {
                    CancelQuickGame();
                }
            }
            else if (SceneManager.GetActiveScene().name == "Battle")
            {
                if (mIsMultiplayer)
                {
                    SendPlayerQuit(0);
                }
            }
        }
    }

    //============================================================
    // RealTimeListener methods
    //============================================================

    /// <summary>
    /// Called when we leave the room - before disconnecting.
    /// </summary>
    public void OnLeftRoom()
    {
        // Leaving the room, whether by choice or timeout, stops any pending handshake resends
        // before the listeners are told.
        mGameStartResendDelayTimer = 0.0f;
        mGameStartResendTimer = 0;

        mBattleStartResendDelayTimer = 0.0f;
        mBattleStartResendTimer = 0;

        // Both listeners are notified, since either scene may be active when the room closes.
        if (mGameSetupListener != null)
        {
            mGameSetupListener.OnGameCancel();
        }

        // This will enable the Quit button to return to the main menu, when timed out while loading.
        if (mGamePlayerListener != null)
        {
            mGamePlayerListener.OnPlayerQuit();
        }
    }

    /// <summary>
    /// Called when a participant unexpectedly leaves (e.g. due to a network error).
    /// </summary>
    public void OnParticipantLeft (Participant participant)
    {
        // A lost opponent ends the match at once. LeaveRoom then leads to OnLeftRoom, so the
        // player listener can receive OnPlayerQuit twice.
        if (mGamePlayerListener != null)
        {
            mGamePlayerListener.OnPlayerQuit();
        }

        PlayGamesPlatform.Instance.RealTime.LeaveRoom();
    }

    /// <summary>
    /// Called when one or more remote participants join the room.
    /// </summary>
    public void OnPeersConnected (string[] participantIds)
    {
    }

    /// <summary>
    /// Called when one or more remote participants leave the room.
    /// </summary>
    public void OnPeersDisconnected (string[] participantIds)
    {
        if (mGamePlayerListener != null)
        {
            mGamePlayerListener.OnPlayerQuit();
        }

        PlayGamesPlatform.Instance.RealTime.LeaveRoom();
    }

    /// <summary>
    /// Called when a packet is receieved from a remote participant.
    /// </summary>
    public void OnRealTimeMessageReceived (bool isReliable, string senderId, byte[] data)
    {
        // Only reliable messages are handled, which matches how every send here uses the reliable
        // channel.
        if (isReliable && data != null)
        {
            string messageReceived = Encoding.Default.GetString(data);
            // Empty entries are removed, so "A::B" splits into two words and a blank field shifts
            // later fields forward by one place.
            string[] words = messageReceived.Split(new string[] { ":" }, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            switch (words[0])
            {
                case "GAME_START_CMD":

                    // send game_start_cnf
                    // update local to let me know.
                    SendByteDataMessage(MESSAGES[GAME_START_CNF]);

                    // The confirm is sent back whatever the state is, so the peer's resend loop
                    // can stop. The bit is cleared only while it is set, which makes duplicate
                    // commands from resends harmless.
                    if ( ( mState & MP_STATE_GAME_START_CMD_SENT ) != 0 )
                    {
                        mState &= ~MP_STATE_GAME_START_CMD_SENT;
                        // Example: from state 6, a received CMD leaves 4. When the CNF has already
                        // cleared bit 4 the state is 0 here, so the handshake has finished on this
                        // side.
                        if (mState == MP_STATE_NONE)
                        {
                            // Stop the resend delay timer since both players are ready for the game.
                            mGameStartResendDelayTimer = 0.0f;
                            mGameStartResendTimer = 0;
                            // Moves straight into the battle stage (8 | 16) so that BATTLE_START
                            // messages can clear those bits later.
                            mState = MP_STATE_GAME_START;
                            if (mGameSetupListener != null)
                            {
                                mGameSetupListener.OnGameStart();
                            }
                        }
                    }

                break;

                case "GAME_START_CNF":

                    // Stop the resend delay timer since both players are ready for the game.
                    mGameStartResendDelayTimer = 0.0f;
                    // Any confirm proves the peer got our command, so resending stops even if this
                    // side still waits for the peer's command.
                    mGameStartResendTimer = 0;

                    // update local to let me know.
                    if ((mState & MP_STATE_GAME_START_CNF_SENT) != 0)
                    {
                        // From state 6, a received CNF leaves 2; if the peer's command already
                        // cleared bit 2, the state reaches 0 and the game starts.
                        mState &= ~MP_STATE_GAME_START_CNF_SENT;
                        if (mState == MP_STATE_NONE)
                        {
                            mState = MP_STATE_GAME_START;
                            if (mGameSetupListener != null)
                            {
                                mGameSetupListener.OnGameStart();
                            }
                        }
                    }

                break;

                case "BATTLE_START_CMD":

                    // Send the Hero and Heroic stats to the Evil Battle.
                    string message = MESSAGES[BATTLE_START_CNF]
                                                    + ":" + GetHero()
                                                    + ":" + GetHeroLevel()
                                                    + ":" + GetHeroExp();

                    // Always replies with this side's hero, level and exp so the peer can fill its
                    // opponent fields, even when the state is already zero.
                    byte[] messageToSend = Encoding.Default.GetBytes(message);
                    PlayGamesPlatform.Instance.RealTime.SendMessageToAll(true, messageToSend);

                    // update local to let me know.
                    if (mState != MP_STATE_NONE)
                    {
                        // The check is against zero and not against bit 8 itself, so when the
                        // state is 24 a command clears bit 8 and leaves 16 until the confirm
                        // arrives.
                        mState &= ~MP_STATE_BATTLE_START_CMD_SENT;
                        if (mState == MP_STATE_NONE)
                        {
                            // Stop the resend delay timer since both players are ready for the game.
                            mBattleStartResendDelayTimer = 0.0f;
                            mBattleStartResendTimer = 0;

                            if (mGameLevelListener != null)
                            {
                                mGameLevelListener.OnPlayerReady();
                            }
                        }
                    }

                break;

                case "BATTLE_START_CNF":

                    // Stop the resend delay timer since both players are ready for the game.
                    mBattleStartResendDelayTimer = 0.0f;
                    // Resending stops before the payload is checked, so even a malformed confirm
                    // ends the retries.
                    mBattleStartResendTimer = 0;

                    // Put the Evil Battle stats into the my memory
                    if (!TryReadHeroEvilStats(words))
                    {
                        // A confirm that fails to parse leaves the state bits set, so
                        // OnPlayerReady waits for a later, well-formed confirm.
                        break;
                    }

                    // update local to let me know.
                    if (mState != MP_STATE_NONE)
                    {
                        // Example: at state 24 the confirm clears 16, leaving 8; once the peer's
                        // command has also arrived, the state is 0 and the level listener is told.
                        mState &= ~MP_STATE_BATTLE_START_CNF_SENT;
                        if (mState == MP_STATE_NONE)
                        {
                            if (mGameLevelListener != null)
                            {
                                mGameLevelListener.OnPlayerReady();
                            }
                        }
                    }

                break;

                case "PLAYER_QUIT_IND":

                    // Put the Evil's score in my memory
                    if (!TryReadHeroEvilStats(words))
                    {
                        // Malformed quit messages are dropped without leaving the room.
                        break;
                    }

                    // Only in Battle does a quit lead to leaving the room, which then goes through
                    // OnLeftRoom; elsewhere only the opponent's stats are updated.
                    if (SceneManager.GetActiveScene ().name == "Battle")
                    {
                        PlayGamesPlatform.Instance.RealTime.LeaveRoom();
                    }

                    break;

                default:

                    break;
            }
        }
    }

    public void OnRoomSetupProgress(float percent)
    {
    }

    public void OnRoomConnected(bool success)
    {
        if (success)
        {
            if (mGameSetupListener != null)
            {
                // This expects at least two connected participants, which matches the one-opponent
                // request in CreateQuickGame.
                Participant self = PlayGamesPlatform.Instance.RealTime.GetSelf();
                List<Participant> otherPlayers = PlayGamesPlatform.Instance.RealTime.GetConnectedParticipants();

                // If we are the Minimum Attribute, then we are Player1,
                // where we store the Players names.
                if (self.ParticipantId == otherPlayers[0].ParticipantId)
                {
                    // Whichever of the first two entries is this device, its name is stored as
                    // player 1 and the other entry is announced as the opponent. If neither entry
                    // matches, no names are set.
                    mPlayer1Name = otherPlayers[0].DisplayName;
                    mPlayer2Name = otherPlayers[1].DisplayName;
                    mGameSetupListener.OnPlayerEntered(otherPlayers[1].DisplayName);
                }
                else if (self.ParticipantId == otherPlayers[1].ParticipantId)
                {
                    mPlayer1Name = otherPlayers[1].DisplayName;
                    mPlayer2Name = otherPlayers[0].DisplayName;
                    mGameSetupListener.OnPlayerEntered(otherPlayers[0].DisplayName);
                }
            }
        }
        else
        {
            // A failed connection is reported as a cancel, which sends the setup screen the same
            // signal as leaving the room.
            if (mGameSetupListener != null)
            {
                mGameSetupListener.OnGameCancel();
            }
        }
    }

    public void Start()
    {
        // bannerView is static, so only the first Start across all scenes sets up ads and loads
        // the first banner.
        if (bannerView == null)
        {
            MobileAds.Initialize("ca-app-pub-0000000000000000~0000000000");
            RequestBanner();
            AdRequest request = new AdRequest.Builder()
                                            .Build();
            bannerView.LoadAd(request);
        }
    }

    public void Update()
    {
        // Every 600 seconds a new ad request is loaded into the same banner, and the banner is
        // created first if Start has not done so.
        mAdTimer -= Time.deltaTime;
        if (mAdTimer < 0.0f)
        {
            if (bannerView == null)
            {
                MobileAds.Initialize("ca-app-pub-0000000000000000~0000000000");
                RequestBanner();
            }
            AdRequest request = new AdRequest.Builder()
                                        .Build();
            bannerView.LoadAd(request);
            mAdTimer = AD_TIMEOUT_MAX;
        }

        // Each time the 2-second delay runs out, one GAME_START_CMD is sent and the counter drops
        // by one. Example: after SendPlayerReady the sends happen at about 2, 4, …, 60 seconds, 30
        // in all, unless a reply clears the counter first.
        if (mGameStartResendTimer != 0)
        {
            mGameStartResendDelayTimer -= Time.deltaTime;
            if (mGameStartResendDelayTimer <= 0.0f)
            {
                SendByteDataMessage(MESSAGES[GAME_START_CMD]);

                // On the last send the delay is zeroed with the counter, so both read as idle.
                mGameStartResendTimer--;
                if (mGameStartResendTimer != 0)
                {
                    mGameStartResendDelayTimer = GAME_START_CMD_RESEND_DELAY;
                }
                else
                {
                    mGameStartResendDelayTimer = 0.0f;
                }
            }
        }

        // Same scheme for BATTLE_START_CMD, which adds up to 30 timed resends after the immediate
        // send in SendPlayerReady2.
        if (mBattleStartResendTimer != 0)
        {
            mBattleStartResendDelayTimer -= Time.deltaTime;
            if (mBattleStartResendDelayTimer <= 0.0f)
            {
                SendByteDataMessage(MESSAGES[BATTLE_START_CMD]);

                mBattleStartResendTimer--;
                if (mBattleStartResendTimer != 0)
                {
                    mBattleStartResendDelayTimer = BATTLE_START_CMD_RESEND_DELAY;
                }
                else
                {
                    mBattleStartResendDelayTimer = 0.0f;
                }
            }
        }
    }
}
