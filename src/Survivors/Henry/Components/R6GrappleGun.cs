/*
 * Swaps a character's held gear for a grapple model while it is out. SetOut(true) records which
 * held gear objects are active, hides them and shows the grapple child. SetOut(false) hides the
 * grapple and reactivates only the gear that was recorded as active. While the grapple is out,
 * LateUpdate hides the gear again every frame, and execution order 1000 runs it after lower-order
 * components, so gear they re-enable is hidden again. All lookups go through the model's
 * ChildLocator, which is resolved lazily.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 갈고리 총 표시(R6).
    //   · SetOut(true) 동안 GearGrapple을 켜고 쥔 무기(GearRifle 등)는 숨김.
    //   · VR 로컬 플레이어는 건드리지 않음.
    [DefaultExecutionOrder(1000)]
    public class R6GrappleGun : MonoBehaviour
    {
        public const string GunChild = "GearGrapple";

        static readonly string[] HeldChildren =
        {
            "GearRifle", "GearPistol", "GearSlingshot", "GearShotgun", "GearBomb", "GearSword", "GearPipe"
        };

        CharacterBody body;
        ChildLocator childLocator;
        GameObject gun;
        bool isOut;
        /// <summary>
        /// Holds one flag per HeldChildren entry, in the same order, recording whether that child
        /// was active when SetOut(true) ran. It is null until the first SetOut(true).
        /// </summary>
        bool[] wasActive;

        public static R6GrappleGun Get(GameObject go) => go ? go.GetComponent<R6GrappleGun>() : null;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Resolve()
        {
            // The lookup is cached once a ChildLocator is found. Until then every call retries, so
            // SetOut before the model exists simply returns at the check below.
            if (childLocator)
                return;
            var model = GetComponent<ModelLocator>();
            childLocator = model && model.modelTransform ? model.modelTransform.GetComponent<ChildLocator>() : null;
            gun = childLocator ? childLocator.FindChildGameObject(GunChild) : null;
        }

        private bool VrLocal => R6VRHand.Active && body && body.hasEffectiveAuthority && body.isPlayerControlled;

        /// <summary>true면 GearGrapple을 켜고 쥔 무기를 숨김. false면 총을 끄고 숨겼던 무기를 되살림.</summary>
        public void SetOut(bool value)
        {
            Resolve();
            // A repeated call with the current state returns here, so the snapshot is never
            // overwritten with the already-hidden state.
            if (!childLocator || isOut == value)
                return;
            isOut = value;
            if (value)
            {
                wasActive = new bool[HeldChildren.Length];
                for (int i = 0; i < HeldChildren.Length; i++)
                {
                    var c = childLocator.FindChildGameObject(HeldChildren[i]);
                    wasActive[i] = c && c.activeSelf;
                }
                Apply();
            }
            else
            {
                if (gun)
                    gun.SetActive(false);
                // VR 로컬이면 쥔 무기는 건드리지 않음.
                if (wasActive != null && !VrLocal)
                {
                    for (int i = 0; i < HeldChildren.Length; i++)
                    {
                        var c = childLocator.FindChildGameObject(HeldChildren[i]);
                        if (c && wasActive[i])
                            c.SetActive(true);
                    }
                }
            }
        }

        private void Apply()
        {
            if (VrLocal)
                return;
            foreach (var name in HeldChildren)
            {
                var c = childLocator.FindChildGameObject(name);
                if (c && c.activeSelf)
                    c.SetActive(false);
            }
            if (gun && !gun.activeSelf)
                gun.SetActive(true);
        }

        void LateUpdate()
        {
            // 다른 코드가 무기를 다시 켜도 매 프레임 다시 적용.
            if (isOut && childLocator)
                Apply();
        }
    }
}
