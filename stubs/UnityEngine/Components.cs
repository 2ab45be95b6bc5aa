// Stand-in for the Unity engine (UnityEngine), not the real engine: camera, sprites, animator, 2D
// bodies and overlap collisions, audio that prints what it plays, and PlayerPrefs in a text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        public static Camera main => Engine.mainCamera;

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            Vector3 p = transform.position;
            float halfWidth = orthographicSize * Screen.width / Screen.height;
            return new Vector3(p.x + (2 * v.x - 1) * halfWidth, p.y + (2 * v.y - 1) * orthographicSize, p.z + v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / Screen.width, s.y / Screen.height, s.z));
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// Width and height are ignored in this stub; Unity's Texture2D has those dimensions.
        /// </summary>
        public Texture2D(int width, int height)
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        /// <summary>In pixels, as Unity reports it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // In the sprite's own units: the middle of its rect, measured from the pivot.
        public Bounds bounds => new Bounds(new Vector3(textureRect.width / 2 - pivot.x, textureRect.height / 2 - pivot.y, 0) / pixelsPerUnit, new Vector3(textureRect.width / pixelsPerUnit, textureRect.height / pixelsPerUnit, 0));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, textureRect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        public Bounds bounds
        {
            get
            {
                Bounds local = sprite == null ? new Bounds(Vector3.zero, Vector3.zero) : sprite.bounds;
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(local.center, scale), new Vector3(local.size.x * Math.Abs(scale.x), local.size.y * Math.Abs(scale.y), 0));
            }
        }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    /// <summary>Keeps its bools and the time spent in its one state, which plays clip.</summary>
    public class Animator : Behaviour
    {
        private Dictionary<string, bool> bools = new Dictionary<string, bool>();
        internal float stateTime;

        public AnimationClip clip;

        /// <summary>
        /// Only stored here, with no controller to react; in Unity a bool can drive the
        /// controller's state transitions.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;

        public IEnumerable<string> trueBools => bools.Where(b => b.Value).Select(b => b.Key);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { normalizedTime = stateTime / (clip?.length ?? 1f) };

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = clip } };

        internal override Component CloneFor(GameObject owner)
        {
            Animator a = (Animator)base.CloneFor(owner);
            a.bools = new Dictionary<string, bool>(bools);
            return a;
        }
    }

    public class Rigidbody2D : Component
    {
        public const float Gravity = -9.81f;

        public Vector2 velocity { get; set; }
        public float gravityScale { get; set; } = 1f;
        public bool simulated { get; set; } = true;

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }
    }

    public class Collider2D : Behaviour
    {
        public Bounds bounds
        {
            get
            {
                // This stub shapes every collider as its sprite's rectangle; Unity's colliders
                // have their own shape, a polygon for PolygonCollider2D.
                SpriteRenderer renderer = GetComponent<SpriteRenderer>();
                return renderer == null ? new Bounds(transform.position, Vector3.zero) : renderer.bounds;
            }
        }
    }

    public class PolygonCollider2D : Collider2D
    {
    }

    public class Collision2D
    {
        /// <summary>The other side's collider.</summary>
        public Collider2D collider { get; internal set; }
    }

    internal static class Physics
    {
        /// <summary>
        /// This stub fixes one layer to touch nothing; Unity decides which layers collide from the
        /// project's collision matrix.
        /// </summary>
        private const int IgnoredLayer = 14;

        /// <summary>
        /// Moves the simulated bodies by their velocity, then sends OnCollisionEnter2D for each new
        /// overlap of two enabled colliders and OnCollisionStay2D for each that lasts, to both sides.
        /// A collider without a body is static; two static ones never touch.
        /// </summary>
        internal static void Step(List<Rigidbody2D> bodies, List<Collider2D> colliders, ref HashSet<(Collider2D, Collider2D)> contacts)
        {
            float dt = Time.fixedDeltaTime;
            foreach (Rigidbody2D body in bodies.Where(b => b.simulated && Engine.Live(b)).ToList())
            {
                body.velocity += new Vector2(0, Rigidbody2D.Gravity * body.gravityScale * dt);
                body.position += body.velocity * dt;
            }

            var live = new List<(Collider2D collider, bool isStatic, Bounds bounds)>();
            foreach (Collider2D c in colliders)
            {
                Rigidbody2D body = c.GetComponent<Rigidbody2D>();
                if (c.enabled && Engine.Live(c) && c.gameObject.layer != IgnoredLayer && (body == null || body.simulated))
                {
                    live.Add((c, body == null, c.bounds));
                }
            }
            var touching = new List<(Collider2D, Collider2D)>();
            for (int i = 0; i < live.Count; i++)
            {
                for (int j = i + 1; j < live.Count; j++)
                {
                    // Overlaps are only reported, never pushed apart, unlike Unity's physics
                    // solver.
                    if (!(live[i].isStatic && live[j].isStatic) && live[i].bounds.Overlaps2D(live[j].bounds))
                    {
                        touching.Add((live[i].collider, live[j].collider));
                    }
                }
            }
            foreach ((Collider2D a, Collider2D b) in touching)
            {
                string message = contacts.Contains((a, b)) ? "OnCollisionStay2D" : "OnCollisionEnter2D";
                Engine.SendCollision(a.gameObject, message, new Collision2D { collider = b });
                Engine.SendCollision(b.gameObject, message, new Collision2D { collider = a });
            }
            // A pair that stops touching gets no OnCollisionExit2D here, unlike Unity.
            contacts = new HashSet<(Collider2D, Collider2D)>(touching);
        }
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // Keeps only the name; Unity's clip also holds the samples, channels and frequency
            // given.
            return new AudioClip { name = name };
        }
    }

    /// <summary>Prints what it plays: "audio: clip" for an effect, "music: on"/"off" for a loop.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            // Playing a non-looping clip leaves isPlaying false in this stub; in Unity it stays
            // true until the clip ends.
            isPlaying = loop;
            Console.WriteLine(loop ? "music: on" : "audio: " + clip?.name);
        }

        public void Stop()
        {
            if (isPlaying)
            {
                Console.WriteLine("music: off");
            }
            isPlaying = false;
        }

        public void PlayOneShot(AudioClip clip) => Console.WriteLine("audio: " + clip?.name);
    }

    /// <summary>Saved at once in a key=value text file named by PLAYERPREFS_FILE.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;

        private static string FilePath => Environment.GetEnvironmentVariable("PLAYERPREFS_FILE") is string path && path != "" ? path : "playerprefs.txt";

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, string>();
                    if (File.Exists(FilePath))
                    {
                        foreach (string line in File.ReadAllLines(FilePath).Where(l => l.Contains('=')))
                        {
                            values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                        }
                    }
                }
                return values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return Values.TryGetValue(key, out string text) && int.TryParse(text, out int value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value.ToString();
            // Unity instead writes PlayerPrefs to disk on quit or on PlayerPrefs.Save.
            Save();
        }

        private static void Save() => File.WriteAllLines(FilePath, Values.Select(v => v.Key + "=" + v.Value));
    }
}
