/*
 * Enemy that patrols back and forth and, when killed, can break into a grid of falling sprite
 * pieces. Run sets a velocity and a step count. FixedUpdate moves the rigidbody by that velocity
 * and reverses it each time the count is reached. Die and Explode turn off the collider and
 * physics and switch the animator, and Die can also spawn pieces through GenerateParticles. Update
 * then polls DestroyParticles every frame, which removes pieces once they fall below the camera
 * and clears the array when all are gone.
 */
using UnityEngine;

public class Enemy : MonoBehaviour
{
    private const int STATE_IDLE = 0;
    private const int STATE_RUN = 1;
    private const int STATE_STOP = 2;
    
    /// <summary>
    /// Holds one of the STATE_ constants and starts at zero (idle). FixedUpdate moves the body only
    /// while it is STATE_RUN.
    /// </summary>
    private int state;
    
    private Animator animator;
    private PolygonCollider2D pc;
    private Rigidbody2D rb;

    private int level;

    private int exp;
    
    private Vector2 movement;
    /// <summary>
    /// Number of physics steps before the direction flips. movementTimer counts up to it and is
    /// reset only when the two match.
    /// </summary>
    private int movementTimerMax;
    private int movementTimer;
    
    /// <summary>
    /// Pieces from the last GenerateParticles call. It is null before any death and again once
    /// Update sees every piece gone.
    /// </summary>
    private GameObject[] particles;

   public void Start()
   { 
       animator = GetComponent<Animator>();
       // Run can be called before Start, while the animator is still unset, so the flag is applied
       // here if the state is already STATE_RUN.
       if (state == STATE_RUN)
           animator.SetBool("RunState", true);
       pc = GetComponent<PolygonCollider2D>();
       rb = GetComponent<Rigidbody2D>();
   }

   public void Update()
   {
       if (DestroyParticles() == true)
           particles = null;
   }

    private void GenerateParticles(GameObject gameObject, int numberOfParticles, float gravityScale)
    {
        // Slices the sprite into numberOfParticles by numberOfParticles cells. With 8, as Die
        // passes, that gives 64 pieces, each one eighth of the texture rect wide and high, stored
        // row by row at x + y * numberOfParticles.
        particles = new GameObject[numberOfParticles * numberOfParticles];

        var spritesParticle = new Sprite[numberOfParticles * numberOfParticles];
        var spriteRendererGameObject = gameObject.GetComponent<SpriteRenderer>();

        var spriteGameObject = spriteRendererGameObject.sprite;
        var pos = gameObject.GetComponent<Rigidbody2D>().position;
        var size = spriteRendererGameObject.bounds.size;
        // Placement starts one full sprite width to the right of and one full height above the
        // rigidbody position.
        pos.x += size.x;
        pos.y += size.y;

        for (int y = 0; y < numberOfParticles; ++y)
        {
            var oldPosX = pos.x;
            for (int x = 0; x < numberOfParticles; ++x)
            {
                var rect = new Rect(
                    spriteGameObject.textureRect.x + spriteGameObject.textureRect.width / numberOfParticles * x,
                    spriteGameObject.textureRect.y + spriteGameObject.textureRect.height / numberOfParticles * y,
                    spriteGameObject.textureRect.width / numberOfParticles, 
                    spriteGameObject.textureRect.height / numberOfParticles);
                // The pivot is turned from pixels into the 0..1 fraction Sprite.Create takes, so
                // each piece keeps the source sprite's relative pivot.
                spritesParticle[x + y * numberOfParticles] = Sprite.Create(spriteGameObject.texture, rect, new Vector2(spriteGameObject.pivot.x / spriteGameObject.textureRect.width, spriteGameObject.pivot.y / spriteGameObject.textureRect.height));
                
                particles[x + y * numberOfParticles] = new GameObject();
                var particle = particles[x + y * numberOfParticles];
                var renderer = particle.AddComponent<SpriteRenderer>();
                renderer.sprite = spritesParticle[x + y * numberOfParticles];
                particle.transform.localScale = new Vector3(3.0f, 3.0f, 1.0f);
                
                var rigidbody = particle.AddComponent<Rigidbody2D>();
                rigidbody.gravityScale = gravityScale;
                // Each piece gets a random sideways speed between -1 and 1 and an upward speed of
                // 0.5 before gravity pulls it down.
                rigidbody.velocity = new Vector2(Random.Range(-1.0f, 1.0f), 0.5f);
                rigidbody.position = pos;

                particle.AddComponent<PolygonCollider2D>();
                particle.layer = 14;
                // The next piece goes one rendered width to the right. After a row, x returns to
                // the row start and y climbs by the height of that row's first piece.
                pos.x += particles[x + y * numberOfParticles].GetComponent<SpriteRenderer>().bounds.size.x;
            }

            pos.x = oldPosX;
            pos.y += particles[y * numberOfParticles].GetComponent<SpriteRenderer>().bounds.size.y;
        }
    }

    private bool DestroyParticles()
    {
        bool destroyed = false;
        if (particles != null)
        {
            int destroyedCount = 0;
            for (int i = 0; i < particles.Length; ++i)
            {
                if (particles[i] != null)
                {
                    var pos = particles[i].GetComponent<Rigidbody2D>().position;
                    // World position of the viewport's bottom-left corner. A piece below its y has
                    // left the screen.
                    var min = Camera.main.ViewportToWorldPoint(new Vector3(0.0f, 0.0f, 0.0f));
                    if (pos.y < min.y)
                    {
                        // The sprite made by Sprite.Create is a separate object, so it is
                        // destroyed together with the piece.
                        Destroy(particles[i].GetComponent<SpriteRenderer>().sprite);
                        Destroy(particles[i]);
                    }
                }
                else
                {
                    // Destroyed Unity objects compare equal to null only from the next frame. A
                    // piece removed in this pass is therefore counted on a later call, and true
                    // comes back only when every slot reads null.
                    destroyedCount++;
                }
            }

            if (destroyedCount == particles.Length)
                destroyed = true;
        }
        
        return destroyed;
    }

    public void Die()
   {
       // The manager is looked up by name on each call, and its particle setting decides whether
       // pieces are spawned at all.
       GameManager gameManager = GameObject.Find("GameManager").GetComponent<GameManager>();
       if (gameManager.IsParticleEffectsOn())
           GenerateParticles(gameObject, 8, 0.1f);
       
       // Disabling the collider and simulation stops further hits and physics. STATE_STOP also
       // halts the patrol in FixedUpdate.
       pc.enabled = false;
       rb.simulated = false;
       animator.SetBool("RunState", false);
       animator.SetBool("EndState", true);
       state = STATE_STOP;
   }
   
    public void Explode()
   {
       pc.enabled = false;
       rb.simulated = false;
       animator.SetBool("RunState", false);
       animator.SetBool("ExplodeState", true);
       state = STATE_STOP;
   }

   public int GetExp()
   {
       return exp;
   }

   public int GetLevel()
   {
       return level;
   }

   public Vector3 GetPosition()
   {
       // The 2D rigidbody position is widened to a Vector3 with z of zero.
       return rb.position;
   }

   public void Run(Vector2 direction, int timer)
   {
       // Guards a call made before Start. In that case Start applies the flag itself.
       if (animator != null)
           animator.SetBool("RunState", true);
       movement.x = direction.x;
       movement.y = direction.y;
       movementTimerMax = timer;
       state = STATE_RUN;
   }

   public void SetExp(int exp)
   {
       this.exp = exp;
   }

   public void SetLevel(int level)
   {
       this.level = level;
   }
   
    public void FixedUpdate()
    {
        if (state == STATE_RUN)
        {
            // Example: with timer 50 and a 0.02 s fixed step, the enemy moves for one second, then
            // reverses and retraces the same path.
            rb.position += movement * Time.fixedDeltaTime;
            movementTimer++;
            if (movementTimer == movementTimerMax)
            {
                movement.x = -movement.x;
                movement.y = -movement.y;
                movementTimer = 0;
            }
        }
    }
}
