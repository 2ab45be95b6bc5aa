/*
 * A companion character placed under a Hero object copies the hero's level and experience when it
 * starts. While running, it is pinned each physics step at a fixed horizontal offset from the
 * hero. Touching a wall asks the hero to restart its movement. Touching an enemy either kills the
 * companion or kills the enemy and credits the enemy's experience to the hero, depending on their
 * levels. Dying can break the sprite into falling physics pieces, which Update removes once they
 * drop below the screen. Start caches the animator, collider, body and hero that the other methods
 * use, so it must run before them.
 */
using UnityEngine;

public class HeroNPC : MonoBehaviour
{
    // NPC has three states:
    // STATE_IDLE - standing still
    // STATE_RUN - running beside the player
    // STATE_END - end of the walk
    private const int STATE_IDLE = 0;
    private const int STATE_RUN = 1;
    private const int STATE_END = 2;

    /// <summary>
    /// Starts at STATE_IDLE, and Start turns that into STATE_RUN. Die and Stop set STATE_END, and
    /// no method leaves that state, so collisions are ignored from then on.
    /// </summary>
    private int state;
    private Animator animator;
    private PolygonCollider2D pc;
    private Rigidbody2D rb;
    private int level = 1;
    private int exp;
    /// <summary>
    /// The entry at index level is the experience total that raises the current level. At level 1
    /// the threshold is 2, and at level 2 it is 4.
    /// </summary>
    private readonly int[] PLAYER_LEVELS = {  0, 2, 4, 7, 10, 14, 20, 26, 32, 38, 46, 52, 58, 66, 72, 80, 90, 100, 110, 120, 130, 140, 150, 999, 9999, 99999, 999999, 9999999, 99999999, 999999999 };
    /// <summary>
    /// Horizontal offset from the hero, measured in Start and reapplied in FixedUpdate.
    /// </summary>
    private float deltaX;
    private Hero hero;
    /// <summary>
    /// Pieces made by GenerateParticles. Null when there are none left to track.
    /// </summary>
    private GameObject[] particles;
    private SoundManager soundManager;

    //
    // Clear the particles
    //
    private bool DestroyParticles()
    {
        // Destroys each live piece whose body has fallen below the bottom edge of the camera view.
        // Returns true only when every slot already tests as destroyed, and false when there is no
        // array. Unity removes objects at the end of the frame, so a piece destroyed here is only
        // counted on a later call.
        bool ret = false;

        if (particles != null)
        {
            int destroyed = 0;
            for (int i = 0; i < particles.Length; i++)
            {
                // Unity's bool test on an object is false once it has been destroyed, which is how
                // removed pieces are counted.
                if (particles[i])
                {
                    Vector3 pos = particles[i].GetComponent<Rigidbody2D>().position;
                    // Viewport point (0,0) is the bottom-left corner of the main camera's view,
                    // converted to world space.
                    Vector3 v = Camera.main.ViewportToWorldPoint(new Vector3(0, 0));

                    // Check for particles which reach the bottom of the screen
                    if (pos.y < v.y)
                    {
                        // Each piece's sprite was made with Sprite.Create, so it is destroyed
                        // together with its object.
                        Destroy(particles[i].GetComponent<SpriteRenderer>().sprite);
                        Destroy(particles[i]);
                    }
                }
                else
                    destroyed++;
            }

            // All the particles were destroyed
            if (destroyed == particles.Length)
                ret = true;
        }

        return ret;
    }

    //
    // Generate cool particle effects
    //
    private void GenerateParticles(GameObject gameObject, int numberOfParticles, float gravityScale)
    {
        // The sprite is cut into a numberOfParticles by numberOfParticles grid, and each cell
        // becomes its own object with a sprite, body and collider. With 8, there are 64 pieces,
        // and the piece in column 3, row 2 is stored at 3 + 2 * 8 = 19.
        particles = new GameObject[numberOfParticles * numberOfParticles];
        Sprite[] ps = new Sprite[numberOfParticles * numberOfParticles];
        
        // Get reference to sprite renderer and sprite
        SpriteRenderer sr = gameObject.GetComponent<SpriteRenderer>();
        Sprite sp = sr.sprite;

        // Get reference to gameObject position
        Vector3 pos = gameObject.GetComponent<Rigidbody2D>().position;

        // Add hero's size
        Vector3 size = sr.bounds.size;
        // Pieces are laid out starting half the sprite's width and its full height away from the
        // body position.
        pos.x += size.x / 2;
        pos.y += size.y;

        for (int j = 0; j < numberOfParticles; j++)
        {
            float tempX = pos.x;

            for (int i = 0; i < numberOfParticles; i++)
            {
                // Each cell is 1/n of the texture rect in each direction, shifted by column i and
                // row j inside the sprite's region.
                Rect r = new Rect(
                    sp.textureRect.x + sp.textureRect.width / numberOfParticles * i,
                    sp.textureRect.y + sp.textureRect.height / numberOfParticles * j,
                    sp.textureRect.width / numberOfParticles,
                    sp.textureRect.height / numberOfParticles);

                // Create a sprite
                ps[i + j * numberOfParticles] = Sprite.Create(sp.texture, r, new Vector2(sp.pivot.x / sp.textureRect.width, sp.pivot.y / sp.textureRect.height));

                // Create a particle
                particles[i + j * numberOfParticles] = new GameObject();
                particles[i + j * numberOfParticles].AddComponent<SpriteRenderer>().sprite = ps[i + j * numberOfParticles];
                particles[i + j * numberOfParticles].transform.localScale = new Vector3(3f, 3f, 1f);

                // Add 2D rigidbody
                Rigidbody2D rb = particles[i + j * numberOfParticles].AddComponent<Rigidbody2D>();
                rb.gravityScale = gravityScale;
                // A random sideways speed between -1 and 1 plus a small upward push. gravityScale
                // then pulls the piece down until DestroyParticles removes it.
                rb.velocity = new Vector2(Random.Range(-1f, 1f), 0.5f);
                rb.position = pos;

                // Add 2D polygon collider
                particles[i + j * numberOfParticles].AddComponent<PolygonCollider2D>();

                // Set particle layer
                particles[i + j * numberOfParticles].layer = 14;

                // Move the next piece along by the width of the piece just placed.
                pos.x += particles[i + j * numberOfParticles].GetComponent<SpriteRenderer>().bounds.size.x;
            }

            // After each row, x returns to the row start and y moves by the height of that row's
            // first piece.
            pos.x = tempX;
            pos.y += particles[j * numberOfParticles].GetComponent<SpriteRenderer>().bounds.size.y;
        }
    }

    //
    // Update experience and level
    //
    private void IncExp(int exp)
    {
        // Only acts while running. Level rises by at most one step per call: from level 1 with 0
        // exp, gaining 5 gives level 2, even though 5 also reaches the level-2 threshold of 4.
        if (state == STATE_RUN)
        {
            this.exp += exp;
            if (this.exp >= PLAYER_LEVELS[level])
            {
                level++;
            }
        }
    }

    public void Die()
    {
        // From idle or running, this optionally spawns 8 x 8 weakly falling pieces. It then turns
        // off the collider and the physics simulation, switches the animation and ends in
        // STATE_END. Later calls do nothing.
        GameManager gm = GameObject.Find("GameManager").GetComponent<GameManager>();

        switch (state)
        {
            case STATE_IDLE:
                if (gm.IsParticleEffectsOn())
                    GenerateParticles(gameObject, 8, 0.1f);
                pc.enabled = false;
                rb.simulated = false;
                animator.SetBool("IdleState", false);
                state = STATE_END;
                break;
            case STATE_RUN:
                if (gm.IsParticleEffectsOn())
                    GenerateParticles(gameObject, 8, 0.1f);
                pc.enabled = false;
                rb.simulated = false;
                animator.SetBool("RunState", false);
                animator.SetBool("EndState", true);
                state = STATE_END;
                break;
            default:
                break;
        }
    }

    public void SetLevel(int level)
    {
        this.level = level;
    }

    public void SetExp(int exp)
    {
        this.exp = exp;
    }

    /// <summary>
    /// Only acts while running. It shows the idle animation but enters STATE_END, so the companion
    /// stops following and ignores collisions.
    /// </summary>
    public void Stop()
    {
        switch (state)
        {
            case STATE_RUN:
                animator.SetBool("RunState", false);
                animator.SetBool("IdleState", true);
                state = STATE_END;
                break;
            default:
                break;
        }
    }

    public void FixedUpdate()
    {
        switch (state)
        {
            case STATE_RUN:
                Vector3 pos = hero.GetPosition();
                Vector3 newPos = pos;
                // The NPC is placed each physics step at the hero's position plus the offset
                // measured in Start, so it keeps its spacing instead of being moved by forces.
                newPos.x += deltaX;
                rb.position = newPos;
                break;
            case STATE_END:
                // In the end state, velocity is cleared every physics step.
                rb.velocity = new Vector2(0, 0);
                break;
            default:
                break;
        }
    }

    public void OnCollisionEnter2D(Collision2D collision)
    {
        // Only reacts while idle or running. A collider whose name starts with "Wall" restarts the
        // hero's movement.
        if (state == STATE_IDLE || state == STATE_RUN)
        {

            if (collision.collider.name.StartsWith("Wall"))
            {
                // Collision was with the wall, restart the movement
                hero.RestartMovement();
            }
            else
            {   // Collision with NPC
                // Did we hit an enemy?
                Enemy enemy = collision.collider.GetComponent<Enemy>();
                if (enemy != null)
                {
                    soundManager.PlayHitSfx();

                    // Die or collect experience
                    if (level < enemy.GetLevel())
                    {
                        Die();
                    }
                    else
                    {
                        hero.IncExp(enemy.GetExp());
                        enemy.Die();
                    }
                }
            }
        }
    }

    //
    // Calls OnCollisionEnter2D
    //
    public void OnCollisionStay2D(Collision2D collision)
    {
        // Because contact is re-handled every physics step, a lasting touch with a wall keeps
        // restarting the hero. Once Die sets STATE_END, the repeats stop.
        OnCollisionEnter2D(collision);
    }

    public void Start()
    {
        soundManager = GameObject.Find("SoundManager").GetComponent<SoundManager>();

        animator = GetComponent<Animator>();
        if (state == STATE_END)
        {
            animator.SetBool("EndState", true);
        }
        else if (state == STATE_IDLE)
        {
            // The default idle state is turned straight into running.
            animator.SetBool("RunState", true);
            state = STATE_RUN;
        }

        pc = GetComponent<PolygonCollider2D>();
        rb = GetComponent<Rigidbody2D>();

        // Get player from the parent, get npc's level and experience from it
        GameObject parent = transform.parent.gameObject;
        hero = parent.GetComponent<Hero>();
        level = hero.GetLevel();
        exp = hero.GetExp();

        Vector3 heroPos = hero.GetPosition();
        deltaX = rb.position.x - heroPos.x;
    }

    public void Update()
    {
        // Clearing the array stops the scan once all pieces are gone.
        if (DestroyParticles())
            particles = null;
    }
}
