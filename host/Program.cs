using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Menu;
using StandInGame;
using UnityEngine;
using UnityEngine.UI;

namespace LimbsPlus.Host
{
    /// <summary>
    /// Loads LimbsPlus.dll beside this program into the stand-in game, then runs one command a
    /// line from standard input until it ends.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Start loads the mod and spawns the first rig, which sets Player.RigManager before
            // any command reads it.
            Game.Start(Path.Combine(AppContext.BaseDirectory, "LimbsPlus.dll"));
            // ReadLine returns null only when input ends, which stops the loop.
            string line;
            while ((line = Console.ReadLine()) != null) Commands.Run(line);
        }
    }

    /// <summary>
    /// The start's commands: each line is echoed, then carried out as a game event or a look at
    /// the game, with what it prints on standard output.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Invariant culture makes numbers parse and print with a dot on every machine.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Run(string line)
        {
            // For "  hit ArmLeft 12.5 blunt ", command becomes "hit", argument becomes "ArmLeft
            // 12.5 blunt", and args holds three entries.
            line = line.Trim();
            // Blank lines are skipped without an echo.
            if (line.Length == 0) return;
            Console.WriteLine("> " + line);
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            // The whole argument is kept beside the split words so that avatar, scene and menu
            // names may contain spaces.
            string argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            string[] args = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only FormatException is caught; any other exception leaves Run and ends the program.
            try
            {
                Execute(command, argument, args);
            }
            catch (FormatException e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private static void Execute(string command, string argument, string[] args)
        {
            switch (command)
            {
                case "wait": Game.Wait(Number(args, 0)); break;
                // The attack kind is optional and defaults to Piercing through Kind.
                case "hit": Game.Hit(Parse<PlayerDamageReceiver.BodyPart>(args, 0), Number(args, 1), Kind(args, 2)); break;
                // Takes the x, y and z of the shot's origin, then the damage, then an optional
                // kind.
                case "shoot": Game.Shoot(new Vector3(Number(args, 0), Number(args, 1), Number(args, 2)), Number(args, 3), Kind(args, 4)); break;
                case "damage": Game.Damage(Number(args, 0)); break;
                case "drain": Game.Drain(Number(args, 0)); break;
                case "heal": Game.Heal(); break;
                case "die": Game.Die(); break;
                case "respawn": Game.Respawn(); break;
                case "move": Game.Move(Number(args, 0)); break;
                case "jump": Game.Jump(Number(args, 0)); break;
                case "fall": Game.Fall(Number(args, 0)); break;
                case "avatar": Game.SwapAvatar(argument); break;
                case "scene": Game.LoadScene(argument); break;
                case "menu": UseMenu(argument); break;
                case "radial": Radial(argument); break;
                case "trigger": Game.SetTrigger(OnOff(argument)); break;
                case "poke": Poke(argument); break;
                case "show": Show(); break;
                case "state": State(); break;
                default: Console.WriteLine($"unknown command {command}"); break;
            }
        }

        /// <summary>
        /// Uses the element of that name on a BoneMenu page: a function runs, a bool takes on or
        /// off, a float takes a number.
        /// </summary>
        private static void UseMenu(string argument)
        {
            // "Speed = 1.5" gives name "Speed" and value "1.5"; without an '=' the value is null.
            int eq = argument.IndexOf('=');
            string name = (eq < 0 ? argument : argument.Substring(0, eq)).Trim();
            string value = eq < 0 ? null : argument.Substring(eq + 1).Trim();
            // Searches only the elements of pages directly under Root, and the first element with
            // a matching name wins.
            Element element = Page.Root.Elements.OfType<Page>().SelectMany(p => p.Elements).FirstOrDefault(e => e.ElementName == name);
            // Function elements need no value, while bool and float elements need one; any
            // mismatch falls through to the default case.
            switch (element)
            {
                case FunctionElement f when value == null: f.Invoke(); break;
                case BoolElement b when value != null: b.SetValue(OnOff(value)); break;
                // The value is wrapped in an array so it reuses Number's parsing and error text;
                // SetValue then clamps it to the element's range.
                case FloatElement f when value != null: f.SetValue(Number(new[] { value }, 0)); break;
                case null: Console.WriteLine($"no menu element {name}"); break;
                default: Console.WriteLine($"menu {name} needs {(value == null ? "a value" : "no value")}"); break;
            }
        }

        private static void Radial(string argument)
        {
            // Splits into at most two parts, so "select Levels" gives an action and an item name
            // that may itself contain spaces.
            string[] parts = argument.Split(' ', 2);
            string itemName = parts.Length > 1 ? parts[1].Trim() : null;
            switch (parts[0])
            {
                case "open": Game.SetRadialOpen(true); break;
                case "close": Game.SetRadialOpen(false); break;
                // Guards are tested in order, so a bare "point" clears the pointed item before the
                // general point case is reached.
                case "point" when itemName == null: Game.PointRadial(null); break;
                case "point":
                case "select":
                    // Returns null when the radial view is inactive or has no page, so using an
                    // item on a closed menu prints "no radial item".
                    PageItem item = Game.FindRadialItem(itemName);
                    if (item == null) Console.WriteLine($"no radial item {itemName}");
                    else if (parts[0] == "point") Game.PointRadial(item);
                    else item.Invoke();
                    break;
                default: Console.WriteLine($"unknown radial action {parts[0]}"); break;
            }
        }

        private static void Poke(string id)
        {
            // Only active objects are found, so a hidden button reports as missing.
            GameObject button = Game.FindActive("PokeBtn_" + id);
            if (button == null) Console.WriteLine($"no button {id}");
            else Game.Poke(button.transform);
        }

        /// <summary>
        /// Prints the text of every Text under the wrist panel that is active, in hierarchy order.
        /// </summary>
        private static void Show()
        {
            // A panel that exists but is inactive also prints "panel closed".
            GameObject panel = Game.FindActive("LimbsPlus_WristHubHud");
            if (panel == null)
            {
                Console.WriteLine("panel closed");
                return;
            }
            foreach (Text text in panel.transform.GetComponentsInChildren<Text>()) Console.WriteLine(text.text);
        }

        /// <summary>
        /// Prints the game's side: health, speed members, hand springs, body velocity and the
        /// head-mounted effects canvas.
        /// </summary>
        private static void State()
        {
            // Assumes a rig exists, which Game.Start guarantees.
            RigManager rig = Player.RigManager;
            Player_Health health = rig.GetComponent<Player_Health>();
            Console.WriteLine($"health {F(health.curr_Health)}/{F(health.max_Health)} | dead: {(health.isDead ? "yes" : "no")}");
            ControllerRig controllerRig = rig.controllerRig;
            foreach (PropertyInfo p in controllerRig.GetType().GetProperties().Where(p => p.PropertyType == typeof(float)))
            {
                Console.WriteLine($"speed {p.Name} {F((float)p.GetValue(controllerRig))}");
            }
            // Inactive joints are included; each hand gets a joint with spring 5000 when the rig
            // spawns.
            foreach (ConfigurableJoint joint in rig.physicsRig.GetComponentsInChildren<ConfigurableJoint>(true))
            {
                Console.WriteLine($"joint {joint.name} spring {F(joint.angularXDrive.positionSpring)}");
            }
            Vector3 v = rig.physicsRig.GetComponent<Rigidbody>().velocity;
            Console.WriteLine($"velocity {F(v.x)} {F(v.y)} {F(v.z)}");
            // Takes the first Canvas under the head, inactive ones included.
            Canvas fx = Player.Head.GetComponentInChildren<Canvas>(true);
            if (fx == null)
            {
                Console.WriteLine("effects none");
                return;
            }
            IEnumerable<string> alphas = fx.GetComponentsInChildren<Image>(true).Select(i => $"{i.name} {F(i.color.a)}");
            Console.WriteLine($"effects {(fx.gameObject.activeInHierarchy ? "active" : "hidden")} | {string.Join(" | ", alphas)}");
        }

        /// <summary>
        /// Prints up to three decimals and drops trailing zeros: 2.5 gives "2.5", 100 gives "100",
        /// 0.12345 gives "0.123".
        /// </summary>
        private static string F(float value) => value.ToString("0.###", Inv);

        private static float Number(string[] args, int index)
        {
            // A missing or unparsable number throws, and Run prints the message.
            if (index >= args.Length) throw new FormatException("missing number");
            if (!float.TryParse(args[index], NumberStyles.Float, Inv, out float value)) throw new FormatException($"bad number {args[index]}");
            return value;
        }

        private static T Parse<T>(string[] args, int index) where T : struct, Enum
        {
            // Matching ignores case, so "armleft" parses, while a missing entry reports
            // "(missing)".
            if (index >= args.Length || !Enum.TryParse(args[index], true, out T value)) throw new FormatException($"bad {typeof(T).Name} {(index < args.Length ? args[index] : "(missing)")}");
            return value;
        }

        /// <summary>
        /// An absent kind means Piercing, but a kind that is present and wrong still throws.
        /// </summary>
        private static AttackType Kind(string[] args, int index) => index < args.Length ? Parse<AttackType>(args, index) : AttackType.Piercing;

        private static bool OnOff(string value)
        {
            // Only exact lowercase "on" and "off" are accepted; "On" throws.
            if (value == "on") return true;
            if (value == "off") return false;
            throw new FormatException($"bad switch {value}: on or off");
        }
    }
}
