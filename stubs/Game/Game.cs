/*
 * Stand-in for the game's own classes that the plug-in reads, calls and patches: the hero, enemy
 * health, hits and damage tags, the game manager and player data, pools, bounce objects, mazes and
 * enums. Plain: each method does the simplest thing its name says (TakeDamage lowers hp, Die marks
 * the enemy dead), so that the patched code paths run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GlobalEnums
{
    public enum HazardType { NONE, SPIKES, ACID, LAVA, PIT, RESPAWN_PIT, TRAP, STAG, BENCH_COLLAPSE, DIRECT_HEAT, FIREBALL_TINK, LAVA_BALLOON, ZERO_DAMAGE_LAVA }
    [Flags] public enum DamagePropertyFlags { None = 0, SteelSoul = 1, StrongDamage = 2 }
    public enum CollisionSide { top, left, right, bottom, other }
    public enum DamageMode { FULL_DAMAGE, HAZARD_ONLY, NO_DAMAGE }
    public enum GameState { INACTIVE, MAIN_MENU, LOADING, ENTERING_LEVEL, PLAYING, PAUSED, EXITING_LEVEL, CUTSCENE }
}

public enum AttackTypes { Nail, Generic, Spell, Acid, Splatter, RuinsWater, SharpShadow, NailBeam, Hazard, Heavy, Spikes, Fire, Lightning, Coal, Explosion }

public enum NailElements { None, Fire, Poison }

public struct HitInstance
{
    public GameObject Source;
    public AttackTypes AttackType;
    public NailElements NailElement;
    public int DamageDealt;
    public float Direction;
    public float Multiplier;
    public bool IsHeroDamage;
    public ToolItem RepresentingTool;
}

public interface IHitResponder
{
    enum Response { None, GenericHit }

    struct HitResponse
    {
        public Response Value;
        public static implicit operator HitResponse(Response value) => new HitResponse { Value = value };
    }

    HitResponse Hit(HitInstance damageInstance);
}

public class ToolItem : ScriptableObject
{
    public bool IsEquipped { get; set; }
}

public class ScriptableObject : UnityEngine.Object { }

public class HealthManager : MonoBehaviour, IHitResponder, ITagDamageTakerOwner
{
    public int hp = 10;
    private bool isDead;

    public event Action OnDeath;

    public bool GetIsDead() => isDead;

    public IHitResponder.HitResponse Hit(HitInstance damageInstance)
    {
        TakeDamage(damageInstance);
        return IHitResponder.Response.GenericHit;
    }

    public void TakeDamage(HitInstance hitInstance)
    {
        if (isDead) return;
        hp -= Mathf.RoundToInt(hitInstance.DamageDealt * (hitInstance.Multiplier == 0 ? 1f : hitInstance.Multiplier));
        if (hp <= 0) Die(hitInstance.Direction, hitInstance.AttackType, hitInstance.NailElement, hitInstance.Source, false, 1f, false, false);
    }

    public void Die(float? attackDirection, AttackTypes attackType, NailElements nailElement, GameObject damageSource,
        bool ignoreEvasion, float corpseFlingMultiplier, bool overrideSpecialDeath, bool disallowDropFling)
    {
        if (isDead) return;
        isDead = true;
        hp = 0;
        OnDeath?.Invoke();
        gameObject.SetActive(false);
    }

    public void Die(float? attackDirection, AttackTypes attackType, bool ignoreEvasion) =>
        Die(attackDirection, attackType, NailElements.None, null, ignoreEvasion, 1f, false, false);

    public void Die(float? attackDirection, AttackTypes attackType, bool ignoreEvasion, float corpseFlingMultiplier) =>
        Die(attackDirection, attackType, NailElements.None, null, ignoreEvasion, corpseFlingMultiplier, false, false);

    public bool ApplyTagDamage(DamageTag.DamageTagInstance damageTagInstance)
    {
        hp -= damageTagInstance.amount;
        if (hp <= 0) Die(null, AttackTypes.Generic, false);
        return !isDead;
    }

    private void OnEnable() { }
}

public interface ITagDamageTakerOwner { }

public class DamageTag : ScriptableObject
{
    public struct DamageTagInstance { public int amount; }

    public int damageAmount = 1;

    public void OnHit(ITagDamageTakerOwner owner)
    {
        if (owner is HealthManager health) health.ApplyTagDamage(new DamageTagInstance { amount = damageAmount });
    }
}

public class TagDamageTaker : MonoBehaviour
{
    private readonly List<DamageTag> stack = new List<DamageTag>();

    public void AddDamageTagToStack(DamageTag damageTag)
    {
        stack.Add(damageTag);
        damageTag.OnHit(GetComponent<ITagDamageTakerOwner>());
    }
}

public class DamageEnemies : MonoBehaviour
{
    public struct HitResponse { public IHitResponder Target; }

    public int damageDealt = 1;
    public AttackTypes attackType;
    public float direction;
    public PlayMakerFSM dealtDamageFSM;
    private readonly List<HitResponse> currentDamageBuffer = new List<HitResponse>();

    public void DoDamage(GameObject target, bool isFirstHit)
    {
        IHitResponder responder = target == null ? null : target.GetComponent<IHitResponder>();
        if (responder != null) currentDamageBuffer.Add(new HitResponse { Target = responder });
        ProcessDamageBuffer();
        dealtDamageFSM?.SendEvent("DEALT DAMAGE");
    }

    public void ProcessDamageBuffer()
    {
        foreach (HitResponse response in currentDamageBuffer)
            response.Target.Hit(new HitInstance { Source = gameObject, AttackType = attackType, DamageDealt = damageDealt, Direction = direction, Multiplier = 1f });
        currentDamageBuffer.Clear();
        HeroController.instance?.RecoilDown();
    }
}

public class Recoil : MonoBehaviour
{
    public bool IsRecoiling { get; private set; }

    public void RecoilByDirection(int attackDirection, float attackMagnitude) => IsRecoiling = true;
    public void RecoilByDamage(HitInstance damageInstance) => IsRecoiling = true;
    public void RecoilDirectly(int attackDirection) => IsRecoiling = true;
}

public class HeroControllerStates
{
    public bool dead, invulnerable, hazardDeath, hazardRespawning, transitioning, onGround = true, shadowDashing,
        evading, whipLashing, parrying, parryAttack, downTravelling;
    public int downspikeInvulnerabilitySteps;
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance { get; private set; }
    public static HeroController SilentInstance => instance;

    public HeroControllerStates cState = new HeroControllerStates();
    public PlayerData playerData = PlayerData.instance;
    public bool acceptingInput = true;
    public bool controlReqlinquished;
    public bool takeNoDamage;
    public float parryInvulnTimer;
    public double lastHazardRespawnTime = -10;
    public GlobalEnums.DamageMode damageMode;
    public bool isMaggoted;
    public bool silkRegenBlocked;
    public int roarLocks;
    public int inputBlockers;

    public HeroController() { instance = this; }

    public void AddSilk(int amount, bool heroEffect) => playerData.silk += amount;
    public void TakeSilk(int amount) => playerData.silk = Math.Max(0, playerData.silk - amount);
    public void TakeSilk(int amount, SilkSpool.SilkTakeSource source) => TakeSilk(amount);
    public void TakeGeo(int amount) => playerData.geo = Math.Max(0, playerData.geo - amount);

    public void RelinquishControl() { controlReqlinquished = true; acceptingInput = false; }
    public void RelinquishControlNotVelocity() => RelinquishControl();
    public void RegainControl() => RegainControl(true);
    public void RegainControl(bool allowInput) { controlReqlinquished = false; acceptingInput = allowInput; }
    public void StopAnimationControl() { }
    public int StopAnimationControlVersioned() => 1;
    public void StartAnimationControl() { }
    public void SetHeroParent(Transform newParent) => transform.SetParent(newParent);
    public void AffectedByGravity(bool gravityApplies) { Rigidbody2D body = GetComponent<Rigidbody2D>(); if (body != null) body.gravityScale = gravityApplies ? 1f : 0f; }
    public void AddInputBlocker(object blocker) => inputBlockers++;
    public void StartRoarLock() => roarLocks++;
    public void StartRoarLockNoRecoil() => roarLocks++;
    public void ShoveOff() { }
    public void SetSilkRegenBlocked(bool isBlocked) => silkRegenBlocked = isBlocked;
    public void SetIsMaggoted(bool value) => isMaggoted = value;
    public void SetDamageMode(GlobalEnums.DamageMode newDamageMode) => damageMode = newDamageMode;
    public bool WillDoBellBindHit() => WillDoBellBindHit(false);
    public bool WillDoBellBindHit(bool sendEvent) => false;
    public bool IsLavaBellActive() => false;
    public void ActivateVoidAcid() { }
    public bool CanTakeDamage() => damageMode != GlobalEnums.DamageMode.NO_DAMAGE && !cState.invulnerable && !cState.dead;
    public bool CanRecoil() => !cState.dead;
    public void RecoilDown() { }
    public void EnableRenderer() { }

    public void TakeDamage(GameObject go, GlobalEnums.CollisionSide damageSide, int damageAmount,
        GlobalEnums.HazardType hazardType, GlobalEnums.DamagePropertyFlags damagePropertyFlags)
    {
        if (!CanTakeDamage() || takeNoDamage) return;
        playerData.TakeHealth(damageAmount);
        if (playerData.health <= 0) StartCoroutine(Die(false, false));
    }

    public void TakeQuickDamage(int damageAmount, bool playEffects) => playerData.TakeHealth(damageAmount);
    public void TakeQuickDamage(int damageAmount, bool playEffects, bool allowFracturedMaskBreak) => playerData.TakeHealth(damageAmount);
    public void TakeQuickDamageSimple(int damageAmount) => playerData.TakeHealth(damageAmount);
    public void TakeChompDamage() => playerData.TakeHealth(1);

    private IEnumerator Die(bool nonLethalAtStart, bool frostDeath)
    {
        cState.dead = true;
        playerData.health = 0;
        yield return null;
    }
}

public class PlayerData
{
    public static PlayerData instance { get; set; } = new PlayerData();

    public int health = 5;
    public int healthBlue;
    public int maxHealth = 5;
    public int CurrentMaxHealth => maxHealth;
    public int silk;
    public int geo;
    public bool hasNeedolin;
    public int pilgrimGroupBonegrave, enemyGroupAnt04, mapperFightGroup, halfwayCrowEnemyGroup;
    public string PreviousMazeScene = "", PreviousMazeDoor = "", PreviousMazeTargetDoor = "";
    private readonly Dictionary<string, Vector3> vectors = new Dictionary<string, Vector3>();

    public void TakeHealth(int amount) => health = Math.Max(0, health - amount);
    public Vector3 GetVector3(string vector3Name) => vectors.TryGetValue(vector3Name, out Vector3 value) ? value : Vector3.zero;
    public void SetVector3(string vector3Name, Vector3 value) => vectors[vector3Name] = value;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance { get; private set; }

    public string sceneName = "";
    public bool isPaused;
    public GlobalEnums.GameState GameState = GlobalEnums.GameState.PLAYING;
    public System.Random SceneSeededRandom = new System.Random();

    public GameManager() { instance = this; }

    public void SetupSceneRefs(bool refreshTilemapInfo) => SceneSeededRandom = new System.Random(sceneName.GetHashCode());
    public void TimePasses() { }
}

public static class SilkSpool
{
    public enum SilkTakeSource { Normal, Wisp, Parts }
}

public class ObjectPool : MonoBehaviour
{
    public static GameObject Spawn(GameObject prefab, Transform parent, Vector3 position, Quaternion rotation, bool stealActiveSpawned)
    {
        GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
        if (parent != null) spawned.transform.SetParent(parent);
        return spawned;
    }
}

public class BounceBalloon : MonoBehaviour, IHitResponder
{
    public int bounces;

    public IHitResponder.HitResponse Hit(HitInstance damageInstance)
    {
        if (damageInstance.AttackType == AttackTypes.Nail) bounces++;
        return IHitResponder.Response.GenericHit;
    }
}

public class BouncePod : MonoBehaviour, IHitResponder
{
    public bool isHarpoonHooked;
    public int bounces;

    public IHitResponder.HitResponse Hit(HitInstance damageInstance)
    {
        if (damageInstance.AttackType != AttackTypes.Nail) return IHitResponder.Response.None;
        bounces++;
        return IHitResponder.Response.GenericHit;
    }
}

public class MazeController : MonoBehaviour
{
    public bool isActive;
    public bool isCapScene;
    public List<TransitionPoint> entryDoors = new List<TransitionPoint>();

    public void Activate() => isActive = true;
}

public class TransitionPoint : MonoBehaviour
{
    public static List<TransitionPoint> TransitionPoints = new List<TransitionPoint>();
}

public class DamageHeroDirectly : HutongGames.PlayMaker.FsmStateAction
{
    public int damageDealt = 1;

    public override void OnEnter()
    {
        HeroController.instance?.TakeDamage(Owner, GlobalEnums.CollisionSide.other, damageDealt, GlobalEnums.HazardType.NONE, GlobalEnums.DamagePropertyFlags.None);
        Finish();
    }
}

public class DamageHeroDirectlyV2 : DamageHeroDirectly { public override void OnEnter() => base.OnEnter(); }

public class ActivateRandomChild : MonoBehaviour
{
    private void Start() => DoActivateRandomChildren();

    private void DoActivateRandomChildren()
    {
        if (transform.childCount == 0) return;
        int pick = UnityEngine.Random.Range(0, transform.childCount);
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.SetActive(i == pick);
    }
}

public class ActivateRandomChildren : MonoBehaviour
{
    private void OnEnable()
    {
        System.Random random = GameManager.instance != null ? GameManager.instance.SceneSeededRandom : new System.Random();
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.SetActive(random.Next(2) == 0);
    }
}

public class tk2dSprite : MonoBehaviour { }

public class tk2dSpriteAnimationClip
{
    public string name;
}

public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dSpriteAnimationClip CurrentClip { get; private set; }
    public void Play(string name) => CurrentClip = new tk2dSpriteAnimationClip { name = name };
}
