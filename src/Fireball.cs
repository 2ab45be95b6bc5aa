/*
 * Fireball that, once Run is called, either flies in a straight line (type 0) or circles its
 * parent object. It removes itself when its animation clip has played through once or when it hits
 * a wall. Hitting anything else plays a hit sound and kills any Enemy struck, crediting that
 * enemy's experience to a Hero parent.
 */
using UnityEngine;

public class Fireball : MonoBehaviour
{
    private const int STATE_IDLE = 0;
    private const int STATE_RUN = 1;
    private const int STATE_STOP = 2;
    
    private int state;

    private Animator animator;
    private Rigidbody2D rb;

    private const float FIREBALL_RADIUS = 0.75f;
    private const float FIREBALL_RADIUS_SPEED = 2.0f;
    
    private int type;

    private Vector2 movement;

    private float angle;
    private float radius;

    private SoundManager soundManager;
    
   public void Start()
   { 
       animator = GetComponent<Animator>();

       rb = GetComponent<Rigidbody2D>();

       soundManager = GameObject.Find("SoundManager").GetComponent<SoundManager>();
   }

    public void Run(Vector2 vector, float angle, int type)
    {
        movement.x = vector.x;
        movement.y = vector.y;
        this.angle = angle;
        this.type = type;

        state = STATE_RUN;
    }
   
    public void FixedUpdate()
    {
        if (state == STATE_RUN)
        {
            if (type == 0)
            {
                rb.position += movement * Time.fixedDeltaTime;
            }
            else
            {
                // Inside FixedUpdate, Time.deltaTime returns the fixed step. The angle therefore
                // gains 2 radians per second, and the radius grows toward 0.75 at 2 units per
                // second, reaching it after 0.375 s.
                angle += FIREBALL_RADIUS_SPEED * Time.deltaTime;

                radius = Mathf.MoveTowards(radius, FIREBALL_RADIUS ,2*Time.deltaTime);
            
                // Sine for x and cosine for y put angle 0 straight above the parent and move the
                // ball clockwise as the angle grows.
                Vector2 resultVector = new Vector3(Mathf.Sin(angle),Mathf.Cos(angle)) * radius;
            
                // Orbiting needs a parent with a Rigidbody2D, and the ball is placed relative to
                // that parent on every step.
                GameObject parent = transform.parent.gameObject;
                var parentPosRb = parent.GetComponent<Rigidbody2D>();
                rb.position = parentPosRb.position + resultVector;
            }

            AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
            AnimatorClipInfo[] clipInfo = animator.GetCurrentAnimatorClipInfo(0);

            var length = clipInfo[0].clip.length;

            float currentPlayTime = length * stateInfo.normalizedTime;

            // Elapsed time reaches the clip length once normalizedTime hits 1, which is after one
            // full play of the layer 0 clip.
            if (currentPlayTime >= length)
            {
                Destroy(gameObject);
            }
        }
    }

    public void OnCollisionEnter2D(Collision2D collision)
    {
        if (state == STATE_RUN)
        {
            // Colliders whose name starts with Wall only remove the fireball, with no sound and no
            // damage.
            if (collision.collider.name.StartsWith("Wall") == true)
                Destroy(gameObject);
            else
            {
                soundManager.PlayHitSfx();
                
                GameObject parent = transform.parent.gameObject;
                var hero = parent.GetComponent<Hero>();
                var enemy = collision.collider.gameObject.GetComponent<Enemy>();
                // Experience is read before Die is called. The fireball itself stays alive after a
                // non-wall hit.
                if (hero != null && enemy != null) 
                    hero.IncExp(enemy.GetExp());
                if (enemy != null)
                    enemy.Die();
            }
        }
    }

    public void OnCollisionStay2D(Collision2D collision)
    {
        // While contact lasts, the sound and the enemy handling repeat on every physics step.
        OnCollisionEnter2D(collision);
    }
}
