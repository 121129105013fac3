// Hostile mobs: the forward cone picks the owner in a shared cell; hand-offs wait out attacks and alert.
using TooManyLagsDedicatedAddon;
using UnityEngine;
using Xunit;
using Shared = ItemDrop.ItemData.SharedData;
using Target = ItemDrop.ItemData.AiTarget;

namespace Tests
{
    /// <summary>
    /// Checks how a hostile mob's owner is chosen among players in a shared cell: the player inside
    /// the mob's forward cone owns it, and hand-offs wait for an attack or an alert to end. Direct
    /// unit checks then build actors from weapons to test how attack triggers are named, and how
    /// the forecast cone is sized and aimed.
    /// </summary>
    public class MobTests
    {
        [Fact]
        public void ConePicksTheFacedPlayerAndHandOffsWaitForTheAttackAndAlert()
        {
            using Host host = new Host();
            // The greydwarf starts facing player 1 at z = 4, with player 2 behind it at z = -4, so
            // player 1 is expected to own it.
            host.Run("spawn grey Greydwarf 0 0", "join 1 0 4", "join 2 0 -4", "wait 2");
            Assert.Equal(1, host.Owner("grey"));
            // Turning the mob 180 degrees points its cone at player 2, so ownership moves there.
            host.Run("place grey 0 0 180", "wait 1");
            Assert.Equal(2, host.Owner("grey"));
            // After this move the server is expected to hold the mob.
            host.Run("move 1 -2 -5", "wait 1");
            Assert.Equal(host.Server.Server, host.Owner("grey"));

            // Player 2 triggers an attack and then leaves the cone; 0.4 s later the mob is still
            // player 2's, so the hand-off waits for the attack.
            host.Run("move 1 4 0", "wait 2", "rpc 2 0 grey SetTrigger attack", "move 2 -4 0", "wait 0.4");
            Assert.Equal(2, host.Owner("grey"));
            // By 0.8 s after the attack the wait is over and the server takes the mob.
            host.Run("wait 0.4");
            Assert.Equal(host.Server.Server, host.Owner("grey"));

            // While the alert flag is true, player 2 keeps the mob for a full 2 s after stepping
            // out of the cone.
            host.Run("move 2 0 -4", "wait 2", "rpc 2 0 grey SetTrigger attack", "set grey alert bool true", "move 2 -4 0", "wait 2");
            Assert.Equal(2, host.Owner("grey"));
            // Clearing the alert releases the mob to the server within 0.3 s.
            host.Run("set grey alert bool false", "wait 0.3");
            Assert.Equal(host.Server.Server, host.Owner("grey"));

            // A boss's cone reaches 10 m, a greydwarf's 8 m: placed alike, the faced player 9 m ahead gets only the boss.
            host.Run("spawn boss Eikthyr 100 0", "join 3 100 9 180", "join 4 100 -4", "spawn far Greydwarf 200 0", "join 5 200 9 180", "join 6 200 -4", "wait 2");
            Assert.Equal(3, host.Owner("boss"));
            Assert.Equal(host.Server.Server, host.Owner("far"));
        }

        /// <summary>
        /// Creates a one-handed weapon item and hands its shared data to the caller to set up
        /// attacks and AI fields.
        /// </summary>
        static GameObject Weapon(System.Action<Shared> setup)
        {
            ItemDrop item = new GameObject("weapon").AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            setup(item.m_itemData.m_shared);
            return item.gameObject;
        }

        /// <summary>
        /// Creates a Humanoid whose default items are the given weapons, the input that both
        /// MobAttackProfile and MobForecastProfile read.
        /// </summary>
        static Humanoid Actor(params GameObject[] items)
        {
            Humanoid actor = new GameObject("mob").AddComponent<Humanoid>();
            actor.m_defaultItems = items;
            return actor;
        }

        [Fact]
        public void ChainsAndRandomSetsGiveNumberedTriggersLoopingSticksAndSharedTriggersPointAtNoAbility()
        {
            // The axe's primary attack chains three levels (swing0 to swing2); its secondary
            // attack picks from two random slam animations and loops.
            GameObject axe = Weapon(s =>
            {
                s.m_attack.m_attackAnimation = "swing"; s.m_attack.m_attackChainLevels = 3;
                s.m_secondaryAttack.m_attackAnimation = "slam"; s.m_secondaryAttack.m_attackRandomAnimations = 2; s.m_secondaryAttack.m_loopingAttack = true;
            });
            // The club reuses the slam animations as a non-looping primary; its secondary has a
            // single random animation, which yields a bare "stab" trigger with no number.
            GameObject club = Weapon(s =>
            {
                s.m_attack.m_attackAnimation = "slam"; s.m_attack.m_attackRandomAnimations = 2;
                s.m_secondaryAttack.m_attackAnimation = "stab"; s.m_secondaryAttack.m_attackRandomAnimations = 1;
            });
            // The axe is listed twice; the expected key set shows that duplicates add no triggers.
            Humanoid actor = Actor(axe, axe, club);
            MobAttackProfile profile = new MobAttackProfile(actor);

            Assert.Equal(new[] { "slam0", "slam1", "stab", "swing0", "swing1", "swing2" }, new System.Collections.Generic.SortedSet<string>(profile.Triggers.Keys));
            // slam1 stays looping even though the club's slam attack does not loop, because the
            // axe's looping flag is kept.
            Assert.True(profile.Triggers["slam1"]);
            Assert.False(profile.Triggers["swing0"]);
            Assert.Equal(2, profile.Forecast.Abilities.Count);
            // Triggers map to forecast ability indexes: the swing chain maps to 0 and stab to 1,
            // while slam, used by both weapons, maps to -1 (no ability).
            Assert.Equal(0, profile.Forecast.Triggers["swing2"]);
            Assert.Equal(-1, profile.Forecast.Triggers["slam0"]);
            Assert.Equal(1, profile.Forecast.Triggers["stab"]);
            Assert.False(profile.Forecast.Unknown);

            // A random weapon with a 65-level chain makes the forecast Unknown and adds no bite
            // triggers at all.
            actor.m_randomWeapon = new[] { Weapon(s => { s.m_attack.m_attackAnimation = "bite"; s.m_attack.m_attackChainLevels = 65; }) };
            Assert.True(new MobForecastProfile(actor).Unknown);
            Assert.DoesNotContain("bite0", new MobAttackProfile(actor).Triggers.Keys);
        }

        [Fact]
        public void ForecastConeAddsFiveDegreesAndHalfAMetreAndInvertedOrFriendlyAttacksLookElsewhere()
        {
            // Builds a single-weapon actor with a 2.5 m range, a 15 degree half-angle and the
            // given target type and inversion, and returns its first forecast ability.
            MobForecastProfile.Ability Ability(Target target, bool inverted) =>
                new MobForecastProfile(Actor(Weapon(s => { s.m_aiAttackRange = 2.5f; s.m_aiAttackMaxAngle = 15f; s.m_aiTargetType = target; s.m_aiInvertAngleCheck = inverted; }))).Abilities[0];
            // Places the mob at the origin facing +z and the target at the given yaw and distance,
            // passing 0.5 as the final argument.
            bool Reaches(MobForecastProfile.Ability ability, float degrees, float distance) =>
                MobForecastProfile.Contains(ability, Vector3.zero, new Vector3(0f, 0f, 1f), Quaternion.Euler(0f, degrees, 0f) * new Vector3(0f, 0f, distance), .5f);

            MobForecastProfile.Ability enemy = Ability(Target.Enemy, false);
            // With 5 degrees added, the 15 degree angle becomes 20 degrees, so 19 degrees is
            // inside and 21 is out. The range is 2.5 + 0.5 + 0.5 = 3.5 m, so 3.4 m is inside and
            // 3.6 m is out.
            Assert.True(Reaches(enemy, 19f, 3.4f));
            Assert.False(Reaches(enemy, 21f, 3f));
            Assert.False(Reaches(enemy, 0f, 3.6f));
            // A target 2 m straight above, with no horizontal offset, still counts as inside.
            Assert.True(MobForecastProfile.Contains(enemy, Vector3.zero, new Vector3(0f, 0f, 1f), new Vector3(0f, 2f, 0f), .5f));

            MobForecastProfile.Ability inverted = Ability(Target.Enemy, true);
            // The inverted check rejects 9 degrees and accepts 11 degrees, so it reaches outside a
            // narrow band ahead.
            Assert.False(Reaches(inverted, 9f, 3f));
            Assert.True(Reaches(inverted, 11f, 3f));
            // A friend-targeting ability reaches a target directly behind the mob.
            Assert.True(Reaches(Ability(Target.Friend, false), 180f, 3f));
        }
    }
}
