/*
 * Runs the menu scene: a title screen, a hero selection screen and a multiplayer screen that slide
 * sideways into each other, a full-screen Fade image, and a tiled floor backdrop. A click plays a
 * sound and stores a pending button pulse; Update then pulses that button's scale and, when the
 * pulse ends, starts a slide, a sign-in, a leaderboard, or a fade-out. Each slide has two phases:
 * the outgoing screen moves right out of view, then the incoming one moves left into the place the
 * outgoing one held. GameManager's setup callbacks start the fade-out to the Battle scene or send
 * the player back to the title.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// Registers itself as GameManager's setup listener in Start, so OnGameStart, OnGameCancel and
/// OnPlayerEntered arrive here. Every click handler ignores input while buttonAnimationTimer,
/// fadeOutTimer or screenTransitionType is nonzero.
/// </summary>
public class MainUI : MonoBehaviour, GameManager.GameSetupListener
{
    /// <summary>
    /// Its ScrollRect's horizontal swiping is turned off when leaving the title screen and back on
    /// when a slide to the title finishes.
    /// </summary>
    public GameObject MainView;
    /// <summary>
    /// Moved together with TitleScreen in every title slide, and hidden while the title screen is
    /// away.
    /// </summary>
    public GameObject TabView;
    public GameObject TitleScreen;
    public GameObject ButtonPlay;
    public GameObject ButtonLeaderboardSingleplayer;
    public GameObject ButtonLeaderboardMultiplayer;
    public GameObject ButtonMultiplayer;
    public GameObject ButtonCancel;
    public GameObject ButtonSelect;
    public GameObject ButtonBack;
    public GameObject ButtonMusicOff;
    public GameObject ButtonMusicOn;
    public GameObject ButtonSoundEffectsOff;
    public GameObject ButtonSoundEffectsOn;
    public GameObject ButtonParticleEffectsOff;
    public GameObject ButtonParticleEffectsOn;
    public GameObject HeroSelectionScreen;
    public GameObject HeroSelectionHero1;
    public GameObject HeroSelectionHero2;
    public GameObject HeroSelectionHero3;
    public GameObject HeroSelectionHero4;
    public GameObject HeroSelectionHero5;
    public GameObject HeroSelectionHero6;
    /// <summary>
    /// Full-screen image whose alpha Update drives: from 1 down to 0 on fade-in, from 0 up to 1 on
    /// fade-out.
    /// </summary>
    public GameObject Fade;
    public GameObject MultiplayerScreen;
    /// <summary>
    /// Sprite prefab copied across the backdrop by CreateBackground; its SpriteRenderer bounds set
    /// the grid spacing.
    /// </summary>
    public GameObject FloorTile;
    public Text ScoreSingleplayer;
    public Text ScoreMultiplayer;

    /// <summary>
    /// Looked up by object name in Start; the handlers that use it assume Start has already run.
    /// </summary>
    private GameManager gameManager;
    private SoundManager soundManager;

    /// <summary>
    /// Fade-out counts fadeOutTimer down from 1 at 2 per second, so it lasts 0.5 s. Zero means
    /// idle, and a nonzero value also blocks clicks and the cancel check in Update.
    /// </summary>
    private const float FADE_OUT_MAX = 1.0f;
    private const float FADE_OUT_SPEED = 2.0f;
    private float fadeOutTimer = 0;

    /// <summary>
    /// Fade-in works the same way, going from 1 to 0 in 0.5 s and using the timer itself as the
    /// alpha.
    /// </summary>
    private const float FADE_IN_MAX = 1.0f;
    private const float FADE_IN_SPEED = 2.0f;
    private float fadeInTimer = 0;

    /// <summary>
    /// Used through CalculateDeltaForMove. The step is (30 × deltaTime)² while that product is at
    /// most 1, so the speed changes with frame rate: 0.25 units per frame (15 per second) at 60
    /// fps, and 1 unit per frame (30 per second) at 30 fps.
    /// </summary>
    private const float SCREEN_TRANSITION_SPEED = 30.0f;
    /// <summary>
    /// Phase ids; 0 means no slide. Update handles the FROM_ phases by moving the outgoing screen
    /// right with the screen2 fields, then hands over to a TO_ phase that moves the incoming screen
    /// left with the screen1 fields.
    /// </summary>
    private const int SCREEN_TRANSITION_FROM_TITLE_SCREEN_TO_HERO_SELECTION_SCREEN = 1;
    private const int SCREEN_TRANSITION_FROM_TITLE_SCREEN_TO_MULTIPLAYER_SCREEN = 2;
    private const int SCREEN_TRANSITION_FROM_HERO_SELECTION_SCREEN_TO_TITLE_SCREEN = 3;
    private const int SCREEN_TRANSITION_FROM_HERO_SELECTION_SCREEN_TO_MULTIPLAYER_SCREEN = 4;
    private const int SCREEN_TRANSITION_FROM_MULTIPLAYER_SCREEN_TO_TITLE_SCREEN = 5;
    private const int SCREEN_TRANSITION_TO_TITLE_SCREEN = 6;
    private const int SCREEN_TRANSITION_TO_HERO_SELECTION_SCREEN = 7;
    private const int SCREEN_TRANSITION_TO_MULTIPLAYER_SCREEN = 8;
    /// <summary>
    /// Set back to 0 only in the TO_ phases, once the incoming screen reaches its end position.
    /// </summary>
    private int screenTransitionType = 0;
    /// <summary>
    /// screen1 is the incoming screen: it starts at the right camera edge and ends where the
    /// outgoing screen stood. screen2 is the outgoing screen: it starts at its current place and
    /// ends at the right edge. Both start fields are advanced each frame and hold the current
    /// position.
    /// </summary>
    private Vector3 screen1StartPosition;
    private Vector3 screen1EndPosition;
    private Vector3 screen2StartPosition;
    private Vector3 screen2EndPosition;

    /// <summary>
    /// The pulse phase grows by 10 per second and the scale is 1 + sin(phase)/10. It peaks at 1.1
    /// near phase π/2 (about 0.16 s) and ends when sin drops to 0 or below at phase π (about 0.31
    /// s).
    /// </summary>
    private const float BUTTON_ANIMATION_SPEED = 10.0f;
    private const float BUTTON_ANIMATION_SCALE = 10.0f;
    /// <summary>
    /// Nonzero ids naming which button pulses; 0 means none, and the ids are only compared for
    /// equality.
    /// </summary>
    private const int BUTTON_ANIMATION_PLAY = 7;
    private const int BUTTON_ANIMATION_MULTIPLAYER = 9;
    private const int BUTTON_ANIMATION_CANCEL = 10;
    private const int BUTTON_ANIMATION_SELECT = 12;
    private const int BUTTON_ANIMATION_BACK = 13;
    private const int BUTTON_ANIMATION_LEADERBOARD_SINGLE = 14;
    private const int BUTTON_ANIMATION_LEADERBOARD_MULTI = 15;
    /// <summary>
    /// Set by the click handlers; Update reads it and resets it to 0 once the pulse ends.
    /// </summary>
    private int buttonAnimationType = 0;
    private float buttonAnimationTimer = 0;

    /// <summary>
    /// Set by OnGameCancel only while on the multiplayer screen. It is read and cleared by the
    /// fade-out end, by the cancel check in Update and by the wait in the title phase.
    /// </summary>
    private bool isGameCancelled = false;
    /// <summary>
    /// True from a Cancel click until the title starts sliding back. While it is set, the return
    /// waits for the cancel callback or the timeout, and the automatic return in Update is skipped.
    /// </summary>
    private bool isCancelButtonClicked = false;
    /// <summary>
    /// Upper bound in seconds on that wait; the countdown starts only once the multiplayer screen
    /// has slid away.
    /// </summary>
    private const float CANCEL_TIMEOUT_TIMER_MAX = 3.0f;
    private float cancelTimeOutTimer = 0;

    private const int STATE_TITLE_SCREEN = 0;
    private const int STATE_HERO_SELECTION_SCREEN = 1;
    private const int STATE_MULTIPLAYER_SCREEN = 2;
    /// <summary>
    /// Static, so it keeps its value when the menu scene loads again, and Start reads it. It is set
    /// to the title before Battle loads; otherwise it changes when a slide finishes or in the
    /// restart path of Start.
    /// </summary>
    private static int state = STATE_TITLE_SCREEN;

    /// <summary>
    /// Static, so sign-in is requested only on the first Start, not when the scene loads again.
    /// </summary>
    private static bool isInitialized = false;

    /// <summary>
    /// Covers an area one screen wide and two screens tall, from the bottom edge up, with a centred
    /// tile grid plus one extra tile on each side. Example: width 10 and tile 3 give 3 columns with
    /// a 0.5 margin on each side. The first centre, at left+2, moves to left-1, and the loop places
    /// centres at -1, 2, 5, 8 and 11, so 5 tiles span -2.5 to 12.5.
    /// </summary>
    private void CreateBackground()
    {
        Vector3 cornerBottomLeft = Camera.main.ViewportToWorldPoint(new Vector3(0.0f, 0.0f, 0));
        Vector3 cornerTopRight = Camera.main.ViewportToWorldPoint(new Vector3(1.0f, 2.0f, 0));
        float width = cornerTopRight.x - cornerBottomLeft.x;
        float height = cornerTopRight.y - cornerBottomLeft.y;

        Vector3 tileSize = FloorTile.GetComponent<SpriteRenderer>().bounds.size;

        // Counts whole tiles only; the leftover from truncation is split evenly between both sides
        // below.
        int cols = (int)(width / tileSize.x);
        int rows = (int)(height / tileSize.y);

        Vector3 firstPosition = cornerBottomLeft;
        firstPosition.x += (width - cols * tileSize.x) / 2;
        // Positions are tile centres, hence the half-tile shift.
        firstPosition.x += tileSize.x / 2;
        firstPosition.y += (height - rows * tileSize.y) / 2;
        firstPosition.y += tileSize.y / 2;
        firstPosition.z = LevelManager.Z_LAYER_FLOOR;

        Vector3 lastPosition = firstPosition;
        lastPosition.x = firstPosition.x + cols * tileSize.x;
        lastPosition.y = firstPosition.y + rows * tileSize.y;

        // Widens the grid by one tile on every side so the margins left by truncation are covered
        // too.
        firstPosition.x -= tileSize.x;
        firstPosition.y -= tileSize.y;

        lastPosition.x += tileSize.x;
        lastPosition.y += tileSize.y;

        var p = firstPosition;

        // The strict less-than against a bound one tile past the last column gives cols + 2 tiles
        // per row and rows + 2 rows, barring float rounding.
        while (p.y < lastPosition.y)
        {
            var x = p.x;
            while (p.x < lastPosition.x)
            {
                Instantiate(FloorTile, p, Quaternion.identity);
                p.x += tileSize.x;
            }
            // Restores the row's starting x before stepping up a row.
            p.x = x;
            p.y += tileSize.y;
        }
    }

    /// <summary>
    /// Returns a non-negative step for one frame. With t = speed × deltaTime, Lerp toward a point t
    /// to the left moves t × t when t is at most 1; Lerp clamps t, so above 1 the step is t. At
    /// speed 30: 60 fps gives t 0.5 and a step of 0.25, and 20 fps gives a step of 1.5. Callers add
    /// the step to move right or subtract it to move left, then clamp at the target.
    /// </summary>
    private float CalculateDeltaForMove(Vector3 startPosition, Vector3 endPosition, float speed)
    {
        Vector3 p = startPosition;
        p.x -= speed * Time.deltaTime;
        p = Vector3.Lerp(startPosition, p, speed * Time.deltaTime);
        return startPosition.x - p.x;
    }

    /// <summary>
    /// Sets the object's x to the world x of the camera's right edge, keeps y and z, activates it
    /// and returns that position. Callers use it to place an incoming screen at its start and to
    /// compute an outgoing screen's end; the slide code in Update then writes the outgoing screen
    /// back to its recorded start plus one step.
    /// </summary>
    private Vector3 InitMoveScreenFromRight(GameObject gameObject)
    {
        Vector3 rightCorner = Camera.main.ViewportToWorldPoint(new Vector3(1, 1, 0));
        Vector3 startPosition = gameObject.transform.position;
        startPosition.x = rightCorner.x;
        gameObject.transform.position = startPosition;
        gameObject.SetActive(true);
        return startPosition;
    }

    /// <summary>
    /// Mirror of InitMoveScreenFromRight using the camera's left edge.
    /// </summary>
    private Vector3 InitMoveScreenFromLeft(GameObject gameObject)
    {
        Vector3 leftCorner = Camera.main.ViewportToWorldPoint(new Vector3(0, 1, 0));
        Vector3 startPosition = gameObject.transform.position;
        startPosition.x = leftCorner.x;
        gameObject.transform.position = startPosition;
        gameObject.SetActive(true);
        return startPosition;
    }

    /// <summary>
    /// Hero picks take effect at once: no pulse starts, the choice is stored in GameManager and the
    /// six portraits are redrawn.
    /// </summary>
    private void OnClickHeroButton(int hero)
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            gameManager.SetHero(hero);
            OnSelectHero(hero);
        }
    }

    /// <summary>
    /// Sets the two bools opposite to SelectHero, so only one of them is true. The Animator is read
    /// from the same GameObject as the Image.
    /// </summary>
    private void UnselectHero(GameObject gameObject)
    {
        var animator = gameObject.GetComponent<Image>().GetComponent<Animator>();
        animator.SetBool("UnselectedState", true);
        animator.SetBool("SelectedState", false);
    }

    private void SelectHero(GameObject gameObject)
    {
        var animator = gameObject.GetComponent<Image>().GetComponent<Animator>();
        animator.SetBool("UnselectedState", false);
        animator.SetBool("SelectedState", true);
    }

    /// <summary>
    /// Only queues the Back pulse; the slide from hero selection to the title starts when the pulse
    /// ends in Update.
    /// </summary>
    public void OnClickBack()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            buttonAnimationType = BUTTON_ANIMATION_BACK;
        }
    }
    // Button
    public void OnClickCancel()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            gameManager.CancelQuickGame();
            isCancelButtonClicked = true;
            buttonAnimationType = BUTTON_ANIMATION_CANCEL;
        }
    }
    /// <summary>
    /// Each of these six handlers only passes its LevelManager hero id to OnClickHeroButton.
    /// </summary>
    public void OnClickHeroElfF()
    {
        OnClickHeroButton(LevelManager.HERO_ELF_FEMALE);
    }
    public void OnClickHeroElfM()
    {
        OnClickHeroButton(LevelManager.HERO_ELF_MALE);
    }
    public void OnClickHeroKnightF()
    {
        OnClickHeroButton(LevelManager.HERO_KNIGHT_FEMALE);
    }
    public void OnClickHeroKnightM()
    {
        OnClickHeroButton(LevelManager.HERO_KNIGHT_MALE);
    }
    public void OnClickHeroWizardF()
    {
        OnClickHeroButton(LevelManager.HERO_WIZARD_FEMALE);
    }
    public void OnClickHeroWizardM()
    {
        OnClickHeroButton(LevelManager.HERO_WIZARD_MALE);
    }
    // Button
    public void OnClickLeaderboardSingleplayer()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            buttonAnimationType = BUTTON_ANIMATION_LEADERBOARD_SINGLE;
        }
    }
    // Button
    public void OnClickLeaderboardMultiplayer()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            buttonAnimationType = BUTTON_ANIMATION_LEADERBOARD_MULTI;
        }
    }
    // Button
    public void OnClickMultiplayer()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            gameManager.SetMultiplayer(true);
            buttonAnimationType = BUTTON_ANIMATION_MULTIPLAYER;
        }
    }
    // Button
    public void OnClickPlay()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            gameManager.SetMultiplayer(false);
            buttonAnimationType = BUTTON_ANIMATION_PLAY;
        }
    }
    // Button
    public void OnClickSelect()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            gameManager.SetNoSleep();
            buttonAnimationType = BUTTON_ANIMATION_SELECT;
        }
    }
    /// <summary>
    /// Shows the button for the new state and hides the other. The current state comes from
    /// SoundManager, not from which button is visible.
    /// </summary>
    public void OnClickMusic()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            if (soundManager.IsMusicOn())
            {
                ButtonMusicOff.SetActive(true);
                ButtonMusicOn.SetActive(false);
                soundManager.SetMusicOff();
            }
            else
            {
                ButtonMusicOn.SetActive(true);
                ButtonMusicOff.SetActive(false);
                soundManager.SetMusicOn();
            }
        }
    }
    /// <summary>
    /// Same pattern as OnClickMusic, but the setting lives in GameManager.
    /// </summary>
    public void OnClickParticleEffects()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            if (gameManager.IsParticleEffectsOn())
            {
                ButtonParticleEffectsOff.SetActive(true);
                ButtonParticleEffectsOn.SetActive(false);
                gameManager.SetParticleEffectsOff();
            }
            else
            {
                ButtonParticleEffectsOn.SetActive(true);
                ButtonParticleEffectsOff.SetActive(false);
                gameManager.SetParticleEffectsOn();
            }
        }
    }
    /// <summary>
    /// Same pattern as OnClickMusic, for sound effects.
    /// </summary>
    public void OnClickSoundEffects()
    {
        if (buttonAnimationTimer == 0 && fadeOutTimer == 0 && screenTransitionType == 0)
        {
            soundManager.PlayButtonSfx();
            if (soundManager.IsSoundEffectsOn())
            {
                ButtonSoundEffectsOff.SetActive(true);
                ButtonSoundEffectsOn.SetActive(false);
                soundManager.SetSoundEffectsOff();
            }
            else
            {
                ButtonSoundEffectsOn.SetActive(true);
                ButtonSoundEffectsOff.SetActive(false);
                soundManager.SetSoundEffectsOn();
            }
        }
    }

    // GameSetupListener
    public void OnGameCancel()
    {
        // Ignored unless the multiplayer screen has fully arrived, because state becomes
        // multiplayer only when that slide finishes or in the restart path of Start.
        if (state == STATE_MULTIPLAYER_SCREEN)
        {
            isGameCancelled = true;
        }
    }

    // GameSetupListener
    public void OnGameStart()
    {
        // Starts the same 0.5 s fade-out as a single-player Select; when it ends, Update loads
        // Battle unless a cancel arrived in the meantime.
        fadeOutTimer = FADE_OUT_MAX;
        Fade.SetActive(true);
    }

    // GameSetupListener
    public void OnPlayerEntered(string name)
    {
        // Replies ready for every entering player; name is not used.
        gameManager.SendPlayerReady();
    }

    /// <summary>
    /// Clears all six portraits, then selects the one for hero: slots 1 to 3 are the male knight,
    /// elf and wizard, and slots 4 to 6 the female ones. An id outside these six leaves all of them
    /// unselected.
    /// </summary>
    public void OnSelectHero(int hero)
    {
        UnselectHero(HeroSelectionHero1);
        UnselectHero(HeroSelectionHero2);
        UnselectHero(HeroSelectionHero3);
        UnselectHero(HeroSelectionHero4);
        UnselectHero(HeroSelectionHero5);
        UnselectHero(HeroSelectionHero6);
        switch (hero)
        {
            case LevelManager.HERO_KNIGHT_MALE:
                SelectHero(HeroSelectionHero1);
                break;
            case LevelManager.HERO_ELF_MALE:
                SelectHero(HeroSelectionHero2);
                break;
            case LevelManager.HERO_WIZARD_MALE:
                SelectHero(HeroSelectionHero3);
                break;
            case LevelManager.HERO_KNIGHT_FEMALE:
                SelectHero(HeroSelectionHero4);
                break;
            case LevelManager.HERO_ELF_FEMALE:
                SelectHero(HeroSelectionHero5);
                break;
            case LevelManager.HERO_WIZARD_FEMALE:
                SelectHero(HeroSelectionHero6);
                break;
            default:
                break;
        }
    }

    public void OnApplicationPause(bool pause)
    {
        // On resume (pause false), if the multiplayer screen is showing and nothing is moving or
        // fading, starts the slide back to the title. isCancelButtonClicked stays false, so the
        // title slides in without waiting.
        if (!pause && state == STATE_MULTIPLAYER_SCREEN && screenTransitionType == 0 && fadeOutTimer == 0)
        {
            // The title goes to the right edge with TabView on it and will land where the
            // multiplayer screen is now; the multiplayer screen slides out to the right edge.
            screen1StartPosition = InitMoveScreenFromRight(TitleScreen);
            TabView.transform.position = TitleScreen.transform.position;
            TabView.SetActive(true);
            screen1EndPosition = MultiplayerScreen.transform.position;
            screen2StartPosition = MultiplayerScreen.transform.position;
            screen2EndPosition = InitMoveScreenFromRight(MultiplayerScreen);
            screenTransitionType = SCREEN_TRANSITION_FROM_MULTIPLAYER_SCREEN_TO_TITLE_SCREEN;
        }
    }

    // Start is called before the first frame update
    public void Start()
    {
        // The managers must be found before the toggles are synced and before the restart path
        // uses gameManager.
        gameManager = GameObject.Find("GameManager").GetComponent<GameManager>();
        gameManager.SetGameSetupListener(this);
        if (!isInitialized)
        {
            // Sign-in is requested only on the first load.
            gameManager.SignIn();
        }

        // The button pairs start in whatever state the scene holds, so each pair is set from the
        // stored setting.
        if (gameManager.IsParticleEffectsOn())
        {
            ButtonParticleEffectsOn.SetActive(true);
            ButtonParticleEffectsOff.SetActive(false);
        }
        else
        {
            ButtonParticleEffectsOff.SetActive(true);
            ButtonParticleEffectsOn.SetActive(false);
        }

        soundManager = GameObject.Find("SoundManager").GetComponent<SoundManager>();
        if (soundManager.IsMusicOn())
        {
            ButtonMusicOn.SetActive(true);
            ButtonMusicOff.SetActive(false);
        }
        else
        {
            ButtonMusicOff.SetActive(true);
            ButtonMusicOn.SetActive(false);
        }
        if (soundManager.IsSoundEffectsOn())
        {
            ButtonSoundEffectsOn.SetActive(true);
            ButtonSoundEffectsOff.SetActive(false);
        }
        else
        {
            ButtonSoundEffectsOff.SetActive(true);
            ButtonSoundEffectsOn.SetActive(false);
        }

        // A static state still set to multiplayer means the scene loaded again while that screen
        // was showing, so the title slides back in.
        if (state == STATE_MULTIPLAYER_SCREEN)
        {
            screen1StartPosition = InitMoveScreenFromRight(TitleScreen);
            TabView.transform.position = TitleScreen.transform.position;
            TabView.SetActive(true);
            screen1EndPosition = MultiplayerScreen.transform.position;
            screen2StartPosition = MultiplayerScreen.transform.position;
            screen2EndPosition = InitMoveScreenFromRight(MultiplayerScreen);
            screenTransitionType = SCREEN_TRANSITION_FROM_MULTIPLAYER_SCREEN_TO_TITLE_SCREEN;
        }

        // A restart jumps straight to the multiplayer screen with no slide. It takes the title's
        // place, the title and TabView are parked hidden at the right edge, swiping is turned off,
        // and a new quick game is created.
        if (gameManager.IsMultiplayerRestart())
        {
            Vector3 rightCorner = Camera.main.ViewportToWorldPoint(new Vector3(1, 1, 0));

            MultiplayerScreen.transform.position = TitleScreen.transform.position;
            Vector3 p = TitleScreen.transform.position;
            p.x = rightCorner.x;
            TitleScreen.transform.position = p;
            TitleScreen.SetActive(false);
            MainView.GetComponent<ScrollRect>().horizontal = false;
            TabView.transform.position = p;
            TabView.SetActive(false);
            MultiplayerScreen.SetActive(true);
            state = STATE_MULTIPLAYER_SCREEN;

            // Cleared so that the next load of the scene does not repeat the restart.
            gameManager.SetMultiplayerRestart(false);
            gameManager.CreateQuickGame();
        }

        CreateBackground();

        ScoreSingleplayer.text ="Best score: " + gameManager.GetScoreSingleplayer().ToString();
        ScoreMultiplayer.text = "Best score: " + gameManager.GetScoreMultiplayer().ToString();

        // Every load starts with the fade image fully opaque and fades in over 0.5 s.
        fadeInTimer = FADE_IN_MAX;
        isInitialized = true;
    }

    // Update is called once per frame
    public void Update()
    {
        // The steps run in a fixed order each frame: fade-in, fade-out, cancel check, button
        // pulse, then slide. A slide started by a pulse or a fade end therefore moves in the same
        // frame.
        if (fadeInTimer != 0)
        {
            fadeInTimer -= FADE_IN_SPEED * Time.deltaTime;
            // Clamping to exactly 0 matters because idle is tested with == 0 everywhere.
            if (fadeInTimer < 0)
            {
                fadeInTimer = 0;
            }
            var color = Fade.GetComponent<Image>().color;
            color.a = fadeInTimer;
            Fade.GetComponent<Image>().color = color;
            if (fadeInTimer == 0)
            {
                Fade.SetActive(false);
            }
        }

        if (fadeOutTimer != 0)
        {
            fadeOutTimer -= FADE_OUT_SPEED * Time.deltaTime;
            if (fadeOutTimer < 0)
            {
                fadeOutTimer = 0;
            }
            var color = Fade.GetComponent<Image>().color;
            // Alpha rises as the timer falls: a timer of 0.75 gives alpha 0.25.
            color.a = FADE_OUT_MAX - fadeOutTimer;
            Fade.GetComponent<Image>().color = color;
            if (fadeOutTimer == 0)
            {
                if (!isGameCancelled)
                {
                    // Reset so the next menu load starts at the title.
                    state = STATE_TITLE_SCREEN;
                    SceneManager.LoadScene("Battle");
                }
                else
                {
                    // A cancel arrived during the fade: slide back to the title and fade in again.
                    screen1StartPosition = InitMoveScreenFromRight(TitleScreen);
                    TabView.transform.position = TitleScreen.transform.position;
                    TabView.SetActive(true);
                    screen1EndPosition = MultiplayerScreen.transform.position;
                    screen2StartPosition = MultiplayerScreen.transform.position;
                    screen2EndPosition = InitMoveScreenFromRight(MultiplayerScreen);
                    screenTransitionType = SCREEN_TRANSITION_FROM_MULTIPLAYER_SCREEN_TO_TITLE_SCREEN;
                    isGameCancelled = false;
                    fadeInTimer = FADE_IN_MAX;
                }
            }
        }

        // A cancel reported by GameManager without a Cancel click starts the return at once. After
        // a Cancel click, the wait in the title phase handles it.
        if (!isCancelButtonClicked && isGameCancelled && fadeOutTimer == 0 && state == STATE_MULTIPLAYER_SCREEN)
        {
            screen1StartPosition = InitMoveScreenFromRight(TitleScreen);
            TabView.transform.position = TitleScreen.transform.position;
            TabView.SetActive(true);
            screen1EndPosition = MultiplayerScreen.transform.position;
            screen2StartPosition = MultiplayerScreen.transform.position;
            screen2EndPosition = InitMoveScreenFromRight(MultiplayerScreen);
            screenTransitionType = SCREEN_TRANSITION_FROM_MULTIPLAYER_SCREEN_TO_TITLE_SCREEN;
            isGameCancelled = false;
        }

        if (buttonAnimationType != 0)
        {
            bool isFinished = false;
            buttonAnimationTimer += (BUTTON_ANIMATION_SPEED) * Time.deltaTime;
            // Example at 60 fps: the phase grows about 0.167 per frame, so sin first reaches 0 or
            // below around frame 19, when the phase passes π, and that frame draws scale 1. If the
            // first frame has zero delta time, the pulse ends at once because sin(0) is 0.
            float scale = Mathf.Sin(buttonAnimationTimer) / BUTTON_ANIMATION_SCALE;
            if (scale <= 0)
            {
                isFinished = true;
                scale = 0;
            }
            scale = 1.0f + scale;

            if (buttonAnimationType == BUTTON_ANIMATION_PLAY)
            {
                ButtonPlay.transform.localScale = new Vector3(scale, scale, 1);
            }
            else if (buttonAnimationType == BUTTON_ANIMATION_LEADERBOARD_SINGLE)
            {
                ButtonLeaderboardSingleplayer.transform.localScale = new Vector3(scale, scale, 1);
            }
            else if (buttonAnimationType == BUTTON_ANIMATION_LEADERBOARD_MULTI)
            {
                ButtonLeaderboardMultiplayer.transform.localScale = new Vector3(scale, scale, 1);
            }
            else if (buttonAnimationType == BUTTON_ANIMATION_MULTIPLAYER)
            {
                ButtonMultiplayer.transform.localScale = new Vector3(scale, scale, 1);
            }
            else if (buttonAnimationType == BUTTON_ANIMATION_CANCEL)
            {
                ButtonCancel.transform.localScale = new Vector3(scale, scale, 1);
            }
            else if (buttonAnimationType == BUTTON_ANIMATION_SELECT)
            {
                ButtonSelect.transform.localScale = new Vector3(scale, scale, 1);
            }
            else if (buttonAnimationType == BUTTON_ANIMATION_BACK)
            {
                ButtonBack.transform.localScale = new Vector3(scale, scale, 1);
            }
            else
            {
            }

            // The pulse's action runs only once it has finished.
            if (isFinished)
            {
                if (buttonAnimationType == BUTTON_ANIMATION_PLAY)
                {
                    // Play: the title slides out to the right, then hero selection slides into the
                    // title's place.
                    screen1StartPosition = InitMoveScreenFromRight(HeroSelectionScreen);
                    screen1EndPosition = TitleScreen.transform.position;
                    screen2StartPosition = TitleScreen.transform.position;
                    screen2EndPosition = InitMoveScreenFromRight(TitleScreen);
                    // TabView is placed with the title here but stays active until the title has
                    // left.
                    MainView.GetComponent<ScrollRect>().horizontal = false;
                    TabView.transform.position = TitleScreen.transform.position;
                    screenTransitionType = SCREEN_TRANSITION_FROM_TITLE_SCREEN_TO_HERO_SELECTION_SCREEN;

                    // Portraits show the stored hero before the screen slides in.
                    OnSelectHero(gameManager.GetHero());
                }
                else if (buttonAnimationType == BUTTON_ANIMATION_LEADERBOARD_SINGLE)
                {
                    if (gameManager.IsSignedIn())
                    {
                        gameManager.ShowLeaderboardSingleplayer();
                    }
                    else
                    {
                        gameManager.SignIn();
                    }
                }
                else if (buttonAnimationType == BUTTON_ANIMATION_LEADERBOARD_MULTI)
                {
                    if (gameManager.IsSignedIn())
                    {
                        gameManager.ShowLeaderboardMultiplayer();
                    }
                    else
                    {
                        gameManager.SignIn();
                    }
                }
                else if (buttonAnimationType == BUTTON_ANIMATION_MULTIPLAYER)
                {
                    // Multiplayer uses the same slide as Play, but only for a signed-in player.
                    if (gameManager.IsSignedIn())
                    {
                        screen1StartPosition = InitMoveScreenFromRight(HeroSelectionScreen);
                        screen1EndPosition = TitleScreen.transform.position;
                        screen2StartPosition = TitleScreen.transform.position;
                        screen2EndPosition = InitMoveScreenFromRight(TitleScreen);
                        MainView.GetComponent<ScrollRect>().horizontal = false;
                        TabView.transform.position = TitleScreen.transform.position;
                        screenTransitionType = SCREEN_TRANSITION_FROM_TITLE_SCREEN_TO_HERO_SELECTION_SCREEN;

                        OnSelectHero(gameManager.GetHero());
                    }
                    else
                    {
                        gameManager.SignIn();
                    }
                }
                else if (buttonAnimationType == BUTTON_ANIMATION_CANCEL)
                {
                    // Cancel: the same multiplayer-to-title setup used by resume and by the cancel
                    // callbacks.
                    screen1StartPosition = InitMoveScreenFromRight(TitleScreen);
                    TabView.transform.position = TitleScreen.transform.position;
                    TabView.SetActive(true);
                    screen1EndPosition = MultiplayerScreen.transform.position;
                    screen2StartPosition = MultiplayerScreen.transform.position;
                    screen2EndPosition = InitMoveScreenFromRight(MultiplayerScreen);
                    screenTransitionType = SCREEN_TRANSITION_FROM_MULTIPLAYER_SCREEN_TO_TITLE_SCREEN;
                }
                else if (buttonAnimationType == BUTTON_ANIMATION_SELECT)
                {
                    // In multiplayer, Select slides to the multiplayer screen and creates a quick
                    // game; in single player it fades out to Battle.
                    if (gameManager.IsMultiplayer())
                    {
                        screen1StartPosition = InitMoveScreenFromRight(MultiplayerScreen);
                        screen1EndPosition = HeroSelectionScreen.transform.position;
                        screen2StartPosition = HeroSelectionScreen.transform.position;
                        screen2EndPosition = InitMoveScreenFromRight(HeroSelectionScreen);
                        screenTransitionType = SCREEN_TRANSITION_FROM_HERO_SELECTION_SCREEN_TO_MULTIPLAYER_SCREEN;
                        gameManager.CreateQuickGame();
                    }
                    else
                    {
                        fadeOutTimer = FADE_OUT_MAX;
                        Fade.SetActive(true);
                    }
                }
                else if (buttonAnimationType == BUTTON_ANIMATION_BACK)
                {
                    screen1StartPosition = InitMoveScreenFromRight(TitleScreen);
                    TabView.transform.position = TitleScreen.transform.position;
                    TabView.SetActive(true);
                    screen1EndPosition = HeroSelectionScreen.transform.position;
                    screen2StartPosition = HeroSelectionScreen.transform.position;
                    screen2EndPosition = InitMoveScreenFromRight(HeroSelectionScreen);
                    screenTransitionType = SCREEN_TRANSITION_FROM_HERO_SELECTION_SCREEN_TO_TITLE_SCREEN;
                }

                // Resetting both makes clicks possible again, unless a slide or fade was just
                // started.
                buttonAnimationTimer = 0;
                buttonAnimationType = 0;
            }
        }

        if (screenTransitionType != 0)
        {
            // Outgoing phases add the step, clamp at the right edge, and switch to the matching
            // incoming phase. The clamp is what lets the equality test below succeed.
            if (screenTransitionType == SCREEN_TRANSITION_FROM_TITLE_SCREEN_TO_HERO_SELECTION_SCREEN)
            {
                screen2StartPosition.x += CalculateDeltaForMove(screen2StartPosition, screen2EndPosition, SCREEN_TRANSITION_SPEED);
                if (screen2StartPosition.x > screen2EndPosition.x)
                {
                    screen2StartPosition.x = screen2EndPosition.x;
                }
                TitleScreen.transform.position = screen2StartPosition;
                TabView.transform.position = screen2StartPosition;
                if (screen2StartPosition == screen2EndPosition)
                {
                    // The title and TabView are hidden only after they have fully left.
                    TitleScreen.SetActive(false);
                    TabView.SetActive(false);
                    screenTransitionType = SCREEN_TRANSITION_TO_HERO_SELECTION_SCREEN;
                }
            }
            else if (screenTransitionType == SCREEN_TRANSITION_FROM_HERO_SELECTION_SCREEN_TO_TITLE_SCREEN)
            {
                screen2StartPosition.x += CalculateDeltaForMove(screen2StartPosition, screen2EndPosition, SCREEN_TRANSITION_SPEED);
                if (screen2StartPosition.x > screen2EndPosition.x)
                {
                    screen2StartPosition.x = screen2EndPosition.x;
                }
                HeroSelectionScreen.transform.position = screen2StartPosition;
                if (screen2StartPosition == screen2EndPosition)
                {
                    HeroSelectionScreen.SetActive(false);
                    screenTransitionType = SCREEN_TRANSITION_TO_TITLE_SCREEN;
                }
            }
            else if (screenTransitionType == SCREEN_TRANSITION_FROM_HERO_SELECTION_SCREEN_TO_MULTIPLAYER_SCREEN)
            {
                screen2StartPosition.x += CalculateDeltaForMove(screen2StartPosition, screen2EndPosition, SCREEN_TRANSITION_SPEED);
                if (screen2StartPosition.x > screen2EndPosition.x)
                {
                    screen2StartPosition.x = screen2EndPosition.x;
                }
                HeroSelectionScreen.transform.position = screen2StartPosition;
                if (screen2StartPosition == screen2EndPosition)
                {
                    HeroSelectionScreen.SetActive(false);
                    screenTransitionType = SCREEN_TRANSITION_TO_MULTIPLAYER_SCREEN;
                }
            }
            else if (screenTransitionType == SCREEN_TRANSITION_FROM_MULTIPLAYER_SCREEN_TO_TITLE_SCREEN)
            {
                screen2StartPosition.x += CalculateDeltaForMove(screen2StartPosition, screen2EndPosition, SCREEN_TRANSITION_SPEED);
                if (screen2StartPosition.x > screen2EndPosition.x)
                {
                    screen2StartPosition.x = screen2EndPosition.x;
                }
                MultiplayerScreen.transform.position = screen2StartPosition;
                if (screen2StartPosition == screen2EndPosition)
                {
                    MultiplayerScreen.SetActive(false);
                    // The 3-second wait for a cancel confirmation starts only once the multiplayer
                    // screen is gone.
                    cancelTimeOutTimer = CANCEL_TIMEOUT_TIMER_MAX;
                    screenTransitionType = SCREEN_TRANSITION_TO_TITLE_SCREEN;
                }
            }
            else if (screenTransitionType == SCREEN_TRANSITION_TO_TITLE_SCREEN)
            {
                if (isCancelButtonClicked)
                {
                    // Counts down to exactly 0 so the test below can use == 0.
                    if (cancelTimeOutTimer != 0)
                    {
                        cancelTimeOutTimer -= Time.deltaTime;
                        if (cancelTimeOutTimer < 0)
                        {
                            cancelTimeOutTimer = 0;
                        }
                    }

                    // When the cancel arrives or time runs out, this branch clears the cancel
                    // flags on its first pass, so later frames of the slide take the else branch.
                    if (isGameCancelled || cancelTimeOutTimer == 0)
                    {
                        screen1StartPosition.x -= CalculateDeltaForMove(screen1StartPosition, screen1EndPosition, SCREEN_TRANSITION_SPEED);
                        if (screen1StartPosition.x < screen1EndPosition.x)
                        {
                            screen1StartPosition.x = screen1EndPosition.x;
                        }
                        TitleScreen.transform.position = screen1StartPosition;
                        TabView.transform.position = screen1StartPosition;
                        if (screen1StartPosition == screen1EndPosition)
                        {
                            // Arrival restores swiping and sets the title state, which makes
                            // OnGameCancel ignored again.
                            MainView.GetComponent<ScrollRect>().horizontal = true;
                            screenTransitionType = 0;
                            state = STATE_TITLE_SCREEN;
                        }
                        cancelTimeOutTimer = 0;
                        isCancelButtonClicked = false;
                        isGameCancelled = false;
                        // SetSleep is called on every frame of the title slide, not only at its
                        // end.
                        gameManager.SetSleep();
                    }
                }
                else
                {
                    // Back, resume and cancels without a Cancel click arrive here and slide with
                    // no wait.
                    screen1StartPosition.x -= CalculateDeltaForMove(screen1StartPosition, screen1EndPosition, SCREEN_TRANSITION_SPEED);
                    if (screen1StartPosition.x < screen1EndPosition.x)
                    {
                        screen1StartPosition.x = screen1EndPosition.x;
                    }
                    TitleScreen.transform.position = screen1StartPosition;
                    TabView.transform.position = screen1StartPosition;
                    if (screen1StartPosition == screen1EndPosition)
                    {
                        MainView.GetComponent<ScrollRect>().horizontal = true;
                        screenTransitionType = 0;
                        state = STATE_TITLE_SCREEN;
                    }
                    cancelTimeOutTimer = 0;
                    gameManager.SetSleep();
                }
            }
            else if (screenTransitionType == SCREEN_TRANSITION_TO_HERO_SELECTION_SCREEN)
            {
                // Incoming phases subtract the step and clamp at the end position, which is the
                // outgoing screen's old place.
                screen1StartPosition.x -= CalculateDeltaForMove(screen1StartPosition, screen1EndPosition, SCREEN_TRANSITION_SPEED);
                if (screen1StartPosition.x < screen1EndPosition.x)
                {
                    screen1StartPosition.x = screen1EndPosition.x;
                }
                HeroSelectionScreen.transform.position = screen1StartPosition;
                if (screen1StartPosition == screen1EndPosition)
                {
                    screenTransitionType = 0;
                    state = STATE_HERO_SELECTION_SCREEN;
                }
            }
            else if (screenTransitionType == SCREEN_TRANSITION_TO_MULTIPLAYER_SCREEN)
            {
                // Once the multiplayer screen lands, the state lets OnGameCancel take effect.
                screen1StartPosition.x -= CalculateDeltaForMove(screen1StartPosition, screen1EndPosition, SCREEN_TRANSITION_SPEED);
                if (screen1StartPosition.x < screen1EndPosition.x)
                {
                    screen1StartPosition.x = screen1EndPosition.x;
                }
                MultiplayerScreen.transform.position = screen1StartPosition;
                if (screen1StartPosition == screen1EndPosition)
                {
                    screenTransitionType = 0;
                    state = STATE_MULTIPLAYER_SCREEN;
                }
            }
        }
    }
}
