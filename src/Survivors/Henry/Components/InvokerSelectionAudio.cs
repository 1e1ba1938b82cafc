/*
 * Plays one charge sound once per enable while a sibling InvokerSelectionPresentation's
 * CurrentTime lies between 0.45 and 1.30. It stops the sound with a 150 ms fade once the time goes
 * below 0 or reaches 1.45, and also on disable. The sound bank is loaded just before the first
 * play and unloaded on destroy. The sound comes from a child emitter placed at the first audio
 * listener, with its output volume set to 0.22 for every listener.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    public sealed class InvokerSelectionAudio : MonoBehaviour
    {
        InvokerSelectionPresentation presentation;
        GameObject emitter;
        uint playing;
        bool played;
        bool bankLoaded;

        void Awake() => presentation = GetComponent<InvokerSelectionPresentation>();
        void OnEnable() => played = false;

        void LateUpdate()
        {
            if (!presentation) return;
            var current = presentation.CurrentTime;
            if (current >= 0.45f && current < 1.30f && !played)
            {
                var listeners = AkAudioListener.DefaultListeners.ListenerList;
                // Without listeners it returns before setting played, so it tries again on the
                // next frame while still inside the window.
                if (listeners.Count == 0) return;
                if (!bankLoaded)
                {
                    AkBankManager.LoadBank("char_Mage", false, false);
                    bankLoaded = true;
                }
                if (!emitter)
                {
                    emitter = new GameObject("InvokerSelectionCue");
                    emitter.transform.SetParent(transform, false);
                    emitter.transform.position = listeners[0].transform.position;
                    emitter.AddComponent<AkGameObj>();
                }
                foreach (var listener in listeners)
                    if (listener) AkSoundEngine.SetGameObjectOutputBusVolume(emitter, listener.gameObject, 0.22f);
                playing = Util.PlaySound("Play_mage_m2_charge", emitter);
                played = true;
            }
            if (playing != 0u && (current < 0f || current >= 1.45f)) Stop();
        }

        void Stop()
        {
            if (playing != 0u) AkSoundEngine.StopPlayingID(playing, 150);
            playing = 0u;
        }

        void OnDisable() => Stop();
        void OnDestroy()
        {
            Stop();
            if (bankLoaded) AkBankManager.UnloadBank("char_Mage");
            bankLoaded = false;
        }
    }
}
