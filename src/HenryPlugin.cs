/*
 * Entry point loaded by BepInEx. On Awake it stores a static instance, then runs each module's
 * setup once in a fixed order: logging, config tuning, movement and controller hooks, audio,
 * language, the survivor and content packs, then the remaining modules.
 */
using BepInEx;
using EvriNia.Modules;
using EvriNia.Survivors.Henry;
using R2API.Utils;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace EvriNia
{
    /// <summary>
    /// Every player in a session must have this mod at the same version.
    /// </summary>
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class HenryPlugin : BaseUnityPlugin
    {
        public const string MODUID = "local.henry.YoungSasuke";
        public const string MODNAME = "Young Sasuke";
        public const string MODVERSION = "0.9.6";
        public const string DEVELOPER_PREFIX = "ZEPH";
        /// <summary>
        /// Set in Awake and null before the plugin has loaded.
        /// </summary>
        public static HenryPlugin instance;

        private void Awake()
        {
            instance = this;
            Log.Init(Logger);
            SasukeTuning.Init(Config);
            SasukeUpdateTuning.Init(Config);
            WallRun.Install();
            CML2Tuning.Init(Config);
            CML2Controller.Install();
            SasukeAudio.Preload();
            gameObject.AddComponent<SasukeSelectionVoice>();
            SasukeCurseTimer.Init();
            Modules.Language.Init();
            // The survivor is built before ContentPacks is initialised, and the remaining modules
            // run after both.
            new HenrySurvivor().Initialize();
            SasukeSurvivor.Init();
            Survivors.Zentatec.ZentatecSurvivor.Init();
            new ContentPacks().Initialize();
            SasukeSmoke.Init();
            SasukePolishTest.Init();
            SasukeAudioTest.Init();
            SasukeHeadTest.Init();
        }
    }
}
