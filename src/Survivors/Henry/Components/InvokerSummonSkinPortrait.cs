/*
 * Sets the parent body's portrait icon from its skin index on every frame, falling back to the
 * icon the body had when it was first found.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // Keeps the body's portraitIcon in step with the selected skin every frame.
    public sealed class InvokerSummonSkinPortrait : MonoBehaviour
    {
        public Texture nightPortrait, soulboundPortrait, oraclePortrait;
        private CharacterModel model;
        private CharacterBody body;
        private Texture defaultPortrait;

        private void Start()
        {
            model = GetComponentInParent<CharacterModel>();
            // Prefers the model's own body link, then any CharacterBody above this object.
            body = model && model.body ? model.body : GetComponentInParent<CharacterBody>();
            if (body)
            {
                defaultPortrait = body.portraitIcon;
                Apply();
            }
        }

        private void Update() => Apply();

        private void Apply()
        {
            // Picks up a body that was not linked yet at Start and records its icon at that moment
            // as the default.
            if (!body && model && model.body)
            {
                body = model.body;
                defaultPortrait = body.portraitIcon;
            }
            if (!body) return;
            // Skins 3, 2 and 1 map to the oracle, soulbound and night textures; an unassigned
            // texture or any other index falls back to the default.
            body.portraitIcon = body.skinIndex == 3 && oraclePortrait ? oraclePortrait
                : body.skinIndex == 2 && soulboundPortrait ? soulboundPortrait
                : body.skinIndex == 1 && nightPortrait ? nightPortrait
                : defaultPortrait;
        }
    }
}
