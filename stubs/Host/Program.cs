// The start (stand-in for the host's part): boots the plug-in, plays the survivor named on the command line, prints an account.
// usage: Host [--root DIR] [--stage NAME] [--target MASTER|BODY|none] [--plugin DLL] [--vr] [SURVIVOR [SET-UP...] [INPUT...]]
//   set-up (before the spawn):  loadout:SLOT=VARIANT  skin:N  unlock:NAME|all  difficulty:NAME
//           (after it, as picked up): item:NAME[=COUNT]  equipment:NAME
//   input (in order): press:SLOT|KEY  hold:SLOT|KEY:SECONDS  down:SLOT|KEY  up:SLOT|KEY  move:X,Z  aim:X,Y,Z  jump  key:KEY
//                     wait:SECONDS  next-stage  win
//   slots: primary secondary utility special jump sprint interact equipment, or a listed row (R6Gear1); keys: Unity
//   KeyCode names (F, V, Alpha1...); difficulties: Easy Normal Hard Eclipse1..Eclipse8
//   --vr: plays as a VR user (VRMod and the VRAPI plug-in loaded, VR and motion controls on).
//   no survivor: lists the registered survivors and their skill variants, then runs the inputs (wait:SECONDS) and exits.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = null, stage = "golemplains", target = "LemurianMaster", plugin = null, survivor = null;
            var setUp = new List<string>();
            var inputs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--root": root = args[++i]; break;
                    case "--stage": stage = args[++i]; break;
                    case "--target": target = args[++i]; break;
                    case "--plugin": plugin = args[++i]; break;
                    case "--vr": VrUser.Install(Console.Out); break;
                    case "-h":
                    case "--help":
                        Console.WriteLine("usage: Host [--root DIR] [--stage NAME] [--target MASTER|BODY|none] [--plugin DLL] [--vr] [SURVIVOR [loadout:SLOT=N skin:N unlock:NAME|all difficulty:NAME item:NAME[=N] equipment:NAME] [press:SLOT hold:SLOT:SECONDS down:SLOT up:SLOT move:X,Z aim:X,Y,Z jump key:KEY wait:SECONDS next-stage win]...]");
                        return 0;
                    default:
                        if (survivor == null && !args[i].Contains(':') && !Game.IsInput(args[i])) survivor = args[i];
                        else if (Game.IsInput(args[i])) inputs.Add(args[i]);
                        else setUp.Add(args[i]);
                        break;
                }
            }

            var game = new Game();
            try
            {
                game.Boot(root, plugin);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("start failed: " + e.Message);
                return 2;
            }
            Console.WriteLine($"--- booted {game.Plugin.Info.Metadata.GUID} from {game.PluginDll} (game folder {game.Root}) ---");
            if (survivor == null)
            {
                Game.WriteSurvivors(Console.Out);
                // no survivor but inputs (e.g. `wait:120` for the mod's marker-file self-tests): the loop runs, up to Application.Quit
                foreach (var input in inputs.TakeWhile(_ => !Application.quitRequested)) game.Do(input);
                if (Application.quitRequested) Console.WriteLine("--- Application.Quit requested ---");
                if (inputs.Count > 0) game.WriteAccount(Console.Out);
                return 0;
            }
            try
            {
                var body = game.Spawn(survivor, setUp, stage, Console.Out);
                var skills = body && body.skillLocator ? string.Join(", ", body.skillLocator.allSkills.Select(s => s.skillDef ? s.skillDef.skillName : "-")) : "";
                Console.WriteLine($"--- spawned {body?.name} as the local player on {stage}; skills: {skills} ---");
                if (target != "none")
                {
                    var t = game.SpawnTarget(target);
                    Console.WriteLine($"--- target {t?.name} at {t?.transform.position} ---");
                }
                foreach (var input in inputs)
                {
                    if (Application.quitRequested) break;
                    Console.WriteLine("> " + input);
                    game.Do(input);
                }
                if (Application.quitRequested) Console.WriteLine("--- Application.Quit requested ---");
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            game.WriteAccount(Console.Out);
            return 0;
        }
    }
}
