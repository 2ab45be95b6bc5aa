/*
 * Plays looping music on one AudioSource and effects as one-shots on another, each gated by a
 * static on/off flag shared by every instance and every scene. Awake loads both flags from
 * PlayerPrefs under "music" and "sound_effects" and adds the two sources. Start then gives the
 * music source its clip and plays it if music is on. The setters store their flag back at once.
 * Only the music setters also stop or start the loop; the effects flag is checked at each PlaySfx.
 */
using UnityEngine;

public class SoundManager : MonoBehaviour {

    public AudioClip Music;
    public AudioClip HitSfx;
    public AudioClip PowerUpSfx;
    public AudioClip ButtonSfx;
    public AudioClip ButtonSwipeSfx;
    public AudioClip ExplosionSfx;

    /// <summary>
    /// Both are null until Awake adds them, so the Play and SetMusic methods need Awake to have run
    /// first.
    /// </summary>
    private AudioSource musicSource;
    private AudioSource sfxSource;

    // Kept in PlayerPrefs as 1 (on) or 0 (off), both on by default.
    private static int isMusic = 1;
    private static int isSoundEffects = 1;

    private void PlaySfx (AudioClip clip)
    {
        if (IsSoundEffectsOn())
        {
            sfxSource.PlayOneShot(clip);
        }
    }

    public bool IsMusicOn ()
    {
        return isMusic == 1;
    }

    public bool IsSoundEffectsOn ()
    {
        return isSoundEffects == 1;
    }

    public void PlayButtonSfx ()
    {
        PlaySfx(ButtonSfx);
    }

    public void PlayButtonSwipeSfx ()
    {
        PlaySfx(ButtonSwipeSfx);
    }

    public void PlayExplosionSfx ()
    {
        PlaySfx(ExplosionSfx);
    }

    public void PlayHitSfx ()
    {
        PlaySfx(HitSfx);
    }

    public void PlayPowerUpSfx ()
    {
        PlaySfx(PowerUpSfx);
    }

    public void SetMusicOff ()
    {
        isMusic = 0;
        PlayerPrefs.SetInt ("music", isMusic);
        musicSource.Stop();
    }

    public void SetMusicOn ()
    {
        isMusic = 1;
        PlayerPrefs.SetInt ("music", isMusic);
        musicSource.Play();
    }

    public void SetSoundEffectsOff ()
    {
        isSoundEffects = 0;
        PlayerPrefs.SetInt ("sound_effects", isSoundEffects);
    }

    public void SetSoundEffectsOn ()
    {
        isSoundEffects = 1;
        PlayerPrefs.SetInt ("sound_effects", isSoundEffects);
    }

    public void Awake ()
    {
        isMusic = PlayerPrefs.GetInt ("music", 1);
        isSoundEffects = PlayerPrefs.GetInt ("sound_effects", 1);

        musicSource = gameObject.AddComponent<AudioSource>();
        musicSource.loop = true;
        sfxSource = gameObject.AddComponent<AudioSource>();
    }

    // The music clip is set by the scene after Awake, so it starts here.
    public void Start ()
    {
        musicSource.clip = Music;
        if (IsMusicOn())
        {
            musicSource.Play();
        }
    }
}
