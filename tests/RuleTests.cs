/*
 * Pins the finer rules the mod's jobs rely on, through the same game events as the job checks:
 * which zone a collider's name routes to, how damage past an emptied zone spreads, when vital
 * zones kill, how missed health drops convert, how medical cooldowns behave and how stamina and
 * speed penalties scale.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace LimbsPlus.Tests
{
    /// <summary>
    /// The rules the jobs rest on, through the same game events.
    /// </summary>
    public class RuleTests : GameTest
    {
        /// <summary>
        /// An attack whose collider is named so: head words first, then a sided arm or leg, then
        /// pelvis or torso words; an unsided or unknown name falls to the nearest bone (the hips).
        /// </summary>
        [Theory]
        [InlineData("face_left_hand", "HEAD")]
        [InlineData("Hand (lf)", "LEFT ARM")]
        [InlineData("upperarm_rt", "RIGHT ARM")]
        [InlineData("Thigh.lf", "LEFT LEG")]
        [InlineData("ShinRight", "RIGHT LEG")]
        [InlineData("Pelvis", "STOMACH")]
        [InlineData("Spine_02", "THORAX")]
        [InlineData("Forearm", "STOMACH")]
        public void ZoneNames_RouteAnAttackByItsColliderName(string colliderName, string zone)
        {
            // The collider's object sits under the player's rig at height 1, so a name with no
            // side or known part is routed by nearest bone from that point.
            GameObject prop = new GameObject(colliderName);
            prop.transform.SetParent(Player.RigManager.transform, false);
            prop.transform.position = new Vector3(0f, 1f, 0f);
            Collider collider = prop.AddComponent<Collider>();

            Assert.Contains($"[Limbs+] Hit {zone} (-5.0)", Printed(() => Health.ReceiveAttack(new Attack { damage = 5f, collider = collider })));
        }

        [Theory]
        [InlineData("ArmLeft", 60, "Total: 373.0/440")]
        [InlineData("Pelvis", 70, "Total: 355.0/440")]
        [InlineData("LegLeft", 65, "Total: 365.0/440")]
        public void Overflow_FromABlackedZoneIsScaledByItsSource(string part, int maxHp, string total)
        {
            // The first two hits empty the zone exactly, so the last 10 is all overflow. The arm
            // passes on 7 (380 → 373), the stomach 15 (370 → 355) and the leg 10 (375 → 365).
            Run($"hit {part} 30", $"hit {part} {maxHp - 30}");
            Assert.Contains(total, Run($"hit {part} 10"));
        }

        [Fact]
        public void Overflow_IsSharedByMaximumHpNotByWhatIsLeft()
        {
            // The emptied left arm's 100 overflow scales to 70. The other zones' maximum total is
            // 440 − 60 = 380.
            Run("hit Chest 20", "hit Chest 20", "hit ArmLeft 30", "hit ArmLeft 30", "hit ArmLeft 100", "menu Toggle Wrist Body HUD");
            string[] texts = Show();
            // 70 overflow: the thorax at 45 of 85 takes 70 × 85 / 380.
            Assert.Equal("30/85", texts[System.Array.IndexOf(texts, "THORAX") + 1]);
            // The head loses 70 × 35 / 380 ≈ 6.4, from 35 to about 28.6, and is shown as 29.
            Assert.Equal("29/35", texts[System.Array.IndexOf(texts, "HEAD") + 1]);
        }

        [Fact]
        public void VitalZones_BlackedByADirectHitKillButByDotOnlyWhenAllAreEmpty()
        {
            // With regen off, a 30 head hit and a hard fall drain the head, yet the player lives.
            // A direct hit on the emptied head then kills.
            Run("menu Regen Uninjured Limbs = off", "hit Head 30", "fall 30");
            Assert.False(Health.isDead);
            Assert.Contains("[Limbs+] Fatal hit to blacked HEAD!", Run("hit Head 1"));
            Assert.True(Health.isDead);

            // A 60 m/s fall in a fresh scene is enough to kill.
            Run("scene Again", "wait 3", "fall 60");
            Assert.True(Health.isDead);
        }

        [Fact]
        public void HealthSync_CapsAConvertedDropAndNeverWritesBelowEightPercent()
        {
            // A 25-point drop would be 110 limb HP, but only 90 is taken: the leg's 60 plus 30
            // beyond it.
            Assert.Contains("[Limbs+] Hit LEFT LEG (-90.0) -> 0.0/65", Run("hit LegLeft 5", "drain 25", "wait 0.02"));

            Run("scene Floor", "wait 3", "menu Regen Uninjured Limbs = off", "fall 30", "wait 1", "fall 12", "wait 0.1");
            Assert.False(Health.isDead);
            // Repeated falls that drain the limbs still leave the game's health written at no less
            // than 8.
            Assert.Equal(8f, Health.curr_Health, 3);
        }

        [Fact]
        public void MedCooldowns_OutlastTheLockAndAFruitlessUseCostsNothing()
        {
            // A bandage with no bleed prints nothing and starts no lock, so the painkiller works
            // at once. Its 15 s cooldown shows 13.0 s left after two seconds.
            Assert.DoesNotContain("[Limbs+]", Run("menu Use Bandage (Light Bleed)"));
            Assert.Contains("[Limbs+] Painkiller active", Run("menu Use Painkiller (120s)"));
            Assert.Contains("[Limbs+] Painkiller on cooldown (13.0s remaining).", Run("wait 2", "menu Use Painkiller (120s)"));
            Assert.Contains("[Limbs+] Painkiller active", Run("wait 13.1", "menu Use Painkiller (120s)"));
        }

        [Fact]
        public void Stamina_TheMultiplierKeepsTheFillAndInfiniteStaminaNeverTires()
        {
            // Four seconds of sprinting leaves about 54% energy. Doubling the maximum keeps that
            // fraction, giving 107 to 109 of 200.
            Run("move 3", "wait 4", "move 0", "menu Stamina Max Multiplier = 2", "menu Toggle Wrist Body HUD");
            string[] energy = Show()[2].Split(' ');
            Assert.InRange(int.Parse(energy[0]), 107, 109);
            Assert.Equal("200", energy[2]);

            // With infinite stamina, ten seconds of sprinting never lowers the speed, and the
            // panel shows the multiplier.
            Run("menu Infinite Stamina = on", "move 3", "wait 10");
            Assert.Equal(3f, Speed.maxVelocity);
            Assert.Equal("INF (2.0x)", Show()[2]);
        }

        [Fact]
        public void SpeedPenalty_ScalesTheSavedBaselineWithoutCompoundingAndRestoresIt()
        {
            // A contusion sets the speed to 88% of the saved base of 3, and it stays there a
            // second later instead of shrinking again. Once the contusion ends, the speed returns
            // to 3.
            Run("menu Test: Contusion (Head Hit)", "wait 0.1");
            Assert.Equal(3f * 0.88f, Speed.maxVelocity, 4);
            Run("wait 1");
            Assert.Equal(3f * 0.88f, Speed.maxVelocity, 4);
            Run("wait 12");
            Assert.Equal(3f, Speed.maxVelocity);
        }
    }
}
