/*
 * Plays up to three requested music layers across scenes: a looping background and two non-looping
 * overlays that start after random delays. Each Update call compares the requested clip arrays
 * with the active layers and spawns a new AudioSource on one persistent object for any changed
 * request. It then moves each layer's volume one step toward its target. Layers no longer
 * requested fade to zero and are destroyed, as are layers that stopped playing, so a changed track
 * crossfades. Update must be called regularly, e.g. once per frame, for fades and delays to
 * advance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class BackgroundMusic
{
    private const float FadingTime = 1;

    class MusicLayer
    {
        public readonly AudioSource Src;
        public readonly AudioClip[] Music;
        /// <summary>
        /// Wanted volume for an active layer; it is clamped to 0.01..1 when applied.
        /// </summary>
        public float TargetVolume;

        public MusicLayer(AudioSource src, AudioClip[] music, float targetVolume)
        {
            Src = src;
            Music = music;
            TargetVolume = targetVolume;
        }

        public override string ToString()
        {
            return Src.clip + " (" + Mathf.RoundToInt(TargetVolume * 100) + "%)";
        }
    }

    private static GameObject source;
    private static List<MusicLayer> layers;
    /// <summary>
    /// Layers currently requested; any other layer in layers is fading out.
    /// </summary>
    private static MusicLayer activeBg, activeOvl1, activeOvl2;
    private static AudioClip[] deferredOvl1, deferredOvl2;
    /// <summary>
    /// Real times when pending overlays start; 0 means no start is pending.
    /// </summary>
    private static float tOvl1, tOvl2;

    public static void Update(
        AudioClip[] backgroundLoop = null, float masterVolume = 0, bool isSfx = false,
        AudioClip[] overlay1 = null, bool isOvl1Sfx = false,
        float minDelay1 = 0, float maxDelay1 = 0,
        AudioClip[] overlay2 = null, bool isOvl2Sfx = false,
        float minDelay2 = 0, float maxDelay2 = 0)
    {
        if (layers == null)
            layers = new List<MusicLayer>(16);

        // Update background music
        if (activeBg == null || activeBg.Music != backgroundLoop)
        {
            // A changed array starts a new layer, and the previous one, no longer active, fades
            // out. Spawn returns null when music is off or there is no clip, so the request is
            // tried again on the next call.
            if ((activeBg = Spawn(backgroundLoop, true, isSfx, masterVolume)) != null)
                layers.Add(activeBg);
        }
        else if (activeBg != null && activeBg.TargetVolume != masterVolume)
            activeBg.TargetVolume = masterVolume;

        // Update primary overlay music
        if (activeOvl1 == null || activeOvl1.Music != overlay1)
        {
            // Dropping the reference makes the old overlay fade out while the new one waits for
            // its delay.
            activeOvl1 = null;

            if (overlay1 != null)
            {
                float now = Time.realtimeSinceStartup;
                // A new array, or no pending time, schedules a start; e.g. delays of 5 and 10
                // start it 5 to 10 s from now in real time.
                if (deferredOvl1 != overlay1 || tOvl1 == 0)
                {
                    tOvl1 = now + UnityEngine.Random.Range(minDelay1, maxDelay1);
                    deferredOvl1 = overlay1;
                }

                if (now > tOvl1)
                {
                    tOvl1 = 0;
                    if ((activeOvl1 = Spawn(deferredOvl1, false, isOvl1Sfx, masterVolume)) != null)
                        layers.Add(activeOvl1);
                    // When an overlay finishes, its layer is removed and activeOvl1 is cleared, so
                    // a later call schedules it again with a fresh delay.
                    deferredOvl1 = null;
                }
            }
        }
        else if (activeOvl1 != null && activeOvl1.TargetVolume != masterVolume)
            activeOvl1.TargetVolume = masterVolume;

        // Update secondary overlay music
        if (activeOvl2 == null || activeOvl2.Music != overlay2)
        {
            // Same scheduling as the primary overlay, with its own timer.
            activeOvl2 = null;

            if (overlay2 != null)
            {
                float now = Time.realtimeSinceStartup;
                if (deferredOvl2 != overlay2 || tOvl2 == 0)
                {
                    tOvl2 = now + UnityEngine.Random.Range(minDelay2, maxDelay2);
                    deferredOvl2 = overlay2;
                }

                if (now > tOvl2)
                {
                    tOvl2 = 0;
                    if ((activeOvl2 = Spawn(deferredOvl2, false, isOvl2Sfx, masterVolume)) != null)
                        layers.Add(activeOvl2);
                    deferredOvl2 = null;
                }
            }
        }
        else if (activeOvl2 != null && activeOvl2.TargetVolume != masterVolume)
            activeOvl2.TargetVolume = masterVolume;

        // Update layer volumes
        int remIndex = -1;

        // Only the index of the last finished or silent layer is kept, so at most one layer is
        // removed per call.
        for (int i = 0, len = layers.Count; i < len; ++i)
        {
            var l = layers[i];

            if (l.Src.isPlaying)
            {
                // Active layers never aim below 0.01, so they are not removed for being silent
                // even at master volume 0.
                float tgtVolume = (activeBg == l || activeOvl1 == l || activeOvl2 == l) ? Mathf.Clamp(l.TargetVolume, 0.01f, 1.0f) : 0.0f;
                if (Mathf.Abs(l.Src.volume - tgtVolume) > 0.001f)
                    l.Src.volume = Mathf.MoveTowards(l.Src.volume, tgtVolume, 1.0f / 60);
                else if (tgtVolume == 0.0f)
                    remIndex = i;
            }
            else
                remIndex = i;
        }

        // Remove old background music tracks
        if (remIndex != -1)
        {
            var l = layers[remIndex];
            l.Src.loop = false;
            l.Src.Stop();
            // Destroys only the AudioSource component; the shared GameObject stays for later
            // layers.
            UnityEngine.Object.Destroy(l.Src);

            // Clears any active reference to the removed layer so a later call can spawn it again.
            if (activeBg == l)
                activeBg = null;
            if (activeOvl1 == l)
                activeOvl1 = null;
            if (activeOvl2 == l)
                activeOvl2 = null;

            layers.RemoveAt(remIndex);
        }
    }

    private static MusicLayer Spawn(AudioClip[] music, bool loop, bool isSfx, float targetVolume)
    {
        // Each layer obeys either the music setting or the sound-effect setting, depending on
        // isSfx.
        if (!isSfx && !PlayerProfile.Current.EnableMusic ||
            isSfx && !PlayerProfile.Current.EnableSoundEffects)
            return null;

        if (!source)
        {
            // Created once and kept across scene loads, so music continues between levels.
            UnityEngine.Object.DontDestroyOnLoad(source = new GameObject("background_music"));
            source.transform.position = Vector3.zero;
        }

        // Picks one clip at random when several are given; a null or empty array gives no clip.
        var clip = music != null && music.Length > 0 ?
            music.Length > 1 ? music[UnityEngine.Random.Range(0, music.Length)] : music[0]
            : null;

        if (clip)
        {
            var src = source.AddComponent<AudioSource>();
            src.loop = loop;
            src.ignoreListenerVolume = true;
            // Starts near silence and fades in through Update.
            src.volume = 0.01f;
            src.clip = clip;
            src.Play();
            return new MusicLayer(src, music, targetVolume);
        }

        return null;
    }
}
