// Stand-in for the game's fishing (global namespace): fish that swim to waypoints round their
// home, hear noise, go for a float with their bait, nibble, get hooked and struggle; the
// float that flies, floats, takes nibbles, hooks, reels, and breaks its line; the line drawn to
// the rod tip; projectiles; spawn lists; item stands. The plainest form of each that the
// plugin's code and comments describe.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>The chance, in percent, of a level up at a place; the stand-in world adds nothing to the base.</summary>
    public static float GetLevelUpChance(Vector3 position, SpawnData spawn) => GetLevelUpChance(position, spawn.m_levelUpChance);

    public static float GetLevelUpChance(Vector3 position, float levelUpChance) => levelUpChance;

    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpChance;
    }
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class Fish : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public string m_name = "";
    public float m_speed = 3f;
    public float m_turnRate = 90f;
    public float m_avoidSpeedScale = 2f;
    public float m_swimRange = 20f;
    public float m_minDepth = 1f;
    public float m_maxDepth = 4f;
    public float m_wpDurationMin = 4f;
    public float m_wpDurationMax = 8f;
    public float m_staminaUse = 1f;
    public float m_escapeStaminaUse = 2f;
    public float m_escapeTime = 3f;
    public float m_escapeWaitMin = 4f;
    public float m_escapeWaitMax = 8f;
    public int m_jumpMaxLevel = 2;
    public EffectList m_jumpEffects = new EffectList();
    public List<BaitSetting> m_baits = new List<BaitSetting>();

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Vector3 m_spawnPoint;
    private Vector3 m_waypoint;
    private bool m_haveWaypoint;
    private FishingFloat m_waypointFF;
    private FishingFloat m_failedBait;
    private FishingFloat m_fishingFloat;
    private float m_swimTimer;
    private float m_inWater = -10000f;
    private bool m_fast;
    private bool m_isJumping;
    private float m_nextEscape;
    private float m_escapeUntil;

    internal override void Copied()
    {
        m_jumpEffects = new EffectList();
        m_baits = m_baits.ToList();
    }

    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance = 1f;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnPoint = transform.position;
    }

    private void OnEnable() => Instances.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() => Instances.Remove(this);

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    public bool IsHooked() => m_fishingFloat != null;
    public bool IsEscaping() => IsHooked() && Time.time < m_escapeUntil;
    public bool IsOutOfWater() => transform.position.y > m_inWater + 0.1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStaminaUse() => IsEscaping() ? m_escapeStaminaUse : m_staminaUse;

    /// <summary>One swim step: hooked, it rests and struggles by turns; free, it flees noise and swims to its waypoint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_inWater = Floating.GetLiquidLevel(transform.position);
        if (m_inWater < -1000f && ZoneSystem.instance != null) m_inWater = ZoneSystem.instance.m_waterLevel;
        var zdo = m_nview.GetZDO();
        m_isJumping = false;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
        if (IsHooked())
        {
            if (!IsEscaping() && Time.time >= m_nextEscape)
            {
                m_escapeUntil = Time.time + m_escapeTime;
                m_nextEscape = m_escapeUntil + Random.Range(m_escapeWaitMin, m_escapeWaitMax);
                zdo.Set(ZDOVars.s_escape, m_escapeTime);
                var away = transform.position - m_fishingFloat.transform.position + transform.forward;
                away.y = 0f;
                m_waypoint = transform.position + away.normalized * 10f;
            }
            m_fast = IsEscaping();
            if (m_fast) SwimTo(m_waypoint, fixedDeltaTime);
            return;
        }
        var heard = Player.GetPlayerNoiseRange(transform.position);
        m_fast = heard != null;
        if (m_fast)
        {
            var away = transform.position - heard.transform.position;
            away.y = 0f;
            m_waypoint = transform.position + away.normalized * m_swimRange;
            m_haveWaypoint = true;
        }
        m_swimTimer -= fixedDeltaTime;
        if (!m_haveWaypoint || m_swimTimer <= 0f || (m_waypointFF == null && Vector3.Distance(transform.position, m_waypoint) < 0.2f))
        {
            RandomizeWaypoint(true);
        }
        if (m_waypointFF != null)
        {
            m_waypoint = m_waypointFF.transform.position + Vector3.down;
            if (Vector3.Distance(transform.position, m_waypointFF.transform.position) < 1.5f) m_waypointFF.Nibble(this, TestBate(m_waypointFF));
        }
        SwimTo(m_waypoint, fixedDeltaTime);
    }

    private void SwimTo(Vector3 to, float dt)
    {
        var speed = m_fast ? m_speed * m_avoidSpeedScale : m_speed;
        var gap = to - transform.position;
        if (gap.sqrMagnitude > 0.0001f)
        {
            var flat = new Vector3(gap.x, 0f, gap.z);
            if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), m_turnRate * dt);
        }
        var next = Vector3.MoveTowards(transform.position, to, speed * dt);
        if (m_inWater > -1000f) next.y = Mathf.Min(next.y, m_inWater - 0.1f);
        if (m_body != null) m_body.linearVelocity = (next - transform.position) / dt;
        else transform.position = next;
    }

    /// <summary>A new place to swim to: the float it finds and takes the bait of, or a spot round its home within its depths.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RandomizeWaypoint(bool canHook)
    {
        m_swimTimer = Random.Range(m_wpDurationMin, m_wpDurationMax);
        var ff = canHook ? FindFloat() : null;
        if (ff != null && ff != m_failedBait && TestBate(ff))
        {
            m_waypointFF = ff;
            m_waypoint = ff.transform.position + Vector3.down;
        }
        else
        {
            m_waypointFF = null;
            var spot = Random.insideUnitCircle * m_swimRange;
            var level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : m_spawnPoint.y;
            m_waypoint = new Vector3(m_spawnPoint.x + spot.x, level - Random.Range(m_minDepth, m_maxDepth), m_spawnPoint.z + spot.y);
        }
        m_haveWaypoint = true;
        return true;
    }

    /// <summary>The nearest free float in the water within its reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private FishingFloat FindFloat()
    {
        return FishingFloat.GetAllInstances()
            .Where(ff => ff != null && ff.IsInWater() && ff.GetCatch() == null && Vector3.Distance(ff.transform.position, transform.position) <= ff.m_range)
            .OrderBy(ff => Vector3.Distance(ff.transform.position, transform.position))
            .FirstOrDefault();
    }

    /// <summary>Whether the float's bait is one of this fish's, rolled against its chance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestBate(FishingFloat ff)
    {
        var bait = ff.GetBait();
        var setting = m_baits.FirstOrDefault(b => b?.m_bait != null && b.m_bait.name == bait);
        return setting != null && Random.value < setting.m_chance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHooked(FishingFloat ff)
    {
        m_fishingFloat = ff;
        m_waypointFF = null;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_hooked, ff != null ? 1 : 0);
            if (ff == null) m_nview.GetZDO().Set(ZDOVars.s_escape, 0f);
        }
        m_escapeUntil = 0f;
        m_nextEscape = Time.time + Random.Range(m_escapeWaitMin, m_escapeWaitMax);
    }

    private void Jump()
    {
        m_isJumping = true;
        m_jumpEffects.Create(transform.position, Quaternion.identity, transform);
    }
}

/// <summary>The line drawn from the float to the rod tip, sagging between.</summary>
public class LineConnect : MonoBehaviour
{
    public Transform m_end;
    public int m_points = 8;
    public float m_sag = 0.5f;

    private void LateUpdate()
    {
        var line = GetComponent<LineRenderer>();
        if (line == null || m_end == null) return;
        line.positionCount = m_points;
        for (var i = 0; i < m_points; i++)
        {
            var t = i / (float)(m_points - 1);
            line.SetPosition(i, Vector3.Lerp(transform.position, m_end.position, t) + Vector3.down * (m_sag * 4f * t * (1f - t)));
        }
    }
}

public class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> m_instances = new List<FishingFloat>();

    public float m_maxDistance = 30f;
    public float m_breakDistance = 4f;
    public float m_range = 10f;
    public float m_hookedStaminaPerSec = 1f;
    public float m_hookedStaminaPerSecMaxSkill = 0.2f;
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 4f;
    public float m_nibbleWindow = 0.5f;
    public EffectList m_lineBreakEffect = new EffectList();
    public LineConnect m_rodLine;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Character m_owner;
    private string m_bait = "";
    private Fish m_catch;
    private Fish m_nibbler;
    private float m_nibbleTime;
    private float m_lineLength;
    private bool m_baitConsumed;
    private bool m_inWater;

    internal override void Copied() => m_lineBreakEffect = new EffectList();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_rodLine = GetComponentInChildren<LineConnect>(true);
        m_nview?.Register<ZDOID, bool>("RPC_Nibble", RPC_Nibble);
        m_instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => m_instances.Remove(this);

    public static List<FishingFloat> GetAllInstances() => m_instances;

    /// <summary>Thrown from the rod: its owner, its flight and the bait it carries.</summary>
    public void Setup(Character owner, Vector3 velocity, ItemDrop.ItemData weapon)
    {
        m_owner = owner;
        if (m_body != null) m_body.linearVelocity = velocity;
        // The weapon argument is ignored and the bait is always this one name in this stub, where
        // the game takes the bait from the ammo its owner throws.
        m_bait = "FishingBait";
        if (m_rodLine != null) m_rodLine.m_end = RodTip();
    }

    /// <summary>Sets the bait by its prefab name, as the ammo it was thrown with.</summary>
    public void SetBait(string bait) => m_bait = bait;

    public string GetBait() => m_bait;

    public Fish GetCatch() => m_catch;

    public bool IsInWater() => m_inWater;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Character GetOwner() => m_owner;

    private Transform RodTip() => m_owner != null ? Utils.FindChild(m_owner.transform, "_RodTop") ?? m_owner.transform : null;

    /// <summary>One physics step: it floats, follows its catch, reels in while the owner holds, and breaks past its line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var owner = GetOwner();
        if (owner == null)
        {
            m_nview.Destroy();
            return;
        }
        var dt = Time.fixedDeltaTime;
        var level = Floating.GetLiquidLevel(transform.position);
        if (level < -1000f && ZoneSystem.instance != null) level = ZoneSystem.instance.m_waterLevel;
        if (m_body != null)
        {
            if (transform.position.y > level) m_body.AddForce(Vector3.down * 9.81f, ForceMode.Acceleration);
            else m_body.AddForce(Vector3.up * ((level - transform.position.y) * 60f), ForceMode.Acceleration);
            if (m_inWater) m_body.linearVelocity *= 0.9f;
        }
        if (!m_inWater && transform.position.y <= level)
        {
            m_inWater = true;
            m_lineLength = Vector3.Distance(RodTip().position, transform.position);
        }
        if (!m_inWater) return;
        var player = owner as Player;
        var skill = player != null ? player.GetSkillFactor(Skills.SkillType.Fishing) : 0f;
        if (m_catch != null)
        {
            transform.position = m_catch.transform.position;
            player?.UseStamina(Mathf.Lerp(m_hookedStaminaPerSec, m_hookedStaminaPerSecMaxSkill, skill) * dt);
        }
        if (owner.IsBlocking() && owner.HaveStamina())
        {
            TryToHook();
            // The catch costs its stamina use by quality, from full at skill 0 down to a fifth at full skill.
            if (m_catch != null) player?.UseStamina(m_catch.GetStaminaUse() * (m_catch.GetComponent<ItemDrop>()?.m_itemData.m_quality ?? 1) * Mathf.Lerp(1f, 0.2f, skill) * dt);
            m_lineLength -= Mathf.Lerp(m_pullLineSpeed, m_pullLineSpeedMaxSkill, skill) * dt;
        }
        var tip = RodTip().position;
        var distance = Vector3.Distance(tip, transform.position);
        if (distance > m_lineLength + m_breakDistance || distance > m_maxDistance)
        {
            Message("$msg_fishing_linebroke", true);
            m_catch?.OnHooked(null);
            m_lineBreakEffect.Create(transform.position, Quaternion.identity);
            m_nview.Destroy();
            return;
        }
        if (distance > m_lineLength)
        {
            var held = tip + (transform.position - tip).normalized * m_lineLength;
            held.y = Mathf.Min(held.y, transform.position.y);
            transform.position = new Vector3(held.x, transform.position.y, held.z);
            if (m_catch != null) m_catch.transform.position = new Vector3(held.x, m_catch.transform.position.y, held.z);
        }
        if (m_lineLength <= 0.5f)
        {
            if (m_catch != null)
            {
                Message("$msg_fishing_catched", true);
                m_catch.OnHooked(null);
                ZNetScene.instance.Destroy(m_catch.gameObject);
            }
            m_nview.Destroy();
        }
    }

    /// <summary>A fish at the bait; a second nibble inside the game's window is not taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Nibble(Fish fish, bool correctBait)
    {
        if (m_nview == null || !m_nview.IsValid() || m_catch != null) return;
        if (m_nibbler != null && Time.time - m_nibbleTime < m_nibbleWindow) return;
        var view = fish.GetComponent<ZNetView>();
        m_nview.InvokeRPC("RPC_Nibble", view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None, correctBait);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Nibble(long sender, ZDOID fishID, bool correctBait)
    {
        var fish = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(fishID)?.GetComponent<Fish>() : null;
        if (!correctBait || fish == null) return;
        m_nibbler = fish;
        m_nibbleTime = Time.time;
        m_body?.AddForce(Vector3.down * 2f, ForceMode.VelocityChange);
    }

    /// <summary>Hooks the nibbler while the game's window is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryToHook()
    {
        if (m_nibbler == null || m_catch != null || Time.time - m_nibbleTime > m_nibbleWindow) return;
        m_catch = m_nibbler;
        m_nibbler = null;
        m_catch.OnHooked(this);
        Message("$msg_fishing_hooked", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Message(string msg, bool prioritized = false)
    {
        if (GetOwner() is Player player && player == Player.m_localPlayer) player.Message(MessageHud.MessageType.Center, msg);
    }
}

/// <summary>A shot: what it hits is found from the collider, and a fish it hits is taken.</summary>
public class Projectile : MonoBehaviour
{
    private Character m_owner;

    /// <summary>The fish this shot took, if any.</summary>
    public GameObject Took { get; private set; }

    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        var body = GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = velocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        // The only thing a hit does here is take a fish off the scene; other hits do nothing,
        // unlike the game's projectile, which deals damage and plays hit effects.
        var hit = collider != null ? FindHitObject(collider) : null;
        if (hit != null && hit.GetComponent<Fish>() != null)
        {
            Took = hit;
            ZNetScene.instance?.Destroy(hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject FindHitObject(Collider collider) => collider.GetComponentInParent<Fish>()?.gameObject ?? collider.gameObject;
}

/// <summary>A stand that holds one item, kept in its ZDO by the hash of the item's prefab name.</summary>
public class ItemStand : MonoBehaviour
{
    public bool m_canBeRemoved = true;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_nview?.Register("RPC_DropItem", _ => DropItem());
        m_nview?.Register("RPC_DestroyAttachment", RPC_DestroyAttachment);
    }

    /// <summary>Puts an item on the stand.</summary>
    public void SetItem(string prefabName) => m_nview.GetZDO().Set(ZDOVars.s_item, prefabName.GetStableHashCode());

    /// <summary>
    /// The item is stored as an int hash in this stub, where the game's stand keeps the prefab name
    /// as a string in its ZDO.
    /// </summary>
    public bool HaveAttachment() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_item) != 0;

    /// <summary>A tap takes the item off, where it may be taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        m_nview.InvokeRPC("RPC_DropItem");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        HaveAttachment() ? "Item stand\n[<color=yellow><b>$KEY_Use</b></color>] Take" : "Item stand\n[<color=yellow><b>$KEY_Use</b></color>] Place";

    /// <summary>
    /// Taking the item off only clears the stored value here, and no item is dropped into the
    /// world, unlike the game's stand.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropItem() => m_nview.GetZDO().Set(ZDOVars.s_item, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DestroyAttachment(long sender) => m_nview.GetZDO().Set(ZDOVars.s_item, 0);
}
