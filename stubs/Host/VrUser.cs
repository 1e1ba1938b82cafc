// The start's VR user (--vr): the loader loads VRMod (the device host) and the VRAPI plug-in (this class stands in for
// it) before the mod, with VR and motion controls on. Like VRMod, it puts the hand prefabs registered with MotionControls
// for the local player's body on that body when it spawns, and prints what each hand shows whenever that changes.
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using VRAPI;

namespace Host
{
    [BepInPlugin("com.DrBibop.VRAPI", "VRAPI", "1.0.0")]
    public sealed class VrUser : BaseUnityPlugin
    {
        public static void Install(TextWriter log)
        {
            Assembly.Load(new AssemblyName("VRMod"));
            Chainloader.Load(typeof(VrUser).Assembly);
            VR.enabled = MotionControls.enabled = true;
            CharacterBody.onBodyStartGlobal += body =>
            {
                if (!body.isPlayerControlled) return;
                var hands = MotionControls.handPrefabs.Where(p => p && p.GetComponent<VRMod.Hand>()?.bodyName == BodyCatalog.GetBodyName(body.bodyIndex))
                    .Select(p => Object.Instantiate(p, body.transform)).ToList();
                log.WriteLine($"--- VR: {hands.Count} hand(s) on {BodyCatalog.GetBodyName(body.bodyIndex)} ({MotionControls.handPrefabs.Count} registered) ---");
                string shown = null;
                foreach (var hand in hands) hand.SetActive(true);
                System.Action watch = null;
                watch = () =>
                {
                    if (!body)
                    {
                        EngineLoop.onLateUpdate -= watch;                   // the body is gone: its watcher too
                        return;
                    }
                    var now = string.Join(", ", hands.Where(h => h).Select(h => h.name.Replace("(Clone)", "") + ": " +
                        string.Join("+", h.GetComponent<VRMod.Hand>().rendererInfos.Where(i => i.renderer && i.renderer.gameObject.activeInHierarchy).Select(i => i.renderer.name))));
                    if (now != shown) log.WriteLine($"--- VR hands show {shown = now} ---");
                };
                EngineLoop.onLateUpdate += watch;
            };
        }
    }
}
