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
    /// <summary>
    /// Imitates the game's classes that the plug-in reads, calls and patches, with bodies that do
    /// the least their names say. An enemy's TakeDamage lowers hp and Die deactivates the object.
    /// Hero damage lowers health, and TakeDamage marks the hero dead at zero. A TagDamageTaker
    /// deals one hit per tag each frame until that tag's hits run out. ObjectPool.Spawn
    /// instantiates a fresh copy each time.
    /// </summary>
    public enum HazardType { NONE, SPIKES, ACID, LAVA, PIT, RESPAWN_PIT, TRAP, STAG, BENCH_COLLAPSE, DIRECT_HEAT, FIREBALL_TINK, LAVA_BALLOON, ZERO_DAMAGE_LAVA }
    [Flags] public enum DamagePropertyFlags { None = 0, SteelSoul = 1, StrongDamage = 2 }
    public enum CollisionSide { top, left, right, bottom, other }
    public enum DamageMode { FULL_DAMAGE, HAZARD_ONLY, NO_DAMAGE }
    public enum GameState { PLAYING }
}

public enum AttackTypes { Nail, Generic, SharpShadow, NailBeam, Hazard, Heavy, Spikes }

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
    public float MagnitudeMultiplier;
    public float StunDamage;
    public SpecialTypes SpecialType;
    public EnemyHitEffectsProfile.EffectsTypes HitEffectsType;
    public bool CanWeakHit, CriticalHit, NonLethal, IsFirstHit, RageHit;

    /// <summary>The hit's direction, or for a direction-less hit the side the source stands on.</summary>
    public float GetActualDirection(Transform target) =>
        Direction != 0 || Source == null || target == null ? Direction : Source.transform.position.x > target.position.x ? 180f : 0f;
}

[Flags] public enum SpecialTypes { None = 0, Piercer = 1, Acid = 2 }

public class EnemyHitEffectsProfile : ScriptableObject
{
    public enum EffectsTypes { Normal, WeakHit, BlackThread }
}

public static class DirectionUtils
{
    /// <summary>0 right, 1 up, 2 left, 3 down.</summary>
    public static int GetCardinalDirection(float degrees)
    {
        float d = (degrees % 360f + 360f) % 360f;
        return d < 45f || d >= 315f ? 0 : d < 135f ? 1 : d < 225f ? 2 : 3;
    }
}

public static class ObjectPoolExtensions
{
    public static GameObject Spawn(this GameObject prefab, Vector3 position, Quaternion rotation) =>
        ObjectPool.Spawn(prefab, null, position, rotation, false);

    public static T Spawn<T>(this T prefab, Vector3 position) where T : Component =>
        ObjectPool.Spawn(prefab.gameObject, null, position, Quaternion.identity, false).GetComponent<T>();

    public static void SetRotation2D(this Transform transform, float rotation) => transform.eulerAngles = new Vector3(0, 0, rotation);
}

public interface IHitEffectReciever
{
    void ReceiveHitEffect(HitInstance hitInstance);
}

public class BlackThreadState : MonoBehaviour
{
    public bool IsVisiblyThreaded { get; set; }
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
    public struct UsageOptions { public GameObject ThrowPrefab; }
    public struct Data { public int AmountLeft; }

    public bool IsEquipped { get; set; }
    public ToolItemType Type { get; set; }
    public UsageOptions Usage;
    public Data SavedData;
}

public class HealthManager : MonoBehaviour, IHitResponder, ITagDamageTakerOwner
{
    public int hp = 10;
    private bool isDead;
    public bool immuneToNailAttacks;
    public Vector3 effectOrigin;
    public GameObject slashImpactPrefab;
    private GameObject strikeNailPrefab;
    public bool hasBlackThreadState;
    public BlackThreadState blackThreadState;
    public IHitEffectReciever hitEffectReceiver;
    public TagDamageTaker tagDamageTaker;
    public float damageScale = 1f;

    public HitInstance ApplyDamageScaling(HitInstance hitInstance)
    {
        hitInstance.DamageDealt = Mathf.RoundToInt(hitInstance.DamageDealt * damageScale);
        return hitInstance;
    }

    public bool IsBlockingByDirection(int cardinalDirection, AttackTypes attackType, SpecialTypes specialType = SpecialTypes.None) => false;
    public bool IsImmuneTo(HitInstance hitInstance) => hitInstance.AttackType == AttackTypes.Nail && immuneToNailAttacks;

    public bool GetIsDead() => isDead;

    public IHitResponder.HitResponse Hit(HitInstance damageInstance)
    {
        TakeDamage(damageInstance);
        return IHitResponder.Response.GenericHit;
    }

    public void TakeDamage(HitInstance hitInstance)
    {
        if (isDead || IsImmuneTo(hitInstance)) return;
        hitEffectReceiver?.ReceiveHitEffect(hitInstance);
        hitInstance = ApplyDamageScaling(hitInstance);
        hp -= Mathf.RoundToInt(hitInstance.DamageDealt * (hitInstance.Multiplier == 0 ? 1f : hitInstance.Multiplier));
        if (hp <= 0) Die(hitInstance.Direction, hitInstance.AttackType, hitInstance.NailElement, hitInstance.Source, false, 1f, false, false);
    }

    public void Die(float? attackDirection, AttackTypes attackType, NailElements nailElement, GameObject damageSource,
        bool ignoreEvasion, float corpseFlingMultiplier, bool overrideSpecialDeath, bool disallowDropFling)
    {
        if (isDead) return;
        isDead = true;
        hp = 0;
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
    public int TotalHitLimit;

    public void OnHit(ITagDamageTakerOwner owner)
    {
        if (owner is HealthManager health) health.ApplyTagDamage(new DamageTagInstance { amount = damageAmount });
    }
}

/// <summary>Each tag on the stack deals a hit every tick until its hits run out.</summary>
public class TagDamageTaker : MonoBehaviour
{
    public class DamageTagInfo { public int HitsLeft; }

    public ITagDamageTakerOwner owner;
    public Dictionary<DamageTag, DamageTagInfo> TaggedDamage { get; } = new Dictionary<DamageTag, DamageTagInfo>();

    public void AddDamageTagToStack(DamageTag damageTag, int hitAmountOverride = -1)
    {
        int hits = hitAmountOverride > 0 ? hitAmountOverride : Math.Max(damageTag.TotalHitLimit, 1);
        if (TaggedDamage.TryGetValue(damageTag, out DamageTagInfo info)) info.HitsLeft = Math.Max(info.HitsLeft, hits);
        else TaggedDamage[damageTag] = new DamageTagInfo { HitsLeft = hits };
    }

    private void Update()
    {
        foreach (KeyValuePair<DamageTag, DamageTagInfo> tag in new List<KeyValuePair<DamageTag, DamageTagInfo>>(TaggedDamage))
        {
            tag.Key.OnHit(owner ?? GetComponent<ITagDamageTakerOwner>());
            if (--tag.Value.HitsLeft <= 0) TaggedDamage.Remove(tag.Key);
        }
    }
}

public class DamageEnemies : MonoBehaviour
{
    public struct HitResponse { public IHitResponder Target; }

    public int damageDealt = 1;
    public AttackTypes attackType;
    public float direction;
    public PlayMakerFSM dealtDamageFSM;
    public ToolItem representingTool;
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
            response.Target.Hit(new HitInstance { Source = gameObject, AttackType = attackType, DamageDealt = damageDealt, Direction = direction, Multiplier = 1f, RepresentingTool = representingTool });
        currentDamageBuffer.Clear();
        HeroController.instance?.RecoilDown();
    }
}

public class Recoil : MonoBehaviour
{
    public void RecoilByDirection(int attackDirection, float attackMagnitude) { }
    public void RecoilByDamage(HitInstance damageInstance) { }
    public void RecoilDirectly(int attackDirection) { }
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

    public HeroController() { instance = this; }

    public void AddSilk(int amount, bool heroEffect) => playerData.silk += amount;
    public void TakeSilk(int amount) => playerData.silk = Math.Max(0, playerData.silk - amount);
    public void TakeSilk(int amount, SilkSpool.SilkTakeSource source) => TakeSilk(amount);
    public void AddHealth(int amount) => playerData.health = Math.Min(playerData.CurrentMaxHealth, playerData.health + amount);
    public void TakeHealth(int amount) => playerData.TakeHealth(amount);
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
    public void AddInputBlocker(object blocker) { }
    public void StartRoarLock() { }
    public void StartRoarLockNoRecoil() { }
    public void ShoveOff() { }
    public void SetSilkRegenBlocked(bool isBlocked) { }
    public void SetIsMaggoted(bool value) { }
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
    public bool blackThreadWorld, skullKingDefeated, skullKingKilled, skullKingInvaded, skullKingWillInvade;
    public int pilgrimGroupBonegrave, enemyGroupAnt04, mapperFightGroup, halfwayCrowEnemyGroup;
    public string PreviousMazeScene = "", PreviousMazeDoor = "", PreviousMazeTargetDoor = "";
    private readonly Dictionary<string, Vector3> vectors = new Dictionary<string, Vector3>();

    public void TakeHealth(int amount) => health = Math.Max(0, health - amount);
    public Vector3 GetVector3(string vector3Name) => vectors.TryGetValue(vector3Name, out Vector3 value) ? value : Vector3.zero;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance { get; private set; }

    public string sceneName = "";
    public bool isPaused;
    public GlobalEnums.GameState GameState = GlobalEnums.GameState.PLAYING;
    public System.Random SceneSeededRandom = new System.Random();
    public string nextSceneName = "";
    public bool IsInSceneTransition;
    public int timeSlowedCount;
    public CustomSceneManager sm;
    public AsyncOperationHandle<GameObject> heroPrefabHandle;

    public string GetSceneNameString() => sceneName;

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
    public IHitResponder.HitResponse Hit(HitInstance damageInstance) => IHitResponder.Response.GenericHit;
}

public class BouncePod : MonoBehaviour, IHitResponder
{
    public bool isHarpoonHooked;
    public IHitResponder.HitResponse Hit(HitInstance damageInstance) =>
        damageInstance.AttackType == AttackTypes.Nail ? IHitResponder.Response.GenericHit : IHitResponder.Response.None;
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

public class tk2dBaseSprite : MonoBehaviour
{
    public Color color = Color.white;
}

/// <summary>A sprite whose material keywords and floats are kept by name.</summary>
public class tk2dSprite : tk2dBaseSprite
{
    private readonly HashSet<string> keywords = new HashSet<string>();
    public Dictionary<int, float> materialFloats = new Dictionary<int, float>();

    public bool HasKeyword(string keyword) => keywords.Contains(keyword);
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public void SetFloat(int propertyId, float value) => materialFloats[propertyId] = value;
}

public class tk2dSpriteAnimationClip
{
    public string name;
}

public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];

    public int GetClipIdByName(string name) => Array.FindIndex(clips, c => c != null && c.name == name);
    public int GetClipIdByName(tk2dSpriteAnimationClip clip) => Array.IndexOf(clips, clip);
    public tk2dSpriteAnimationClip GetClipById(int id) => id >= 0 && id < clips.Length ? clips[id] : null;
}

public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dSpriteAnimation Library;
    public bool playAutomatically = true;
    public bool playAutomaticallyOnEnable;
    public tk2dSpriteAnimationClip CurrentClip { get; private set; }

    /// <summary>
    /// Only records the clip, and PlayFromFrame does nothing, so no frames advance, unlike the 2D
    /// Toolkit animator.
    /// </summary>
    public void Play(tk2dSpriteAnimationClip clip) => CurrentClip = clip;
    public void PlayFromFrame(int frame) { }
}

public class CustomSceneManager : MonoBehaviour
{
    public bool HeroKeepHealth;
}

/// <summary>The load handle of an addressable asset.</summary>
public struct AsyncOperationHandle<T>
{
    public T Result;
    public bool IsDone;
    /// <summary>
    /// Valid here just means Result is set, while an Addressables handle is valid as long as its
    /// operation lives, whether or not it has finished.
    /// </summary>
    public bool IsValid() => Result != null;
}

public static class AudioSourcePriority { public const int SPAWNED_ACTOR_PRIORITY = 128; }

public static class AudioEventManager
{
    public static bool TryPlayAudioClip(AudioClip clip, AudioSource prefab, Vector3 position) => clip != null && prefab != null;
}

public static class GlobalSettings
{
    public static class Gameplay
    {
        public static ToolItem PoisonPouchTool = new ToolItem { name = "Poison Pouch" };
        public static ToolItem LuckyDiceTool = new ToolItem { name = "Lucky Dice" };
        public static ToolItem BarbedWireTool = new ToolItem { name = "Barbed Wire" };
        public static ToolItem FracturedMaskTool = new ToolItem { name = "Fractured Mask" };
        public static float BarbedWireDamageTakenMultiplier = 2f;
    }

    public static class Audio
    {
        public static AudioSource DefaultAudioSourcePrefab;
    }
}

public enum ToolItemType { Red, Blue, Yellow, Skill }
public enum ToolsActiveStates { Active, Cutscene, Hazard }

public static class ToolItemManager
{
    public static readonly List<ToolItem> Tools = new List<ToolItem>();
    public static bool IsCustomToolOverride;
    public static ToolsActiveStates ActiveState;
    public static List<ToolItem> GetAllTools() => Tools;
}

public class InputHandler : MonoBehaviour
{
    public class HeroActions { public InControl.PlayerAction QuickMap = new InControl.PlayerAction(); }

    public HeroActions inputActions = new HeroActions();
    public InControl.BindingSourceType lastActiveController = InControl.BindingSourceType.KeyBindingSource;
}

public static class ManagerSingleton<T> where T : UnityEngine.Object
{
    public static T Instance => UnityEngine.Resources.FindObjectsOfTypeAll<T>() is { Length: > 0 } found ? found[0] : null;
}

public static class TimeManager
{
    public class TimeControlInstance
    {
        public float TimeScale;
        public void Release() => _timeControlInstances.Remove(this);
    }

    public static List<TimeControlInstance> _timeControlInstances = new List<TimeControlInstance>();
    public static float CameraShakeTimeScale = 1f;
    public static float TimeScale = 1f;
}

public class BossSceneController : MonoBehaviour
{
    public static BossSceneController Instance;
    public static bool IsBossScene => Instance != null;
    public int BossLevel;
}

public class FullQuestBase : ScriptableObject
{
    public bool IsAccepted;
}

public static class QuestManager
{
    public static readonly Dictionary<string, FullQuestBase> Quests = new Dictionary<string, FullQuestBase>();
    public static FullQuestBase GetQuest(string questName) => Quests.TryGetValue(questName, out FullQuestBase quest) ? quest : null;
}

public class HealthCocoon : MonoBehaviour
{
    private AudioClip deathSound;
    private GameObject[] slashEffects;
}

public class EnemyDeathEffects : MonoBehaviour
{
    public struct AudioEvent { public AudioClip Clip; }

    private AudioEvent enemyDamageAudio;
}

public class PoisonTintBase : MonoBehaviour
{
    public static readonly int HueShiftPropId = "_HueShift".GetHashCode();
    public bool isStateOverridden;
    public bool isPoisonOverride;
}

public class PoisonTintSpriteRenderer : PoisonTintBase { }
public class AutoRecycleSelf : MonoBehaviour { }
public class FlintUseEffects : MonoBehaviour { }
