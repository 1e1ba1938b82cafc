/*
 * Each LateUpdate at order 9995, redirects the ChildLocator entries HandL, HandR and Muzzle to
 * sockets just in front of the hand points reported by the Nightfall rig. When the rig reports no
 * hand, each entry points back to its original transform.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    [DefaultExecutionOrder(9995)]
    public sealed class InvokerNightfallAnchors : MonoBehaviour
    {
        public InvokerNightfallRig rig;
        public ChildLocator locator;
        [SerializeField] private Transform[] originals;
        [SerializeField] private Transform[] sockets;
        [SerializeField] private int[] indices;

        private void LateUpdate()
        {
            Apply();
        }

        public void Apply()
        {
            if (!rig || !locator) return;
            // The name lookup runs once; a name with no matching pair keeps index -1 and that slot
            // is skipped from then on.
            if (indices == null)
            {
                indices = new[] { -1, -1, -1 };
                originals = new Transform[3];
                sockets = new Transform[3];
                string[] names = { "HandL", "HandR", "Muzzle" };
                for (int i = 0; i < names.Length; i++)
                    for (int pair = 0; pair < locator.transformPairs.Length; pair++)
                        if (locator.transformPairs[pair].name == names[i])
                        {
                            indices[i] = pair;
                            originals[i] = locator.transformPairs[pair].transform;
                            break;
                        }
            }
            for (int i = 0; i < 3; i++)
            {
                if (indices[i] < 0 || !originals[i]) continue;
                // Only slot 1, HandR, follows hand.r; HandL and Muzzle both follow hand.l.
                if (rig.TryGetHand(i == 1 ? "hand.r" : "hand.l", out var point, out var forward))
                {
                    if (!sockets[i])
                    {
                        // A socket is created once per slot and parented to this object, then
                        // reused every frame.
                        sockets[i] = new GameObject("NightfallCastSocket" + i).transform;
                        sockets[i].SetParent(transform, false);
                    }
                    // The socket sits 0.06 units along the reported forward direction, while its
                    // rotation copies the original transform's.
                    sockets[i].position = point + forward * 0.06f;
                    sockets[i].rotation = originals[i].rotation;
                    locator.transformPairs[indices[i]].transform = sockets[i];
                }
                else
                {
                    locator.transformPairs[indices[i]].transform = originals[i];
                }
            }
        }
    }
}
