/*
 * Builds the Classic Sword's ItemDef field by field, adds it to the mod's content and subscribes
 * OnInventoryChanged; Init must run only once, since each call creates a new ItemDef and adds the
 * handler again.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    public static partial class R6ClassicSwordItem
    {
        /// <summary>
        /// NAME, PICKUP, DESC and LORE are appended to this prefix to form the item's four language
        /// tokens.
        /// </summary>
        public const string TOKEN_PREFIX = "DALVANIX_ITEM_CLASSICSWORD_";

        // The legendary Classic Sword: registered with the mod's content, its pickup model copied from the
        // character model's GearSword, and OnInventoryChanged run on every body's inventory change.
        public static void Init(AssetBundle assetBundle, GameObject modelPrefab)
        {
            itemDef = ScriptableObject.CreateInstance<ItemDef>();
            itemDef.name = "R6ClassicSword";
            itemDef.nameToken = TOKEN_PREFIX + "NAME";
            itemDef.pickupToken = TOKEN_PREFIX + "PICKUP";
            itemDef.descriptionToken = TOKEN_PREFIX + "DESC";
            itemDef.loreToken = TOKEN_PREFIX + "LORE";
#pragma warning disable 612, 618
            // deprecatedTier is marked obsolete, which is why warnings 612 and 618 are silenced
            // around it; Tier3 is the legendary tier.
            itemDef.deprecatedTier = ItemTier.Tier3;
#pragma warning restore 612, 618
            itemDef.tags = new ItemTag[] { ItemTag.Utility, ItemTag.CannotCopy };
            itemDef.canRemove = true;
            itemDef.hidden = false;
            itemDef.pickupIconSprite = assetBundle ? assetBundle.LoadAsset<Sprite>("texR6ClassicSwordIcon") : null;
            itemDef.pickupModelPrefab = MakePickupModel(assetBundle, modelPrefab);

            Modules.Content.AddItemDef(itemDef);

            CharacterBody.onBodyInventoryChangedGlobal += OnInventoryChanged;
        }
    }
}
