// Stand-in for the game's Player: plain members for the plug-ins, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown }
    public enum PlacementStatus { Valid, Invalid, WrongBiome }

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_lastPlayerID;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_runStaminaDrain = 10f;
    private long m_playerID;
    private string m_playerName = "Player";
    private float m_stamina;
    private bool m_crouchToggled;
    private Skills m_skills;
    private readonly List<Food> m_foods = new List<Food>();
    private MonoBehaviour m_doodadController;
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;

    protected override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>(m_customData);
        m_skills = new Skills();
        m_playerID = ++s_lastPlayerID;
        m_stamina = m_baseStamina;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // Foods burn down, effects tick, and running drains stamina.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        foreach (Food f in m_foods) f.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        // Only running changes stamina here, and nothing refills it over time, while the game's
        // player regains stamina on its own.
        if (m_run)
        {
            float drain = m_runStaminaDrain * dt;
            m_seman.ModifyRunStaminaDrain(m_runStaminaDrain, ref drain, transform.forward);
            UseStamina(drain);
        }
    }

    // The world calls this once the player stands in it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }

    public void SetLocalPlayer() { m_localPlayer = this; }
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in GetAllPlayers())
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.RaiseSkill(skill, value); }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    public MonoBehaviour GetDoodadController() => m_doodadController;
    public void StartDoodadControl(MonoBehaviour controller) { m_doodadController = controller; }
    public void StopDoodadControl() { m_doodadController = null; }
    public void SetCrouch(bool crouch) { m_crouchToggled = crouch; }
    public override bool IsCrouching() => m_crouchToggled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    // Stamina: what the food allows, used by swings and running.
    public override float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => amount <= 0f ? m_stamina > 0f : m_stamina >= amount;
    public override void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }
    public override void AddStamina(float v) { m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + v); }
    public override float GetStaminaPercentage() => GetMaxStamina() > 0f ? m_stamina / GetMaxStamina() : 0f;

    public override float GetMaxStamina()
    {
        float hp, stamina, eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        return stamina;
    }

    public override float GetMaxHealth()
    {
        float hp, stamina, eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        return hp;
    }

    // Food: up to three different dishes at a time, each for its burn time.
    public List<Food> GetFoods() => m_foods;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (m_foods.Count >= 3 || m_foods.Exists(f => f.m_name == item.m_shared.m_name)) return false;
        ItemDrop.ItemData.SharedData s = item.m_shared;
        m_foods.Add(new Food { m_name = s.m_name, m_item = item, m_time = s.m_foodBurnTime, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food f in m_foods)
        {
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
    }

    // Requirements: the amount of a requirement at a quality level (level 1 or less: m_amount).
    private static int Amount(Piece.Requirement r, int qualityLevel)
    {
        return qualityLevel <= 1 ? r.m_amount : (qualityLevel - 1) * r.m_amountPerLevel;
    }

    private bool HaveResources(Piece.Requirement[] requirements, int qualityLevel, int amount)
    {
        if (requirements == null) return true;
        foreach (Piece.Requirement r in requirements)
            if (r != null && r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < Amount(r, qualityLevel) * amount) return false;
        return true;
    }

    // Whether the player holds the recipe's resources; discovery always passes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        // In the game, discovery instead checks that the player has already come across the
        // recipe's materials.
        return discover || HaveResources(recipe.m_resources, qualityLevel, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // IsKnown passes with no check here, and CanBuild looks only at resources, while the game
        // also tests known materials for IsKnown and a required build station in range for
        // CanBuild.
        return mode == RequirementMode.IsKnown || HaveResources(piece.m_resources, 0, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r != null && r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, Amount(r, qualityLevel) * multiplier, itemQuality);
    }

    // Building: the selected piece, its ghost and where the ghost may stand.
    public Piece GetSelectedPiece() => m_selectedPiece;

    // A plant's ghost outside its biomes is refused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        // Only a plant's biome decides here and flashGuardStone is ignored, while the game's ghost
        // can also fail on blocked or unsuitable ground or a guarded area.
        if (m_placementGhost == null) m_placementStatus = PlacementStatus.Invalid;
        else
        {
            Plant plant = m_placementGhost.GetComponent<Plant>();
            bool wrong = plant != null && (plant.m_biome & Heightmap.FindBiome(m_placementGhost.transform.position)) == 0;
            m_placementStatus = wrong ? PlacementStatus.WrongBiome : PlacementStatus.Valid;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>
    /// Does nothing in this stub, whereas the game changes the ghost's look to show whether it may
    /// be placed.
    /// </summary>
    private void SetPlacementGhostValid(bool valid) { }

    // Stand-in: selects the piece, puts its (inactive) ghost at pos, and builds it there when the
    // ghost is valid and the player has the resources. Returns the new piece, or null.
    public Piece PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        m_selectedPiece = piece;
        if (m_placementGhost != null) Destroy(m_placementGhost);
        bool active = piece.gameObject.activeSelf;
        piece.gameObject.SetActive(false);
        m_placementGhost = Instantiate(piece.gameObject, pos, rot);
        piece.gameObject.SetActive(active);
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid) { Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return null; }
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return null; }
        Piece placed = Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        ConsumeResources(piece.m_resources, 0);
        return placed;
    }
}
