// VargheimMysticCrafting (issue 10), Alchemy.cs: the Alembic, brewing, using brews, combat brews,
// Lox Vitality and Nightsight.
using System;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so the shared player, world time and
    /// fixed Random.value are never touched by two tests at once.
    /// </summary>
    [Collection("Pack")]
    public class AlchemyTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test and disposes it afterwards, so Alch.Reset
        /// runs after each single test.
        /// </summary>
        public void Dispose() => Alch.Reset();

        /// <summary>
        /// Status effects are added, looked up and removed by the stable hash of their name, as
        /// every check below does through Se.
        /// </summary>
        private static int Hash(string se) => se.GetStableHashCode();
        private static SEMan Se => Alch.P.GetSEMan();

        [Fact]
        public void AlembicIsACauldronBuiltAtBuilding25()
        {
            // The profession gate sits at 25: level 24 gets null back and 25 places the station.
            Piece alembic = ZNetScene.instance.GetPrefab("VP_Alembic").GetComponent<Piece>();
            foreach (string r in "Copper FineWood Stone".Split(' ')) Host.Give(r, 10);
            Host.Give("Resin", 5);
            Host.Profession("Building", 24);
            Assert.Null(Alch.P.PlacePiece(alembic, new Vector3(400f, 0f, 0f), Quaternion.identity));
            Host.Profession("Building", 25);
            Piece placed = Alch.P.PlacePiece(alembic, new Vector3(400f, 0f, 0f), Quaternion.identity);
            Assert.NotNull(placed);
            Assert.Equal("Alembic", placed.GetComponent<CraftingStation>().m_name);
            // Copper goes from the 10 given to 0, so the placement took the cost from the
            // inventory; the piece is destroyed afterwards because the world outlives the test.
            Assert.Equal(0, Alch.Count("Copper"));
            UnityEngine.Object.Destroy(placed.gameObject);
        }

        [Fact]
        public void BrewsAreGatedStampedAndTrainTheSkill()
        {
            Host.Give("LeatherScraps", 8);
            Host.Give("VP_FishingT0");
            Host.Give("VP_FarmingT0");
            Host.Profession(Alch.Prof, 9);
            Alch.Craft("VP_FieldDressing");
            Assert.Equal(0, Alch.Count("VP_FieldDressing"));
            Host.Profession(Alch.Prof, 10);
            Alch.Craft("VP_FieldDressing");
            Assert.Equal(3, Alch.Count("VP_FieldDressing"));
            Assert.Equal("10", Alch.Inv.GetAllItems().Find(i => i.m_dropPrefab.name == "VP_FieldDressing").m_customData["vp_brew"]);
            // The profession's skill is looked up as the absolute value of its name's stable hash
            // cast to a SkillType, and one craft leaves 5 in its accumulator.
            Assert.Equal(5f, Alch.P.GetSkills().GetSkill((Skills.SkillType)Math.Abs(Alch.Prof.GetStableHashCode())).m_accumulator);
            // Scraps fall from 8 to 4 and the two catches from 1 each to 0, so a batch costs 4
            // scraps, one FishingT0 and one FarmingT0.
            Assert.Equal(4, Alch.Count("LeatherScraps"));
            Assert.Equal(0, Alch.Count("VP_FishingT0") + Alch.Count("VP_FarmingT0"));
        }

        [Fact]
        public void SteadyBrewAddsOneAndPanaceaRefundsOnceADay()
        {
            Host.Give("LeatherScraps", 8);
            Host.Give("VP_FishingT0", 2);
            Host.Give("VP_FarmingT0", 2);
            Host.Profession(Alch.Prof, 90);
            // At level 90 a roll of 0.2 gives both bonuses: 3 + 1 = 4 dressings, and the scraps
            // stay at 8 because the materials come back.
            UnityEngine.Random.value = 0.2f;
            Alch.Craft("VP_FieldDressing");
            Assert.Equal(4, Alch.Count("VP_FieldDressing"));
            Assert.Contains("Steady brew: one extra Field Dressing.", Alch.Notes);
            Assert.Contains("Panacea: today's free batch. Materials returned.", Alch.Notes);
            Assert.Equal(8, Alch.Count("LeatherScraps"));

            // At 0.5 there is no extra (4 + 3 = 7) and the batch is paid (8 to 4); the same 0.5
            // earns a refund again once a full day has passed, so only the daily limit stopped it
            // here.
            UnityEngine.Random.value = 0.5f;
            Alch.Craft("VP_FieldDressing");
            Assert.Equal(7, Alch.Count("VP_FieldDressing"));
            Assert.Equal(4, Alch.Count("LeatherScraps"));

            ZNet.instance.SetTime(ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_dayLengthSec);
            Alch.Craft("VP_FieldDressing");
            // Still 4 scraps after the third batch means it was refunded; two of each catch were
            // given because the second batch used one of each.
            Assert.Equal(4, Alch.Count("LeatherScraps"));
        }

        [Fact]
        public void AKitHealsOverTimeThenWaitsOutItsCooldown()
        {
            ItemDrop.ItemData kit = Host.Give("VP_FieldDressing", 2);
            // Health starts at 5; after nine one-second frames it is at least 24, so the dressing
            // heals over time rather than all at once.
            Alch.P.SetHealth(5f);
            Alch.P.UseItem(Alch.Inv, kit, true);
            Assert.Contains("You bind the wound.", Alch.Notes);
            Assert.Equal(1, Alch.Count("VP_FieldDressing"));
            Host.Frames(9, 1f);
            Assert.True(Alch.P.GetHealth() >= 24f);

            Alch.P.UseItem(Alch.Inv, kit, true);
            // The second use is refused and the message reports the seconds left after the nine
            // frames; the kit count stays at 1.
            Assert.Contains("Kits are on cooldown (111 s).", Alch.Center);
            Assert.Equal(1, Alch.Count("VP_FieldDressing"));
            // Potions keep their own cooldown.
            Alch.P.UseItem(Alch.Inv, Host.Give("VP_NemesisBane"), true);
            Assert.True(Se.HaveStatusEffect(Hash("VP_NemesisBane")));
        }

        [Fact]
        public void PotionsGiveTheMeadsOrTheirOwnEffectAndDistilledOnesLastLonger()
        {
            // The Antivenom both removes an existing Poison and adds the game's poison-resist
            // effect for 120 s.
            Se.AddStatusEffect(Hash("Poison"));
            Alch.P.UseItem(Alch.Inv, Host.Give("VP_Antivenom"), true);
            Assert.False(Se.HaveStatusEffect(Hash("Poison")));
            Assert.Equal(120f, Se.GetStatusEffect(Hash("Potion_poisonresist")).m_ttl);
            Assert.Contains("You drink the Antivenom.", Alch.Notes);

            // A distilled potion waits out the potion cooldown of the Antivenom, then lasts 1.5x.
            ItemDrop.ItemData vigour = Host.Give("VP_DraughtOfVigour");
            // A vp_brew stamp of 60 marks the draught as distilled; the first drink is refused by
            // the potion cooldown the Antivenom left, so the stack stays at 1.
            vigour.m_customData["vp_brew"] = "60";
            Alch.P.UseItem(Alch.Inv, vigour, true);
            Assert.Equal(1, Alch.Count("VP_DraughtOfVigour"));
            Se.RemoveStatusEffect(Hash("VP_PotionCooldown"));
            Alch.P.UseItem(Alch.Inv, vigour, true);
            // With the cooldown removed it works, and 450 s is 1.5 times a 300 s base duration.
            Assert.Equal(450f, Se.GetStatusEffect(Hash("VP_DraughtOfVigour")).m_ttl);
            Assert.Equal(0, Alch.Count("VP_DraughtOfVigour"));
        }

        [Fact]
        public void CombatBrewsChangeDamageTakenAndDealt()
        {
            Character boar = World.Spawn("Boar", new Vector3(500f, 0f, 0f)).GetComponent<Character>();
            try
            {
                // All four brews are active for every hit below, and drowning damage of 10 takes
                // no health at all.
                foreach (string se in "VP_DeepBreath VP_StarWard VP_WarriorsDraught VP_NemesisBane".Split(' ')) Se.AddStatusEffect(Hash(se));
                float hp = Alch.P.GetHealth();
                Alch.P.Damage(new HitData { m_hitType = HitData.HitType.Drowning, m_damage = { m_damage = 10f } });
                Assert.Equal(hp, Alch.P.GetHealth());

                boar.SetLevel(3);
                HitData bite = new HitData { m_damage = { m_slash = 8f } };
                bite.SetAttacker(boar);
                Alch.P.Damage(bite);
                // A level 3 boar's 8 slash costs only 6 health, a quarter less.
                Assert.Equal(hp - 6f, Alch.P.GetHealth(), 3);

                HitData blow = new HitData { m_damage = { m_slash = 20f } };
                blow.SetAttacker(Alch.P);
                boar.Damage(blow);
                // The player's 20 slash takes 27 from a level 3 boar (135%) and, once set back to
                // 20 for reuse, 22 from a level 1 boar (110%); the boar starts at 100 health.
                Assert.Equal(100f - 27f, boar.GetHealth(), 3);
                boar.SetLevel(1);
                blow.m_damage.m_slash = 20f;
                boar.Damage(blow);
                Assert.Equal(100f - 27f - 22f, boar.GetHealth(), 3);
            }
            finally { UnityEngine.Object.Destroy(boar.gameObject); }
        }

        [Fact]
        public void LoxVitalityAddsHealthAndNightsightLightsTheNight()
        {
            float max = Alch.P.GetMaxHealth();
            Se.AddStatusEffect(Hash("VP_LoxVitality"));
            Assert.Equal(max + 50f, Alch.P.GetMaxHealth());

            // Night is forced and one frame runs first so the ambient light has settled to its
            // dark value; the finally block clears the override for later tests.
            EnvMan.s_forceNight = true;
            try
            {
                Host.Frames(1);
                float dark = RenderSettings.ambientLight.r;
                Se.AddStatusEffect(Hash("VP_Nightsight"));
                Host.Frames(1);
                // One frame with Nightsight raises the red channel of the ambient light by more
                // than 0.3.
                Assert.True(RenderSettings.ambientLight.r > dark + 0.3f);
            }
            finally { EnvMan.s_forceNight = null; }
        }
    }
}
