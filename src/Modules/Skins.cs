// The mod's skin helper: a SkinDef holding a copy of the model's renderer infos.
using RoR2;
using UnityEngine;

namespace EvriNia.Modules
{
    public static class Skins
    {
        /// <summary>
        /// Builds a SkinDef whose name and name token are both skinName, with no base skins,
        /// activations or mesh replacements. The renderer infos go into a new array, so the skin
        /// does not share the caller's array.
        /// </summary>
        public static SkinDef CreateSkinDef(string skinName, Sprite skinIcon, CharacterModel.RendererInfo[] defaultRendererInfos, GameObject root, UnlockableDef unlockableDef = null)
        {
            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = skinName;
            skinDef.nameToken = skinName;
            skinDef.icon = skinIcon;
            skinDef.rootObject = root;
            // Empty arrays rather than null are assigned, so code reading these lists sees zero
            // entries.
            skinDef.baseSkins = new SkinDef[0];
            skinDef.gameObjectActivations = new SkinDef.GameObjectActivation[0];
            skinDef.meshReplacements = new SkinDef.MeshReplacement[0];
            skinDef.unlockableDef = unlockableDef;

            CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[defaultRendererInfos.Length];
            defaultRendererInfos.CopyTo(rendererInfos, 0);
            skinDef.rendererInfos = rendererInfos;

            return skinDef;
        }
    }
}
