/*
 * Each test starts the example host through Play with a ';'-separated command script and then
 * filters its standard output by line prefix to check how the Main menu behaves. Play.Mark prints
 * a "show: Main Camera" line, and Part uses it to split the output so that a test can compare what
 * was shown before and after a point. Settings pass between runs only through the prefs file: a
 * second Play is given the first run's PrefsFile. The account argument decides whether the sign-in
 * succeeds.
 */
using System.Linq;
using Xunit;

/// <summary>The menu scene "Main": jobs 1 to 10.</summary>
public class MenuTests
{
    [Fact]
    public void MainOpensWithSavedStatsChoicesSignInAndBanner()
    {
        // Play.Prefs writes these key=value lines to a new temporary file, which the host reads as
        // its saved prefs; sound_effects is absent, so it keeps its default.
        string prefs = Play.Prefs("highscore=120", "highscore_multiplayer=7", "music=0", "particle_effects=0");
        // Part(0) covers the first 5 frames and Part(1) the 30 frames after the mark, so the fade
        // can be checked at two moments of one run.
        var play = new Play("frames 5; show Fade; " + Play.Mark + "; frames 30; show Fade; show Score; show Button; show FloorTile", "alice", null, prefs);

        Assert.Single(play.Part(0).Shown("Fade"));
        Assert.Empty(play.Part(1).Shown("Fade"));
        // Each floor tile clone prints its own line, so at least 19 * 64 = 1216 such lines are
        // expected.
        Assert.True(play.Shown("FloorTile(Clone)").Length >= 19 * 64);
        // The best scores printed here, 120 and 7, can only come from the two highscore keys in
        // the prefs file.
        Assert.Contains("show: ScoreSingleplayer (0.00, 0.00, 0.00) \"Best score: 120\"", play.Lines("show: Score"));
        Assert.Contains("show: ScoreMultiplayer (0.00, 0.00, 0.00) \"Best score: 7\"", play.Lines("show: Score"));
        // The trailing space in "On " keeps out names that merely continue past "On"; Split('
        // ')[1] takes the object name after "show:".
        string[] toggles = play.Shown("Button").Where(l => l.Contains("Off") || l.Contains("On ")).ToArray();
        // Music and particle effects were saved as 0 and show Off, while sound effects, which have
        // no saved key, show On.
        Assert.Equal(new[] { "ButtonMusicOff", "ButtonSoundEffectsOn", "ButtonParticleEffectsOff" }, toggles.Select(l => l.Split(' ')[1]));
        Assert.Single(play.Lines("playgames: signed in as alice"));
        Assert.Single(play.Lines("ad: banner 320x50 Top"));
        // With music=0 saved, the boot must not print a "music: on" line.
        Assert.Empty(play.Lines("music: on"));
    }

    [Fact]
    public void SwipeSnapsToTheNearestPageWithTabsArrowsAndSound()
    {
        var play = new Play("frames 40; swipe -300; frames 60; show Tab; show Pages");

        Assert.Single(play.Lines("audio: ButtonSwipeSfx"));
        // The pages start on page 2 at x -540, and each page is 540 wide. A drag of -300 leaves
        // them at -840, which is 240 from page 3 at -1080 but 300 from page 2, so they snap to
        // -1080.
        Assert.Equal(-1080, Play.X(play.Shown("Pages").Single()), 1);
        // The first line matching "Tab" is skipped; the rest are the four page tabs and the two
        // arrows, in output order, with page 3 selected.
        Assert.Equal(new[] { "Tab1Unselected", "Tab2Unselected", "Tab3Selected", "Tab4Unselected", "TabLeft", "TabRight" },
            play.Shown("Tab").Skip(1).Select(l => l.Split(' ')[1]));
    }

    [Fact]
    public void SwipeRules()
    {
        // From page 2 a drag right goes to page 1, which hides the left arrow; a drag right there
        // finds no page within a page width and snaps back; a long drag left reaches page 4, which
        // hides the right arrow; while the hero selection is shown the pages do not move.
        var play = new Play("frames 40; swipe 200; frames 60; show Tab; show Pages; swipe 300; frames 60; show Pages; "
            + Play.Mark + "; swipe -1700; frames 60; show Tab; show Pages; click OnClickPlay; frames 60; swipe 500; frames 60; show Pages");

        // Both Pages lines read 0: the drag of 200 from -540 lands at -340, which snaps to page 1,
        // and the next drag of 300 snaps back to 0.
        Assert.Equal(new[] { 0f, 0f }, play.Part(0).Shown("Pages").Select(p => (float)System.Math.Round(Play.X(p))));
        Assert.Contains("show: Tab1Selected (0.00, 0.00, 0.00)", play.Part(0).Shown("Tab"));
        Assert.DoesNotContain(play.Part(0).Shown("Tab"), l => l.StartsWith("show: TabLeft"));
        // A drag of -1700 from 0 gives -1700, and the nearest page is page 4 at -1620; the later
        // drag of 500 during the hero selection leaves the pages there.
        Assert.Equal(new[] { -1620f, -1620f }, play.Part(1).Shown("Pages").Select(p => (float)System.Math.Round(Play.X(p))));
        Assert.Contains("show: Tab4Selected (0.00, 0.00, 0.00)", play.Part(1).Shown("Tab"));
        Assert.DoesNotContain(play.Part(1).Shown("Tab"), l => l.StartsWith("show: TabRight"));
        // Four drags are made, but only three swipe sounds are expected.
        Assert.Equal(3, play.Count("audio: ButtonSwipeSfx"));
    }

    [Fact]
    public void MusicToggleIsSavedAndHoldsAfterARestart()
    {
        var first = new Play("frames 40; click OnClickMusic; frames 1; show ButtonMusic");
        // Saved reads the prefs file back after the host has exited, so the click must have been
        // written to disk.
        Assert.Equal("0", first.Saved["music"]);
        Assert.Single(first.Lines("music: off"));
        Assert.Equal(new[] { "show: ButtonMusicOff (0.00, 0.00, 0.00)" }, first.Shown("ButtonMusic"));

        // The second process starts fresh but reads the first run's prefs file, so the button
        // first shows Off and then On after the click.
        var second = new Play("frames 40; show ButtonMusic; click OnClickMusic; frames 1; show ButtonMusic", null, null, first.PrefsFile);
        Assert.Equal(new[] { "show: ButtonMusicOff (0.00, 0.00, 0.00)", "show: ButtonMusicOn (0.00, 0.00, 0.00)" }, second.Shown("ButtonMusic"));
        // Starting with music off prints no "music: off" line, so the only music line comes from
        // the click.
        Assert.Equal(new[] { "music: on" }, second.Lines("music:"));
        Assert.Equal("1", second.Saved["music"]);
    }

    [Fact]
    public void SoundEffectsOffSilencesEveryEffectAndHoldsAfterARestart()
    {
        var first = new Play("frames 40; click OnClickSoundEffects; " + Play.Mark + "; swipe -300; frames 60; click OnClickPlay; frames 60");
        // The click that turns effects off still plays its own button sound once, before the mark.
        Assert.Single(first.Part(0).Lines("audio: ButtonSfx"));
        Assert.Empty(first.Part(1).Lines("audio:"));
        Assert.Equal("0", first.Saved["sound_effects"]);

        // The restart reads sound_effects=0 back, so the click on Play makes no sound.
        var second = new Play("frames 40; show ButtonSoundEffects; click OnClickPlay; frames 5", null, null, first.PrefsFile);
        Assert.Equal(new[] { "show: ButtonSoundEffectsOff (0.00, 0.00, 0.00)" }, second.Shown("ButtonSoundEffects"));
        Assert.Empty(second.Lines("audio:"));
    }

    [Fact]
    public void PlaySlidesToHeroSelectionWithTheStoredHeroHighlighted()
    {
        var play = new Play("frames 40; click OnClickPlay; frames 25; show Screen; " + Play.Mark + "; frames 30; show Screen; show HeroSelectionHero");

        // After 25 frames the title screen is still moving, at an x above 0.
        Assert.True(Play.X(play.Part(0).Shown("TitleScreen").Single()) > 0);
        Assert.Equal(new[] { "show: HeroSelectionScreen (0.00, 0.00, 0.00)" }, play.Part(1).Shown("HeroSelectionScreen"));
        Assert.Empty(play.Part(1).Shown("TitleScreen"));
        // Split('[', ']')[1] takes the text inside the first brackets, the hero's state; with
        // fresh prefs the first cell is the selected one.
        Assert.Equal(new[] { "SelectedState", "UnselectedState", "UnselectedState", "UnselectedState", "UnselectedState", "UnselectedState" },
            play.Shown("HeroSelectionHero").Select(l => l.Split('[', ']')[1]));
    }

    [Fact]
    public void ChoosingAHeroHighlightsItAloneAndStoresIt()
    {
        // The grid holds ids 0, 2, 4 over 1, 3, 5: the female elf (3) is the fifth cell.
        var play = new Play("frames 40; click OnClickPlay; frames 60; click OnClickHeroElfF; frames 1; click OnClickBack; frames 60; click OnClickPlay; frames 60; show HeroSelectionHero");

        Assert.Equal(new[] { "UnselectedState", "UnselectedState", "UnselectedState", "UnselectedState", "SelectedState", "UnselectedState" },
            play.Shown("HeroSelectionHero").Select(l => l.Split('[', ']')[1]));
    }

    [Fact]
    public void BackSlidesFromHeroSelectionToTheTitle()
    {
        var play = new Play("frames 40; click OnClickPlay; frames 60; click OnClickBack; frames 60; show Screen; show TabView");

        // Concat checks in one assertion that the title screen is at the origin and that no hero
        // selection screen line exists.
        Assert.Equal(new[] { "show: TitleScreen (0.00, 0.00, 0.00)" }, play.Shown("TitleScreen").Concat(play.Shown("HeroSelectionScreen")));
        Assert.Single(play.Shown("TabView"));
    }

    [Fact]
    public void ClicksAreIgnoredWhileAnAnimationRuns()
    {
        // The second Play click comes 1 frame after the first, and Back and Music come while the
        // slide still runs.
        var play = new Play("frames 40; click OnClickPlay; frames 1; click OnClickPlay; frames 30; click OnClickBack; click OnClickMusic; frames 30; show Screen; show ButtonMusic");

        // Only the first click makes a sound, the screen stays on the hero selection and music
        // stays On, so all three later clicks were dropped.
        Assert.Single(play.Lines("audio: ButtonSfx"));
        Assert.Single(play.Shown("HeroSelectionScreen"));
        Assert.Equal(new[] { "show: ButtonMusicOn (0.00, 0.00, 0.00)" }, play.Shown("ButtonMusic"));
    }

    [Fact]
    public void SelectFadesOutAndLoadsTheBattleWithTheChosenHero()
    {
        // The elf zigzags: once at the tapped x it runs up and sideways.
        var play = new Play("seed 3; frames 40; click OnClickPlay; frames 60; click OnClickHeroElfM; click OnClickSelect; frames 40; show Fade; frames 100; tap 270 200; frames 30; show Hero ; frames 30; show Hero ");

        Assert.Single(play.Shown("Fade"));
        Assert.Single(play.Lines("scene: Battle"));
        // The trailing space in "Hero " keeps out other names that begin with "Hero".
        string[] hero = play.Shown("Hero ");
        Assert.True(Play.Y(hero[1]) > Play.Y(hero[0]) && Play.X(hero[1]) != Play.X(hero[0]));
    }

    [Fact]
    public void LeaderboardButtonsShowTheirBoardWhenSignedIn()
    {
        // Signed in as "alice", each leaderboard button shows its own board, and ShowLeaderboard
        // shows the singleplayer board before OnClickMultiplayer and the multiplayer board after
        // it.
        var play = new Play("frames 40; click OnClickLeaderboardSingleplayer; frames 30; click OnClickLeaderboardMultiplayer; frames 30; click ShowLeaderboard; click OnClickMultiplayer; frames 30; click ShowLeaderboard", "alice");

        Assert.Equal(new[]
        {
            "leaderboard: show leaderboard_placeholder_singleplayer: no scores",
            "leaderboard: show leaderboard_placeholder_multiplayer: no scores",
            "leaderboard: show leaderboard_placeholder_singleplayer: no scores",
            "leaderboard: show leaderboard_placeholder_multiplayer: no scores",
        }, play.Lines("leaderboard:"));
    }

    [Fact]
    public void WithoutSignInLeaderboardsAndMultiplayerOnlyTrySignIn()
    {
        var play = new Play("frames 40; click OnClickLeaderboardSingleplayer; frames 30; click OnClickMultiplayer; frames 60; click ShowLeaderboard; show Screen");

        // With no account, exactly three failed sign-in lines are expected, no board is shown and
        // the title stays in place.
        Assert.Equal(3, play.Count("playgames: sign-in failed"));
        Assert.Empty(play.Lines("leaderboard:"));
        Assert.Equal(new[] { "show: TitleScreen (0.00, 0.00, 0.00)" }, play.Shown("TitleScreen").Concat(play.Shown("HeroSelectionScreen")));
    }
}
