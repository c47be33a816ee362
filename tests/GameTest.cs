using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using LimbsPlus.Host;
using StandInGame;
using UnityEngine;
using Xunit;

// The mod's state is static and patched once, so every test shares one game, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LimbsPlus.Tests
{
    /// <summary>
    /// Loads the mod once, as the start does, with standard output captured; each test then starts
    /// from default settings and a fresh scene past its spawn grace, and drives the game with the
    /// start's own commands.
    /// </summary>
    public abstract class GameTest
    {
        private static readonly StringWriter Output = new StringWriter();
        protected static readonly string StartLog;

        static GameTest()
        {
            Console.SetOut(Output);
            Game.Start(Path.Combine(AppContext.BaseDirectory, "LimbsPlus.dll"));
            StartLog = Output.ToString();
        }

        protected GameTest()
        {
            Run("menu Enabled = on", "menu Regen Uninjured Limbs = on", "menu Infinite Stamina = off",
                "menu Limb Regen Speed Mult = 1", "menu Stamina Max Multiplier = 1", "scene Test", "wait 3");
        }

        protected static Player_Health Health => Player.RigManager.GetComponent<Player_Health>();
        protected static ControllerRig Speed => Player.RigManager.controllerRig;

        /// <summary>
        /// Runs the commands and returns what they printed.
        /// </summary>
        protected static string Run(params string[] lines) => Printed(() => Array.ForEach(lines, Commands.Run));

        /// <summary>
        /// Does what is given and returns what it printed.
        /// </summary>
        protected static string Printed(Action action)
        {
            int start = Output.GetStringBuilder().Length;
            action();
            return Output.GetStringBuilder().ToString(start, Output.GetStringBuilder().Length - start);
        }

        /// <summary>
        /// Repeats a fresh scene and the commands until the expected text is printed; for what the
        /// mod rolls at random.
        /// </summary>
        protected static string RunUntil(string expected, params string[] lines)
        {
            for (int i = 0; i < 40; i++)
            {
                string output = Run("scene Retry", "wait 3") + Run(lines);
                if (output.Contains(expected)) return output;
            }
            throw new Xunit.Sdk.XunitException($"never printed: {expected}");
        }

        /// <summary>
        /// The wrist panel's texts, as the start's show command prints them.
        /// </summary>
        protected static string[] Show() => Lines(Run("show")).Skip(1).ToArray();

        protected static string[] Lines(string output) => output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Each fall of the game's health over the coming frames, with the time it happened.
        /// </summary>
        protected static List<(float Time, float Amount)> HealthDrops(float seconds)
        {
            var drops = new List<(float, float)>();
            float last = Health.curr_Health;
            for (int i = 0; i < seconds * Game.FrameRate; i++)
            {
                Game.Wait(1f / Game.FrameRate);
                if (last - Health.curr_Health > 0.001f) drops.Add((Time.unscaledTime, last - Health.curr_Health));
                last = Health.curr_Health;
            }
            return drops;
        }

        protected static float Spring(string jointName)
        {
            return Player.GetPhysicsRig().GetComponentsInChildren<ConfigurableJoint>().Single(j => j.name == jointName).angularXDrive.positionSpring;
        }
    }
}
