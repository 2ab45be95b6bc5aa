// Leaderboard ids of the game's Play Games console entry; these are placeholders.
public static class GPGSIds
{
    public const string leaderboard_leaderboard = "leaderboard_placeholder_singleplayer";
    public const string leaderboard_leaderboard_multiplayer = "leaderboard_placeholder_multiplayer";
}
