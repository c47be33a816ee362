/*
 * Checks each job of the mod end to end: it drives the game with the start's commands and compares
 * the mod's printed log lines, the game's health, the rig's speed, the hand joints' springs and
 * the wrist panel's texts with what is expected. Each test begins in a fresh scene at default
 * settings, so the 440 total limb HP, the base max velocity of 3 and the hand spring of 5000 are
 * where every assertion starts. Random injuries are reached through RunUntil. Timed checks wait
 * out the spawn grace, cooldowns and the hands-busy lock before acting.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandInGame;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LimbsPlus.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, in its order, each through the mod as the loader and the
    /// stand-in game join it.
    /// </summary>
    public class JobTests : GameTest
    {
        [Fact]
        public void Load_CreatesTheRegisteredModWhichPatchesTheGameAndBuildsItsPage()
        {
            // Exactly one mod may be registered, and its type must be the mod's entry class.
            Assert.Equal("LimbsPlus.Main", MelonMod.RegisteredMelons.Single().GetType().FullName);
            // The start log records the patch count and the initialization line, and the mod's
            // page must be added to the root menu.
            Assert.Contains("[Limbs+] Patched 7 methods across 2 combat types.", StartLog);
            Assert.EndsWith("Limbs+ v2.0.0 initialized!", StartLog.Trim());
            Assert.Contains(Page.Root.Elements, e => e.ElementName == "Limbs+");
        }

        [Fact]
        public void HitRouting_TakesAHitToItsZoneInsteadOfTheGameAndDropsHitsInTheSpawnGrace()
        {
            // The left arm goes from 60 to 30 and the total from 440 to 410, while the game's own
            // health stays at 100.
            Assert.Contains("[Limbs+] Hit LEFT ARM (-30.0) -> 30.0/60 | Total: 410.0/440", Run("hit ArmLeft 30"));
            Assert.Equal(100f, Health.curr_Health);
            // Only an origin: the nearest bone is the right lower leg.
            Assert.Contains("[Limbs+] Hit RIGHT LEG (-5.0) -> 60.0/65", Run("shoot 0.1 0.45 0.1 5"));
            // A second rig that is not the player's keeps the game's plain behaviour: a 30-damage
            // attack takes its health from 100 to 70.
            GameObject otherRig = new GameObject("Other Rig");
            otherRig.AddComponent<RigManager>();
            Player_Health otherHealth = otherRig.AddComponent<Player_Health>();
            otherHealth.ReceiveAttack(new Attack { damage = 30f });
            Assert.Equal(70f, otherHealth.curr_Health);

            // A new scene starts a spawn grace, so a head hit one second in is neither logged nor
            // passed on to the game's health.
            Assert.DoesNotContain("[Limbs+] Hit", Run("scene Grace", "wait 1", "hit Head 50", "wait 0.1"));
            Assert.Equal(100f, Health.curr_Health);
        }

        [Fact]
        public void DirectDamage_GoesToAZoneAndNeverLowersTheGamesHealthItself()
        {
            // Direct damage with no hit point lands on the thorax, taking it from 85 to 76.
            Assert.Contains("[Limbs+] Hit THORAX (-9.0) -> 76.0/85", Run("damage 9"));
            Assert.Equal(100f, Health.curr_Health);
            // The game's own follow-up of a handled attack is the same hit.
            Run("hit ArmRight 5");
            // Direct damage right after the hit counts as the same blow, so nothing is logged.
            // After 0.1 s it lands on the right arm, which was hit before: 55 − 9 plus a little
            // regen gives 46.1.
            Assert.DoesNotContain("[Limbs+] Hit", Run("damage 9"));
            Assert.Contains("[Limbs+] Hit RIGHT ARM (-9.0) -> 46.1/60", Run("wait 0.1", "damage 9"));
            Run("wait 0.02");
            // The zones lost 9 + 5 + 9 = 23 of 440, so the health is written as 100 × 417 / 440 ≈
            // 94.8.
            Assert.Equal(100f * (440f - 23f) / 440f, Health.curr_Health, 1);
        }

        [Fact]
        public void InjuryRolls_NeedTenDamageAndLogAndFlashEachNewInjury()
        {
            // Hits of 9 stay under the ten-damage threshold, so no injury of any kind is logged.
            Assert.DoesNotMatch("Bleed|BLEED|FRACTURE|CONTUSION", Run("hit ArmLeft 9", "hit LegRight 9", "hit Chest 9"));

            Assert.Contains("[Limbs+] FRACTURE on LEFT ARM!", RunUntil("FRACTURE", "hit ArmLeft 25"));
            Assert.Contains("[Limbs+] ARTERIAL BLEED (Level 2) on STOMACH!", RunUntil("ARTERIAL", "hit Pelvis 30"));
            // The contusion message is logged 0.3 s after the hit, and the flash image named
            // PulseBlur under the head then has an alpha between 0.2 and 0.22.
            RunUntil("[Limbs+] CONTUSION inflicted (10s)!", "hit LegLeft 50", "wait 0.3");
            Image flash = Player.Head.GetComponentsInChildren<Image>().Single(i => i.name == "PulseBlur");
            Assert.InRange(flash.color.a, 0.2f, 0.22f);
        }

        [Fact]
        public void Death_AFatalHeadHitEndsLifeThroughTheGamesDeathWhichIsBlockedOtherwise()
        {
            // While the mod is on, the game's own kill command leaves the player alive.
            Run("die");
            Assert.False(Health.isDead);

            // A 40 hit empties the 35-HP head, which kills through the game's death. Any later hit
            // goes unrouted.
            Assert.Contains("[Limbs+] Fatal hit to HEAD!", Run("hit Head 40"));
            Assert.True(Health.isDead);
            Assert.DoesNotContain("[Limbs+] Hit", Run("hit Chest 10"));
        }

        [Fact]
        public void Respawn_TheGamesRespawnOrItsRestoredHealthResetsTheLimbs()
        {
            Run("hit Head 40");
            // The game's respawn resets the limbs, and health comes back to 100.
            Assert.Contains("[Limbs+] Player Respawn hook triggered — all limbs reset.", Run("respawn"));
            Run("wait 0.1");
            Assert.Equal(100f, Health.curr_Health);

            Run("wait 2", "hit Head 40", "wait 1");
            // Healing after a fatal head hit is treated as a respawn and brings every limb back to
            // 440/440.
            Assert.Contains("[Limbs+] Respawn detected — limbs reset to 440/440 HP.", Run("heal", "wait 0.1"));

            Run("wait 2", "hit LegLeft 60", "hit LegRight 60", "wait 0.1");
            // Both legs emptied by 60 each still count as a full restore when healed. Afterwards
            // the left leg is back at 65 and a 1 hit leaves 64.
            Assert.Contains("[Limbs+] Full restore / Respawn detected — limbs reset.", Run("heal", "wait 0.1"));
            Assert.Contains("[Limbs+] Hit LEFT LEG (-1.0) -> 64.0/65", Run("wait 2", "hit LegLeft 1"));
        }

        [Fact]
        public void HealthSync_WritesTheZoneFractionAndTurnsAMissedDropIntoLimbDamage()
        {
            // A 5-point drop the mod did not cause is 5% of 440, which is 22 limb HP taken from
            // the thorax. 440 − 22 = 418, and 100 × 418 / 440 = 95.
            Assert.Contains("[Limbs+] Hit THORAX (-22.0) -> 63.0/85 | Total: 418.0/440", Run("drain 5", "wait 0.02"));
            Assert.Equal(95f, Health.curr_Health, 2);
            // Once the left arm has been hit, the next missed drop goes to that arm instead.
            Assert.Matches(@"Hit LEFT ARM \(-22\.\d\)", Run("wait 1", "hit ArmLeft 5", "drain 5", "wait 0.02"));
        }

        [Fact]
        public void StaminaAndMovement_SprintingExhaustsAndBrokenLegsSlowCapJumpsAndHurt()
        {
            // Sprinting for nine seconds exhausts the stamina, and speed falls to 62% of the base
            // 3. Three seconds of rest bring it back.
            Run("move 3", "wait 9");
            Assert.Equal(3f * 0.62f, Speed.maxVelocity, 3);
            Run("move 0", "wait 3");
            Assert.Equal(3f, Speed.maxVelocity);

            // 40 + 25 = 65 empties the left leg, leaving 58% speed. A jump of 4 is capped at an
            // upward velocity of 0.4.
            Run("hit LegLeft 40", "hit LegLeft 25", "wait 0.02");
            Assert.Equal(3f * 0.58f, Speed.maxVelocity, 3);
            Run("jump 4", "wait 0.01");
            Assert.Equal(0.4f, Player.GetPhysicsRig().GetComponent<Rigidbody>().velocity.y, 3);
            // With both legs emptied, the speed falls to 35%.
            Run("hit LegRight 40", "hit LegRight 25", "wait 0.02");
            Assert.Equal(3f * 0.35f, Speed.maxVelocity, 3);

            float before = Health.curr_Health;
            Run("move 3", "wait 2");
            // Moving with broken legs costs more than one point of game health in two seconds.
            Assert.True(Health.curr_Health < before - 1f);
        }

        [Fact]
        public void BleedTicksAndHardLandings_SpreadOnTheirTimersAndHurtTheLegs()
        {
            Run("menu Regen Uninjured Limbs = off");
            // Regen is switched off first. A light bleed then takes 0.8 limb HP per tick, which is
            // 0.8 × 100 / 440 ≈ 0.18 game health, with ticks six seconds apart.
            RunUntil("Light Bleed (Level 1) on THORAX!", "hit Chest 12", "wait 0.02");
            var drops = HealthDrops(13f);
            Assert.All(drops, d => Assert.Equal(0.8f * 100f / 440f, d.Amount, 3));
            Assert.Equal(6f, drops[1].Time - drops[0].Time, 1);

            RunUntil("ARTERIAL BLEED (Level 2) on STOMACH!", "hit Pelvis 30", "wait 0.02");
            drops = HealthDrops(8f);
            // An arterial bleed on the stomach takes 1.8 × 1.5 = 2.7 limb HP per tick, about 0.61
            // game health, with ticks 3.5 s apart.
            Assert.All(drops, d => Assert.Equal(1.8f * 1.5f * 100f / 440f, d.Amount, 3));
            Assert.Equal(3.5f, drops[1].Time - drops[0].Time, 1);

            // A 6 m/s fall is not a hard landing. At 9 m/s each leg loses 21 HP and both fracture.
            Assert.DoesNotContain("Hard landing", Run("fall 6"));
            Assert.Contains("[Limbs+] Hard landing (9.0 m/s): -21.0 HP/leg | Fractures: L=True, R=True", Run("wait 1", "fall 9"));
        }

        [Fact]
        public void Regen_HealsUninjuredLivingZonesAtTheSetRateWhileOn()
        {
            // The right arm is emptied in hits of 9, plus a last 6, to make exactly 60. This keeps
            // every hit below the ten damage that rolls an injury, and it leaves an empty,
            // uninjured zone.
            Run("hit ArmLeft 5", "hit ArmRight 9", "hit ArmRight 9", "hit ArmRight 9", "hit ArmRight 9", "hit ArmRight 9", "hit ArmRight 9", "hit ArmRight 6");
            Assert.Contains("[Limbs+] Hit LEFT ARM (-1.0) -> 55.3/60", Run("wait 2", "hit ArmLeft 1"));
            Run("menu Limb Regen Speed Mult = 2");
            // Doubling the regen multiplier gives a larger gain over the same two seconds.
            Assert.Contains("[Limbs+] Hit LEFT ARM (-1.0) -> 56.9/60", Run("wait 2", "hit ArmLeft 1"));
            Run("menu Regen Uninjured Limbs = off");
            // With regen off, the arm simply loses the 1 point, going from 56.9 to 55.9. The
            // emptied right arm stays at 0 because it is not living.
            Assert.Contains("[Limbs+] Hit LEFT ARM (-1.0) -> 55.9/60", Run("wait 2", "hit ArmLeft 1"));
            Assert.Contains("[Limbs+] Hit RIGHT ARM (-1.0) -> 0.0/60", Run("hit ArmRight 1"));
        }

        [Fact]
        public void ArmWeakness_WeakensABadArmsHandAndRestoresItWhenGood()
        {
            // An emptied left arm scales its hand spring to 22% of 5000, give or take 35%. The
            // right hand is untouched, and a painkiller gives the left hand back its full 5000.
            Run("hit ArmLeft 30", "hit ArmLeft 30", "wait 0.1");
            Assert.InRange(Spring("Hand (left)"), 5000f * 0.22f * 0.65f, 5000f * 0.22f * 1.35f);
            Assert.Equal(5000f, Spring("Hand (right)"));
            Run("menu Use Painkiller (120s)", "wait 0.02");
            Assert.Equal(5000f, Spring("Hand (left)"));
        }

        [Fact]
        public void ScreenEffects_TintTheViewDuringAContusionAndHideAfter()
        {
            // The effects canvas under the head is only built when first needed. After the
            // ten-second contusion plus margin, it is hidden again.
            Assert.Null(Player.Head.GetComponentInChildren<Canvas>(true));
            Run("menu Test: Contusion (Head Hit)", "wait 0.3");
            Canvas fx = Player.Head.GetComponentInChildren<Canvas>(true);
            Assert.True(fx.gameObject.activeInHierarchy);
            Assert.All(fx.GetComponentsInChildren<Image>(), i => Assert.True(i.color.a > 0f, i.name));
            Run("wait 12");
            Assert.False(fx.gameObject.activeInHierarchy);
        }

        [Fact]
        public void MedicalItems_TreatTheirInjuriesBehindTheHandsBusyLock()
        {
            RunUntil("Light Bleed (Level 1) on THORAX!", "hit Chest 12");
            // Treating the bleed starts a 1.8 s hands-busy lock, which rejects the painkiller.
            // After a two-second wait each item works, and each reports its own cooldown.
            Assert.Contains("[Limbs+] Bandaged Light Bleed on THORAX (CD: 6s).", Run("menu Use Bandage (Light Bleed)"));
            Assert.Contains("[Limbs+] Hands busy applying meds (1.8s)...", Run("menu Use Painkiller (120s)"));
            Assert.Contains("[Limbs+] Painkiller active for 120s (CD: 15s).", Run("wait 2", "menu Use Painkiller (120s)"));
            Assert.Contains("[Limbs+] Stamina Booster applied! Max Energy: 200 (CD: 20s)", Run("wait 2", "menu Use Stamina Booster (SJ6)"));
            // The 9 m/s fall breaks both legs so the splint has fractures to fix.
            Assert.Contains("[Limbs+] Splinted fractures (CD: 10s).", Run("wait 2", "fall 9", "menu Use Splint (Fix Fractures)"));

            RunUntil("ARTERIAL BLEED (Level 2) on THORAX!", "hit Chest 50");
            // The 50 chest hit is repeated until it rolls an arterial bleed on the thorax, which
            // the tourniquet then stops.
            Assert.Contains("[Limbs+] Stopped Arterial Bleed on THORAX (CD: 8s).", Run("menu Use Tourniquet (Arterial)"));
        }

        [Fact]
        public void BoneMenuPage_HoldsEveryElementAndDisablingHandsTheGameBack()
        {
            Page page = Page.Root.Elements.OfType<Page>().Single(p => p.ElementName == "Limbs+");
            // The page's elements must appear in exactly this order.
            Assert.Equal(new[]
            {
                "Enabled", "Toggle Wrist Body HUD", "Regen Uninjured Limbs", "Limb Regen Speed Mult", "Infinite Stamina",
                "Stamina Max Multiplier", "Use Stamina Booster (SJ6)", "Use Bandage (Light Bleed)", "Use Tourniquet (Arterial)",
                "Use Splint (Fix Fractures)", "Use Painkiller (120s)", "Full Heal & Surgery", "Test: Shoot Thorax (-32)",
                "Test: Shoot Left Arm (-30)", "Test: Shoot Left Leg (-35)", "Test: Contusion (Head Hit)"
            }, page.Elements.Select(e => e.ElementName));

            Assert.Contains("[Limbs+] Hit LEFT ARM (-30.0) -> 30.0/60", Run("menu Test: Shoot Left Arm (-30)"));
            Run("menu Toggle Wrist Body HUD", "menu Enabled = off");
            // Turning the mod off closes the panel. Hits then reach the game's health directly
            // (100 − 30 = 70), and the game's kill works again.
            Assert.Equal("panel closed", Show().Single());
            Run("hit ArmLeft 30", "wait 0.1");
            Assert.Equal(70f, Health.curr_Health);
            Run("die");
            Assert.True(Health.isDead);

            Run("menu Enabled = on", "wait 0.5", "menu Toggle Wrist Body HUD");
            // Turning the mod back on starts from full limbs.
            Assert.Equal("440 / 440 HP", Show()[0]);

            // Turning the mod off gives back the speed and grip it had lowered.
            Run("hit ArmLeft 30", "hit ArmLeft 30", "fall 9", "wait 0.1", "menu Enabled = off");
            // Disabling the mod while the speed and grip are lowered puts back the base speed of 3
            // and the spring of 5000.
            Assert.Equal(3f, Speed.maxVelocity);
            Assert.Equal(5000f, Spring("Hand (left)"));
        }

        [Fact]
        public void WristPanel_OpensOverTheLeftHandFacingTheHeadWithTheLiveState()
        {
            // The total is 440 − 9 − 21 − 21 = 389. Each leg is 65 − 21 = 44 and marked BRK, and
            // the splint button counts the two fractures.
            Run("menu Regen Uninjured Limbs = off", "hit ArmLeft 9", "fall 9", "menu Toggle Wrist Body HUD");
            Assert.Equal(new[]
            {
                "389 / 440 HP", "STABLE", "100 / 100 EN", "HEAD", "35/35", "THORAX", "85/85", "STOMACH", "70/70",
                "RIGHT ARM", "60/60", "LEFT ARM", "51/60", "RIGHT LEG", "44/65", "BRK", "LEFT LEG", "44/65", "BRK",
                "BANDAGE", "TOURNIQ.", "SPLINT (2)", "PAINKILL", "CLOSE"
            }, Show());

            Transform panel = Game.FindActive("LimbsPlus_WristHubHud").transform;
            // The panel sits 0.135 above the left hand. A dot product of 1 means its forward axis
            // points along the line from the head to the panel.
            Assert.Equal(Player.LeftHand.transform.position.y + 0.135f, panel.position.y, 3);
            Assert.Equal(1f, Vector3.Dot(panel.forward, (panel.position - Player.Head.position).normalized), 3);

            Run("menu Use Splint (Fix Fractures)", "wait 0.1");
            string[] texts = Show();
            // After splinting, the splint button shows its ten-second cooldown and the BRK marks
            // are gone.
            Assert.Contains("SPLINT [10s]", texts);
            Assert.DoesNotContain("BRK", texts);

            Run("menu Toggle Wrist Body HUD");
            Assert.Equal("panel closed", Show()[0]);
        }

        [Fact]
        public void FingerPoke_FiresAButtonOncePulsesThePokingHandAndWaitsOutTheCooldown()
        {
            Run("menu Toggle Wrist Body HUD", "wait 0.5");
            string output = Run("poke PAINKILL");
            // A poke pulses the right controller and fires the painkiller exactly once. A second
            // poke at once is ignored, with no pulse, because of the poke cooldown.
            Assert.Contains("[Haptic] RightController: 0.06 s at 160 Hz, amplitude 0.65", output);
            Assert.Single(Regex.Matches(output, "Painkiller active for 120s"));
            Assert.NotNull(Game.FindActive("FingerCursorDot"));
            Assert.DoesNotContain("[Haptic]", Run("poke BANDAGE"));

            // After half a second, CLOSE works. Once the panel is gone, that button can no longer
            // be found.
            Assert.Contains("[Haptic]", Run("wait 0.5", "poke CLOSE"));
            Assert.Equal("panel closed", Show().Single());
            Assert.Contains("no button CLOSE", Run("poke CLOSE"));
        }

        [Fact]
        public void RadialMenu_GetsABodyHpItemThatOpensThePanelEachWay()
        {
            // Opening the radial menu adds the BODY HP item, while the game's own items still
            // work.
            Assert.Contains("[Limbs+] Registered BODY HP in radial menu.", Run("radial open", "wait 0.1"));
            Assert.Contains("[Game] Opened Inventory.", Run("radial select Inventory"));
            Assert.Contains("[Limbs+] Opened", Run("radial select BODY HP"));

            Run("radial close", "wait 0.5", "radial open", "wait 0.1");
            Assert.Equal("panel closed", Show()[0]);
            // Pointing at BODY HP and pulling the trigger opens the panel.
            Run("radial point BODY HP", "trigger on", "wait 0.1", "trigger off");
            Assert.NotEqual("panel closed", Show()[0]);

            // Only pointing leaves the panel closed until the radial menu closes, which then opens
            // it.
            Run("radial close", "wait 0.5", "radial open", "wait 0.1", "radial point BODY HP", "wait 0.1");
            Assert.Equal("panel closed", Show()[0]);
            Assert.Contains("[Limbs+] Opened", Run("radial close", "wait 0.1"));
        }

        [Fact]
        public void SceneLoadAndAvatarSwap_ResetOrKeepTheInjuries()
        {
            // Swapping the avatar keeps the left arm at 51. A hit 0.1 s after the swap is dropped,
            // so regen-off 51 − 1 gives 50.
            Run("menu Regen Uninjured Limbs = off", "hit ArmLeft 9", "avatar Other", "wait 0.1");
            Assert.DoesNotContain("[Limbs+] Hit", Run("hit ArmLeft 9"));
            Assert.Contains("[Limbs+] Hit LEFT ARM (-1.0) -> 50.0/60", Run("wait 2", "hit ArmLeft 1"));
            Assert.Contains("[Haptic]", Run("menu Toggle Wrist Body HUD", "wait 0.5", "poke PAINKILL"));

            // A scene load closes the panel, resets the limbs to 440 and starts a grace that drops
            // the hit 0.5 s in. The 1 hit after three seconds leaves 59.
            Assert.Equal("panel closed", Lines(Run("scene Next", "show")).Last());
            Run("menu Toggle Wrist Body HUD");
            Assert.Equal("440 / 440 HP", Show()[0]);
            Assert.DoesNotContain("[Limbs+] Hit", Run("wait 0.5", "hit ArmLeft 9"));
            Assert.Contains("[Limbs+] Hit LEFT ARM (-1.0) -> 59.0/60", Run("wait 3", "hit ArmLeft 1"));
        }
    }
}
