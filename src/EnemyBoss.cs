/*
 * Boss enemy that, once Run is called, steers straight at the hero at unit speed on each physics
 * step. On contact with the hero it compares levels: if its level is no higher than the hero's it
 * dies, otherwise it goes idle and stops. Both outcomes leave the run state, so the contact
 * handler acts only once, even though OnCollisionStay2D also calls it every step. Dying can spawn
 * a grid of falling sprite pieces, which Update clears once they drop below the camera.
 */
using UnityEngine;

public class EnemyBoss : MonoBehaviour
{
    private const int STATE_IDLE = 0;
    private const int STATE_RUN = 1;
    /// <summary>
    /// Reached both by dying and by winning a collision. FixedUpdate sets the velocity to zero in
    /// this state.
    /// </summary>
    private const int STATE_END = 2;
    
    private int state;

    private Animator animator;
    private PolygonCollider2D pc;
    private Rigidbody2D rb;
    
    private GameObject[] particles;
    
    /// <summary>
    /// Starts at 1 unless SetLevel changes it, and is compared against the hero's level on contact.
    /// </summary>
    private int level = 1;

    private int exp;

    private Hero hero;

   public void Start()
   { 
       animator = GetComponent<Animator>();
       // Covers a Run call made before Start has fetched the animator.
       if (state == STATE_RUN)
           animator.SetBool("RunState", true);
       pc = GetComponent<PolygonCollider2D>();
       rb = GetComponent<Rigidbody2D>();

       // The hero is found by object name once, so it must exist when Start runs. FixedUpdate
       // reads its position on every step.
       hero = GameObject.Find("Hero").GetComponent<Hero>();
   }

   public void Update()
   {
       if (DestroyParticles() == true)
           particles = null;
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
                    var min = Camera.main.ViewportToWorldPoint(new Vector3(0.0f, 0.0f, 0.0f));
                    if (pos.y < min.y)
                    {
                        Destroy(particles[i].GetComponent<SpriteRenderer>().sprite);
                        Destroy(particles[i]);
                    }
                }
                else
                {
                    // Only slots that are already null are counted, because destroyed objects read
                    // as null from the next frame. True means every piece is gone, and Update then
                    // drops the array.
                    destroyedCount++;
                }
            }

            if (destroyedCount == particles.Length)
                destroyed = true;
        }
        
        return destroyed;
    }

    private void GenerateParticles(GameObject gameObject, int numberOfParticles, float gravityScale)
    {
        // With 8 pieces per side, as Die passes, this builds 64 pieces laid out row by row at
        // index x + y * numberOfParticles.
        particles = new GameObject[numberOfParticles * numberOfParticles];

        var spritesParticle = new Sprite[numberOfParticles * numberOfParticles];
        var spriteRendererGameObject = gameObject.GetComponent<SpriteRenderer>();

        var spriteGameObject = spriteRendererGameObject.sprite;
        var pos = gameObject.GetComponent<Rigidbody2D>().position;
        var size = spriteRendererGameObject.bounds.size;
        // Unlike Enemy, the grid starts half a sprite width to the right but still a full height
        // above the body position.
        pos.x += size.x / 2;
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
                // Each piece's rect is one cell of the source texture rect. The pivot is turned
                // from pixels into the fraction Sprite.Create takes.
                spritesParticle[x + y * numberOfParticles] = Sprite.Create(spriteGameObject.texture, rect, new Vector2(spriteGameObject.pivot.x / spriteGameObject.textureRect.width, spriteGameObject.pivot.y / spriteGameObject.textureRect.height));
                
                particles[x + y * numberOfParticles] = new GameObject();
                var particle = particles[x + y * numberOfParticles];
                var renderer = particle.AddComponent<SpriteRenderer>();
                renderer.sprite = spritesParticle[x + y * numberOfParticles];
                particle.transform.localScale = new Vector3(3.0f, 3.0f, 1.0f);
                
                var rigidbody = particle.AddComponent<Rigidbody2D>();
                rigidbody.gravityScale = gravityScale;
                // Each piece gets a random sideways speed in -1..1 and a small upward kick. The
                // 0.1 gravity scale from Die makes the pieces fall slowly.
                rigidbody.velocity = new Vector2(Random.Range(-1.0f, 1.0f), 0.5f);
                rigidbody.position = pos;

                particle.AddComponent<PolygonCollider2D>();
                particle.layer = 14;
                pos.x += particles[x + y * numberOfParticles].GetComponent<SpriteRenderer>().bounds.size.x;
            }

            pos.x = oldPosX;
            // Rows step up by the rendered height of the row's first piece, after x is reset to
            // the row start.
            pos.y += particles[y * numberOfParticles].GetComponent<SpriteRenderer>().bounds.size.y;
        }
    }
   
    public void Die()
   {
       GameManager gameManager = GameObject.Find("GameManager").GetComponent<GameManager>();
       if (gameManager.IsParticleEffectsOn())
           GenerateParticles(gameObject, 8, 0.1f);
       
       // Turning off the collider and simulation ends contact with the hero. STATE_END also makes
       // the collision handler ignore any later calls.
       pc.enabled = false;
       rb.simulated = false;
       animator.SetBool("RunState", false);
       animator.SetBool("EndState", true);
       state = STATE_END;
   }

   public int GetExp()
   {
       return exp;
   }

   public int GetLevel()
   {
       return level;
   }

   public Vector2 GetPosition()
   {
       return rb.position;
   }

   public void Run()
   {
       if (animator != null)
           animator.SetBool("RunState", true);
       state = STATE_RUN;
   }

   public void SetLevel(int level)
   {
       this.level = level;
   }

   public void SetExp(int exp)
   {
       this.exp = exp;
   }
   
    public void FixedUpdate()
    {
        if (state == STATE_RUN)
        {
            var heroPos = hero.GetPosition();
            // Points from the hero to the boss, so the negated unit vector heads at the hero.
            // Example: boss at (3, 4) and hero at (0, 0) give (0.6, 0.8) and a velocity of (-0.6,
            // -0.8). When both positions are equal, the zero vector stays zero and the boss stands
            // still.
            var movement = new Vector2(rb.position.x - heroPos.x, rb.position.y - heroPos.y).normalized;
            rb.velocity = -movement;
        }
        else if (state == STATE_END)
        {
            // After Die the body is no longer simulated. After a won collision, this holds the
            // boss in place.
            rb.velocity = new Vector2(0.0f, 0.0f);
        }
    }

   public void OnCollisionEnter2D(Collision2D collision)
   {
       if (state == STATE_RUN)
       {
           var hero = collision.collider.GetComponent<Hero>();
           if (hero != null)
           {
               // Ties go to the hero: equal levels kill the boss.
               if (level <= hero.GetLevel())
               {
                   Die();
               }
               else
               {
                   // The boss outranks the hero, so it switches to idle and stops chasing instead
                   // of dying.
                   animator.SetBool("RunState", false);
                   animator.SetBool("IdleState", true);
                   state = STATE_END;
               }
           }
       }
   }

    public void OnCollisionStay2D(Collision2D collision)
    {
        // Repeats the check on every physics step while the two touch. It does nothing once the
        // state has left STATE_RUN.
        OnCollisionEnter2D(collision);
    }
}
