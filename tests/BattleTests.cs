/*
 * Each test builds a scripted run of the game from taps at screen coordinates, frame counts,
 * button clicks and show requests. It then asserts on the printed lines it gets back: object names
 * with positions and states, audio, scene loads, leaderboard reports and saved preferences. The
 * tests read Part(n) as the output before the first Play.Mark, between marks, or after the last
 * one. ShatteredFromASheet instead runs Program.Main in this process and inspects engine objects
 * frame by frame. Expected counts and coordinates hold only for the exact seeds, taps and frame
 * counts written here.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The battle scene "Battle": jobs 5 and 11 to 17. Seeds and taps pick a level and a path.</summary>
public class BattleTests
{
    [Fact]
    public void TheLevelIsBuilt()
    {
        // The trailing space in "Hero " narrows the query to the hero itself, leaving out names
        // that merely contain Hero, such as HeroNPC or TextHeroLevel.
        var play = new Play(Play.Battle(11) + "; show (Clone); show Hero ; show EnemyBoss; show TextHero; show TextPlayer");

        Assert.Equal(17 * 64, play.Shown("FloorTile").Length);
        Assert.Equal(65, play.Shown("WallSideLeftMid(Clone)").Length);
        Assert.Equal(65, play.Shown("WallSideRightMid(Clone)").Length);
        Assert.Equal(11, play.Shown("Door").Length);
        Assert.Single(play.Shown("Carpet(Clone)"));
        Assert.Single(play.Shown("Chest"));
        Assert.Equal(2, play.Shown("Skull(Clone)").Length);
        Assert.Equal(51, play.ShownEnemies.Length);
        Assert.Equal(9, new[] { "Scroll", "Spellbook", "KnightSword", "Shield", "Gift" }.Sum(i => play.Shown(i + "(Clone)").Length));
        Assert.Equal(new[] { "show: Hero (0.00, -4.68, 0.00)" }, play.Shown("Hero "));
        Assert.Equal(new[] { "show: EnemyBoss (0.00, 15.56, 0.00)" }, play.Shown("EnemyBoss"));
        Assert.Single(play.Shown("WindowLevel(Clone)"));
        Assert.Equal(new[] { "show: Text1(Clone) (-2.40, 0.68, -0.00)" }, play.Shown("Text1(Clone)"));
        // Where keeps only the names with at least one shown line, so comparing against the full
        // list asserts that all three texts were shown.
        Assert.Equal(new[] { "TextHeroLevel", "TextHeroExp", "TextPlayerName" }, new[] { "TextHeroLevel", "TextHeroExp", "TextPlayerName" }.Where(t => play.Shown(t).Any()));
    }

    /// <summary>
    /// Chooses a hero with the given click, taps mid-screen, then samples the hero every 15 frames,
    /// 20 times (300 frames). It returns, in order, the x of each sample taken while the hero is in
    /// RunState.
    /// </summary>
    private static float[] HeroXs(string chooseHero, int seed)
    {
        var play = new Play(Play.Battle(seed, chooseHero) + "; tap 270 200" + string.Concat(Enumerable.Repeat("; frames 15; show Hero ", 20)));
        return play.Shown("Hero ").Where(l => l.Contains("RunState")).Select(Play.X).ToArray();
    }

    /// <summary>
    /// True when some later sample lies left of the first, and from that point on some sample is
    /// further right than the one before it.
    /// </summary>
    private static bool TurnsBack(float[] xs)
    {
        // firstLeft indexes the array after Skip(1), so the first left sample is xs[firstLeft +
        // 1]. Example: xs = [0, 0.5, -1, -2, -1.5] gives firstLeft = 1. The Zip then pairs (-2
        // after -1), which is false, and (-1.5 after -2), which is true, so the hero turned back.
        int firstLeft = System.Array.FindIndex(xs.Skip(1).ToArray(), x => x < xs[0]);
        return firstLeft >= 0 && xs.Skip(firstLeft + 2).Zip(xs.Skip(firstLeft + 1), (next, x) => next > x).Any(right => right);
    }

    [Fact]
    public void TapStartsTheRunAndEachHeroMovesByItsType()
    {
        // The knight runs to the tapped side, then straight up.
        var knight = new Play(Play.Battle(11) + "; tap 60 200; frames 60; show Hero ; frames 120; show Hero ; frames 60; show Hero ");
        string[] hero = knight.Shown("Hero ");
        Assert.True(Play.X(hero[0]) < -0.5 && Play.Y(hero[0]) == -4.68f);
        // The same x 120 and 180 frames after the first sample means the knight has stopped moving
        // sideways and only climbs.
        Assert.Equal(-2.21f, Play.X(hero[1]));
        Assert.Equal(-2.21f, Play.X(hero[2]));
        Assert.True(Play.Y(hero[2]) > Play.Y(hero[1]) + 0.5);

        // From the middle the elf zigzags and the wizard swings round: both head left, then turn back.
        Assert.True(TurnsBack(HeroXs("click OnClickHeroElfM", 22)));
        Assert.True(TurnsBack(HeroXs("click OnClickHeroWizardM", 11)));
    }

    [Fact]
    public void AWeakerEnemyGivesExpAndAStrongerOneKillsTheHero()
    {
        // Level 1 beats the level 1 swamp monsters: the first gives 1 exp, the second the level up
        // at 2 exp; a level 2 skeleton then kills the hero.
        var play = new Play(Play.Battle(4) + "; tap 270 200; frames 45; show TextHero; show Text1(Clone); " + Play.Mark
            + "; frames 50; show TextHero; show Text2(Clone); " + Play.Mark + "; frames 1500; show Hero ; show TextDefeat");

        // Three parts from two marks: 45 frames after the tap, 50 frames later, and 1500 frames
        // after that.
        Play first = play.Part(0), second = play.Part(1), last = play.Part(2);
        Assert.EndsWith("\"+1 EXP\"", first.Shown("TextHeroExp").Single());
        Assert.EndsWith("\"\"", first.Shown("TextHeroLevel").Single());
        Assert.Single(first.Shown("Text1(Clone)"));
        Assert.EndsWith("\"LevelUp\"", second.Shown("TextHeroLevel").Single());
        Assert.Single(second.Shown("Text2(Clone)"));
        Assert.Contains("[EndState]", last.Shown("Hero ").Single());
        Assert.Single(last.Shown("TextDefeat(Clone)"));
        // HitSfx is searched over the whole run, not one part.
        Assert.NotEmpty(play.Lines("audio: HitSfx"));
    }

    [Fact]
    public void AScrollWarpsTheHero()
    {
        var play = new Play(Play.Battle(31) + "; tap 270 200; frames 290; show Hero ; show Scroll; " + Play.Mark + "; frames 80; show Hero ; show Scroll");

        // One of the two scrolls is gone after the mark, with exactly one PowerUpSfx, so the hero
        // took it within those 80 frames.
        Assert.Equal(2, play.Part(0).Shown("Scroll(Clone)").Length);
        Assert.Single(play.Part(1).Shown("Scroll(Clone)"));
        Assert.Single(play.Part(1).Lines("audio: PowerUpSfx"));
        // Far further than one unit a second would carry it.
        Assert.True(Play.Y(play.Part(1).Shown("Hero ").Single()) - Play.Y(play.Part(0).Shown("Hero ").Single()) > 3);
    }

    [Fact]
    public void ASpellbookSendsOutFourFireballsThatKillEnemies()
    {
        var play = new Play(Play.Battle(36) + "; tap 480 200; frames 310; show (Clone); " + Play.Mark + "; frames 10; show Fireball; " + Play.Mark + "; frames 50; show (Clone)");

        // Enemies already in EndState are counted before the pickup, so the last check counts only
        // deaths after the fireballs appear.
        int deadBefore = play.Part(0).ShownEnemies.Count(l => l.Contains("EndState"));
        Assert.Empty(play.Part(0).Shown("Fireball"));
        // Four fireballs exist 10 frames after the mark, and none did at the mark.
        Assert.Equal(4, play.Part(1).Shown("Fireball(Clone)").Length);
        Assert.Single(play.Part(1).Lines("audio: PowerUpSfx"));
        Assert.True(play.Part(2).ShownEnemies.Count(l => l.Contains("EndState")) >= deadBefore + 3);
    }

    [Fact]
    public void ASwordGivesExactlyOneLevel()
    {
        // At level 2 with 2 exp the sword adds the 2 exp missing to level 3.
        var play = new Play(Play.Battle(58) + "; tap 380 200; frames 180; show Text; show KnightSword; " + Play.Mark + "; frames 10; show Text; show KnightSword");

        // Text2(Clone) before the pickup and Text3(Clone) after it, with a PowerUpSfx between,
        // show the sword raising the hero by one level.
        Assert.Single(play.Part(0).Shown("Text2(Clone)"));
        Assert.Equal(2, play.Part(0).Shown("KnightSword(Clone)").Length);
        Assert.Single(play.Part(1).Lines("audio: PowerUpSfx"));
        Assert.Single(play.Part(1).Shown("Text3(Clone)"));
        Assert.EndsWith("\"+2 EXP\"", play.Part(1).Shown("TextHeroExp").Single());
        // One of the two swords is gone, so the pickup consumed it.
        Assert.Single(play.Part(1).Shown("KnightSword(Clone)"));
    }

    [Fact]
    public void AGiftBringsCompanionsThatFightBesideTheHero()
    {
        // The male knight gets an elf on his left and a wizard on his right; the wizard falls at once
        // to a stronger enemy, the elf runs on beside the hero.
        var play = new Play(Play.Battle(6) + "; tap 160 200; frames 170; show Male(Clone); show Hero ; " + Play.Mark + "; frames 30; show Male(Clone); show Hero ");

        Play first = play.Part(0), later = play.Part(1);
        string hero = first.Shown("Hero ").Single(), elf = first.Shown("ElfMale(Clone)").Single(), wizard = first.Shown("WizardMale(Clone)").Single();
        // The elf stands left of the hero, the wizard right, and the elf shares the hero's y.
        Assert.True(Play.X(elf) < Play.X(hero) && Play.X(wizard) > Play.X(hero));
        Assert.Equal(Play.Y(hero), Play.Y(elf));
        Assert.Contains("[RunState]", elf);
        Assert.Contains("[EndState]", wizard);
        // Thirty frames later the elf still shares the hero's y and has moved up, so it keeps pace
        // instead of staying behind.
        Assert.Equal(Play.Y(later.Shown("Hero ").Single()), Play.Y(later.Shown("ElfMale(Clone)").Single()));
        Assert.True(Play.Y(later.Shown("ElfMale(Clone)").Single()) > Play.Y(elf));
    }

    [Fact]
    public void TheCameraScrollsUpAndTheBossFightDecidesVictory()
    {
        var play = new Play(Play.Battle(11) + "; tap 60 200; frames 1020; " + Play.Mark + "; frames 180; " + Play.Mark
            + "; show Hero ; show EnemyBoss; frames 300; show Hero ; show EnemyBoss; show TextVictory");

        // The camera appears at y 0 and then at y 10, so the view has scrolled up by 10 during the
        // run.
        Assert.Equal(new[] { 0f, 10f }, play.Lines("show: Main Camera").Select(Play.Y));
        string[] hero = play.Part(2).Shown("Hero "), boss = play.Part(2).Shown("EnemyBoss");
        Assert.Contains("RunState", boss[0]);
        // The boss is closer to the hero after 300 more frames, then its fight ends in EndState.
        Assert.True(Play.Y(boss[1]) - Play.Y(hero[1]) < Play.Y(boss[0]) - Play.Y(hero[0]));
        Assert.Contains("[EndState]", boss[1]);
        // After winning, the hero stands idle at an exact spot, so any change to movement or
        // timing shows up here.
        Assert.Equal("show: Hero (-0.55, 10.13, 0.00) [IdleState]", hero[1]);
        Assert.Single(play.Shown("TextVictory(Clone)"));
    }

    [Fact]
    public void AStrongerBossDefeatsTheHero()
    {
        // Seed 7 with a tap at the right edge gives a boss stronger than the hero by the time they
        // meet; 1800 frames leave time for the whole fight.
        var play = new Play(Play.Battle(7) + "; tap 480 200; frames 1800; show Hero ; show EnemyBoss; show TextDefeat; show Main Camera");

        Assert.Contains("EndState", play.Shown("Hero ").Single());
        // The boss survives and goes back to IdleState.
        Assert.Contains("[IdleState]", play.Shown("EnemyBoss").Single());
        Assert.Single(play.Shown("TextDefeat(Clone)"));
    }

    [Fact]
    public void GameOverShowsTheResultSavesTheStatsAndReportsTheScore()
    {
        var play = new Play(Play.Battle(11) + "; tap 60 200; frames 1800; show Text; show Window", "alice");

        Assert.Single(play.Shown("TextVictory(Clone)"));
        Assert.Single(play.Shown("WindowGameOver(Clone)"));
        string score = play.Saved["highscore"];
        Assert.True(int.Parse(score) > 0);
        // The last two numbers follow wins, then games. A win from empty prefs gives 1 and 1; the
        // early defeat below, starting from wins=4 and games=9, gives 4 and 10.
        Assert.Equal(new[] { score, score, "1", "1" }, play.Numbers());
        Assert.Equal(new[] { "leaderboard: report " + score + " to leaderboard_placeholder_singleplayer" }, play.Lines("leaderboard:"));
        Assert.Equal("1", play.Saved["games"]);
        Assert.Equal("1", play.Saved["wins"]);
        // ExplosionSfx belongs to a defeat, so a victory must not play it.
        Assert.Empty(play.Lines("audio: ExplosionSfx"));
    }

    [Fact]
    public void AnEarlyDefeatExplodesTheEnemiesAndWritesAZeroScoreAsOneDigit()
    {
        // The prefs passed to Play start at 4 wins in 9 games, so the defeat must raise games to
        // 10 and leave wins at 4.
        var play = new Play(Play.Battle(1) + "; tap 270 200; frames 40; show WindowGameOver; frames 600; show (Clone); show WindowLevel", null, null, Play.Prefs("wins=4", "games=9"));

        string[] window = play.Shown("WindowGameOver(Clone)");
        // The game-over window is shown twice, 600 frames apart, and rises by more than one unit
        // in that time.
        Assert.True(Play.Y(window[1]) > Play.Y(window[0]) + 1);
        Assert.Single(play.Lines("audio: ExplosionSfx"));
        // On defeat, all 51 enemies of seed 1 end in ExplodeState.
        Assert.Equal(51, play.ShownEnemies.Count(l => l.Contains("ExplodeState")));
        Assert.Single(play.Shown("TextDefeat(Clone)"));
        Assert.Equal(new[] { "0", "0", "4", "10" }, play.Numbers());
        Assert.Equal("10", play.Saved["games"]);
        Assert.Equal("1", play.Saved["losses"]);
        // A zero score leaves no highscore key, though "0" still shows.
        Assert.False(play.Saved.ContainsKey("highscore"));
    }

    [Fact]
    public void ParticleEffectsShatterADeathOnlyWhenOn()
    {
        const string death = "; tap 270 200; frames 60; show New Game Object";
        var on = new Play(Play.Battle(1) + death);
        // Clicking the particle-effects button one frame before the battle turns effects off and
        // saves particle_effects as "0".
        var off = new Play("frames 1; click OnClickParticleEffects; " + Play.Battle(1) + death);

        // With effects on, a death leaves 64 unnamed pieces; with them off, none appear.
        Assert.Equal(64, on.Shown("New Game Object").Length);
        Assert.Empty(off.Shown("New Game Object"));
        Assert.Equal("0", off.Saved["particle_effects"]);

        // Enemies, the hero, the boss and the companions each shatter into pieces of their own frame.
        Assert.Equal(new[] { "Enemy", "Hero" }, ShatteredFromASheet(4, 270, 1600));
        // Seed 11 tapped at 60 reaches the boss fight within 1600 frames, and seed 6 tapped at 160
        // loses the wizard companion within 200, as in the tests above.
        Assert.Contains("EnemyBoss", ShatteredFromASheet(11, 60, 1600));
        Assert.Contains("HeroNPC", ShatteredFromASheet(6, 160, 200));
    }

    /// <summary>
    /// Plays a battle in this process with every character drawn from the right half of a sheet of
    /// its own, checks that each piece of a death is cut from that half and drawn over its own
    /// body, and returns the kinds of character that shattered.
    /// </summary>
    private static string[] ShatteredFromASheet(int seed, int tapX, int frames)
    {
        // A fresh prefs file and no account make the game start as a new player. These variables
        // are process-wide, so they stay set after this method returns.
        System.Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", Play.Prefs());
        System.Environment.SetEnvironmentVariable("PLAYGAMES_ACCOUNT", null);
        TextWriter console = System.Console.Out;
        // Output is discarded, and the battle script is fed to Program.Main on standard input, one
        // command per line. The script has no tap, so the battle waits for Engine.Tap below.
        System.Console.SetOut(TextWriter.Null);
        System.Console.SetIn(new StringReader(Play.Battle(seed).Replace("; ", "\n")));
        var sheets = new Dictionary<Texture2D, string>();
        var shattered = new SortedSet<string>();
        try
        {
            Program.Main();
            Hero hero = GameObject.Find("Hero").GetComponent<Hero>();
            // Companions are found by reflection: any public field of Hero holding a GameObject
            // with a HeroNPC component.
            IEnumerable<GameObject> companions = typeof(Hero).GetFields().Select(f => f.GetValue(hero)).OfType<GameObject>().Where(o => o.GetComponent<HeroNPC>());
            foreach (GameObject character in Engine.Objects.Where(o => o.GetComponent<Enemy>() || o.GetComponent<EnemyBoss>() || o.GetComponent<Hero>()).Concat(companions))
            {
                // A 32 by 16 texture per character, from which the sprite takes only the right
                // half, starting at x 16.
                var sheet = new Texture2D(32, 16);
                // The kind recorded is the type name of the MonoBehaviour that GetComponent
                // returns. The callers expect it to be Enemy, Hero, EnemyBoss or HeroNPC.
                sheets[sheet] = character.GetComponent<MonoBehaviour>().GetType().Name;
                character.GetComponent<SpriteRenderer>().sprite = Sprite.Create(sheet, new Rect(16, 0, 16, 16), new Vector2(0.5f, 0.5f), 50f);
            }
            Engine.Tap(tapX, 200);
            for (int frame = 0; frame < frames; frame++)
            {
                Engine.Frame();
                foreach (SpriteRenderer piece in Engine.Objects.Where(o => o.name == "New Game Object").Select(o => o.GetComponent<SpriteRenderer>()))
                {
                    // A piece rect starting below 16 would come from the left half, which no
                    // character uses.
                    Assert.InRange(piece.sprite.textureRect.x, 16, 30);
                    Assert.InRange(((Vector2)piece.bounds.center - piece.GetComponent<Rigidbody2D>().position).magnitude, 0, 0.01f);
                    // A piece whose texture is not one of the sheets makes this lookup throw,
                    // which fails the test.
                    shattered.Add(sheets[piece.sprite.texture]);
                }
            }
        }
        finally
        {
            // Restoring output in finally keeps later console output visible even when an
            // assertion above fails.
            System.Console.SetOut(console);
        }
        return shattered.ToArray();
    }

    [Fact]
    public void GameOverBackFadesToTheMenuAndPlayStartsANewBattle()
    {
        // Seed 1 with a mid-screen tap loses early, so 300 frames reach the game-over window.
        const string defeat = "; tap 270 200; frames 300; ";
        var back = new Play(Play.Battle(1) + defeat + "click OnClickBack; frames 40; show Fade; frames 20");
        var again = new Play(Play.Battle(1) + defeat + "click OnClickPlay; frames 60");

        // The fade is shown 40 frames after Back, before the menu scene loads.
        Assert.Single(back.Shown("Fade"));
        Assert.Equal(new[] { "scene: Main", "scene: Battle", "scene: Main" }, back.Lines("scene:"));
        // Sign-in is tried on the first load of the menu only.
        Assert.Single(back.Lines("playgames: sign-in failed"));
        // Play reloads the Battle scene straight from game over, without passing through the menu.
        Assert.Equal(new[] { "scene: Main", "scene: Battle", "scene: Battle" }, again.Lines("scene:"));
    }
}
