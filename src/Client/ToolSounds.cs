/*
 * Turns tool AudioClips into ids and back, and plays sounds that other players sent. IdOf hashes a
 * clip's name once and keeps the result for that clip. Find looks up a clip by id and, on a miss,
 * hashes every loaded clip again, but no more than once every five seconds. Play sets Playing for
 * the length of the replay, so other code can tell a replayed sound from one the hero made.
 */
using System.Collections.Generic;
using EnemySyncRevamped.Core;
using EnemySyncRevamped.Protocol;
using UnityEngine;
namespace EnemySyncRevamped.Client;
// AudioClips a tool played, found again by name.
internal static class ToolSounds
{
    private const double ScanInterval = 5;
    private static double _nextScan;

    private static readonly Dictionary<uint, AudioClip> ByName = new();
    /// <summary>
    /// Reverse cache keyed by the clip object, so each clip's name is hashed only once.
    /// </summary>
    private static readonly Dictionary<AudioClip, uint> Ids = new();

    // Set while a received sound is being played back.
    public static bool Playing { get; private set; }

    public static uint IdOf(AudioClip clip)
    {
        if (!Ids.TryGetValue(clip, out uint id))
        {
            Ids[clip] = id = Fnv1a.Hash(clip.name);
        }

        return id;
    }

    // Plays a received tool sound at the place it was sent from.
    public static void Play(ToolSoundPacket sound)
    {
        AudioClip? clip = Find(sound.Clip);
        AudioSource? prefab = GlobalSettings.Audio.DefaultAudioSourcePrefab;
        if (clip == null || prefab == null)
        {
            return;
        }

        // The sound is placed at depth zero, whatever depth the sender had.
        Vector3 where = new(sound.X, sound.Y, 0);
        // The game decides whether the clip may play right now.
        if (!AudioEventManager.TryPlayAudioClip(clip, prefab, where))
        {
            return;
        }

        // Playing is true only while the source is spawned and started, and finally clears it even
        // if spawning throws.
        Playing = true;
        try
        {
            AudioSource source = prefab.Spawn(where);
            source.priority = AudioSourcePriority.SPAWNED_ACTOR_PRIORITY;
            // Example: a packet volume of 1.4 plays at 1, and a pitch of 5 plays at 3.
            source.pitch = Mathf.Clamp(sound.Pitch, -3f, 3f);
            source.volume = Mathf.Clamp01(sound.Volume);
            source.PlayOneShot(clip);
        }
        finally
        {
            Playing = false;
        }
    }

    private static AudioClip Find(uint id)
    {
        if (ByName.TryGetValue(id, out AudioClip value) && value != null)
        {
            return value;
        }

        // Clips that share a name share a hash, so the last one found replaces the others.
        if (Time.unscaledTimeAsDouble >= _nextScan)
        {
            _nextScan = Time.unscaledTimeAsDouble + ScanInterval;
            foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (clip != null)
                {
                    ByName[Fnv1a.Hash(clip.name)] = clip;
                }
            }
        }

        return ByName.TryGetValue(id, out AudioClip found) && found != null ? found : null;
    }
}
