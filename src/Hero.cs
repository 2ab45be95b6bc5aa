/*
 * Drives the player's hero in a Unity 2D scene. Init walks it sideways to a start x and picks a
 * movement pattern from its type: straight up, a timed zigzag or a sine sway. After Run it steers
 * at the boss instead. Collisions in the RUN state route by collider name to pickups (warp,
 * fireballs, experience, companions) or compare levels with enemies. The outcome reaches the
 * HeroListener through OnLevelCompleted. Update animates the fading texts, the short freeze after
 * a kill, the warp's shrink-and-grow scale, and the cleanup of death particles. SetHeroType must
 * come before Init, because Init reads the type.
 */
using UnityEngine;
using UnityEngine.UI;

public class Hero : MonoBehaviour, GameManager.GamePlayerListener {

    /// <summary>
    /// Prefabs for spawned fireballs and for the companions a Gift pickup creates; which companion
    /// prefabs are used depends on this hero's type.
    /// </summary>
    public GameObject Fireball;
    public GameObject ElfFemale;
    public GameObject ElfMale;
    public GameObject KnightFemale;
    public GameObject KnightMale;
    public GameObject WizardFemale;
    public GameObject WizardMale;

    /// <summary>
    /// Life cycle values for state: IDLE walks to the start x, RUN plays and takes collisions, WARP
    /// and STOP hold the body still, because FixedUpdate zeroes velocity in any state other than
    /// IDLE and RUN.
    /// </summary>
    private const int STATE_IDLE = 0;
    private const int STATE_RUN = 1;
    private const int STATE_WARP = 2;
    private const int STATE_STOP = 3;
    private int state;
    private Animator animator;
    private PolygonCollider2D pc;
    private Rigidbody2D rb;
    /// <summary>
    /// Hero type compared against LevelManager's HERO_* values; it selects the movement pattern in
    /// Init and the companion prefabs on a Gift.
    /// </summary>
    private int type;
    private int exp;
    /// <summary>
    /// Experience thresholds indexed by the current level: at level 1 the hero needs 2 exp, at
    /// level 2 it needs 4, at level 3 it needs 7, and so on.
    /// </summary>
    private readonly int[] PLAYER_LEVELS = { 0, 2, 4, 7, 10, 14, 20, 26, 32, 38, 46, 52, 58, 66, 72, 80, 90, 100, 110, 120, 130, 140, 150, 999, 9999, 99999, 999999, 9999999, 99999999, 999999999};
    private int level = 1;
    /// <summary>
    /// Alpha starts at 1 and drops by speed per second, so the level-up text fades in 1 s and the
    /// exp text, at 2.5, in 0.4 s.
    /// </summary>
    private const float TEXT_LEVEL_FADE_SPEED = 1;
    private const float TEXT_LEVEL_FADE_START = 1;
    private const float TEXT_LEVEL_POSITION_DELTA_Y = 0.25f;
    private const float TEXT_EXP_FADE_SPEED = 2.5f;
    private const float TEXT_EXP_FADE_START = 1;
    private Text textLevel;
    private Text textExp;
    private Text textPlayerName;
    /// <summary>
    /// Current alpha of each floating text, stored here between frames so FadeOutText can carry on
    /// from the last value.
    /// </summary>
    private float textLevelAlpha;
    private float textExpAlpha;
    private HeroNPC npcHero1;
    private HeroNPC npcHero2;
    private EnemyBoss enemyBoss;
    /// <summary>
    /// Tiles of the hero sprite made on death; Update clears this array once DestroyParticles
    /// reports that every tile is gone.
    /// </summary>
    private GameObject[] particles;
    private Vector2 startPosition;
    private const int MOVEMENT_STRAIGHT = 1;
    private const int MOVEMENT_ZIGZAG = 2;
    private const int MOVEMENT_ROUND = 3;
    /// <summary>
    /// For straight and zigzag movement, this is the velocity applied as-is. For the round pattern
    /// only its y is kept, and x is rewritten from a sine of movementTimer.
    /// </summary>
    private Vector2 movement;
    private int movementType;
    /// <summary>
    /// For zigzag, a countdown to the next horizontal flip. For round, the sine phase in radians.
    /// </summary>
    private float movementTimer;
    private float movementTimerMax;
    /// <summary>
    /// After a kill, killWaitTimer starts at 1 and drops 2 per second, so the hero stands still for
    /// about 0.5 s.
    /// </summary>
    private const float KILL_WAIT_TIMER_SPEED = 2;
    private const float KILL_WAIT_TIMER_START = 1;
    private float killWaitTimer;
    private GameManager gameManager;
    private SoundManager soundManager;
    /// <summary>
    /// Receives the end of the hero's level run.
    /// </summary>
    public interface HeroListener
    {
        /// <summary>
        /// status is 0 when the hero dies. It is 1 when the boss is beaten or when the quit/ready
        /// handshake completes; score is always exp times 100.
        /// </summary>
        void OnLevelCompleted(int level, int exp, int score, int status);
    }
    private HeroListener heroListener;
    /// <summary>
    /// Set only by Run. Once it is set, FixedUpdate steers at the boss and never returns to the
    /// movement patterns, since nothing in this class clears it.
    /// </summary>
    private bool isFollowEnemyBoss;
    private bool isMoveToStartPosition;
    private bool isPlayerQuit;
    private bool isPlayerReady;
    /// <summary>
    /// A warp shrinks the scale from 3 to 0 and then grows it back, with the timer falling 4 per
    /// second, so each half takes about 0.75 s.
    /// </summary>
    private const float WARP_TIMER_MAX = 3;
    private const float WARP_TIMER_SPEED = 4;
    private Vector3 warpPosition;
    private bool isWarpIn;
    private bool isWarpOut;
    private float warpTimer;
    private bool isGiftDelayForWarp;
    private bool isFireballDelayForWarp;

    /// <summary>
    /// Spawns one fireball at the hero and parents it to the hero, so it is carried along with the
    /// hero's movement.
    /// </summary>
    private void CreateFireball(Vector2 vector, float angle, int type)
    {
        Vector3 v = rb.position;
        // Shifts z slightly off the hero's own depth so the fireball and hero are not drawn at the
        // same z.
        v.z -= 0.0001f;
        GameObject gObject = Instantiate(Fireball, v, Quaternion.identity);
        Fireball fireball = gObject.GetComponent<Fireball>();
        fireball.Run(vector, angle, type);
        fireball.transform.parent = gameObject.transform;
    }

    /// <summary>
    /// Sets the text and its alpha and returns that alpha, so the caller can store it as the
    /// starting value for FadeOutText.
    /// </summary>
    private float StartFadeOutText(Text text, string value, float alpha)
    {
        if (text != null)
        {
            text.text = value;
            Color c = text.color;
            c.a = alpha;
            text.color = c;
        }
        return alpha;
    }

    /// <summary>
    /// Lowers alpha by deltaTime times speed and clamps it at 0. Once the value reaches 0 it stops
    /// touching the text color, so a faded text costs nothing per frame. With a null text, alpha is
    /// returned unchanged.
    /// </summary>
    private float FadeOutText(Text text, float alpha, float speed)
    {
        if (text != null)
        {
            if (alpha != 0)
            {
                alpha -= Time.deltaTime * speed;
                if (alpha < 0)
                {
                    alpha = 0;
                }
                Color c = text.color;
                c.a = alpha;
                text.color = c;
            }
        }
        return alpha;
    }

    /// <summary>
    /// Cuts the source sprite into an n by n grid of tiles and turns each tile into its own physics
    /// object. For n = 8 that makes 64 tiles, each an eighth of the texture rect in width and
    /// height.
    /// </summary>
    private void GenerateParticles(GameObject gameObject, int numberOfParticles, float gravityScale)
    {
        particles = new GameObject[numberOfParticles * numberOfParticles];
        Sprite[] sprites = new Sprite[numberOfParticles * numberOfParticles];
        SpriteRenderer spriteRenderer = gameObject.GetComponent<SpriteRenderer>();
        Sprite s = spriteRenderer.sprite;
        // The grid's start point is half a sprite width right of and a full sprite height above
        // the body's position. The rows then go upward, one tile height apart.
        Vector3 v = gameObject.GetComponent<Rigidbody2D>().position;
        v.x += spriteRenderer.bounds.size.x / 2;
        v.y += spriteRenderer.bounds.size.y;
        for (int j = 0; j < numberOfParticles; j++)
        {
            float x = v.x;
            for (int i = 0; i < numberOfParticles; i++)
            {
                // Tile (i, j) takes column i and row j of the texture rect. Row 0 is the bottom,
                // because texture rect y grows upward.
                Rect rect = new Rect(s.textureRect.x + s.textureRect.width / numberOfParticles * i, s.textureRect.y + s.textureRect.height / numberOfParticles * j, s.textureRect.width / numberOfParticles, s.textureRect.height / numberOfParticles);
                // The pivot is the source pivot normalised by the full rect size, so every tile
                // shares the same relative pivot.
                sprites[i + (j * numberOfParticles)] = Sprite.Create(s.texture, rect, new Vector2(s.pivot.x / s.textureRect.width, s.pivot.y / s.textureRect.height));
                particles[i + (j * numberOfParticles)] = new GameObject();
                particles[i + (j * numberOfParticles)].AddComponent<SpriteRenderer>().sprite = sprites[i + (j * numberOfParticles)];
                particles[i + (j * numberOfParticles)].transform.localScale = new Vector3(3, 3, 1);
                Rigidbody2D rb = particles[i + j * numberOfParticles].AddComponent<Rigidbody2D>();
                rb.gravityScale = gravityScale;
                // Each tile gets a random sideways speed between -1 and 1 and a small upward kick;
                // with the low gravity scale passed by Die, it drifts before falling.
                rb.velocity = new Vector2(Random.Range(-1.0f, 1.0f), 0.5f);
                rb.position = v;
                particles[i + j * numberOfParticles].AddComponent<PolygonCollider2D>();
                particles[i + j * numberOfParticles].layer = 14;
                // The next tile in the row is placed one scaled tile width to the right; the x is
                // reset after each row.
                v.x += particles[i + (j * numberOfParticles)].GetComponent<SpriteRenderer>().bounds.size.x;
            }
            v.x = x;
            v.y += particles[(j * numberOfParticles)].GetComponent<SpriteRenderer>().bounds.size.y;
        }
    }

    /// <summary>
    /// Destroys each tile whose body has dropped below the bottom edge of the camera view. It
    /// returns true only when every slot already reads as destroyed. When no particles exist, it
    /// returns false.
    /// </summary>
    private bool DestroyParticles()
    {
        bool destroyed = false;
        if (particles != null)
        {
            int destroyCount = 0;
            for (int i = 0; i < particles.Length; i++)
            {
                // Unity's object check reads false for a destroyed object, so destroyed slots fall
                // into the else branch and are counted.
                if (particles[i])
                {
                    Vector3 v = particles[i].GetComponent<Rigidbody2D>().position;
                    Vector3 s = Camera.main.ViewportToWorldPoint(new Vector3(0, 0, 0));
                    if (v.y < s.y)
                    {
                        // The tile's Sprite was made with Sprite.Create and is a separate object,
                        // so it is destroyed along with the GameObject.
                        Destroy(particles[i].GetComponent<SpriteRenderer>().sprite);
                        Destroy(particles[i]);
                    }
                }
                else
                {
                    destroyCount++;
                }
            }
            if (destroyCount == particles.Length)
            {
                destroyed = true;
            }
        }
        return destroyed;
    }

    /// <summary>
    /// Death turns off the collider and physics simulation, so no more collisions come in. The STOP
    /// state then keeps FixedUpdate from moving the body.
    /// </summary>
    private void Die()
    {
        if (gameManager.IsParticleEffectsOn())
        {
            GenerateParticles(gameObject, 8, 0.1f);
        }
        pc.enabled = false;
        rb.simulated = false;
        animator.SetBool("RunState", false);
        animator.SetBool("EndState", true);
        this.state = STATE_STOP;
    }

    /// <summary>
    /// In multiplayer, shows player 1's name from the GameManager in the name text. In single
    /// player, the text is left as is.
    /// </summary>
    private void SetStats(string level, string exp)
    {
        if (textPlayerName != null)
        {
            if (gameManager.IsMultiplayer())
            {
                textPlayerName.text = gameManager.GetPlayerName(1);
            }
        }
    }

    /// <summary>
    /// Picks a random point inside the camera view, kept away from the edges by multiples of the
    /// sprite size. It also re-aims the zigzag or round pattern for the side the point lands on.
    /// Only position's z is used.
    /// </summary>
    private Vector3 SetWarpPosition(Vector3 position)
    {
        Vector3 s0 = Camera.main.ViewportToWorldPoint(new Vector3(0, 0, 0));
        Vector3 s1 = Camera.main.ViewportToWorldPoint(new Vector3(1, 1, 0));
        Vector3 size = GetComponent<SpriteRenderer>().bounds.size;
        // Left and bottom are inset by two sprite sizes; the right edge by three widths and the
        // top edge by four widths.
        s0.x += size.x * 2;
        s0.y += size.y * 2;
        s1.x -= size.x * 3;
        s1.y -= size.x * 4;
        float x = Random.Range(s0.x, s1.x);
        float y = Random.Range(s0.y, s1.y);
        // Matches Init: a point left of x = 0 heads right first, and a point on the right heads
        // left first. That way the hero moves toward the middle after arriving.
        if (movementType == MOVEMENT_ZIGZAG)
        {
            if (x < 0)
            {
                movement = new Vector2(0.75f, 0.75f);
            }
            else
            {
                movement = new Vector2(-0.75f, 0.75f);
            }
            movementTimerMax = 2.0f;
            movementTimer = movementTimerMax;
        }
        else if (movementType == MOVEMENT_ROUND)
        {
            if (x < 0)
            {
                movement = new Vector2(0, 0.75f);
                movementTimer = 0;
            }
            else
            {
                movement = new Vector2(0, 0.75f);
                // A phase of PI makes sin start at 0 and turn negative, so the hero sways left
                // first. A phase of 0 sways right first.
                movementTimer = Mathf.PI;
            }
        }
        return new Vector3(x, y, position.z);
    }

    public int GetLevel()
    {
        return this.level;
    }

    public int GetExp()
    {
        return this.exp;
    }

    public Vector2 GetPosition()
    {
        return rb.position;
    }

    /// <summary>
    /// Adds experience only while running, and raises the level by at most one per call. For
    /// example, at level 1 with 0 exp, gaining 5 gives exp 5, which meets the threshold of 2, so
    /// the level becomes 2. The level 2 threshold of 4 is also met but is only checked on the next
    /// call. The GameManager gets the score as exp times 100.
    /// </summary>
    public void IncExp(int exp)
    {
        if (this.state == STATE_RUN)
        {
            this.exp += exp;
            this.textExpAlpha = StartFadeOutText(this.textExp, "+" + exp + " EXP", TEXT_EXP_FADE_START);
            if (this.exp >= PLAYER_LEVELS[this.level])
            {
                this.level++;
                this.textLevelAlpha = StartFadeOutText(this.textLevel, "LevelUp", TEXT_LEVEL_FADE_START);
            }
            gameManager.SetHeroStats(this.level, this.exp, this.exp * 100);
        }
    }

    /// <summary>
    /// Stores the start x and begins the sideways walk that FixedUpdate performs in the IDLE state.
    /// The movement pattern is chosen from the type set by SetHeroType. An unknown type keeps
    /// movementType at 0, which no movement branch handles.
    /// </summary>
    public void Init(Vector3 position)
    {
        if (animator != null)
        {
            animator.SetBool("RunState", true);
        }
        startPosition = position;
        isMoveToStartPosition = true;
        // Knights move straight up at speed 1.
        if (type == LevelManager.HERO_KNIGHT_MALE || type == LevelManager.HERO_KNIGHT_FEMALE)
        {
            movement = new Vector2(0, 1);
            movementType = MOVEMENT_STRAIGHT;
        }
        else if (type == LevelManager.HERO_ELF_MALE || type == LevelManager.HERO_ELF_FEMALE)
        {
            // Elves move diagonally at 0.75 on each axis and flip sideways every 2 s. They start
            // toward the centre: rightward when left of x = 0.
            if (position.x < 0)
            {
                movement = new Vector2(0.75f, 0.75f);
            }
            else
            {
                movement = new Vector2(-0.75f, 0.75f);
            }
            movementTimerMax = 2.0f;
            movementTimer = movementTimerMax;
            movementType = MOVEMENT_ZIGZAG;
        }
        else if (type == LevelManager.HERO_WIZARD_MALE || type == LevelManager.HERO_WIZARD_FEMALE)
        {
            // Wizards rise at 0.75 while their sideways speed follows sin(phase). The phase starts
            // at 0 on the left or PI on the right, so the first sway heads toward the centre.
            if (position.x < 0)
            {
                movement = new Vector2(0, 0.75f);
                movementTimer = 0;
            }
            else
            {
                movement = new Vector2(0, 0.75f);
                movementTimer = Mathf.PI;
            }
            movementType = MOVEMENT_ROUND;
        }
        else
        {

        }
    }
    
    /// <summary>
    /// OnPlayerQuit and Ready form a handshake, and whichever arrives second reports completion
    /// with status 1. If quit comes first, the flag waits for Ready. If Ready came first, the
    /// report goes out at once.
    /// </summary>
    public void OnPlayerQuit() {
        if (isPlayerReady) {
            isPlayerReady = false;
            if (heroListener != null)
            {
                heroListener.OnLevelCompleted(level, exp, exp * 100, 1);
            }
        } else {
            isPlayerQuit = true;
        }
    }

    /// <summary>
    /// Re-aims the zigzag or round pattern toward the centre from the current position, the same
    /// way Init and a wall hit do. Straight movement is left unchanged.
    /// </summary>
    public void RestartMovement()
    {
        Vector3 v = rb.position;
        if (movementType == MOVEMENT_ZIGZAG)
        {
            if (v.x < 0)
            {
                movement = new Vector2(0.75f, 0.75f);
            }
            else
            {
                movement = new Vector2(-0.75f, 0.75f);
            }
            movementTimerMax = 2.0f;
            movementTimer = movementTimerMax;
        }
        if (movementType == MOVEMENT_ROUND)
        {
            if (v.x < 0)
            {
                movement = new Vector2(0, 0.75f);
                movementTimer = 0;
            }
            else
            {
                movement = new Vector2(0, 0.75f);
                movementTimer = Mathf.PI;
            }
        }
    }

    /// <summary>
    /// If the player already quit, this reports completion now. Otherwise it marks the hero ready
    /// for a later OnPlayerQuit.
    /// </summary>
    public void Ready() {
        if (isPlayerQuit) {
            if (heroListener != null)
            {
                heroListener.OnLevelCompleted(level, exp, exp * 100, 1);
            }
        } else {
            isPlayerReady = true;
        }
    }

    /// <summary>
    /// Requires a scene object named EnemyBoss with an EnemyBoss component. From here on, the hero
    /// steers toward the boss.
    /// </summary>
    public void Run() {
        // The animator null check covers Run being called before Start has cached the component.
        // Start then applies RunState itself when the state is already RUN.
        if (animator != null)
        {
            animator.SetBool("RunState", true);
        }
        enemyBoss = GameObject.Find("EnemyBoss").GetComponent<EnemyBoss>();
        isFollowEnemyBoss = true;
        state = STATE_RUN;
    }

    public void SetHeroListener(HeroListener heroListener)
    {
        this.heroListener = heroListener;
    }

    public void SetHeroType(int type)
    {
        this.type = type;
    }

    public void SetUITexts(Text textLevel, Text textExp, Text textPlayerName)
    {
        this.textLevel = textLevel;
        this.textExp = textExp;
        this.textPlayerName = textPlayerName;
    }

    /// <summary>
    /// Unlike Init and Run, this uses the animator without a null check, so it must not be called
    /// before Start.
    /// </summary>
    public void Stop()
    {
        animator.SetBool("RunState", false);
        animator.SetBool("IdleState", true);
        state = STATE_STOP;
    }

    /// <summary>
    /// Physics-step movement. IDLE walks to the start x. RUN either freezes after a kill, steers at
    /// the boss, or applies the movement pattern, and keeps the floating texts on the hero. Every
    /// other state is held still.
    /// </summary>
    public void FixedUpdate()
    {
        if (state == STATE_IDLE)
        {
            if (isMoveToStartPosition)
            {
                // Speed is 1 unit per second toward the start x, with no vertical motion.
                if (startPosition.x > rb.transform.position.x)
                {
                    rb.velocity = new Vector2(1, 0);
                }
                else
                {
                    rb.velocity = new Vector2(-1, 0);
                }
                // Arrival means equal x to one decimal place. For example, x = 1.04 and a start of
                // 1.0 both round to 10, so the body snaps to exactly 1.0 and play begins. At the
                // default fixed step of 0.02 s, the 0.02 unit steps cannot jump past a 0.1 wide
                // rounding bucket.
                if (Mathf.Round(rb.position.x * 10) == Mathf.Round(startPosition.x * 10)) {
                    Vector3 v = rb.position;
                    v.x = startPosition.x;
                    rb.position = v;
                    isMoveToStartPosition = false;
                    state = STATE_RUN;
                }
            }
        }
        else if (state == STATE_RUN)
        {
            if (killWaitTimer != 0)
            {
                rb.velocity = new Vector2(0, 0);
            }
            else
            {
                if (isFollowEnemyBoss)
                {
                    Vector2 v = enemyBoss.GetPosition();
                    // The vector points from the boss to the hero, so negating it gives a
                    // unit-speed velocity toward the boss.
                    Vector2 direction = new Vector2(rb.position.x - v.x, rb.position.y - v.y).normalized;
                    rb.velocity = -direction;
                }
                else
                {
                    if (movementType == MOVEMENT_STRAIGHT)
                    {
                        rb.velocity = movement;
                    }
                    else if (movementType == MOVEMENT_ZIGZAG)
                    {
                        // Zigzag: when the countdown runs out, the horizontal sign flips and the
                        // countdown restarts, giving a sideways swing every 2 s.
                        movementTimer -= Time.deltaTime;
                        if (movementTimer <= 0)
                        {
                            movementTimer = movementTimerMax;
                            movement.x = -movement.x;
                        }
                        rb.velocity = movement;
                    }
                    else if (movementType == MOVEMENT_ROUND)
                    {
                        // Round: the phase advances 2 radians per second, so one full sway left
                        // and right takes PI seconds.
                        movementTimer += Time.deltaTime * 2;
                        movement.x = Mathf.Sin(movementTimer);
                        rb.velocity = movement;
                    }
                    else
                    {

                    }
                }
            }
            if (textLevel != null)
            {
                // The level-up text rides 0.25 units below the hero; the exp text sits on the
                // hero.
                Vector3 v = rb.position;
                v.y -= TEXT_LEVEL_POSITION_DELTA_Y;
                textLevel.rectTransform.transform.position = v;
            }
            if (textExp != null)
            {
                textExp.rectTransform.transform.position = rb.position;
            }
        }
        else
        {
            rb.velocity = new Vector2(0, 0);
        }
    }

    /// <summary>
    /// Collisions matter only in RUN. The collider's name prefix decides the branch, checked in
    /// this order. Anything that matches none of the names is tested for an Enemy and then an
    /// EnemyBoss component.
    /// </summary>
    public void OnCollisionEnter2D(Collision2D collision)
    {
        if (state == STATE_RUN)
        {
            if (collision.collider.name.StartsWith("Wall"))
            {
                Vector3 v = rb.position;
                // A wall re-aims the zigzag or round pattern toward the centre, based on the side
                // of x = 0 the hero is on.
                if (movementType == MOVEMENT_ZIGZAG)
                {
                    if (v.x < 0)
                    {
                        movement = new Vector2(0.75f, 0.75f);
                    }
                    else
                    {
                        movement = new Vector2(-0.75f, 0.75f);
                    }
                    movementTimerMax = 2.0f;
                    movementTimer = movementTimerMax;
                }
                if (movementType == MOVEMENT_ROUND)
                {
                    if (v.x < 0)
                    {
                        movement = new Vector2(0, 0.75f);
                        movementTimer = 0;
                    }
                    else
                    {
                        movement = new Vector2(0, 0.75f);
                        movementTimer = Mathf.PI;
                    }
                }
            }
            else if (collision.collider.name.StartsWith("Scroll"))
            {
                soundManager.PlayPowerUpSfx();
                Destroy(collision.collider.gameObject);
                // Starts the warp: the destination is fixed now, and the WARP state stops movement
                // and collisions until Update finishes the grow-back.
                warpPosition = SetWarpPosition(rb.position);
                warpTimer = WARP_TIMER_MAX;
                isWarpOut = true;
                state = STATE_WARP;
            }
            else if (collision.collider.name.StartsWith("Spellbook"))
            {
                soundManager.PlayPowerUpSfx();
                Destroy(collision.collider.gameObject);
                // Random.Range with ints excludes the upper bound, so all four fireballs share a
                // type of 0 or 1. They fly out on the four diagonals with angles 0, 1.5, 3 and
                // 4.5.
                int type = Random.Range(0, 2);
                CreateFireball(new Vector2(1, 1), 0, type);
                CreateFireball(new Vector2(-1, -1), 1.5f, type);
                CreateFireball(new Vector2(-1, 1), 3f, type);
                CreateFireball(new Vector2(1, -1), 4.5f, type);
            }
            else if (collision.collider.name.StartsWith("KnightSword") || collision.collider.name.StartsWith("Shield"))
            {
                soundManager.PlayPowerUpSfx();
                Destroy(collision.collider.gameObject);
                // Adds exactly the experience still missing for the current threshold, so the hero
                // gains one level. For example, at level 3 with 5 exp, it adds 2, giving 7, and
                // the level becomes 4.
                IncExp((PLAYER_LEVELS[this.level] - exp));
            }
            else if (collision.collider.name.StartsWith("Gift"))
            {
                soundManager.PlayPowerUpSfx();
                Destroy(collision.collider.gameObject);
                // A Gift adds two companions of the other two classes, of the same gender as the
                // hero. One goes 1.2 sprite widths to the left and one to the right, each parented
                // to the hero.
                Vector3 v = rb.position;
                if (type == LevelManager.HERO_KNIGHT_FEMALE || type == LevelManager.HERO_WIZARD_FEMALE)
                {
                    Vector3 size = GetComponent<SpriteRenderer>().bounds.size;
                    Vector3 position = v;
                    position.x -= size.x * 1.2f;
                    GameObject npcObject = Instantiate(ElfFemale, position, Quaternion.identity);
                    HeroNPC npc = npcObject.GetComponent<HeroNPC>();
                    npc.transform.parent = gameObject.transform;
                    npcHero1 = npc;
                }
                else if (type == LevelManager.HERO_KNIGHT_MALE || type == LevelManager.HERO_WIZARD_MALE)
                {
                    Vector3 size = GetComponent<SpriteRenderer>().bounds.size;
                    Vector3 position = v;
                    position.x -= size.x * 1.2f;
                    GameObject npcObject = Instantiate(ElfMale, position, Quaternion.identity);
                    HeroNPC npc = npcObject.GetComponent<HeroNPC>();
                    npc.transform.parent = gameObject.transform;
                    npcHero1 = npc;
                }
                else if (type == LevelManager.HERO_ELF_MALE)
                {
                    Vector3 size = GetComponent<SpriteRenderer>().bounds.size;
                    Vector3 position = v;
                    position.x -= size.x * 1.2f;
                    GameObject npcObject = Instantiate(WizardMale, position, Quaternion.identity);
                    HeroNPC npc = npcObject.GetComponent<HeroNPC>();
                    npc.transform.parent = gameObject.transform;
                    npcHero1 = npc;
                }
                else if (type == LevelManager.HERO_ELF_FEMALE)
                {
                    Vector3 size = GetComponent<SpriteRenderer>().bounds.size;
                    Vector3 position = v;
                    position.x -= size.x * 1.2f;
                    GameObject npcObject = Instantiate(WizardFemale, position, Quaternion.identity);
                    HeroNPC npc = npcObject.GetComponent<HeroNPC>();
                    npc.transform.parent = gameObject.transform;
                    npcHero1 = npc;
                }
                // The second chain places the right-hand companion, independent of the left-hand
                // chain above.
                if (type == LevelManager.HERO_KNIGHT_MALE)
                {
                    Vector3 size = GetComponent<SpriteRenderer>().bounds.size;
                    Vector3 position = v;
                    position.x += size.x * 1.2f;
                    GameObject npcObject = Instantiate(WizardMale, position, Quaternion.identity);
                    HeroNPC npc = npcObject.GetComponent<HeroNPC>();
                    npc.transform.parent = gameObject.transform;
                    npcHero2 = npc;
                }
                else if (type == LevelManager.HERO_KNIGHT_FEMALE)
                {
                    Vector3 size = GetComponent<SpriteRenderer>().bounds.size;
                    Vector3 position = v;
                    position.x += size.x * 1.2f;
                    GameObject npcObject = Instantiate(WizardFemale, position, Quaternion.identity);
                    HeroNPC npc = npcObject.GetComponent<HeroNPC>();
                    npc.transform.parent = gameObject.transform;
                    npcHero2 = npc;
                }
                else if (type == LevelManager.HERO_ELF_MALE || type == LevelManager.HERO_WIZARD_MALE)
                {
                    Vector3 size = GetComponent<SpriteRenderer>().bounds.size;
                    Vector3 position = v;
                    position.x += size.x * 1.2f;
                    GameObject npcObject = Instantiate(KnightMale, position, Quaternion.identity);
                    HeroNPC npc = npcObject.GetComponent<HeroNPC>();
                    npc.transform.parent = gameObject.transform;
                    npcHero2 = npc;
                }
                else if (type == LevelManager.HERO_ELF_FEMALE || type == LevelManager.HERO_WIZARD_FEMALE)
                {
                    Vector3 size = GetComponent<SpriteRenderer>().bounds.size;
                    Vector3 position = v;
                    position.x += size.x * 1.2f;
                    GameObject npcObject = Instantiate(KnightFemale, position, Quaternion.identity);
                    HeroNPC npc = npcObject.GetComponent<HeroNPC>();
                    npc.transform.parent = gameObject.transform;
                    npcHero2 = npc;
                }
            }
            else
            {
                Enemy enemy = collision.collider.GetComponent<Enemy>();
                if (enemy != null)
                {
                    soundManager.PlayHitSfx();
                    // A regular enemy beats the hero only when its level is strictly higher, so
                    // equal levels count as a win for the hero.
                    if (level < enemy.GetLevel())
                    {
                        if (npcHero1 != null)
                        {
                            npcHero1.Die();
                        }
                        if (npcHero2 != null)
                        {
                            npcHero2.Die();
                        }
                        // On death, companions die too, and completion is reported with status 0.
                        Die();
                        if (heroListener != null)
                        {
                            heroListener.OnLevelCompleted(level, exp, exp * 100, 0);
                        }
                    }
                    else
                    {
                        // A kill grants the enemy's experience and starts the short freeze in
                        // FixedUpdate.
                        IncExp(enemy.GetExp());
                        enemy.Die();
                        killWaitTimer = KILL_WAIT_TIMER_START;
                    }
                }
                EnemyBoss enemyBoss = collision.collider.GetComponent<EnemyBoss>();
                if (enemyBoss != null)
                {
                    soundManager.PlayHitSfx();
                    // The boss wins ties: the hero must be strictly above the boss's level to beat
                    // it.
                    if (level <= enemyBoss.GetLevel())
                    {
                        if (npcHero1 != null)
                        {
                            npcHero1.Die();
                        }
                        if (npcHero2 != null)
                        {
                            npcHero2.Die();
                        }
                        Die();
                        if (heroListener != null)
                        {
                            heroListener.OnLevelCompleted(level, exp, exp * 100, 0);
                        }
                    }
                    else
                    {
                        // Beating the boss stops the companions and puts the hero in STOP with the
                        // idle animation, then reports status 1.
                        IncExp(enemyBoss.GetExp());
                        if (npcHero1 != null)
                        {
                            npcHero1.Stop();
                        }
                        if (npcHero2 != null)
                        {
                            npcHero2.Stop();
                        }
                        animator.SetBool("RunState", false);
                        animator.SetBool("IdleState", true);
                        state = STATE_STOP;
                        if (heroListener != null)
                        {
                            heroListener.OnLevelCompleted(level, exp, exp * 100, 1);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Re-runs the whole enter handler. Because of this, a contact that lasts, such as resting
    /// against a wall, is handled again on every physics step while the state is RUN.
    /// </summary>
    public void OnCollisionStay2D(Collision2D collision)
    {
        OnCollisionEnter2D(collision);
    }

    /// <summary>
    /// Caches components, registers with the GameManager as its game player listener, and finds the
    /// SoundManager. The scene must contain objects named GameManager and SoundManager.
    /// </summary>
    public void Start()
    {
        animator = GetComponent<Animator>();
        if (state == STATE_RUN)
        {
            animator.SetBool("RunState", true);
        }
        pc = GetComponent<PolygonCollider2D>();
        rb = GetComponent<Rigidbody2D>();
        gameManager = GameObject.Find("GameManager").GetComponent<GameManager>();
        gameManager.SetGamePlayerListener(this);
        soundManager = GameObject.Find("SoundManager").GetComponent<SoundManager>();
    }

    /// <summary>
    /// Per-frame work: the name text, both text fades, the post-kill freeze countdown, the warp
    /// scale animation and particle cleanup.
    /// </summary>
    public void Update()
    {
        SetStats(this.level.ToString(), this.exp.ToString());
        this.textExpAlpha = FadeOutText(this.textExp, textExpAlpha, TEXT_EXP_FADE_SPEED);
        this.textLevelAlpha = FadeOutText(this.textLevel, textLevelAlpha, TEXT_LEVEL_FADE_SPEED);
        if (this.killWaitTimer != 0)
        {
            this.killWaitTimer -= Time.deltaTime * KILL_WAIT_TIMER_SPEED;
            if (this.killWaitTimer < 0)
            {
                this.killWaitTimer = 0;
            }
        }
        // warpTimer is 0 outside a warp, so this block runs only after a Scroll pickup has set it
        // to 3.
        if (this.warpTimer != 0)
        {
            this.warpTimer -= Time.deltaTime * WARP_TIMER_SPEED;
            if (isWarpOut)
            {
                // When the shrink passes zero, the phase switches to warp-in in the same frame.
                // That is why the teleport check below sees both a timer of 0 and isWarpIn.
                if (this.warpTimer < 0)
                {
                    this.warpTimer = 0;
                    isWarpOut = false;
                    isWarpIn = true;
                }
                Vector3 scale = transform.localScale;
                scale.x = this.warpTimer;
                scale.y = this.warpTimer;
                transform.localScale = scale;
                if (this.warpTimer == 0 && isWarpIn)
                {
                    // The hero moves to the destination while it is at scale 0. The timer restarts
                    // at 3 so the block below can grow it back from 0.
                    rb.position = warpPosition;
                    this.warpTimer = WARP_TIMER_MAX;
                }
            }
            if (isWarpIn)
            {
                if (this.warpTimer < 0)
                {
                    this.warpTimer = 0;
                    isWarpIn = false;
                    state = STATE_RUN;
                }
                Vector3 scale = transform.localScale;
                // Scale grows as 3 minus the timer. When the timer passes zero, the scale ends at
                // 3 and RUN resumes.
                scale.x = WARP_TIMER_MAX - this.warpTimer;
                scale.y = WARP_TIMER_MAX - this.warpTimer;
                transform.localScale = scale;
            }
        }
        // Once every tile has been destroyed, the array is dropped, so later frames skip the scan.
        if (DestroyParticles())
        {
            particles = null;
        }
    }
}
