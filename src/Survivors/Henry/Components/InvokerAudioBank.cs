/*
 * Loads the "char_Mage" Wwise bank through AkBankManager once the game has finished loading, and
 * unloads it on Dispose. Batch mode skips everything. When loading is still pending, Load hooks
 * RoR2Application.onLoad and unhooks itself on its first run. A failed load is logged as a warning
 * and leaves loaded false, so Dispose then leaves the bank alone.
 */
using System;
using UnityEngine;
using R2API;

namespace EvriNia.Survivors.Henry.Components
{
    internal sealed class InvokerAudioBank : IDisposable
    {
        private const string Bank = "char_Mage";
        private bool initialized;
        private bool loaded;

        public void Initialize()
        {
            if (initialized || Application.isBatchMode) return;
            initialized = true;
            if (RoR2.RoR2Application.loadFinished) Load();
            else RoR2.RoR2Application.onLoad += Load;
        }

        private void Load()
        {
            RoR2.RoR2Application.onLoad -= Load;
            // Loading is also skipped when the sound engine is not initialized, and in that case
            // no later retry happens.
            if (loaded || !AkSoundEngine.IsInitialized()) return;
            try
            {
                AkBankManager.LoadBank(Bank, false, false);
                loaded = true;
                Log.Info("Invoker gameplay audio bank retained: " + Bank);
            }
            catch (Exception e) { Log.Warning("Could not retain Invoker gameplay audio bank: " + e.Message); }
        }

        public void Dispose()
        {
            RoR2.RoR2Application.onLoad -= Load;
            if (loaded && AkSoundEngine.IsInitialized()) AkBankManager.UnloadBank(Bank);
            loaded = false;
        }
    }
}
