/*
 * Lets the local hero go down in a cocoon instead of dying while teammates still stand. Damage
 * hooks call InterceptHealthLoss or BlockHeroDamage, which only mark the state Pending. The next
 * LateUpdate enters the cocoon. Update takes control away, lets the body settle, then locks it in
 * place, and watches the give-up hold and a team wipe. OnStrike from teammates drains cocoon
 * health until a revive. Each status change goes through the host with a rising sequence number.
 */
using System;
using EnemySyncRevamped.Protocol;

namespace EnemySyncRevamped.Core.Client
{
    public sealed class CocoonCore
    {
        /// <summary>
        /// Seconds the body may stay airborne in Settling before it is locked anyway.
        /// </summary>
        public const float SettleTimeout = 1.5f;
        public const float ReviveInvulnerability = 2f;
        /// <summary>
        /// Seconds after Kill before ForceDeath is tried if the hero is still alive.
        /// </summary>
        public const float KillFallbackDelay = 0.75f;
        /// <summary>
        /// Seconds after Kill when the kill watch stops regardless.
        /// </summary>
        public const float KillGiveUpDelay = 6f;

        private readonly ICocoonHost _host;
        private readonly IHeroBody _hero;

        private enum Phase { None, Pending, Settling, Locked }
        private Phase _phase = Phase.None;

        private double _settleStart;
        private float _lockX, _lockY;
        private float _safeX, _safeY;
        private bool _hasSafeGround;
        /// <summary>
        /// True only during the RegainControl call inside Exit.
        /// </summary>
        private bool _allowRegainControl;

        private bool _killInProgress;
        private double _killStartedAt;
        private bool _killFallbackUsed;
        private bool _deathReported;
        private bool _enterInHazard;
        private bool _spriteHidden;

        private readonly CocoonHealth _health = new CocoonHealth();
        private readonly TeamWipeDetector _teamWipe = new TeamWipeDetector(1f);
        /// <summary>
        /// Replaced in Enter by a timer using the host's hold time.
        /// </summary>
        private HoldTimer _giveUp = new HoldTimer(1.5f);

        // Brief damage immunity after a revive.
        private double _reviveInvulnerableUntil = -100d;

        public CocoonCore(ICocoonHost host, IHeroBody hero) { _host = host; _hero = hero; }

        public bool IsDown { get { return _phase != Phase.None; } }
        public bool IsCocooned { get { return _phase == Phase.Settling || _phase == Phase.Locked; } }
        public bool IsLocked { get { return _phase == Phase.Locked; } }
        public bool KillInProgress { get { return _killInProgress; } }

        public int CurrentHp { get { return _health.Current; } }
        public int MaxHp { get { return _health.Max; } }
        public float GiveUpProgress { get { return _giveUp.Progress; } }

        /// <summary>True while the hero must not be let go.</summary>
        public bool BlocksRegainControl { get { return IsCocooned && !_allowRegainControl; } }

        /// <summary>True when the blow was intercepted.</summary>
        public bool InterceptHealthLoss(int amount)
        {
            if (!_host.Active || _killInProgress) return false;
            // While down, every health loss is swallowed.
            if (IsDown) return true;

            if (!_hero.Exists || _hero.Dead) return false;
            // When a mask will save the hero, the game handles the blow.
            if (_hero.MaskWillSave) return false;
            if (!CocoonRules.IsLethal(_hero.Health, _hero.BlueHealth, amount)) return false;
            if (!CocoonRules.ShouldCocoon(_host.Settings.CocoonEnabled, _host.OtherStandingPlayers))
                return false;

            // Nothing changes on the hero yet. The cocoon starts in the next LateUpdate.
            _phase = Phase.Pending;
            _enterInHazard = false;
            return true;
        }

        /// <summary>Blocks a fatal hazard the damage hook did not catch.</summary>
        public bool BlockHeroDamage(bool terrainHazard, int damageAmount)
        {
            if (!_host.Active || _killInProgress) return false;
            // Between being marked and Enter, all damage is blocked.
            if (_phase == Phase.Pending) return true;
            if (IsCocooned)
            {
                // Terrain hazards while cocooned move the body to safe ground and lock it there.
                if (terrainHazard) MoveToSafety();
                return true;
            }
            // For 2 s after a revive, non-terrain damage is blocked. Terrain hazards still go
            // through the lethal check and can cocoon again.
            if (_host.Now < _reviveInvulnerableUntil && !terrainHazard) return true;

            if (!_hero.Exists || _hero.Dead) return false;
            if (_hero.Protected) return false;
            if (_hero.MaskWillSave) return false;
            if (!CocoonRules.IsLethal(_hero.Health, _hero.BlueHealth, damageAmount)) return false;
            if (!CocoonRules.ShouldCocoon(_host.Settings.CocoonEnabled, _host.OtherStandingPlayers))
                return false;

            _phase = Phase.Pending;
            _enterInHazard = terrainHazard;
            return true;
        }

        public void OnStrike(CocoonHitPacket packet)
        {
            if (!IsCocooned) return;

            // The strike result alone decides whether the hero revives. Otherwise the new health
            // is broadcast.
            bool revived = _health.ApplyStrike(packet.Damage);
            _hero.CocoonStruck(packet.Direction, _health.Fraction);
            _hero.PlayStrikeFeedback(packet.Direction);

            if (revived) Revive();
            else SendStatus(CocoonStatus.Cocooned);
        }

        public void Update(float deltaTime)
        {
            double now = _host.Now;

            // The kill is watched even when Hornet is dead.
            if (_killInProgress) UpdateKill(now);

            // The kill watch above runs first, because Kill has already left the cocoon and the
            // hero may be missing.
            if (!_host.Active || !_hero.Exists) return;

            // Sends a status only when the dead flag flips. Since _deathReported starts false, a
            // living hero sends nothing at first.
            ReportDeathStatus();

            if (_phase == Phase.None)
            {
                // Record walkable ground for a cocoon in a hazard.
                if (_hero.OnSafeGround)
                {
                    _safeX = _hero.X;
                    _safeY = _hero.Y;
                    _hasSafeGround = true;
                }
                return;
            }

            // Pending waits for LateUpdate to run Enter.
            if (_phase == Phase.Pending) return;

            if (_hero.Dead)
            {
                ForceReset("hero died", false);
                return;
            }

            // Keep control away from the player while downed.
            if (_hero.AcceptingInput) _hero.RelinquishControl();
            // Hidden again every frame while down, in case other code shows the sprite.
            if (_spriteHidden) _hero.SetSpriteHidden(true);

            // Settling locks once the body lands or after 1.5 s. An airborne body goes to the last
            // safe ground first if one is known.
            if (_phase == Phase.Settling &&
                (_hero.OnGround || now - _settleStart > SettleTimeout))
            {
                // If the body never landed, return it to the last safe ground.
                if (!_hero.OnGround && _hasSafeGround) _hero.Teleport(_safeX, _safeY);
                Lock();
            }

            // Checked before the team wipe. Kill ends the cocoon, so the frame stops here.
            if (_giveUp.Update(_host.GiveUpPressed, deltaTime))
            {
                Kill("gave up");
                return;
            }

            // The local hero counts as down, and other standing players come from the host.
            if (_teamWipe.Update(true, _host.OtherStandingPlayers, now))
                Kill("everyone in the room is down");
        }

        public void LateUpdate()
        {
            if (!_hero.Exists) return;

            // A pending cocoon starts here.
            if (_phase == Phase.Pending) { Enter(); return; }

            // Pins the body at the lock point after each frame's movement.
            if (_phase == Phase.Locked)
                _hero.HoldAt(_lockX, _lockY);
        }

        private void ReportDeathStatus()
        {
            bool dead = _hero.Dead;
            if (dead == _deathReported) return;
            _deathReported = dead;
            SendStatus(dead ? CocoonStatus.Dead : CocoonStatus.Standing);
        }

        private void Enter()
        {
            // A dead hero cannot be cocooned.
            if (_hero.Dead) { _phase = Phase.None; return; }

            // Cocoon health restarts at the configured value for every new cocoon.
            _health.Reset(_host.Settings.CocoonHealth);
            _teamWipe.Reset();
            double holdTime = _host.GiveUpHoldSeconds;
            // The hold time is floored at 0.2 s: 0 becomes 0.2 and 1 stays 1.
            _giveUp = new HoldTimer((float)(holdTime <= 0.2d ? 0.2d : holdTime));
            _settleStart = _host.Now;
            _phase = Phase.Settling;

            // Hand off owned enemies while down.
            _host.ReleaseAllOwnedEnemies();
            // Drops anything held and releases owned enemies before the body is hidden.
            _hero.ReleaseGrab();
            _hero.RelinquishControl();
            _hero.SetSpriteHidden(true);
            _spriteHidden = true;
            _hero.ShowCocoon();

            // A hazard entry teleports and locks at once, skipping Settling.
            if (_enterInHazard) MoveToSafety();
            SendStatus(CocoonStatus.Cocooned);
            _host.Log("Downed: waiting for a teammate to strike the cocoon");
        }

        private void Lock()
        {
            _phase = Phase.Locked;
            _lockX = _hero.X;
            _lockY = _hero.Y;
            _hero.SetFrozen(true);
        }

        private void MoveToSafety()
        {
            if (_hasSafeGround)
            {
                _hero.Teleport(_safeX, _safeY);
            }
            else
            {
                float hx, hy;
                if (_hero.TryGetHazardRespawn(out hx, out hy)) _hero.Teleport(hx, hy);
            }
            // Locks even when neither safe ground nor a hazard respawn exists, leaving the body
            // where it is.
            Lock();
        }

        private void Revive()
        {
            _hero.RemoveCocoon(true);
            Exit(true);
            _hero.RestoreBody();
            _hero.PlayBreakFeedback();

            // Health moves straight to the target. At health 1 and target 4 it calls AddHealth(3).
            // A failure is logged and the revive still completes.
            int target = CocoonRules.ReviveHealth(_hero.MaxHealth, _host.Settings.ReviveHealth);
            int health = _hero.Health;
            try
            {
                // Only adjust by positive amounts.
                if (health < target) _hero.AddHealth(target - health);
                else if (health > target) _hero.TakeHealth(health - target);
            }
            catch (Exception ex) { _host.Log("Could not set health on revive: " + ex.Message); }

            // Brief invulnerability after reviving.
            _reviveInvulnerableUntil = _host.Now + ReviveInvulnerability;
            _host.Log("Revived with " + _hero.Health + " health");
        }

        /// <summary>Ends a cocoon without reviving.</summary>
        public void ForceReset(string reason, bool regainControl)
        {
            // Does nothing when not down, so calling it twice is harmless.
            if (_phase == Phase.None) return;
            _host.Log("Cocoon cleared: " + reason);
            _hero.RemoveCocoon(false);
            Exit(regainControl && _hero.Exists);
        }

        private void Exit(bool regainControl)
        {
            // Ends the phase and both timers before touching the hero, then reports Standing, or
            // Dead when the hero's death is already reported, so teammates don't see it stand.
            _phase = Phase.None;
            _teamWipe.Reset();
            _giveUp.Reset();

            if (_hero.Exists)
            {
                if (_spriteHidden) _hero.SetSpriteHidden(false);
                _hero.SetFrozen(false);
                if (regainControl)
                {
                    _allowRegainControl = true;
                    try { _hero.RegainControl(); }
                    catch (Exception ex) { _host.Log("Could not give control back: " + ex.Message); }
                    finally { _allowRegainControl = false; }
                }
            }
            _spriteHidden = false;
            SendStatus(_deathReported ? CocoonStatus.Dead : CocoonStatus.Standing);
        }

        private void Kill(string reason)
        {
            _host.Log("Dying: " + reason);
            _hero.RemoveCocoon(false);
            Exit(true);

            // Set after Exit, so the damage hooks return false and the game's own death goes
            // through.
            _killInProgress = true;
            _killStartedAt = _host.Now;
            _killFallbackUsed = false;
            try { _hero.Kill(); }
            catch (Exception ex) { _host.Log("Normal death failed, using fallback: " + ex.Message); }
        }

        private void UpdateKill(double now)
        {
            // Stops watching once the hero is gone or dead, or after 6 s.
            if (!_hero.Exists || _hero.Dead || now - _killStartedAt > KillGiveUpDelay)
            {
                _killInProgress = false;
                return;
            }
            // The fallback runs at most once. For a kill at t=10 it runs at 10.75 or later, and
            // watching ends after t=16.
            if (_killFallbackUsed || now - _killStartedAt < KillFallbackDelay) return;

            _killFallbackUsed = true;
            try { _hero.ForceDeath(); }
            catch (Exception ex) { _host.Log("Could not kill the hero: " + ex.Message); _killInProgress = false; }
        }

        private void SendStatus(CocoonStatus status)
        {
            if (!_host.Active) return;
            // Health values are clamped to 0–65535. The sequence is incremented first, so the
            // first status carries 1.
            _host.SendStatus(status,
                (ushort)Math.Max(0, Math.Min(ushort.MaxValue, _health.Current)),
                (ushort)Math.Max(0, Math.Min(ushort.MaxValue, _health.Max)),
                ++_statusSeq);
        }

        private uint _statusSeq;
    }
}
