// The example host: it plays the Unity player's part for the game's scripts on the engine stand-in.
// It registers the builders of the scenes "Main" and "Battle", loads "Main" and runs the commands
// read from standard input, one a line (see README.md).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GooglePlayGames;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Each name is a LevelManager field that gets a Hero character, and also a Hero field that
    /// gets the companion of that name.
    /// </summary>
    private static readonly string[] Heroes = { "ElfFemale", "ElfMale", "KnightFemale", "KnightMale", "WizardFemale", "WizardMale" };
    /// <summary>
    /// These get the Enemy script; names ending in Evil, and KnightBlack, are tested earlier and
    /// get EnemyBoss instead.
    /// </summary>
    private static readonly string[] Enemies = { "BigDemon", "BigZombie", "Chort", "Goblin", "IceZombie", "Imp", "MaskedOrc", "Muddy", "Necromancer", "Ogre", "OrcShaman", "OrcWarrior", "Skeleton", "Swampy", "TinyZombie", "Wogol", "Zombie" };
    private static readonly string[] Items = { "KnightSword", "Gift", "Scroll", "Shield", "Spellbook" };

    public static void Main()
    {
        // Builders must be registered before Boot, which runs one at once; any scene the game
        // loads later needs a builder here too.
        Engine.RegisterScene("Main", BuildMain);
        Engine.RegisterScene("Battle", BuildBattle);
        Engine.Boot("Main");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splits at the first space only: "tap 1.5 2" gives "tap" and "1.5 2", and an empty
            // line gives one empty word, which the switch ignores.
            Run(line.Trim().Split(' ', 2));
        }
    }

    private static void Run(string[] command)
    {
        string argument = command.Length > 1 ? command[1].Trim() : "";
        switch (command[0])
        {
            case "frames":
                // One Engine.Frame is 1/60 s, so "frames 120" plays two seconds; a count of zero
                // or less runs none.
                for (int i = int.Parse(argument); i > 0; i--)
                {
                    Engine.Frame();
                }
                break;
            case "click":
                // As a button's on-click: the public method of that name on a behaviour of the scene.
                MonoBehaviour target = Engine.Objects.SelectMany(o => o.GetComponents<MonoBehaviour>()).FirstOrDefault(b => b.GetType().GetMethod(argument, Type.EmptyTypes) != null);
                // Engine.Objects holds only live, active objects, so a behaviour on a hidden
                // screen is never found; among several matches the first in scene order wins.
                if (target == null)
                {
                    Console.WriteLine("error: nothing to click for " + argument);
                    break;
                }
                // Runs at once, between frames, outside Engine's error guard.
                target.GetType().GetMethod(argument, Type.EmptyTypes).Invoke(target, null);
                break;
            case "tap":
                // Takes two numbers, "tap x y", read with '.' as the decimal point in any culture.
                float[] xy = argument.Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                Engine.Tap(xy[0], xy[1]);
                break;
            case "swipe":
                // "swipe -300" gives a delta of (-300, 0); each object's drag handlers get it,
                // then that object's pointer-up handlers, before the next object, so the swipe
                // ends within the command.
                var drag = new PointerEventData { delta = new Vector2(float.Parse(argument, CultureInfo.InvariantCulture), 0) };
                foreach (GameObject o in Engine.Objects)
                {
                    o.GetComponents<IDragHandler>().ToList().ForEach(h => h.OnDrag(drag));
                    o.GetComponents<IPointerUpHandler>().ToList().ForEach(h => h.OnPointerUp(drag));
                }
                break;
            case "pause":
            case "resume":
                Engine.Pause(command[0] == "pause");
                break;
            case "show":
                // Matches any part of the name, case-sensitively, among live, active objects; a
                // Text adds its text, an Animator its true bools.
                foreach (GameObject o in Engine.Objects.Where(o => o.name.Contains(argument)))
                {
                    Text text = o.GetComponent<Text>();
                    Animator animator = o.GetComponent<Animator>();
                    Console.WriteLine("show: " + o.name + " " + o.transform.position
                        + (text != null ? " \"" + text.text + "\"" : "")
                        + (animator != null && animator.trueBools.Any() ? " [" + string.Join(" ", animator.trueBools) + "]" : ""));
                }
                break;
            case "seed":
                UnityEngine.Random.InitState(int.Parse(argument));
                break;
            case "leave":
                // The opponent leaves the two-player room.
                PlayGamesPlatform.Instance.RealTime.OpponentLeaves();
                break;
            // Blank lines and a first word of "#" are skipped: "# note" is skipped, but "#note" is
            // an unknown command.
            case "":
            case "#":
                break;
            default:
                Console.WriteLine("error: unknown command " + command[0]);
                break;
        }
    }

    /// <summary>
    /// 16 pixels at 50 per unit with a centred pivot, so every object built on it is a 0.32-unit
    /// square centred on its position.
    /// </summary>
    private static Sprite Blank() => Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 50f);

    // What both scenes hold: the camera, the game manager and the sound manager with its clips.
    private static void BuildCommon()
    {
        new GameObject("Main Camera", typeof(Camera));
        new GameObject("GameManager", typeof(GameManager));
        SoundManager sound = new GameObject("SoundManager").AddComponent<SoundManager>();
        // Each clip is named after its field, so effects print as "audio: HitSfx". Awake already
        // ran inside AddComponent; Start, which reads Music, runs in the first frame, after this.
        foreach (FieldInfo field in typeof(SoundManager).GetFields().Where(f => f.FieldType == typeof(AudioClip)))
        {
            field.SetValue(sound, AudioClip.Create(field.Name, 44100, 1, 44100, false));
        }
    }

    /// <summary>
    /// Hidden objects are left out of Engine.Objects, so click, swipe and show pass them by.
    /// </summary>
    private static GameObject Ui(string name, bool active = true)
    {
        var o = new GameObject(name, typeof(RectTransform), typeof(Image));
        o.GetComponent<Image>().sprite = Blank();
        o.SetActive(active);
        return o;
    }

    private static Text UiText(string name) => new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>();

    /// <summary>
    /// Made through Engine.Prefab, out of the scene, so no Awake runs until the game clones it; the
    /// sprite's bounds are what the engine's colliders use.
    /// </summary>
    private static GameObject Prefab(string name, params Type[] types)
    {
        GameObject o = Engine.Prefab(name, new[] { typeof(SpriteRenderer) }.Concat(types).ToArray());
        o.GetComponent<SpriteRenderer>().sprite = Blank();
        Rigidbody2D body = o.GetComponent<Rigidbody2D>();
        if (body != null)
        {
            // Otherwise each physics step would pull the body down.
            body.gravityScale = 0;
        }
        return o;
    }

    private static GameObject Character(string name, Type script) => Prefab(name, typeof(Rigidbody2D), typeof(PolygonCollider2D), typeof(Animator), script);

    private static void BuildMain()
    {
        BuildCommon();
        MainUI ui = new GameObject("MainUI").AddComponent<MainUI>();
        // DeclaredOnly keeps out inherited engine fields such as Behaviour.enabled. MainUI's Awake
        // already ran inside AddComponent with these fields null; they are set before its Start.
        foreach (FieldInfo field in typeof(MainUI).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            if (field.FieldType == typeof(Text))
            {
                field.SetValue(ui, UiText(field.Name));
            }
            else if (field.Name == "FloorTile")
            {
                field.SetValue(ui, Prefab(field.Name));
            }
            else
            {
                // Only these two screens start hidden.
                GameObject o = Ui(field.Name, field.Name != "HeroSelectionScreen" && field.Name != "MultiplayerScreen");
                if (field.Name.StartsWith("HeroSelectionHero"))
                {
                    o.AddComponent<Animator>();
                }
                field.SetValue(ui, o);
            }
        }

        // The menu pages: a scroll rect one screen wide over a content of four screens.
        GameObject mainView = ui.MainView;
        ((RectTransform)mainView.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        var pages = new GameObject("Pages", typeof(RectTransform));
        ((RectTransform)pages.transform).sizeDelta = new Vector2(4 * Screen.width, Screen.height);
        pages.transform.parent = mainView.transform;
        mainView.AddComponent<ScrollRect>().content = (RectTransform)pages.transform;
        HorizontalScrollSnap snap = mainView.AddComponent<HorizontalScrollSnap>();
        snap.Screens = 4;
        snap.ScreensContainer = pages.transform;
        // Each public GameObject field of the snap gets a UI object of that name, placed under
        // TabView.
        foreach (FieldInfo field in typeof(HorizontalScrollSnap).GetFields().Where(f => f.FieldType == typeof(GameObject)))
        {
            GameObject tab = Ui(field.Name);
            tab.transform.parent = ui.TabView.transform;
            field.SetValue(snap, tab);
        }
    }

    private static void BuildBattle()
    {
        BuildCommon();
        LevelManager level = new GameObject("LevelManager").AddComponent<LevelManager>();
        // With a 5-second clip, the animator's normalizedTime reaches 1 after 300 frames.
        GameObject fireball = Character("Fireball", typeof(Fireball));
        fireball.GetComponent<Animator>().clip = new AnimationClip { length = 5f };
        // One HeroNPC prefab per hero, shared by every Hero built below.
        GameObject[] companions = Heroes.Select(name => Character(name, typeof(HeroNPC))).ToArray();
        foreach (FieldInfo field in typeof(LevelManager).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            string name = field.Name;
            if (field.FieldType == typeof(Text))
            {
                field.SetValue(level, UiText(name));
            }
            else if (name == "Fade" || name.StartsWith("Button"))
            {
                field.SetValue(level, Ui(name, name == "Fade"));
            }
            else if (Heroes.Contains(name))
            {
                GameObject hero = Character(name, typeof(Hero));
                Hero script = hero.GetComponent<Hero>();
                script.Fireball = fireball;
                // Hero needs a public field named after each hero: otherwise GetField gives null
                // and SetValue then throws.
                foreach (GameObject companion in companions)
                {
                    typeof(Hero).GetField(companion.name).SetValue(script, companion);
                }
                field.SetValue(level, hero);
            }
            else if (name.EndsWith("Evil") || name == "KnightBlack")
            {
                field.SetValue(level, Character(name, typeof(EnemyBoss)));
            }
            else if (Enemies.Contains(name))
            {
                field.SetValue(level, Character(name, typeof(Enemy)));
            }
            else if (Items.Contains(name))
            {
                field.SetValue(level, Prefab(name, typeof(PolygonCollider2D), typeof(Animator)));
            }
            else
            {
                // Walls get a collider without a body, which the physics step treats as static;
                // the rest are only sprites.
                field.SetValue(level, name.StartsWith("Wall") ? Prefab(name, typeof(PolygonCollider2D)) : Prefab(name));
            }
        }
    }
}
