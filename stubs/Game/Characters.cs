// Stand-in for the game: characters, the player, spawning, the camera. Written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

// Fields only the plug-in uses, by name.
#pragma warning disable CS0414, CS0649

public class HitData
{
    public struct DamageTypes { public float m_pickaxe; }
}

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) { }
}

public class SEMan
{
    private Character m_character;
    public SEMan(Character character) => m_character = character;

    // No status effect softens a fall here.
    [MethodImpl(NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        if (damage < 0f || m_character.IsDead()) damage = 0f;
    }
}

public class Character : MonoBehaviour
{
    internal static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
    protected float m_maxAirAltitude;
    protected Rigidbody m_body;
    private ZSyncAnimation m_zanim;
    private SEMan m_seman;
    private bool m_grounded;
    private float m_waterLevel = -10000f, m_tarLevel = -10000f;
    public float m_health = 100f, m_walkSpeed = 4f;
    // Stand-in: where it walks (length 1 = full speed) and looks.
    public Vector3 m_moveDir, m_lookDir = Vector3.forward;

    protected virtual void Awake()
    {
        m_body = gameObject.AddComponent<Rigidbody>();
        m_zanim = gameObject.AddComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        m_maxAirAltitude = transform.position.y;
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (IsDead() || dt <= 0f) return;
        UnderWorldCheck(dt);
        Vector3 p = transform.position;
        SetLiquidLevel(Floating.GetLiquidLevel(p, 1f, LiquidType.Water), LiquidType.Water, null);
        SetLiquidLevel(Floating.GetLiquidLevel(p, 1f, LiquidType.Tar), LiquidType.Tar, null);
        float speed = m_walkSpeed * (InTar() ? 0.3f : 1f) * (IsEncumbered() ? 0.5f : 1f);
        Vector3 walk = Vector3.ClampMagnitude(new Vector3(m_moveDir.x, 0f, m_moveDir.z), 1f) * speed;
        bool grounded = Settle(transform, m_body, walk, dt);
        float y = transform.position.y;
        if (grounded && !m_grounded) Landed(y);
        m_grounded = grounded;
        m_maxAirAltitude = grounded ? y : Mathf.Max(m_maxAirAltitude, y);
    }

    // None up to 4 m fallen, 100 from 20 m, linear between.
    private void Landed(float y)
    {
        float fall = m_maxAirAltitude - y;
        if (fall < 0.5f) return;
        float baseDamage = Mathf.Clamp01((fall - 4f) / 16f) * 100f, damage = baseDamage;
        m_seman.ModifyFallDamage(baseDamage, ref damage);
        Damage(damage);
    }

    // Gravity, a walk (stopped by a wall, up a step, down a slope) and the ground under it; true on the ground.
    internal static bool Settle(Transform t, Rigidbody body, Vector3 walk, float dt)
    {
        Vector3 pos = t.position, vel = body.linearVelocity;
        vel.x = walk.x;
        vel.z = walk.z;
        vel.y -= 9.81f * dt;
        if (walk.sqrMagnitude > 0f && Physics.Raycast(pos + Vector3.up * 0.9f, walk.normalized, out _,
                walk.magnitude * dt + 0.3f, GroundMask, QueryTriggerInteraction.Ignore))
            vel.x = vel.z = 0f;
        Vector3 next = pos + vel * dt;
        float top = Mathf.Max(pos.y, next.y) + 0.6f;
        RaycastHit hit = default;
        bool grounded = vel.y <= 0f && Physics.Raycast(new Vector3(next.x, top, next.z), Vector3.down, out hit,
            top - next.y + 0.3f, GroundMask, QueryTriggerInteraction.Ignore);
        if (grounded)
        {
            next.y = hit.point.y;
            vel.y = 0f;
        }
        // A move costs the physics a rebuild.
        if (next != pos) t.position = next;
        body.linearVelocity = vel;
        return grounded;
    }

    [MethodImpl(NoInlining)]
    public void UnderWorldCheck(float dt)
    {
        ZoneSystem zs = ZoneSystem.instance;
        Vector3 p = transform.position;
        if (zs == null || !zs.IsZoneLoaded(ZoneSystem.GetZone(p)) || !zs.GetGroundHeight(p, out float ground) || p.y > ground - 1f) return;
        transform.position = new Vector3(p.x, ground + 0.3f, p.z);
        m_body.linearVelocity = Vector3.zero;
        m_maxAirAltitude = ground + 0.3f;
    }

    [MethodImpl(NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Tar) m_tarLevel = level;
        else m_waterLevel = level;
    }

    public bool InTar() => m_tarLevel > transform.position.y;
    public bool IsPlayer() => this is Player;
    public bool IsDead() => m_health <= 0f;
    public void Damage(float damage) => m_health = Mathf.Max(0f, m_health - Mathf.Max(0f, damage));
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetVelocity() => m_body.linearVelocity;
    public virtual bool IsEncumbered() => false;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => m_lookDir;
    public void LookAt(Vector3 point) => m_lookDir = (point - GetEyePoint()).normalized;
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public virtual void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;

    /// <summary>
    /// Any held item swings at once and the call always reports success. The game's attack also
    /// checks stamina and whether an attack is already running.
    /// </summary>
    public bool StartAttack() => m_rightItem != null && new Attack(this, m_rightItem).DoMelee();
}

public class Attack
{
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    public float m_attackRange = 2.5f;

    public Attack(Humanoid character, ItemDrop.ItemData weapon) => (m_character, m_weapon) = (character, weapon);

    internal bool DoMelee()
    {
        DoMeleeAttack();
        return true;
    }

    [MethodImpl(NoInlining)]
    private void DoMeleeAttack()
    {
        if (Physics.Raycast(m_character.GetEyePoint(), m_character.GetLookDir(), out RaycastHit hit, m_attackRange,
                -1, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<Heightmap>() != null)
            SpawnOnHitTerrain(hit.point, null);
    }

    // A pickaxe dents the ground it hits.
    [MethodImpl(NoInlining)]
    private void SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab)
    {
        // The prefab argument is ignored, and a fixed dent is made whenever the weapon has pickaxe
        // damage. In the game the given prefab is what gets spawned at the hit point.
        if (m_weapon.GetDamage().m_pickaxe > 0f)
            TerrainOp.Spawn(hitPoint, new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1f, m_raiseDelta = -0.3f });
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private bool m_teleporting;
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private int m_placeRotation;
    private float m_placeRotationDegrees = 22.5f;
    private GameObject m_placementMarkerInstance, m_placementGhost;
    private PieceTable m_buildPieces;
    private Skills m_skills;
    // Stand-in: m_carried is the weight carried (no inventory).
    public float m_maxCarryWeight = 300f, m_carried, m_maxPlaceDistance = 8f;

    protected override void Awake()
    {
        base.Awake();
        m_skills = gameObject.AddComponent<Skills>();
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    protected override void Update()
    {
        m_teleporting &= ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(transform.position));
        if (IsTeleporting())
        {
            m_maxAirAltitude = transform.position.y;
            return;
        }
        base.Update();
        if (this != m_localPlayer || IsDead()) return;
        GameCamera.instance?.Follow();
        if (m_buildPieces != null) UpdatePlacementGhost(false);
        if (Input.GetMouseButtonDown(0) && PlayerController.TakeInput()) UseItem();
    }

    // Stand-in: held there until its zone has loaded.
    public void TeleportTo(Vector3 pos)
    {
        m_teleporting = true;
        transform.position = pos;
        m_body.linearVelocity = Vector3.zero;
    }

    [MethodImpl(NoInlining)]
    public bool IsTeleporting() => m_teleporting;

    [MethodImpl(NoInlining)]
    public bool TakeInput() => !IsDead() && !m_teleporting;

    [MethodImpl(NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public override bool IsEncumbered() => m_carried > GetMaxCarryWeight();
    public Skills GetSkills() => m_skills;
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public void RaiseSkill(Skills.SkillType skill, float value) => m_skills.RaiseSkill(skill, value);

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        SetPlaceMode(item?.m_shared.m_buildPieces);
    }

    // Stand-in: the build tool's piece to place, by name.
    public bool SelectPiece(string name)
    {
        int i = m_buildPieces != null ? m_buildPieces.m_pieces.FindIndex(p => p.name == name) : -1;
        if (i >= 0) m_buildPieces.m_selected = i;
        SetPlaceMode(m_buildPieces);
        return i >= 0;
    }

    // A left click: a build tool places its piece, anything else swings.
    public bool UseItem()
    {
        if (m_buildPieces == null) return StartAttack();
        Piece piece = m_buildPieces.GetSelectedPiece();
        return piece != null && PlacePiece(piece);
    }

    // The ghost: dust, and a terrain tool's ring.
    [MethodImpl(NoInlining)]
    private void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (m_placementMarkerInstance != null) Destroy(m_placementMarkerInstance);
        m_placementGhost = m_placementMarkerInstance = null;
        Piece piece = buildPieces != null ? buildPieces.GetSelectedPiece() : null;
        if (piece == null) return;
        m_placementGhost = Child(transform, piece.name + " (ghost)");
        GameObject dust = Child(m_placementGhost.transform, "dust");
        dust.AddComponent<ParticleSystem>();
        dust.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "dust" };
        if (piece.m_terrainOp != null) Child(m_placementGhost.transform, "ring").AddComponent<CircleProjector>().m_radius = piece.m_terrainOp.Reach;
        m_placementMarkerInstance = Child(transform, "placement marker");
    }

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    [MethodImpl(NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        bool ok = PieceRayTest(out Vector3 point, out _, out _, out _, out _, false);
        m_placementGhost.SetActive(ok);
        m_placementMarkerInstance.SetActive(ok);
        if (!ok) return;
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotation * m_placeRotationDegrees, 0f);
        m_placementMarkerInstance.transform.position = point;
    }

    // A tool's stroke needs the game's ground.
    [MethodImpl(NoInlining)]
    private bool PlacePiece(Piece piece)
    {
        // No building cost is checked or taken here, whereas the game needs the piece's resources
        // and uses them up.
        if (!PieceRayTest(out Vector3 point, out _, out _, out Heightmap heightmap, out _, false)) return false;
        if (piece.m_terrainOp != null)
        {
            if (heightmap == null) return false;
            TerrainOp.Spawn(point, piece.m_terrainOp);
            return true;
        }
        GameObject go = StandInWorld.Spawn(piece.name, point + Vector3.up * (piece.m_size.y * 0.5f));
        go.transform.rotation = Quaternion.Euler(0f, m_placeRotation * m_placeRotationDegrees, 0f);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<BoxCollider>().size = piece.m_size;
        Piece placed = go.AddComponent<Piece>();
        placed.m_name = piece.m_name;
        placed.m_size = piece.m_size;
        go.AddComponent<WearNTear>();
        return true;
    }

    [MethodImpl(NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        bool hit = Physics.Raycast(GetEyePoint(), GetLookDir(), out RaycastHit rh, m_maxPlaceDistance, GroundMask, QueryTriggerInteraction.Ignore);
        point = hit ? rh.point : Vector3.zero;
        normal = hit ? rh.normal : Vector3.up;
        piece = hit ? rh.collider.GetComponentInParent<Piece>() : null;
        heightmap = hit ? rh.collider.GetComponent<Heightmap>() : null;
        waterSurface = null;
        return hit;
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(NoInlining)]
    public static bool TakeInput() => Player.m_localPlayer != null && Player.m_localPlayer.TakeInput();
}

public class PlayerProfile
{
    private Vector3? m_logoutPoint;

    [MethodImpl(NoInlining)]
    public void SetLogoutPoint(Vector3 point) => m_logoutPoint = point;

    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;
    public Vector3 GetLogoutPoint() => m_logoutPoint ?? Vector3.zero;
    public void ClearLogoutPoint() => m_logoutPoint = null;
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        Pickaxes = 12,
        Run = 102,
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description;
        public float m_increseStep = 1f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>
    {
        new SkillDef { m_skill = SkillType.Pickaxes, m_icon = new Sprite() },
        new SkillDef { m_skill = SkillType.Run, m_icon = new Sprite() },
    };
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out float l) ? l : 0f;

    public void RaiseSkill(SkillType type, float value)
    {
        SkillDef def = IsSkillValid(type) ? GetSkillDef(type) : null;
        if (def == null) return;
        float was = GetSkillLevel(type);
        // The raise goes straight into the level, capped at 100. In the game it fills an
        // accumulator, and the level rises only once the next level's requirement is met.
        m_levels[type] = Mathf.Min(100f, was + value * def.m_increseStep);
        // A whole level gained is shown, with the skill's icon.
        if ((int)m_levels[type] > (int)was)
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"{Localization.instance.Word("skill_" + type.ToString().ToLower())} level {(int)m_levels[type]} (icon {def.m_icon?.name})");
    }

    [MethodImpl(NoInlining)]
    private bool IsSkillValid(SkillType type) => m_skills.Exists(d => d.m_skill == type);

    [MethodImpl(NoInlining)]
    private SkillDef GetSkillDef(SkillType type) => m_skills.Find(d => d.m_skill == type);
}

public class Game : MonoBehaviour
{
    public static float m_carryWeightRate = 1f;
    public static Game instance { get; private set; }
    public PlayerProfile m_playerProfile = new PlayerProfile();
    // Where a player without a logout point appears, on the ground.
    public Vector3 m_spawnPoint;
    private bool m_shuttingDown;
    private float m_deadSince = -1f;

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    public bool WaitingForRespawn() => !m_shuttingDown && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead());
    public bool IsShuttingDown() => m_shuttingDown;

    // A dead player goes after 2 s.
    private void Update()
    {
        if (m_shuttingDown || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
        Player p = Player.m_localPlayer;
        if (p != null && p.IsDead())
        {
            if (m_deadSince < 0f) m_deadSince = Time.time;
            if (Time.time - m_deadSince < 2f) return;
            m_deadSince = -1f;
            Destroy(p.gameObject);
        }
        if (Player.m_localPlayer != null || !FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime)) return;
        if (usedLogoutPoint) m_playerProfile.ClearLogoutPoint();
        Player.m_localPlayer = StandInWorld.Spawn("Player", point).AddComponent<Player>();
    }

    [MethodImpl(NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = m_playerProfile.HaveLogoutPoint();
        point = usedLogoutPoint ? m_playerProfile.GetLogoutPoint() : m_spawnPoint;
        ZNet.instance.m_referencePosition = point;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point))) return false;
        if (!usedLogoutPoint) point.y = ZoneSystem.instance.GetGroundHeight(point);
        return true;
    }

    internal void Logout()
    {
        m_shuttingDown = true;
        Player p = Player.m_localPlayer;
        if (p != null && !p.IsDead()) m_playerProfile.SetLogoutPoint(p.transform.position);
    }
}

public class GameCamera : MonoBehaviour
{
    private bool m_mouseCapture = true;
    // Stand-in: in free fly the camera stays put.
    public bool m_freeFly;

    public static GameCamera instance { get; private set; }
    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Camera>();
    }

    private void OnDestroy() => instance = null;
    private void Update() => Follow();

    internal void Follow()
    {
        Player p = Player.m_localPlayer;
        if (m_freeFly || p == null) return;
        transform.position = p.GetEyePoint();
        Vector3 d = p.GetLookDir();
        transform.rotation = Quaternion.Euler(-System.MathF.Asin(d.y) * Mathf.Rad2Deg, System.MathF.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
    }
}
