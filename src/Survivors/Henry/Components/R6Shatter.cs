/*
 * Splits every enabled skinned mesh under a model into up to six physics pieces, and keeps a list
 * of recent pieces that reassembly can claim. For each renderer it bakes the posed mesh and gives
 * every vertex a group from its first bone weight's bone name. It then copies each group's
 * triangles into a new world-space mesh, centered on its own object, and launches that object
 * outward with a collider and a rigidbody. R6PieceFade removes each piece after Lifetime. The
 * object name carries the group number, which PieceGroup reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 죽을 때 모델을 머리/몸통/팔x2/다리x2 = 6 조각으로 쪼갬
    // 날아가는 조각은 충돌하며, 시간이 지나면 사라짐
    public static class R6Shatter
    {
        /// <summary>
        /// Seconds until a piece is destroyed; R6PieceFade shrinks it during the final second.
        /// </summary>
        public const float Lifetime = 7f;
        public const float BurstSpeed = 6f;
        public const float UpSpeed = 4f;
        public const float SpinSpeed = 8f;

        private class PieceInfo
        {
            public GameObject go;
            public int group;
            public float time;
        }

        /// <summary>
        /// Shared by all shatters; entries leave only inside TakeRecentPieces, when taken,
        /// destroyed or older than maxAge.
        /// </summary>
        private static readonly List<PieceInfo> recent = new();

        // 최근 흩어진 조각을 가져감. 몸에서 radius 안이고 방금(maxAge) 전 것만.
        public static List<GameObject> TakeRecentPieces(Vector3 pos, float radius, float maxAge)
        {
            var result = new List<GameObject>();
            float now = Time.time;
            // Walks backwards so RemoveAt does not skip an entry. Pieces outside the radius stay
            // listed for later calls.
            for (int i = recent.Count - 1; i >= 0; i--)
            {
                var info = recent[i];
                if (!info.go || now - info.time > maxAge) { recent.RemoveAt(i); continue; }   // 파괴됐거나 오래된 기록은 정리
                // Compares squared distances; a radius of 25 compares against 625.
                if ((info.go.transform.position - pos).sqrMagnitude > radius * radius) continue;
                result.Add(info.go);
                recent.RemoveAt(i);
            }
            return result;
        }

        // 조각 이름(R6Piece0~5)에서 그룹(머리/몸/팔/다리) 번호 꺼내기. 조각이 아니면 -1
        public static int PieceGroup(GameObject piece)
        {
            // 7 is the length of the prefix, so "R6Piece3" gives 3.
            if (piece && piece.name.StartsWith("R6Piece") && int.TryParse(piece.name.Substring(7), out int g)) return g;
            return -1;
        }

        // 본 이름 → 조각 그룹(0:머리 1:몸통 2:팔L 3:팔R 4:다리L 5:다리R)
        private static int Group(string bone)
        {
            switch (bone)
            {
                case "Head": return 0;
                case "ArmL": case "HandL": return 2;
                case "ArmR": case "HandR": return 3;
                case "LegL": case "FootL": return 4;
                case "LegR": case "FootR": return 5;
                // Unrecognised bone names all land in group 1, so an unfamiliar rig becomes a
                // single torso piece.
                default: return 1; // 나머지는 몸통
            }
        }

        public static void Shatter(Transform modelTransform, Vector3 inheritVelocity)
        {
            if (!modelTransform) return;
            var meshes = modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>();
            for (int m = 0; m < meshes.Length; m++)
            {
                var smr = meshes[m];
                if (!smr.enabled || !smr.gameObject.activeInHierarchy || !smr.sharedMesh) continue;
                // The catch is per renderer, so one failing mesh does not stop the others.
                try { ShatterRenderer(smr, inheritVelocity); }
                catch (Exception e) { Log.Error("[R6] shatter failed: " + e); }
            }
        }

        private static void ShatterRenderer(SkinnedMeshRenderer smr, Vector3 inheritVelocity)
        {
            var original = smr.sharedMesh;
            var baked = new Mesh();
            smr.BakeMesh(baked, true);                       // 포즈 반영된 정점 (로컬 스페이스)

            var verts = baked.vertices;
            var normals = baked.normals;
            var uvs = original.uv;
            var weights = original.boneWeights;              // 버텍스→본 매핑 (본 이름으로 부위 판정)
            var bones = smr.bones;
            // Position and rotation only; the baked vertices already include scale because
            // BakeMesh was asked to use it.
            var rot = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
            var materials = smr.sharedMaterials;

            // 버텍스 → 그룹(본 이름 기반)
            var vg = new int[verts.Length];
            for (int v = 0; v < verts.Length; v++)
            {
                // Only the first bone weight decides; vertices with no weights, or with a missing
                // bone, go to the torso.
                int bi = weights != null && v < weights.Length ? weights[v].boneIndex0 : -1;
                vg[v] = bi >= 0 && bi < bones.Length && bones[bi] ? Group(bones[bi].name) : 1;
            }

            var center0 = smr.bounds.center;
            // 6 matches the group numbers that Group returns.
            for (int gidx = 0; gidx < 6; gidx++)
            {
                var indexMap = new Dictionary<int, int>();
                var verts2 = new List<Vector3>();
                var normals2 = new List<Vector3>();
                var uvs2 = new List<Vector2>();
                var subTris = new List<int>[original.subMeshCount];
                for (int s = 0; s < subTris.Length; s++) subTris[s] = new List<int>();

                for (int s = 0; s < original.subMeshCount; s++)
                {
                    var tris = baked.GetTriangles(s);
                    for (int t = 0; t < tris.Length; t += 3)
                    {
                        // A triangle belongs to its first vertex's group, so triangles crossing a
                        // seam stay whole in one piece and copy their other vertices into it.
                        if (vg[tris[t]] != gidx) continue;
                        for (int k = 0; k < 3; k++)
                        {
                            int oi = tris[t + k];
                            // indexMap keeps vertices shared between triangles from being copied
                            // twice within the same piece.
                            if (!indexMap.TryGetValue(oi, out int ni))
                            {
                                ni = verts2.Count;
                                indexMap[oi] = ni;
                                verts2.Add(rot.MultiplyPoint3x4(verts[oi]));
                                // A missing normal falls back to up, and a missing UV falls back
                                // to zero.
                                normals2.Add(normals.Length > oi ? rot.MultiplyVector(normals[oi]) : Vector3.up);
                                uvs2.Add(uvs.Length > oi ? uvs[oi] : Vector2.zero);
                            }
                            subTris[s].Add(ni);
                        }
                    }
                }
                // A group with no triangles creates no object.
                if (verts2.Count == 0) continue;

                // 피스 중심 (월드)
                var center = Vector3.zero;
                foreach (var v in verts2) center += v;
                center /= verts2.Count;
                // Vertices become offsets from their mean, so the object's position is the piece's
                // center.
                for (int i = 0; i < verts2.Count; i++) verts2[i] -= center;   // 자신의 월드 원점 기준으로 센터링

                var pm = new Mesh();
                // 16-bit indices reach only 65535 vertices, so larger pieces switch to 32-bit
                // indices.
                if (verts2.Count > 65000) pm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                pm.SetVertices(verts2);
                pm.SetNormals(normals2);
                pm.SetUVs(0, uvs2);
                pm.subMeshCount = original.subMeshCount;
                for (int s = 0; s < original.subMeshCount; s++) pm.SetTriangles(subTris[s], s);
                pm.RecalculateBounds();

                var go = new GameObject("R6Piece" + gidx);
                go.layer = RoR2.LayerIndex.debris.intVal;   // 조각끼리, 몸과는 부딪히지 않음
                go.transform.position = center;
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = pm;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = materials;
                var col = go.AddComponent<BoxCollider>();    // 바닥에 떨어져 굴러감
                col.center = pm.bounds.center;
                // The collider is 85% of the bounds, with a floor of 0.08 per axis so flat pieces
                // still have thickness.
                col.size = Vector3.Max(pm.bounds.size * 0.85f, Vector3.one * 0.08f);
                var rb = go.AddComponent<Rigidbody>();
                rb.mass = 1f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;   // 빨라도 안 뚫게

                // 폭발 방향: 몸 중심에서 밖으로 + 위로 튐/회전
                var dir = (center - center0);
                // Flattening the vertical part keeps the burst mostly sideways; an offset of (0,
                // 1, 0.2) becomes (0, 0.3, 0.2). A near-zero offset gets a random direction
                // instead of normalizing zero.
                dir.y *= 0.3f;
                if (dir.sqrMagnitude < 0.0001f) dir = UnityEngine.Random.onUnitSphere;
                // With no inherited velocity, the outward speed is 4.2–7.2 and the upward speed is
                // 3.2–5.2.
                rb.velocity = inheritVelocity * 0.5f + dir.normalized * BurstSpeed * UnityEngine.Random.Range(0.7f, 1.2f)
                            + Vector3.up * UpSpeed * UnityEngine.Random.Range(0.8f, 1.3f);
                rb.angularVelocity = UnityEngine.Random.onUnitSphere * SpinSpeed;
                var fade = go.AddComponent<R6PieceFade>();
                fade.mesh = pm;
                recent.Add(new PieceInfo { go = go, group = gidx, time = Time.time });   // 리스폰 때 가져갈 수 있게 기록
            }
            // The baked mesh only supplies vertices, so it is destroyed once every piece is built.
            UnityEngine.Object.Destroy(baked);
        }
    }
}
