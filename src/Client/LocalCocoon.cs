/*
 * Connects the cocoon rules in CocoonCore to the running game through two adapters: UnityHero
 * reads and changes the local hero and its cocoon visual, and CocoonHost supplies time, settings,
 * the give-up input and network sends. The public static members are thin entry points into one
 * shared core, except BlockHeroDamage, which first works out a hit's damage with the game's rules.
 * Update and LateUpdate must be called every frame to advance the core, and Update passes unscaled
 * time, so the cocoon keeps counting under time scaling.
 */
using System;
using System.Collections;
using EnemySyncRevamped.Core.Client;
using HarmonyLib;
using EnemySyncRevamped.Protocol;
using UnityEngine;
using InControl;
 
namespace EnemySyncRevamped.Client
{
    /// <summary>
    /// The local cocoon module: the game-side <see cref="IHeroBody"/> and
    /// <see cref="ICocoonHost"/>.
    ///
    /// The cocoon logic lives in <see cref="CocoonCore"/>; this class only
    /// answers its questions with results from the game and forwards its calls.
    /// </summary>
    internal static class LocalCocoon
    {
        /// <summary>
        /// Static initialisers run in textual order, so Hero and Host must stay above Core; moved
        /// below it, the core would be built with null collaborators.
        /// </summary>
        private static readonly UnityHero Hero = new UnityHero();
        private static readonly CocoonHost Host = new CocoonHost();
        private static readonly CocoonCore Core = new CocoonCore(Host, Hero);

        public static bool IsDown => Core.IsDown;

        public static bool IsCocooned => Core.IsCocooned;

        public static int CurrentHp => Core.CurrentHp;

        public static int MaxHp => Core.MaxHp;

        public static float GiveUpProgress => Core.GiveUpProgress;

        public static bool BlocksRegainControl => Core.BlocksRegainControl;

        /// <summary>
        /// Asks the core whether the game's own health loss should be held back.
        /// </summary>
        public static bool InterceptHealthLoss(int amount)
        {
            return Core.InterceptHealthLoss(amount);
        }

        /// <summary>
        /// Works out the damage of an incoming hero hit and lets the core decide
        /// whether to absorb it.
        /// </summary>
        public static bool BlockHeroDamage(
            HeroController hero,
            GameObject source,
            GlobalEnums.HazardType hazard,
            int damageAmount,
            GlobalEnums.DamagePropertyFlags flags)
        {
            // Any exception in the damage rules is logged once under a fixed key and treated as a
            // zero-damage hit, so a decision still reaches the core.
            int damage;
            try
            {
                damage = GameDamage(hero, source, hazard, damageAmount, flags);
            }
            catch (Exception e)
            {
                Log.ErrorOnce("cocoon-damage", e);
                damage = 0;
            }

            // Whether the hit came from terrain is passed apart from the amount, since GameDamage
            // can reduce a terrain hit to 0.
            return Core.BlockHeroDamage(IsTerrainHazard(hazard), damage);
        }

        /// <summary>
        /// The damage this hit would have dealt, following the game's own
        /// damage rules.
        /// </summary>
        private static int GameDamage(
            HeroController hero,
            GameObject source,
            GlobalEnums.HazardType hazard,
            int damage,
            GlobalEnums.DamagePropertyFlags flags)
        {
            // A non-positive amount returns before any hazard mapping, so even a spike hit
            // carrying no damage stays at 0.
            if (damage <= 0)
            {
                return 0;
            }

            bool strongDamage = (flags & GlobalEnums.DamagePropertyFlags.StrongDamage) != 0;
            // Hazards replace the incoming amount with fixed values: 1 for spikes, acid and the
            // like, 2 for lava and heat, none for a respawn pit; other hits count 2 when flagged
            // strong or steel soul and otherwise keep their amount.
            switch (hazard)
            {
                case GlobalEnums.HazardType.SPIKES:
                case GlobalEnums.HazardType.ACID:
                case GlobalEnums.HazardType.FIREBALL_TINK:
                case GlobalEnums.HazardType.LAVA_BALLOON:
                case GlobalEnums.HazardType.BENCH_COLLAPSE:
                    damage = 1;
                    break;
                case GlobalEnums.HazardType.ZERO_DAMAGE_LAVA:
                case GlobalEnums.HazardType.DIRECT_HEAT:
                    damage = 2;
                    break;
                case GlobalEnums.HazardType.RESPAWN_PIT:
                    return 0;
                default:
                    if (strongDamage || (flags & GlobalEnums.DamagePropertyFlags.SteelSoul) != 0)
                    {
                        damage = 2;
                    }
                    break;
            }

            // Boss scenes scale the result: level 1 doubles it and level 2 sets it to 9999. For
            // example a strong-damage hit becomes 2, then 4 at level 1.
            if (BossSceneController.IsBossScene && BossSceneController.Instance != null)
            {
                int bossLevel = BossSceneController.Instance.BossLevel;
                if (bossLevel == 1)
                {
                    damage *= 2;
                }
                else if (bossLevel == 2)
                {
                    damage = 9999;
                }
            }

            HeroControllerStates state = hero.cState;
            bool trap = hazard == GlobalEnums.HazardType.TRAP || hazard == GlobalEnums.HazardType.STAG;
            // Hazard hits other than traps and stags are ignored within 0.5 seconds of the last
            // hazard respawn, unless the hero is already in a hazard death.
            if (!trap && hazard != GlobalEnums.HazardType.NONE
                && !state.hazardDeath
                && Time.timeAsDouble - hero.lastHazardRespawnTime <= 0.5)
            {
                return 0;
            }

            // Traps and stags are cancelled by hazard-only damage mode and by dash, evade, lash,
            // downspike, parry and bell states; the lucky dice cancels traps but not stags.
            if (trap)
            {
                bool rideable = hazard == GlobalEnums.HazardType.STAG;
                if (hero.damageMode == GlobalEnums.DamageMode.HAZARD_ONLY
                    || state.shadowDashing
                    || state.evading
                    || state.whipLashing
                    || state.downspikeInvulnerabilitySteps > 0
                    || hero.parryInvulnTimer > 0f
                    || state.parrying
                    || state.parryAttack
                    || hero.WillDoBellBindHit())
                {
                    return 0;
                }

                ToolItem luckyDice = GlobalSettings.Gameplay.LuckyDiceTool;
                if (!rideable && luckyDice != null && luckyDice.IsEquipped)
                {
                    return 0;
                }
            }

            ToolItem barbedWire = GlobalSettings.Gameplay.BarbedWireTool;
            if (barbedWire != null && barbedWire.IsEquipped)
            {
                // Multiplies and then floors, so a fractional result rounds down; if the
                // multiplier were 1.5, 3 would become 4.
                damage = Mathf.FloorToInt(damage * GlobalSettings.Gameplay.BarbedWireDamageTakenMultiplier);
            }

            // Spikes and bench collapses do nothing while the hero is travelling downward.
            if ((hazard == GlobalEnums.HazardType.SPIKES || hazard == GlobalEnums.HazardType.BENCH_COLLAPSE) && state.downTravelling)
            {
                return 0;
            }

            // Halves with integer division only above 1, so 4 becomes 2, 3 becomes 1, and 1 is
            // left alone.
            if ((hazard == GlobalEnums.HazardType.ZERO_DAMAGE_LAVA || strongDamage) && damage > 1
                && hero.IsLavaBellActive())
            {
                damage /= 2;
            }

            // These checks come after all scaling and zero the hit whatever its size.
            if (hero.takeNoDamage || ToolItemManager.ActiveState == ToolsActiveStates.Hazard)
            {
                return 0;
            }

            var gm = GameManager.instance;
            if (gm != null && gm.sm != null && gm.sm.HeroKeepHealth)
            {
                return 0;
            }

            return damage;
        }

        /// <summary>
        /// Every hazard other than NONE, TRAP and STAG counts as terrain, respawn pits included.
        /// </summary>
        private static bool IsTerrainHazard(GlobalEnums.HazardType hazard)
        {
            return hazard != GlobalEnums.HazardType.NONE
                && hazard != GlobalEnums.HazardType.TRAP
                && hazard != GlobalEnums.HazardType.STAG;
        }

        /// <summary>
        /// Forwards a synced cocoon hit to the core.
        /// </summary>
        public static void OnStrike(CocoonHitPacket packet)
        {
            Core.OnStrike(packet);
        }

        /// <summary>
        /// Returns the local hero to normal.
        /// </summary>
        public static void ForceReset(string reason, bool regainControl)
        {
            Core.ForceReset(reason, regainControl);
        }

        public static void Update()
        {
            // Unscaled delta, so the core's timers keep running when the game's time scale
            // changes.
            Core.Update(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Forwards the late update to the core.
        /// </summary>
        public static void LateUpdate()
        {
            Core.LateUpdate();
        }

        /// <summary>
        /// The game side of the cocoon logic: the local hero and its visual,
        /// and everything that touches Unity.
        /// </summary>
        private sealed class UnityHero : IHeroBody
        {
            /// <summary>
            /// Read anew on every access, so each member follows whichever hero Players currently
            /// holds and copes with it being null.
            /// </summary>
            private static HeroController Hc => Players.Hero;

            /// <summary>
            /// Created on the first Kill and reused by later ones.
            /// </summary>
            private GameObject _killSource;

            public bool Exists => Hc != null;

            public bool Dead => Hc?.cState?.dead == true;

            public bool OnGround => Hc?.cState?.onGround == true;

            public bool OnSafeGround
            {
                get
                {
                    var state = Hc?.cState;
                    return state != null
                        && !state.dead
                        && state.onGround
                        && !state.hazardRespawning
                        && !state.hazardDeath
                        && !state.transitioning;
                }
            }

            public bool Protected
            {
                get
                {
                    var hero = Hc;
                    // An invulnerable hero or one refusing damage counts as protected; no hero
                    // counts as unprotected.
                    return hero is object && (hero.cState.invulnerable || !hero.CanTakeDamage());
                }
            }

            public bool MaskWillSave
            {
                get
                {
                    try
                    {
                        var mask = GlobalSettings.Gameplay.FracturedMaskTool;
                        // Any exception while reading the tool is reported as no save.
                        return mask != null && mask.IsEquipped && mask.SavedData.AmountLeft > 0;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// Without a hero, Health and BlueHealth read 0 while MaxHealth reads 1.
            /// </summary>
            public int Health => Hc?.playerData.health ?? 0;

            public int BlueHealth => Hc?.playerData.healthBlue ?? 0;

            public int MaxHealth => Hc?.playerData.CurrentMaxHealth ?? 1;

            public bool AcceptingInput
            {
                get
                {
                    var hero = Hc;
                    return hero is object && hero.acceptingInput;
                }
            }

            public float X => Hc != null ? Hc.transform.position.x : 0f;

            public float Y => Hc != null ? Hc.transform.position.y : 0f;

            public void RelinquishControl() { Hc?.RelinquishControl(); }

            public void RegainControl() { Hc?.RegainControl(); }

            public void AddHealth(int amount) { Hc?.AddHealth(amount); }

            public void TakeHealth(int amount) { Hc?.TakeHealth(amount); }

            public void Teleport(float x, float y)
            {
                var hero = Hc;
                if (hero == null)
                {
                    return;
                }

                hero.transform.position = new Vector3(x, y, hero.transform.position.z);
            }

            /// <summary>
            /// _frozen records that _savedBodyType holds the body type from before the freeze.
            /// </summary>
            private bool _frozen;
            private RigidbodyType2D _savedBodyType;

            /// <summary>
            /// Switches the body to kinematic while frozen and restores its
            /// saved type afterwards.
            /// </summary>
            public void SetFrozen(bool frozen)
            {
                var body = Hc != null ? Hc.GetComponent<Rigidbody2D>() : null;
                if (body == null)
                {
                    // Without a body the flag is dropped, so a later unfreeze cannot apply a stale
                    // saved type.
                    _frozen = false;
                    return;
                }

                if (frozen)
                {
                    // Saves only on the first freeze, so repeated calls do not overwrite the saved
                    // type with Kinematic: a Dynamic body frozen twice and then unfrozen is
                    // Dynamic again.
                    if (!_frozen)
                    {
                        _savedBodyType = body.bodyType;
                        _frozen = true;
                    }

                    // Velocities are zeroed on every call, not just the first, so the hero stays
                    // still while frozen.
                    body.bodyType = RigidbodyType2D.Kinematic;
                    body.linearVelocity = Vector2.zero;
                    body.angularVelocity = 0f;
                }
                else if (_frozen)
                {
                    _frozen = false;
                    body.bodyType = _savedBodyType;
                }
            }

            public void HoldAt(float x, float y)
            {
                var hero = Hc;
                if (hero == null)
                {
                    return;
                }

                var p = new Vector3(x, y, hero.transform.position.z);
                // Sets both the transform and the rigidbody position and clears velocity, so
                // physics does not carry the hero off the held point on its next step.
                hero.transform.position = p;
                var body = hero.GetComponent<Rigidbody2D>();
                if (body != null)
                {
                    body.position = p;
                    body.linearVelocity = Vector2.zero;
                }
            }

            private Renderer _hiddenRenderer;

            /// <summary>
            /// Hides the hero's own sprite while cocooned, and afterwards only
            /// re-enables a renderer that this class disabled itself.
            /// </summary>
            public void SetSpriteHidden(bool hidden)
            {
                if (hidden)
                {
                    var r = Hc != null ? Hc.GetComponent<Renderer>() : null;
                    if (r == null)
                    {
                        return;
                    }

                    // Only take the renderer for hiding when it is actually
                    // enabled: hiding one the game had already disabled would
                    // make it stay invisible after the seal ends.
                    if (r.enabled)
                    {
                        r.enabled = false;
                        _hiddenRenderer = r;
                    }
                }
                else
                {
                    if (_hiddenRenderer != null)
                    {
                        _hiddenRenderer.enabled = true;
                    }

                    // Cleared in every case, so the next hide records its renderer afresh.
                    _hiddenRenderer = null;
                }
            }

            private CocoonVisual _visual;

            public void ShowCocoon()
            {
                var hero = Hc;
                // Does nothing when a visual already exists, so repeated calls create at most one
                // cocoon.
                if (hero == null || _visual != null)
                {
                    return;
                }

                var renderer = hero.GetComponent<Renderer>();
                // Parented to the hero half a unit up at -0.05 on z and sorted just above the
                // hero's renderer, so it moves with the hero and covers it.
                _visual = CocoonVisual.Create("EnemySync Local Cocoon", hero.transform,
                    new Vector3(0f, 0.5f, -0.05f), renderer);
            }

            public void RemoveCocoon(bool burst)
            {
                if (_visual == null)
                {
                    return;
                }

                if (burst)
                {
                    // Burst runs before Destroy; the shards are separate root objects, so they
                    // keep flying after the cocoon is gone.
                    _visual.Burst();
                }

                // The field is cleared at once, so ShowCocoon can build a new cocoon even before
                // Unity finishes destroying this one.
                UnityEngine.Object.Destroy(_visual.gameObject);
                _visual = null;
            }

            public void CocoonStruck(float direction, float healthFraction)
            {
                if (_visual == null)
                {
                    return;
                }

                _visual.SetHealth(healthFraction);
                // A fixed strength of 1 gives a shake of 0.09; the direction is the hit angle in
                // degrees that aims the shards.
                _visual.Punch(1f, direction);
            }

            public void PlayStrikeFeedback(float direction)
            {
                // Half a unit above the hero, the same height as the cocoon's offset.
                CocoonFeedback.Strike(new Vector3(X, Y + 0.5f, 0f), direction);
            }

            public void PlayBreakFeedback()
            {
                CocoonFeedback.Break(new Vector3(X, Y + 0.5f, 0f));
            }

            public void Kill()
            {
                var hero = Hc;
                if (hero == null)
                {
                    return;
                }

                // Kills through the game's own damage path from a source
                // object rather than a null source.
                hero.cState.invulnerable = false;
                hero.SetDamageMode(GlobalEnums.DamageMode.FULL_DAMAGE);
                if (_killSource == null)
                {
                    // Kept across scene loads and reused; it is moved onto the hero before each
                    // kill.
                    _killSource = new GameObject("EnemySync Team Defeat");
                    UnityEngine.Object.DontDestroyOnLoad(_killSource);
                }

                _killSource.transform.position = hero.transform.position;
                // Invulnerability is cleared and full damage mode set beforehand, so those states
                // do not turn away this 999-damage hit.
                hero.TakeDamage(_killSource, GlobalEnums.CollisionSide.other, 999,
                    GlobalEnums.HazardType.NONE, GlobalEnums.DamagePropertyFlags.None);
            }

            public void ForceDeath()
            {
                var hero = Hc;
                if (hero == null)
                {
                    return;
                }

                // Invoking the iterator method only builds its enumerator; none of its body runs
                // until StartCoroutine, after health has been set to 0.
                var routine = AccessTools.Method(typeof(HeroController), "Die",
                    new[] { typeof(bool), typeof(bool) })?.Invoke(hero, new object[] { false, false }) as IEnumerator;
                if (routine == null)
                {
                    // A missing method throws before health is touched, so the hero is left as it
                    // was.
                    throw new InvalidOperationException("the hero's death routine was not found");
                }

                hero.playerData.health = 0;
                hero.StartCoroutine(routine);
            }

            public void ReleaseGrab()
            {
                HeroWound.ForceRelease();
            }

            public void RestoreBody()
            {
                var hero = Hc;
                if (hero == null)
                {
                    return;
                }

                ReleaseGrab();
                hero.EnableRenderer();
                hero.StartAnimationControl();
                var body = hero.GetComponent<Rigidbody2D>();
                // Gravity is switched back on only when its scale is zero, leaving any other scale
                // as it stands.
                if (body != null && body.gravityScale == 0f)
                {
                    hero.AffectedByGravity(true);
                }
            }

            public bool TryGetHazardRespawn(out float x, out float y)
            {
                x = y = 0f;
                try
                {
                    var location = Hc?.playerData.GetVector3("hazardRespawnLocation") ?? Vector3.zero;
                    // A zero vector or any exception reports no respawn point, with both outputs
                    // left at 0.
                    if (location == Vector3.zero)
                    {
                        return false;
                    }

                    x = location.x;
                    y = location.y;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The game-side host of the cocoon core: time, settings, input and
        /// networking.
        /// </summary>
        private sealed class CocoonHost : ICocoonHost
        {
            private bool _legacyInputWorks = true;

            /// <summary>
            /// Unscaled, so timing through the host ignores changes to the game's time scale.
            /// </summary>
            public double Now => Time.unscaledTimeAsDouble;

            public bool Active => EnemySync.Active;

            public SyncSettings Settings => EnemySync.Settings;

            public int OtherStandingPlayers => Players.OtherStandingCount();

            /// <summary>
            /// Falls back to 1.5 seconds when the config entry is missing.
            /// </summary>
            public float GiveUpHoldSeconds => ModConfig.GiveUpHoldSeconds?.Value ?? 1.5f;

            // The quick-map action, with the Tab key as a fallback.
            public bool GiveUpPressed
            {
                get
                {
                    try
                    {
                        var actions = ManagerSingleton<InputHandler>.Instance != null
                            ? ManagerSingleton<InputHandler>.Instance.inputActions
                            : null;
                        // Exceptions from the input handler are swallowed, and the keyboard check
                        // below still runs.
                        if (actions?.QuickMap != null && actions.QuickMap.IsPressed)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }

                    // Once the legacy input call has failed, it is not tried again.
                    if (!_legacyInputWorks)
                    {
                        return false;
                    }

                    try
                    {
                        return Input.GetKey(KeyCode.Tab);
                    }
                    catch
                    {
                        _legacyInputWorks = false;
                        return false;
                    }
                }
            }

            public void SendStatus(CocoonStatus status, ushort hp, ushort maxHp, uint seq)
            {
                // Packs the values into one state packet with its sequence number and sends it.
                Net.Send(PacketId.CocoonState, new CocoonStatePacket { Status = status, Hp = hp, MaxHp = maxHp, Seq = seq });
            }

            public void ReleaseAllOwnedEnemies()
            {
                EnemySync.Client.ReleaseAllOwned();
            }

            public void Log(string message)
            {
                // Qualified because this class's own Log method hides the Log class inside it.
                Client.Log.Info(message);
            }
        }
    }
}
