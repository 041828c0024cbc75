// Stand-in for the game's characters and their gear (global namespace): a player with stamina,
// blocking, sitting (on a chair or on the ground), a drawn and released rod, status effects such
// as the Wisplight, items, and the HUD's crosshair. Plain bodies; the host sets the state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class EffectList
{
    /// <summary>How many times the effect was made.</summary>
    public int Created { get; private set; }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID id = default)
    {
        // Nothing is instantiated in this stub; the call is only counted and an empty array is
        // returned, unlike the game, whose list spawns its effect prefabs.
        Created++;
        return System.Array.Empty<GameObject>();
    }
}

public static class Skills
{
    public enum SkillType { None = 0, Fishing = 104 }
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>(true);

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetBool(int hash, bool value) => m_animator?.SetBool(hash, value);
}

public class VisEquipment : MonoBehaviour
{
    private int m_currentRightItemHash;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    internal override void Copied() => m_itemData = m_itemData.Clone();

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_quality, quality);
    }

    public class ItemData
    {
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }
    }
}

/// <summary>An attack with a weapon, lasting a short while; a projectile attack fires its projectile from the spawn point.</summary>
public class Attack
{
    public float m_attackStamina;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f;
    internal float m_endsAt;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        var attack = (Attack)MemberwiseClone();
        attack.m_character = character;
        attack.m_weapon = weapon;
        // Every attack lasts a fixed half second here, spends no stamina and fires its projectile
        // at once, unlike the game's attack, which checks and uses stamina and runs on its
        // animation.
        attack.m_endsAt = Time.time + 0.5f;
        character.m_currentAttack = attack;
        if (m_attackProjectile != null) attack.FireProjectile();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        var t = m_character.transform;
        spawnPoint = t.position + Vector3.up * 1.5f + t.forward * 0.5f;
        aimDir = t.forward;
    }

    private void FireProjectile()
    {
        GetProjectileSpawnPoint(out var spawnPoint, out var aimDir);
        var shot = Object.Instantiate(m_attackProjectile, spawnPoint, Quaternion.LookRotation(aimDir));
        shot.GetComponent<FishingFloat>()?.Setup(m_character, aimDir * m_projectileVel, m_weapon);
        shot.GetComponent<Projectile>()?.Setup(m_character, aimDir * m_projectileVel);
    }
}

public class StatusEffect
{
    public Character m_character;

    public virtual void UpdateStatusEffect(float dt)
    {
    }
}

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public void AddStatusEffect(StatusEffect effect, Character character)
    {
        effect.m_character = character;
        m_statusEffects.Add(effect);
    }

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToArray()) effect.UpdateStatusEffect(dt);
    }

    /// <summary>No effect here changes what an attack costs.</summary>
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
    }
}

/// <summary>The Wisplight: a ball that follows its wearer at an offset and clears the mist round it.</summary>
public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public Vector3 m_offset = new Vector3(0f, 2f, 0f);
    public float m_maxDistance = 5f;
    public float m_noiseDistance = 1.5f;
    public float m_ballAcceleration = 4f;
    public float m_ballMaxSpeed = 10f;
    public float m_ballFriction = 0.1f;
    private GameObject m_ballInstance;
    private Vector3 m_ballVel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        var at = m_character.transform.position + m_character.transform.TransformVector(m_offset);
        if (m_ballInstance == null)
        {
            m_ballInstance = Object.Instantiate(m_ballPrefab, at, Quaternion.identity);
            return;
        }
        var to = at - m_ballInstance.transform.position;
        m_ballVel += to.normalized * (m_ballAcceleration * dt);
        if (m_ballVel.magnitude > m_ballMaxSpeed) m_ballVel = m_ballVel.normalized * m_ballMaxSpeed;
        m_ballVel *= Mathf.Max(0f, 1f - m_ballFriction);
        m_ballInstance.transform.position += m_ballVel * dt;
    }
}

public class ParticleSystemForceField : Behaviour
{
    public float endRange = 10f;
}

public class Demister : MonoBehaviour
{
    private static readonly List<Demister> Instances = new List<Demister>();

    public ParticleSystemForceField m_forceField;

    private void Awake() => m_forceField = GetComponentInChildren<ParticleSystemForceField>(true);

    private void OnEnable() => Instances.Add(this);

    private void OnDisable() => Instances.Remove(this);

    public static List<Demister> GetDemisters() => Instances;
}

public class LightFlicker : MonoBehaviour
{
    private float m_baseIntensity = 1f;
    private Light m_light;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
    }

    private void Update()
    {
        // Intensity is held at its starting value each frame in this stub, with no flicker, unlike
        // the game's component.
        if (m_light != null) m_light.intensity = m_baseIntensity;
    }
}

public class Character : MonoBehaviour
{
    protected Animator m_animator;
    protected Rigidbody m_body;
    protected ZSyncAnimation m_zanim;
    protected ZNetView m_nview;
    protected bool m_blocking;
    protected float m_turnSpeed = 300f;
    internal Attack m_currentAttack;
    protected SEMan m_seman = new SEMan();

    protected virtual void Awake()
    {
        m_animator = GetComponentInChildren<Animator>(true);
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_nview = GetComponent<ZNetView>();
    }

    internal override void Copied() => m_seman = new SEMan();

    public SEMan GetSEMan() => m_seman;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual bool IsBlocking() => m_blocking;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public bool InAttack() => m_currentAttack != null;
    /// <summary>
    /// InDodge, InPlaceMode, IsEncumbered, InMinorAction and IsStaggering always answer false in
    /// this stub, unlike the game, where they report the character's state.
    /// </summary>
    public bool InDodge() => false;
    public bool InPlaceMode() => false;
    public bool IsEncumbered() => false;
    public bool InMinorAction() => false;
    public bool IsStaggering() => false;
    protected virtual bool Seated() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanMove() => !IsStaggering() && !Seated();

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    private bool m_internalBlockingState;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || !CanMove()) return false;
        return (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Start(this, weapon);
    }

    protected void UpdateBlockingState() => m_internalBlockingState = m_blocking;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "Player";
    public float m_stamina = 100f;
    public float m_noiseRange;
    public float m_skillFactor;
    public float m_equipmentAttackStaminaModifier;
    public Quaternion m_lookYaw = Quaternion.identity;
    public readonly List<(MessageHud.MessageType Type, string Text)> m_messages = new List<(MessageHud.MessageType, string)>();
    private string m_emoteState = "";
    private bool m_attached;
    private object m_doodadController;
    private bool m_attackHold;
    private float m_attackDrawTime;

    private void OnEnable() => s_players.Add(this);

    private void OnDisable() => s_players.Remove(this);

    public static List<Player> GetAllPlayers() => s_players;

    public string GetPlayerName() => m_playerName;
    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public float GetNoiseRange() => m_noiseRange;
    /// <summary>
    /// The skill type is ignored here: every skill gives the one factor the host sets, unlike the
    /// game, which keeps a level for each skill.
    /// </summary>
    public float GetSkillFactor(Skills.SkillType skill) => m_skillFactor;
    public float GetEquipmentAttackStaminaModifier() => m_equipmentAttackStaminaModifier;
    public Quaternion GetLookYaw() => m_lookYaw;
    public object GetDoodadController() => m_doodadController;
    public bool IsDrawingBow() => m_attackDrawTime > 0f;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add((type, msg));

    /// <summary>Sits on a chair (or a ship's seat, when a doodad controller is given), or on the ground.</summary>
    public void AttachStart(object doodadController = null)
    {
        m_attached = true;
        m_doodadController = doodadController;
        m_zanim?.SetBool(ZSyncAnimation.GetHash("attach_chair"), true);
    }

    public void AttachStop()
    {
        m_attached = false;
        m_doodadController = null;
        m_zanim?.SetBool(ZSyncAnimation.GetHash("attach_chair"), false);
    }

    public void StartEmote(string emote) => m_emoteState = emote;

    public void StopEmote() => m_emoteState = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAttached() => m_attached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InEmote() => !string.IsNullOrEmpty(m_emoteState);

    protected override bool Seated() => IsAttached() || InEmote();

    /// <summary>The nearest player whose noise reaches the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Player GetPlayerNoiseRange(Vector3 point, float maxNoiseRange = 100f)
    {
        Player heard = null;
        var nearest = maxNoiseRange;
        foreach (var player in s_players)
        {
            var distance = Vector3.Distance(player.transform.position, point);
            if (distance < player.GetNoiseRange() && distance < nearest)
            {
                nearest = distance;
                heard = player;
            }
        }
        return heard;
    }

    /// <summary>The controls of a frame: moving, attacking, blocking or jumping stands a seated player up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if ((IsAttached() || InEmote()) && (movedir != Vector3.zero || attack || secondaryAttack || block || blockHold || jump || crouch))
        {
            AttachStop();
            StopEmote();
        }
        m_attackHold = attackHold;
        m_blocking = blockHold;
        UpdateBlockingState();
        if (secondaryAttack) StartAttack(null, true);
        else if (attack && GetCurrentWeapon()?.m_shared.m_ammoType == "") StartAttack(null, false);
    }

    private void Update()
    {
        if (m_currentAttack != null && Time.time >= m_currentAttack.m_endsAt) m_currentAttack = null;
        var weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_ammoType != "") UpdateAttackBowDraw(weapon, Time.deltaTime);
    }

    /// <summary>A drawn weapon is drawn while the attack is held and fires when it is let go; a seated or unable player cannot draw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (!CanMove() || IsAttached() || InEmote())
        {
            m_attackDrawTime = 0f;
            return;
        }
        if (m_attackHold)
        {
            m_attackDrawTime += dt;
            return;
        }
        if (m_attackDrawTime > 0f)
        {
            m_attackDrawTime = 0f;
            weapon.m_shared.m_attack.Start(this, weapon);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() => m_seman.Update(Time.fixedDeltaTime);

    public float GetAttackDrawPercentage() => Mathf.Clamp01(m_attackDrawTime);
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public Image m_crosshairBow;

    private void Awake() => instance = this;

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null) UpdateCrosshair(player, player.GetAttackDrawPercentage());
    }

    /// <summary>
    /// The crosshair is left unchanged in this stub, unlike the game's HUD, which updates it,
    /// including the bow-draw crosshair.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
    }

    /// <summary>
    /// Nothing flashes in this stub, unlike the game's HUD, which flashes its stamina bar.
    /// </summary>
    public void StaminaBarEmptyFlash()
    {
    }
}
