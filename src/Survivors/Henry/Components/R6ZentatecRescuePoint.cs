using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.Components
{
    // 잠긴 동료 'zentatec109' 의 눕혀진 NPC.
    // 판의 스테이지 어딘가에 눕혀져 있고, dalvanix 가 상호작용하면 일어나 동료가 된다.
    public class R6ZentatecRescuePoint : MonoBehaviour
    {
        private PurchaseInteraction pi;
        private bool done;

        private void Start()
        {
            BuildVisual();
            pi = GetComponent<PurchaseInteraction>();
            // Only the server listens for purchases. Clients just build the visual.
            if (NetworkServer.active && pi)
                pi.onPurchase.AddListener(OnPurchase);
        }

        private void BuildVisual()
        {
            if (!R6AllyAppearance.TryGet(R6RescueNpc.AvatarName, out Mesh mesh, out Material mat)) return;
            Matrix4x4 m = R6RescueNpc.BodyMeshMatrix();
            // 두 단계 회전 = 드러눕기: ① 메시를 위아래로 뒤집기(-90X 등가) ② 머리 방향 돌림(+180Y)
            GameObject pivot = new GameObject("Pivot");
            pivot.transform.SetParent(transform, false);
            // -90 on X is applied first and then 180 on Y, because quaternion products apply right
            // to left.
            pivot.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(-90f, 0f, 0f);
            GameObject meshGo = new GameObject("Mesh");
            meshGo.transform.SetParent(pivot.transform, false);
            // 행렬의 위치/회전/크기를 자식 국소값으로 옮긴다
            meshGo.transform.localPosition = m.GetColumn(3);
            meshGo.transform.localRotation = m.rotation;
            meshGo.transform.localScale = m.lossyScale;
            meshGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = meshGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // 메시의 밑면이 땅에 닿고 가운데가 포인트 위에 오도록 Pivot 을 옮긴다
            Bounds b = mr.bounds;
            // Raises the mesh so its lowest point sits 0.02 above the point's origin, which keeps
            // it from clipping into the ground.
            Vector3 offset = new Vector3(0f, transform.position.y - b.min.y + 0.02f, 0f);
            // The horizontal offset of the bounds' center is removed, so the mesh is centered over
            // the point.
            Vector3 cur = b.center - transform.position;
            cur.y = 0f;
            pivot.transform.position += offset - cur;
            // 상호작용/시야용 콜라이더를 메시에 맞춘다
            BoxCollider col = GetComponent<BoxCollider>();
            if (col)
            {
                // Bounds are read again after the pivot moved, so the collider fits the final
                // placement.
                Bounds wb = mr.bounds;
                col.center = transform.InverseTransformPoint(wb.center);
                Vector3 e = transform.InverseTransformVector(wb.size);
                // Axes can flip sign under the inverse transform, so absolute values are used,
                // plus 0.4 padding on each axis.
                col.size = new Vector3(Mathf.Abs(e.x) + 0.4f, Mathf.Abs(e.y) + 0.4f, Mathf.Abs(e.z) + 0.4f);
            }
        }

        private void OnPurchase(Interactor activator)
        {
            // done blocks a second rescue from the same point even if the purchase fires again.
            if (done || !NetworkServer.active) return;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            // 잠금의 주인 = dalvanix. 다른 캐릭터에겐 조언 한 줄을 남기고 양보한다.
            bool isBlue = body && HenrySurvivor.instance != null
                          && body.bodyIndex == BodyCatalog.FindBodyIndex(HenrySurvivor.instance.bodyName);
            if (!isBlue)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = R6RescueNpc.OnlyBlueToken });
                // The point stays available, so a later interaction by the right survivor can
                // still rescue.
                return; // 포인트는 남겨둔다 — 블루가 오면 그때 눕혀진 채로 맞이한다
            }

            done = true;
            // Turned off before rescue and destroy, so no further purchase is accepted in between.
            if (pi) pi.SetAvailable(false); // 연출이 끝나기 전 중복 결제를 막는다
            // Spawns the ally 0.5 above the point so it does not start inside the ground.
            R6RescueNpc.Rescue(body.master, transform.position + Vector3.up * 0.5f);
            NetworkServer.Destroy(gameObject);
        }
    }
}
