/*
 * Gives each summoned ally body one of the avatar meshes loaded from an asset bundle, and keeps
 * that look applied. Init runs first and fills three parallel static lists (mesh, material, name)
 * from every mesh named meshAllyR_<name> whose matAlly_<name> material loads, and registers a name
 * token for each. Each instance then resolves its list index lazily in LateUpdate, because the
 * body's master may not be assigned yet. Once the index is resolved, the instance shrinks the
 * model and renames the body. From then on it re-forces mesh, material and a halved sound volume.
 * IsAllyBody and TryGet are the static lookups offered to other code.
 */
using EvriNia.Modules;
using EvriNia.Survivors.Henry;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 분신 외형: 번들에 든 dalvanix 프리셋/친구 모델 중 분신별로 하나를 영구 배정.
    // 번들의 mesh+재질을 소환 시 각 분신 Body의 렌더러에 적용.
    // 분신 Body 프리팹은 공유이므로 프리팹이 아닌 인스턴스 단위로 바꿈.
    public class R6AllyAppearance : MonoBehaviour
    {
        /// <summary>
        /// Parallel lists: the same index in meshes, materials and names describes one avatar, so
        /// Init only ever adds to all three together.
        /// </summary>
        private static readonly List<Mesh> meshes = new List<Mesh>();
        private static readonly List<Material> materials = new List<Material>();
        private static readonly List<string> names = new List<string>();
        /// <summary>
        /// Optional display-name overrides keyed by avatar name; any name not listed here is shown
        /// as the name itself.
        /// </summary>
        private static readonly Dictionary<string, string> displayNames = new Dictionary<string, string> { { "dalvanix_1", "dalvanix[1]" } };

        // 아바타 이름표 토큰(언어 파일) — "DALVANIX_ALLY_<이름>_NAME"
        private static string NameToken(string n) => "DALVANIX_ALLY_" + n.ToUpperInvariant() + "_NAME";

        /// <summary>
        /// Number of loaded avatars; it stays zero until Init loads a bundle, and then every
        /// ResolveIndex returns -2.
        /// </summary>
        public static int Count => meshes.Count;

        public static bool TryGet(string n, out Mesh mesh, out Material mat)
        {
            // Linear search by exact name; on a miss both outputs are null and the result is
            // false.
            int i = names.IndexOf(n);
            mesh = i >= 0 ? meshes[i] : null;
            mat = i >= 0 ? materials[i] : null;
            return i >= 0;
        }

        // 분신 Body인지(외형이 적용된 분신이거나 소환 마스터 이름으로 판정).
        public static bool IsAllyBody(CharacterBody b)
        {
            if (!b) return false;
            R6AllyAppearance comp = b.GetComponent<R6AllyAppearance>();
            // A resolved index means the body already passed ResolveIndex's summon-prefix check;
            // -2 means it was ruled out or timed out, so the name test is skipped. Bodies without
            // the component, or still at -1, fall through to the master-name test.
            if (comp && comp.index >= 0) return true;
            if (comp && comp.index == -2) return false;
            CharacterMaster m = b.master;
            // Without a master, or before the survivor instance exists, there is no summon prefix
            // to compare, so the body counts as not an ally.
            if (!m || EvriNia.Modules.Characters.CharacterBase<EvriNia.Survivors.Henry.HenrySurvivor>.instance == null) return false;
            return m.name.StartsWith(EvriNia.Survivors.Henry.HenryAI.SummonMasterName(EvriNia.Modules.Characters.CharacterBase<EvriNia.Survivors.Henry.HenrySurvivor>.instance.masterName));
        }

        /// <summary>
        /// Same test as IsAllyBody.
        /// </summary>
        public static bool QuietAlly(CharacterBody b)
        {
            return IsAllyBody(b);
        }

        public static void Init(AssetBundle bundle)
        {
            // Clearing first lets Init run again without duplicating entries; a null bundle leaves
            // all three lists empty.
            meshes.Clear();
            materials.Clear();
            names.Clear();
            if (!bundle) return;
            const string meshPrefix = "meshAllyR_";
            foreach (Mesh mesh in bundle.LoadAllAssets<Mesh>())
            {
                if (!mesh || !mesh.name.StartsWith(meshPrefix)) continue;
                string n = mesh.name.Substring(meshPrefix.Length);
                Material mat = null;
                // A missing or failing material is logged and its mesh is skipped, so a mesh is
                // kept only when its material loads.
                try { mat = Modules.Materials.LoadMaterial(bundle, "matAlly_" + n); } catch (System.Exception e) { Log.Warning("[R6] 분신 아바타 재질 로드 실패 " + n + ": " + e.Message); }
                if (!mat) continue;
                meshes.Add(mesh);
                materials.Add(mat);
                names.Add(n);
                string displayName = displayNames.TryGetValue(n, out string custom) ? custom : n;
                // Registers the token that LateUpdate later writes into body.baseNameToken; for
                // example, mesh meshAllyR_dalvanix_1 gets name dalvanix_1 and display text
                // dalvanix[1].
                EvriNia.Modules.Language.Add(NameToken(n), displayName);
            }
            Log.Info("[R6] 분신 아바타 " + meshes.Count + "개: " + string.Join(", ", names));
        }

        private CharacterBody body;
        private int index = -1; // -1 = 미해결, -2 = 해당 없음
        /// <summary>
        /// Seconds spent at -1 waiting for a master before giving up with -2.
        /// </summary>
        private float giveUpTimer = 5f;
        private SkinnedMeshRenderer smr;
        private RoR2.CharacterModel characterModel;
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Starts at 0 so the first ApplyVolume call acts at once.
        /// </summary>
        private float volumeTimer;

        private void LateUpdate()
        {
            if (index == -2) return;
            if (index == -1)
            {
                index = ResolveIndex();
                if (index == -1)
                {
                    // 아직 주인 미배정 — 잠시 재시도하다 포기.
                    giveUpTimer -= Time.deltaTime;
                    if (giveUpTimer <= 0f) index = -2;
                    return;
                }
                // ResolveIndex can also return -2 directly: no avatars, no body, or a master that
                // is not a summon.
                if (index == -2) return;
                // This one-time setup runs only on the frame the index is first resolved, so the
                // scale is halved once rather than every frame.
                FindRenderer();
                ApplyScale();
                if (body) body.baseNameToken = NameToken(names[index]);
                Log.Info("[R6] 분신 아바타: " + names[index]);
            }
            // Runs every frame after resolution, so anything that resets the renderer's mesh or
            // material is overridden again.
            Apply();
            ApplyVolume();
        }

        // 분신 사운드는 50%로 — AkAudioListener마다 출력 버스 볼륨 0.5.
        private void ApplyVolume()
        {
            volumeTimer -= Time.deltaTime;
            if (volumeTimer > 0f) return;
            volumeTimer = 1f; // 새 리스너(로컬 유저 추가 등) 재반영 주기
            try
            {
                AkAudioListener[] listeners = GameObject.FindObjectsOfType<AkAudioListener>();
                for (int i = 0; i < listeners.Length; i++)
                {
                    if (listeners[i]) AkSoundEngine.SetGameObjectOutputBusVolume(gameObject, listeners[i].gameObject, 0.5f);
                }
            }
            catch (System.Exception e)
            {
                Log.Warning("[R6] 분신 소리 크기 설정 실패: " + e.Message);
                // After a failure the timer is pushed to 9999 seconds, so the Wwise call is in
                // effect not retried for this ally.
                volumeTimer = 9999f;
            }
        }

        private int ResolveIndex()
        {
            // -2 marks the body as permanently not applicable; only a missing master returns -1,
            // which LateUpdate retries.
            if (Count == 0) return -2;
            if (!body) return -2;
            CharacterMaster m = body.master;
            if (!m) return -1; // 아직 미배정
            string summonPrefix = EvriNia.Survivors.Henry.HenryAI.SummonMasterName(EvriNia.Modules.Characters.CharacterBase<EvriNia.Survivors.Henry.HenrySurvivor>.instance.masterName);
            // Bodies that carry this component but were not spawned from the summon master are
            // ruled out here.
            if (!m.name.StartsWith(summonPrefix)) return -2;
            // 구조 분신 데스톤: 항상 zentatec109 고정(랜덤 풀 제외).
            if (m.name.Contains("Zentatec"))
            {
                // If no zentatec109 avatar was loaded, a rescue ally falls through to the hash
                // pick like any other ally.
                int zentatecIndex = names.IndexOf("zentatec109");
                if (zentatecIndex >= 0)
                {
                    NoteRescuedIfMine(m);
                    return zentatecIndex;
                }
            }
            // 분신 netId 해시로 외형 선택.
            uint h = m.netId.Value * 2654435761u;
            // A multiplicative hash is mixed with its own upper half and reduced modulo Count, so
            // a given netId always picks the same avatar. Example: netId 1 gives h = 0x9E3779B1,
            // and h ^ (h >> 16) = 0x9E37E786; with 4 avatars that is index 2.
            return (int)((h ^ (h >> 16)) % (uint)Count);
        }

        // 데스톤이 내 분신이면 구출 기록.
        private static void NoteRescuedIfMine(CharacterMaster master)
        {
            try
            {
                // Rescue credit is recorded only when the rescue ally's owner is the first local
                // user's master; any exception is logged and ignored.
                LocalUser localUser = LocalUserManager.GetFirstLocalUser();
                CharacterMaster localMaster = localUser != null ? localUser.cachedMaster : null;
                CharacterMaster zentatecOwner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
                if (localMaster && zentatecOwner == localMaster) R6Progress.NoteZentatecRescued();
            }
            catch (System.Exception e) { Log.Warning("[R6] zentatec109 업적 확인 실패: " + e.Message); }
        }

        private void ApplyScale()
        {
            const float sizeMult = 0.5f;
            if (Mathf.Approximately(sizeMult, 1f)) return;
            ModelLocator locator = GetComponent<ModelLocator>();
            Transform model = locator ? locator.modelTransform : null;
            // The scale is multiplied rather than set, so this must run once per body; LateUpdate
            // calls it only at resolution.
            if (model) model.localScale *= sizeMult;
        }

        private void FindRenderer()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            Transform model = locator ? locator.modelTransform : null;
            if (!model) return;
            characterModel = model.GetComponent<RoR2.CharacterModel>();
            ChildLocator cl = model.GetComponent<ChildLocator>();
            Transform t = cl ? cl.FindChild("Model") : null;
            // Prefers the renderer on the ChildLocator child named Model, and falls back to the
            // first SkinnedMeshRenderer under the model when the locator or that child is absent.
            // If the child exists but has no renderer, smr stays null and Apply retries.
            smr = t ? t.GetComponent<SkinnedMeshRenderer>() : model.GetComponentInChildren<SkinnedMeshRenderer>();
        }

        // 메시와 재질(baseRendererInfos.defaultMaterial, 없으면 렌더러 재질)을 매 프레임 강제.
        private void Apply()
        {
            // The renderer may not exist yet at resolution time, so it is looked up again each
            // frame until it is found.
            if (!smr)
            {
                FindRenderer();
                if (!smr) return;
            }
            Mesh mesh = meshes[index];
            Material mat = materials[index];
            if (smr.sharedMesh != mesh) smr.sharedMesh = mesh;
            if (characterModel && characterModel.baseRendererInfos != null)
            {
                RoR2.CharacterModel.RendererInfo[] infos = characterModel.baseRendererInfos;
                for (int i = 0; i < infos.Length; i++)
                {
                    // RendererInfo is a struct, but assigning through the array index writes into
                    // characterModel.baseRendererInfos itself rather than into a copy.
                    if (infos[i].renderer == smr && infos[i].defaultMaterial != mat) infos[i].defaultMaterial = mat;
                }
            }
            else if (smr.sharedMaterial != mat) smr.sharedMaterial = mat;
        }
    }
}
