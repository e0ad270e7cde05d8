/*
 * Exercises the mod's game hooks against a hosted world: the carry skill's bonus tiers and what
 * they add to carry weight, player fall damage, and the register of building pieces that rest on
 * the ground. Host.World sets up the world and returns a player to test with. The tests reach the
 * game's non-public members through Harmony's AccessTools. GroundContacts is static and shared
 * between tests, so its test clears it before it starts.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VoxelTerrain;
using Xunit;

public class CarrySkillTests
{
    [Fact]
    public void BonusRisesByTiersTo185()
    {
        // Below zero gives nothing, and from level 100 up the bonus holds at 185. The levels in
        // between show the tiers: 50 gives 60 and 75 gives 110.
        Assert.Equal(0f, CarrySkill.Bonus(-5f));
        Assert.Equal(30f, CarrySkill.Bonus(30f));
        Assert.Equal(60f, CarrySkill.Bonus(50f));
        Assert.Equal(110f, CarrySkill.Bonus(75f));
        Assert.Equal(185f, CarrySkill.Bonus(100f));
        Assert.Equal(185f, CarrySkill.Bonus(150f));
    }

    [Fact]
    public void TheGameKnowsTheSkillAndTheLocalPlayerCarriesMore()
    {
        Player p = Host.World(10f, 10f);
        Skills s = p.GetSkills();
        // Both checks go through reflection on Skills, so they confirm that the game itself
        // accepts the new skill and resolves its definition and icon.
        Assert.True((bool)AccessTools.Method(typeof(Skills), "IsSkillValid").Invoke(s, new object[] { CarrySkill.Skill }));
        var def = (Skills.SkillDef)AccessTools.Method(typeof(Skills), "GetSkillDef").Invoke(s, new object[] { CarrySkill.Skill });
        Assert.Equal(CarrySkill.Skill, def.m_skill);
        Assert.Equal("BeltStrength", def.m_icon.name);

        float before = p.GetMaxCarryWeight();
        p.RaiseSkill(CarrySkill.Skill, 50f);
        Assert.Equal(50f, p.GetSkillLevel(CarrySkill.Skill));
        // Raising the skill to 50 should add exactly Bonus(50) = 60 to the weight measured before,
        // compared to three decimals.
        Assert.Equal(before + 60f, p.GetMaxCarryWeight(), 3);

        // A player built outside Host.World gets no bonus. Even at level 50, its computed maximum
        // stays equal to its raw m_maxCarryWeight field.
        Player other = new GameObject("Other").AddComponent<Player>();
        other.RaiseSkill(CarrySkill.Skill, 50f);
        Assert.Equal(other.m_maxCarryWeight, other.GetMaxCarryWeight());
    }
}

public class FallDamageTests
{
    /// <summary>
    /// Sets the highest airborne point height metres above the character, then lets its status
    /// effects modify a base damage of 7. The return is whatever the hook leaves, so 7 means the
    /// damage was untouched.
    /// </summary>
    static float Fall(Character c, float height)
    {
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude")(c) = c.transform.position.y + height;
        float damage = 7f;
        AccessTools.FieldRefAccess<Character, SEMan>("m_seman")(c).ModifyFallDamage(7f, ref damage);
        return damage;
    }

    [Fact]
    public void PlayerFallsHurtLinearlyFromTheSafeHeight()
    {
        Player p = Host.World(0f, 0f);
        // A 5 m fall gives nothing, 21 m gives 50 and 60 m gives 100, whatever the game's base of
        // 7 was.
        Assert.Equal(0f, Fall(p, 5f));
        Assert.Equal(50f, Fall(p, 21f), 3);
        Assert.Equal(100f, Fall(p, 60f));
        // Other characters keep the game's damage.
        Assert.Equal(7f, Fall(new GameObject("Wolf").AddComponent<Character>(), 21f));
    }
}

public class GroundContactsTests
{
    /// <summary>
    /// Builds a 2 × 0.2 × 2 m floor box at the given point and runs its support update through
    /// reflection. After that update, a piece on the ground is expected to be filed.
    /// </summary>
    static WearNTear Piece(Vector3 at)
    {
        var go = new GameObject("floor");
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
        var w = go.AddComponent<WearNTear>();
        AccessTools.Method(typeof(WearNTear), "UpdateSupport").Invoke(w, null);
        return w;
    }

    [Fact]
    public void GroundedPiecesAreFiledFoundAndUnfiled()
    {
        Host.World(0f, 0f);
        // GroundContacts is static, so entries left by earlier tests are dropped first.
        GroundContacts.Clear();
        var at = new Vector3(3f, 0f, 4f);
        // The box's centre is 0.1 m up, so the bottom face of the 0.2 m thick box sits on the
        // ground.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
        WearNTear grounded = Piece(at);
        Piece(at + Vector3.up * 5f);   // in the air: no support, not filed
        Assert.Equal(1, GroundContacts.Count);

        var found = new List<WearNTear>();
        // The box reaches 1 m either side of its centre, so a 1 m query 1.5 m away overlaps its
        // edge. A query 10 m away has nothing in range.
        GroundContacts.Touching(at + new Vector3(1.5f, 0f, 0f), 1f, found);
        Assert.Equal(new[] { grounded }, found);
        found.Clear();
        GroundContacts.Touching(at + new Vector3(10f, 0f, 0f), 1f, found);
        Assert.Empty(found);

        // Destroying the piece's object is enough to take it off the register.
        Object.Destroy(grounded.gameObject);
        Assert.Equal(0, GroundContacts.Count);
    }
}
