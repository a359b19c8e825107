/*
 * Plays hit and break sounds and a hit effect for cocoons. Strike and Break first look up the
 * game's own clips and impact prefab, once per scene. If a clip was not found, they use one
 * synthesized in code. Sounds play through one shared 2D audio source routed to the hero's mixer
 * group, and each hit spawns a short-lived copy of the impact prefab. Errors in lookup, playback
 * and spawning are caught and logged.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace EnemySyncRevamped.Client {
    internal static class CocoonFeedback {
        /// <summary>
        /// Name of the last scene searched; starting empty makes the first call search.
        /// </summary>
        private static string _searchedScene = string.Empty;
        private static AudioSource _source;
        private static AudioClip _gameStrike;
        private static AudioClip _gameBreak;
        private static AudioClip _synthStrike;
        private static AudioClip _synthBreak;
        private static GameObject _impactPrefab;
        /// <summary>
        /// Set after the first failed spawn; from then on no effect is spawned.
        /// </summary>
        private static bool _impactFailed;

        public static void Strike(Vector3 position, float direction) {
            SearchGameAssets();
            // Pitch varies between 0.9 and 1.1 per strike, so repeated hits do not sound
            // identical.
            Play(_gameStrike != null ? _gameStrike : SynthStrike(), 0.9f, UnityEngine.Random.Range(0.9f, 1.1f));
            SpawnImpact(position, direction);
        }

        public static void Break(Vector3 position) {
            SearchGameAssets();
            Play(_gameBreak != null ? _gameBreak : SynthBreak(), 1f, 1f);
            // The break effect points up, at 90 degrees about Z.
            SpawnImpact(position, 90f);
        }

        private static void Play(AudioClip clip, float volume, float pitch) {
            try {
                EnsureSource();
                if (_source == null) return;
                // Retried on each play because the hero, and with it the mixer group, may not
                // exist when the source is created.
                if (_source.outputAudioMixerGroup == null) _source.outputAudioMixerGroup = FindSfxGroup();
                _source.pitch = pitch;
                _source.PlayOneShot(clip, volume);
            } catch (Exception e) { Log.WarnOnce("cocoon-audio", "Could not play cocoon sound: " + e.Message); }
        }

        private static void EnsureSource() {
            if (_source != null) return;
            GameObject holder = new GameObject("EnemySync Cocoon Audio");
            // Kept across scene loads, so one source serves the whole session.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _source = holder.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;              // flat UI-style one-shot
            _source.outputAudioMixerGroup = FindSfxGroup();
        }

        private static AudioMixerGroup FindSfxGroup() {
            HeroController hero = Players.Hero;
            if (hero == null) return null;
            AudioSource[] sources = hero.GetComponentsInChildren<AudioSource>(true);
            // Inactive children are included; the first source that has a mixer group wins.
            foreach (AudioSource candidate in sources)
                if (candidate != null && candidate.outputAudioMixerGroup != null) return candidate.outputAudioMixerGroup;
            return null;
        }

        private static void SearchGameAssets() {
            string scene = SceneManager.GetActiveScene().name;
            // Searched once per scene name; a scene that yields nothing is not searched again
            // until another scene loads.
            if (scene == _searchedScene) return;
            _searchedScene = scene;
            // Once all three assets are found, later scene changes skip the search.
            if (_gameStrike != null && _gameBreak != null && _impactPrefab != null) return;
            try {
                if (_gameBreak == null || _impactPrefab == null) {
                    // FindObjectsOfTypeAll also returns inactive and non-scene objects. Fields are
                    // read by name through Harmony's Traverse, and the first non-null values are
                    // kept.
                    HealthCocoon[] cocoons = Resources.FindObjectsOfTypeAll<HealthCocoon>();
                    foreach (HealthCocoon cocoon in cocoons) {
                        if (cocoon == null) continue;
                        var traverse = Traverse.Create(cocoon);
                        if (_gameBreak == null) _gameBreak = traverse.Field("deathSound").GetValue<AudioClip>();
                        if (_impactPrefab == null) {
                            GameObject[] effects = traverse.Field("slashEffects").GetValue<GameObject[]>();
                            if (effects != null) foreach (GameObject effect in effects) if (effect != null) { _impactPrefab = effect; break; }
                        }
                        if (_gameBreak != null && _impactPrefab != null) break;
                    }
                }
                if (_gameStrike == null) {
                    // The strike sound comes from the damage audio of any loaded death-effects
                    // object.
                    EnemyDeathEffects[] effectsHolders = Resources.FindObjectsOfTypeAll<EnemyDeathEffects>();
                    foreach (EnemyDeathEffects effects in effectsHolders) {
                        if (effects == null) continue;
                        AudioClip clip = Traverse.Create(effects).Field("enemyDamageAudio").Field("Clip").GetValue<AudioClip>();
                        if (clip != null) { _gameStrike = clip; break; }
                    }
                }
                // Fallback source for the impact effect when no cocoon supplied one.
                if (_impactPrefab == null) {
                    HealthManager[] healthManagers = Resources.FindObjectsOfTypeAll<HealthManager>();
                    foreach (HealthManager manager in healthManagers) {
                        if (manager == null) continue;
                        GameObject effect = Traverse.Create(manager).Field("strikeNailPrefab").GetValue<GameObject>();
                        if (effect != null) { _impactPrefab = effect; break; }
                    }
                }
            } catch (Exception e) { Log.WarnOnce("cocoon-assets", "Could not look up game hit effects: " + e.Message); }
        }

        private static void SpawnImpact(Vector3 position, float direction) {
            if (_impactPrefab == null || _impactFailed) return;
            try {
                // Rotated about Z by direction degrees and destroyed after 1.5 s.
                GameObject effect = UnityEngine.Object.Instantiate(_impactPrefab, position, Quaternion.Euler(0f, 0f, direction));
                effect.SetActive(true);
                UnityEngine.Object.Destroy(effect, 1.5f);
            } catch (Exception e) {
                // One failure turns off spawning for the rest of the session, leaving sound only.
                _impactFailed = true;
                Log.WarnOnce("cocoon-impact", "Game impact effect unavailable, using built-in effects only: " + e.Message);
            }
        }

        private static AudioClip SynthStrike() {
            // Built on first use and cached.
            if (_synthStrike != null) return _synthStrike;
            _synthStrike = Synthesize("EnemySync Cocoon Strike", 0.14f, delegate(double t, double noise) {
                // Mixes a 140 Hz tone, a 2100 Hz ring and a noise burst, each decaying
                // exponentially, then scales the sum by 0.6.
                double tap = Math.Sin(2 * Math.PI * 140 * t) * Math.Exp(-t * 24.0);
                double ring = Math.Sin(2 * Math.PI * 2100 * t) * Math.Exp(-t * 90.0) * 0.35;
                return (noise * 0.5 * Math.Exp(-t * 45.0) + tap * 0.8 + ring) * 0.6;
            });
            return _synthStrike;
        }

        private static AudioClip SynthBreak() {
            if (_synthBreak != null) return _synthBreak;
            _synthBreak = Synthesize("EnemySync Cocoon Break", 0.45f, delegate(double t, double noise) {
                // An 85 Hz tone that decays more slowly, plus noise whose level wobbles at 23 Hz.
                double boom = Math.Sin(2 * Math.PI * 85 * t) * Math.Exp(-t * 9.0);
                double shards = noise * Math.Exp(-t * 11.0) * (0.6 + 0.4 * Math.Sin(2 * Math.PI * 23 * t));
                return (boom * 0.9 + shards * 0.7) * 0.6;
            });
            return _synthBreak;
        }

        private static AudioClip Synthesize(string name, float seconds, Func<double, double, double> wave) {
            const int rate = 44100;
            // Example: 0.14 s at 44100 Hz gives 6174 mono samples. At least one sample is always
            // made.
            int count = Mathf.Max(1, (int)(rate * seconds));
            float[] data = new float[count];
            // A fixed seed makes the noise, and so the clip, the same each time it is built.
            System.Random random = new System.Random(1234);
            for (int i = 0; i < count; i++) {
                double t = i / (double)rate;
                double noise = random.NextDouble() * 2.0 - 1.0;
                // Clamped to the -1..1 range of audio samples.
                data[i] = (float)Math.Max(-1, Math.Min(1, wave(t, noise)));
            }
            AudioClip clip = AudioClip.Create(name, count, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
