// Stand-in for the game's own classes that the plug-in calls, which no registry serves: they hold the
// state that the example or a test sets and answer from it. EnemyInvestigate logs and keeps each call;
// Sound.Play plays a clip from an AudioSource set up like the audio manager's default one.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    private void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main, Outro }
    public static GameDirector instance;
    public gameState currentState;
    private void Awake() => instance = this;
}

public class PlayerHealth : MonoBehaviour
{
    public int health;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isDisabled;
    public Transform playerTransform;
    public PlayerHealth playerHealth;
    private void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default }
    public static AudioManager instance;
    public GameObject AudioDefault;
    public AudioMixerGroup SoundMasterGroup;
    private void Awake() => instance = this;
}

public static class SemiFunc
{
    /// <summary>Stand-in only: the run's current level is a real level, not a menu, lobby or shop.</summary>
    public static bool RunLevelIsLevel;
    /// <summary>Stand-in only: every EnemyInvestigate call, with the time it came.</summary>
    public static readonly List<(Vector3 position, float range, float time)> Investigations =
        new List<(Vector3, float, float)>();

    public static bool RunIsLevel() => RunLevelIsLevel;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static void EnemyInvestigate(Vector3 position, float range, bool flag)
    {
        Investigations.Add((position, range, Time.time));
        Console.WriteLine("[Game] At {0:0.00} s every enemy within {1} m investigates {2}", Time.time, range, position);
    }
}

public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume, VolumeRandom, Pitch, PitchRandom, SpatialBlend, Doppler, ReverbMix;
    public float FalloffMultiplier, OffscreenVolume, OffscreenFalloff;
    public List<Collider> LowPassIgnoreColliders;

    public AudioSource Play(Transform follow, float volumeMultiplier, float falloffMultiplier,
        float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
    {
        AudioSource source = Play(follow.position, volumeMultiplier, falloffMultiplier, offscreenVolumeMultiplier,
            offscreenFalloffMultiplier);
        source?.transform.SetParent(follow, true);
        return source;
    }

    // No source when the manager has no default one to copy. The object goes when the clip ends.
    public AudioSource Play(Vector3 position, float volumeMultiplier, float falloffMultiplier,
        float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
    {
        AudioSource template = AudioManager.instance?.AudioDefault?.GetComponent<AudioSource>();
        if (template == null) return null;
        GameObject go = new GameObject("Sound " + Type);
        go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        source.volume = Volume * volumeMultiplier;
        source.pitch = Pitch;
        source.spatialBlend = SpatialBlend;
        source.dopplerLevel = Doppler;
        source.reverbZoneMix = ReverbMix;
        source.rolloffMode = template.rolloffMode;
        source.minDistance = template.minDistance;
        source.maxDistance = template.maxDistance * FalloffMultiplier * falloffMultiplier;
        source.outputAudioMixerGroup = template.outputAudioMixerGroup;
        source.Play();
        UnityEngine.Object.Destroy(go, source.clip.length / source.pitch);
        return source;
    }
}
