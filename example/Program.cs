// The host's part, which no registry serves: it loads the plug-in as the mod loader does, loads the
// game's content, starts a stage with the player's Railgunner (HH44, Polar Field, Cryocharge), a
// main camera and an enemy, then plays the player's actions given as words.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EntityStates;
using EntityStates.Railgunner.Scope;
using EntityStates.Railgunner.Weapon;
using RoR2;
using SolbeVan;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace SolbeVanExample
{
    public static class Program
    {
        /// <summary>
        /// Start has to run first, since every action reads the player, the enemy or the content it
        /// sets up. Each action is played to the end before the next one is taken.
        /// </summary>
        public static void Main(string[] args)
        {
            Host.Start();
            // With arguments such as hh44 weak wait 0.5 show, Actions yields "hh44 weak", "wait
            // 0.5" and "show"; with none, actions come from standard input.
            IEnumerable<string> actions = args.Length > 0 ? Host.Actions(args) : ReadLines();
            foreach (string action in actions) Host.Do(action);
        }

        /// <summary>
        /// Trims each line and skips blank ones. Being an iterator, it reads the next line only
        /// when Main asks for the next action, so typed or piped input is played line by line until
        /// the end of input.
        /// </summary>
        private static IEnumerable<string> ReadLines()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0) yield return line.Trim();
            }
        }
    }

    /// <summary>
    /// Holds the shared state every action works on: Start fills Plugin, Player and Enemy, NewStage
    /// and spawn replace Player or Enemy, and Show prints them.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Show prints each token's text in zh-CN and in en.
        /// </summary>
        private static readonly string[] Tokens =
        {
            "RAILGUNNER_SECONDARY_ALT_DESCRIPTION", "RAILGUNNER_UTILITY_ALT_DESCRIPTION", "RAILGUNNER_SPECIAL_ALT_DESCRIPTION"
        };

        public static SolbeVanPlugin Plugin { get; private set; }
        public static CharacterBody Player { get; private set; }
        public static CharacterBody Enemy { get; private set; }

        /// <summary>The mod loader adds the plug-in to a GameObject (Awake reads the config), then the game loads.</summary>
        public static void Start()
        {
            // Kept across scene loads, so the plug-in outlives every stage that NewStage loads.
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            // Adding the component is what runs the plug-in's Awake, and it happens before
            // GameContent.Load.
            Plugin = loader.AddComponent<SolbeVanPlugin>();
            GameContent.Load();
            var camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            // Kept across stage loads like the loader object.
            Object.DontDestroyOnLoad(camera);
            NewStage();
        }

        /// <summary>Groups argument words into actions: "hh44 weak", "scope heavy", "wait N" and "item NAME" take two.</summary>
        public static IEnumerable<string> Actions(string[] words)
        {
            // Only these two-word forms take the following word. "scope" or "hh44" followed by
            // anything else stays single, as does "wait" or "item" as the last word, and Do then
            // reports a lone wait or item as unknown.
            for (int i = 0; i < words.Length; i++)
            {
                string next = i + 1 < words.Length ? words[i + 1] : null;
                bool pair = (words[i] == "hh44" && next == "weak") || (words[i] == "scope" && next == "heavy")
                    || ((words[i] == "wait" || words[i] == "item") && next != null);
                // ++i consumes the paired word, so the loop's own increment moves past it: [scope,
                // heavy, show] yields "scope heavy" then "show".
                yield return pair ? words[i] + " " + words[++i] : words[i];
            }
        }

        /// <summary>Plays one action; a player's action is followed by one frame, as input is read once a frame.</summary>
        public static void Do(string action)
        {
            Console.WriteLine("> " + action);
            // words serves only the wait and item forms below. The switch matches the whole
            // action, so "hh44 weak" is a case of its own, while "hh44  weak" with a doubled space
            // matches no case and ends as unknown.
            string[] words = action.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // show, stage, a wait and every skipped action return without the closing frame;
            // spawn, player actions and a given item break out to it.
            switch (action)
            {
                case "show":
                    Show();
                    return;
                case "stage":
                    NewStage();
                    return;
                case "spawn":
                    // Adds another enemy without removing the earlier one; Enemy, and so Show,
                    // then follow only the newest.
                    Enemy = Object.Instantiate(GameContent.MonsterBody).GetComponent<CharacterBody>();
                    break;
                case "utility":
                case "pistol":
                case "scope":
                case "cryo":
                case "hh44":
                case "hh44 weak":
                case "snipe":
                case "scope heavy":
                case "unscope":
                    // Player actions need a body; with none they are reported and cost no frame.
                    if (Player == null)
                    {
                        Console.WriteLine("no player (skipped)");
                        return;
                    }
                    Act(action);
                    break;
                default:
                    // The seconds are parsed with the invariant culture, so "wait 0.5" means half
                    // a second in any locale. A value that fails to parse falls through to unknown
                    // action; a valid wait runs its own time and no extra frame.
                    if (words.Length == 2 && words[0] == "wait"
                        && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                    {
                        EngineLoop.Run(seconds);
                        return;
                    }
                    if (words.Length == 2 && words[0] == "item")
                    {
                        // Player is tested first, so GetComponent is never called on a missing
                        // body. GiveItem answers false for a name that is none of the inventory's
                        // kinds: "item cooldown" works, while "item gold" is skipped as unknown.
                        if (Player == null || !Player.GetComponent<Inventory>().GiveItem(words[1]))
                        {
                            Console.WriteLine(Player == null ? "no player (skipped)" : "unknown item: " + words[1] + " (skipped)");
                            return;
                        }
                        break;
                    }
                    Console.WriteLine("unknown action: " + action + " (skipped)");
                    return;
            }
            // SetNextState only queues a state, which the machine enters on its next Update or
            // FixedUpdate, so this frame lets a player action take hold before the next one is
            // read.
            EngineLoop.Run(EngineLoop.FrameSeconds);
        }

        /// <summary>
        /// Finds the player's machine by its customName. First throws when no machine has that
        /// name, and Player must be set.
        /// </summary>
        public static EntityStateMachine Machine(string customName)
        {
            return Player.GetComponents<EntityStateMachine>().First(m => m.customName == customName);
        }

        /// <summary>
        /// Skill actions go through ExecuteIfReady, which checks stock and the machine's interrupt
        /// priority and then uses up stock. The firing and scope actions set the next state
        /// directly and skip those checks.
        /// </summary>
        private static void Act(string action)
        {
            SkillLocator skills = Player.skillLocator;
            switch (action)
            {
                case "utility": Report(skills.utility.ExecuteIfReady()); break;
                case "pistol": Report(skills.primary.ExecuteIfReady()); break;
                case "scope": Report(skills.secondary.ExecuteIfReady()); break;
                case "cryo": Report(skills.special.ExecuteIfReady()); break;
                // While a scope is up the trigger fires its round on the Weapon machine.
                case "hh44": Machine("Weapon").SetNextState(new FireSnipeLight()); break;
                case "hh44 weak": Machine("Weapon").SetNextState(new FireSnipeLight { hitWeakPoint = true }); break;
                case "snipe": Machine("Weapon").SetNextState(new FireSnipeHeavy()); break;
                // Goes straight to the heavy wind-up, as the loaded secondary skill raises only
                // the light scope.
                case "scope heavy": Machine("Scope").SetNextState(new WindUpScopeHeavy()); break;
                // Queues the Scope machine's main state; switching to it runs OnExit on any scope
                // or wind-up that is up.
                case "unscope": Machine("Scope").SetNextStateToMain(); break;
            }
        }

        private static void Report(bool executed)
        {
            if (!executed) Console.WriteLine("skill not ready (skipped)");
        }

        /// <summary>
        /// Loads the stage scene, then adds a Stage (its Awake sets Stage.instance), a fresh player
        /// and a fresh enemy, and runs one frame. Player and Enemy then refer to the new bodies.
        /// </summary>
        private static void NewStage()
        {
            SceneManager.LoadScene("stage");
            new GameObject("Stage").AddComponent<Stage>();
            Player = Object.Instantiate(GameContent.RailgunnerBody).GetComponent<CharacterBody>();
            Enemy = Object.Instantiate(GameContent.MonsterBody).GetComponent<CharacterBody>();
            EngineLoop.Run(EngineLoop.FrameSeconds);
        }

        /// <summary>
        /// Prints one fact a line, in this order: time settings, then the player's stats, machine
        /// states and utility cooldown, then the enemy, the grayscale volume, the camera and the
        /// texts. The player and enemy parts are left out while those are null.
        /// </summary>
        private static void Show()
        {
            Line("timeScale", Time.timeScale);
            Line("fixedDeltaTime", Time.fixedDeltaTime);
            if (Player != null)
            {
                Line("caster moveSpeed", Player.moveSpeed);
                Line("caster attackSpeed", Player.attackSpeed);
                Line("caster acceleration", Player.acceleration);
                Line("caster jumpPower", Player.jumpPower);
                Line("caster gravityScale", Player.characterMotor.gravityScale);
                Line("caster turnSpeed", Player.characterDirection.turnSpeed);
                GenericSkill utility = Player.skillLocator.utility;
                Line("Weapon state", Machine("Weapon").state.GetType().Name);
                // The utility's machine is the one its SkillDef names, which is Weapon for the
                // content loaded here, so this line can repeat the Weapon line.
                Line("utility machine (" + utility.stateMachine.customName + ") state", utility.stateMachine.state.GetType().Name);
                Line("Scope state", Machine("Scope").state.GetType().Name);
                // With the loaded 12 s utility and one cooldown item, the interval is 12 × 0.75 =
                // 9 s. Remaining reads 0 whenever stock is full.
                Line("utility cooldown", Number(utility.finalRechargeInterval) + " s, remaining " + Number(utility.cooldownRemaining)
                    + " s, stock " + utility.stock + "/" + utility.maxStock);
            }
            if (Enemy != null)
            {
                Line("enemy health", Enemy.healthComponent.health);
                Line("enemy Frost stacks", Enemy.GetBuffCount(DLC2Content.Buffs.Frost));
                Line("enemy behaviours enabled", string.Join(", ", Enemy.GetComponents<MonoBehaviour>()
                    .Select(b => b.GetType().Name + "=" + (b.enabled ? "on" : "off"))));
                Line("enemy animator speed", Enemy.GetComponent<Animator>().speed);
            }
            // The true argument includes inactive objects, so a disabled volume is still found;
            // only the first one found is shown.
            PostProcessVolume volume = Object.FindObjectsOfType<PostProcessVolume>(true).FirstOrDefault();
            // activeSelf reports only the volume's own object, not its parents.
            Line("grayscale volume weight", volume == null ? "none" : Number(volume.weight) + (volume.gameObject.activeSelf ? "" : " (inactive)"));
            Line("camera fieldOfView", Camera.main.fieldOfView);
            foreach (string token in Tokens)
            {
                // Language gives the mod's overlay text first, then the game's text, and otherwise
                // the token unchanged.
                Line(token + " zh-CN", Language.GetString(token, "zh-CN"));
                Line(token + " en", Language.GetString(token, "en"));
            }
        }

        private static void Line(string fact, object value)
        {
            // Floats go through Number; anything else is printed with its own ToString.
            Console.WriteLine(fact + ": " + (value is float f ? Number(f) : value));
        }

        private static string Number(float value)
        {
            // Gives up to four decimals, drops trailing zeros and always uses a dot: 12f gives 12,
            // 0.125f gives 0.125, 1/3f gives 0.3333.
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
