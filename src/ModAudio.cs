/*
 * Plays a one-shot 3D clip through the game's AudioManager by building a Sound for that single
 * clip and asking it to play either attached to a transform or at a fixed point. The requested
 * range is turned into a multiple of the default source's max distance, which DefaultRange reads
 * once and caches. If there is no manager, the Sound call throws, or it returns no source,
 * Fallback builds an object with a plain AudioSource that destroys itself. Stop halts a source
 * returned by Play and destroys its object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WhoopeeCushions
{
    /// <summary>
    /// Plays mod sound effects through the game's own audio manager, the same
    /// way the game plays its sounds: a temporary object with a configured
    /// AudioSource, through the SFX mixer group, 3D rolloff, under the real
    /// limiters and the player's own volume settings.
    /// </summary>
    internal static class ModAudio
    {
        /// <summary>
        /// Cached max distance of the game's default audio source; -1 means no usable value has
        /// been found yet, so the lookup runs again on each call until one is.
        /// </summary>
        private static float _defaultRange = -1f;

        private static float DefaultRange()
        {
            if (_defaultRange > 0f) return _defaultRange;
            AudioManager am = AudioManager.instance;
            AudioSource source = (am != null && am.AudioDefault != null)
                ? am.AudioDefault.GetComponent<AudioSource>()
                : null;
            // Only a max distance above 1 is cached; otherwise 30 is returned without caching, so
            // a later call can still pick up the real value.
            if (source != null && source.maxDistance > 1f) _defaultRange = source.maxDistance;
            return _defaultRange > 0f ? _defaultRange : 30f;
        }

        internal static AudioSource Play(AudioClip clip, Transform follow, Vector3 position,
            float volume, float range, float pitch = 1f)
        {
            if (clip == null) return null;
            // The followed transform overrides the given position, and that updated position is
            // also where Fallback places its object before parenting it.
            if (follow != null) position = follow.position;

            AudioManager am = AudioManager.instance;
            if (am != null)
            {
                try
                {
                    // Range becomes a multiplier of the default range, floored at 0.05: with a
                    // default of 30, a range of 40 gives about 1.33, and a range of 1 gives the
                    // 0.05 floor.
                    Sound sound = new Sound
                    {
                        Sounds = new AudioClip[] { clip },
                        Type = AudioManager.AudioType.Default,
                        Volume = volume,
                        VolumeRandom = 0f,
                        Pitch = pitch,
                        PitchRandom = 0f,
                        SpatialBlend = 1f,
                        Doppler = 0f,
                        ReverbMix = 1f,
                        FalloffMultiplier = Mathf.Max(0.05f, range / DefaultRange()),
                        OffscreenVolume = 1f,
                        OffscreenFalloff = 1f,
                        LowPassIgnoreColliders = new List<Collider>(),
                    };
                    AudioSource source = (follow != null)
                        ? sound.Play(follow, 1f, 1f, 1f, 1f)
                        : sound.Play(position, 1f, 1f, 1f, 1f);
                    // A null source is handled like a failure and drops through to Fallback.
                    if (source != null) return source;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[ModAudio] game Sound.Play failed, using fallback: " + e.Message);
                }
            }
            return Fallback(clip, follow, position, volume, range, pitch);
        }

        /// <summary>
        /// Minimal fallback for when the game's manager isn't available: a
        /// throwaway object with a plain 3D source on the same mixer group.
        /// </summary>
        private static AudioSource Fallback(AudioClip clip, Transform follow,
            Vector3 position, float volume, float range, float pitch)
        {
            GameObject obj = new GameObject("ModSound_" + clip.name);
            obj.transform.position = position;
            if (follow != null) obj.transform.SetParent(follow, true);

            AudioSource source = obj.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.reverbZoneMix = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            // The inner radius is 8% of range with a 1 m floor: range 40 gives 3.2, range 10 gives
            // 1.
            source.minDistance = Mathf.Max(1f, range * 0.08f);
            source.maxDistance = range;

            AudioManager am = AudioManager.instance;
            if (am != null)
            {
                AudioSource template = (am.AudioDefault != null)
                    ? am.AudioDefault.GetComponent<AudioSource>()
                    : null;
                // Uses the default source's mixer group when it has one, else the manager's master
                // group; with no manager the output group is left unset.
                source.outputAudioMixerGroup = (template != null && template.outputAudioMixerGroup != null)
                    ? template.outputAudioMixerGroup
                    : am.SoundMasterGroup;
            }
            source.Play();
            // The lifetime is clip length divided by pitch plus half a second: a 1 s clip at pitch
            // 1.25 lives 1.3 s. Pitch is floored at 0.1 to keep the result bounded.
            UnityEngine.Object.Destroy(obj, clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
            return source;
        }

        internal static void Stop(AudioSource source)
        {
            if (source == null) return;
            source.Stop();
            // The whole carrier object is destroyed, not only the source, so pass only sources
            // that Play returned.
            UnityEngine.Object.Destroy(source.gameObject);
        }
    }
}
