/*
 * Builds the cheese-wedge mesh procedurally from flat faces: two right-triangle sides, a bottom, a
 * door face and a back slope. Each side also gets a glowing ring and a dark cap for every hole.
 * Every helper appends to the same vertex, normal and UV lists through AddV, which returns the new
 * index and gives a planar default UV. The ring and cap helpers then overwrite those UVs with
 * fixed values. No vertices are shared between faces, so the explicit normals stay flat and the
 * edges stay hard. Triangles go into one of two index lists, which become submeshes 0 and 1 over a
 * single vertex buffer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorraVel.Art
{
    /// <summary>
    /// 生成赛博奶酪楔块网格。
    /// 坐标约定：本地 X = 物理深度，本地 Y = 世界高度，本地 Z = 物理 y。
    /// 外形：两侧直角三角面 + 底面 + 门侧矩形面 + 背侧斜面；两侧各贴圆孔（发光环 + 深色盖）。
    /// </summary>
    public static class DorraVelMesh
    {
        /// <summary>
        /// The sides use the literal half-thickness 0.6 rather than DepthX, while BaseZ and HeightY
        /// feed the geometry directly.
        /// </summary>
        public const float BaseZ   = 1.4f;     // 底边长度（本地 Z）
        public const float HeightY = 1f;       // 门侧高度（本地 Y）
        public const float DepthX  = 1.2f;     // 楔块总厚（本地 X）

        // 洞：物理 x / 物理 y / 半径
        private static readonly Vector3[] Holes =
        {
            new Vector3(0.30f, 0.21f, 0.155f),
            new Vector3(0.66f, 0.17f, 0.12f),
            new Vector3(0.31f, 0.45f, 0.105f),
        };

        /// <summary>
        /// Each ring adds (20+1)*2 = 42 vertices and 40 triangles, and each cap adds 1+21 = 22
        /// vertices and 20 triangles.
        /// </summary>
        private const int Segments = 20;

        /// <summary>两张子网格：0=门侧/边/背侧，1=洞（环 + 盖）。</summary>
        public static Mesh Build()
        {
            var verts  = new List<Vector3>();
            var norms  = new List<Vector3>();
            var uvs    = new List<Vector2>();
            var tris   = new List<int>();     // 子网格 0
            var holeT  = new List<int>();     // 子网格 1

            // 半厚：两侧面位于 X=±0.6（总厚 1.2）。
            float span = 0.6f;

            // ── 侧面三角：A=-1（x=-span）与 A=+1（x=+span）── [0]
            for (int A = -1; A <= 1; A += 2)
            {
                // Since A takes only the values -1 and +1, the two sides sit at x = -0.6 and x =
                // +0.6.
                float wx = span * A;
                var side = new Vector3(A, 0f, 0f);
                Vector2 f = new Vector2(0f, 0f);
                Vector2 b = new Vector2(BaseZ, 0f);
                Vector2 t = new Vector2(0f, HeightY);

                // The Vector2 x component becomes local Z and y becomes local Y. That gives
                // corners at (z 0, y 0), (z 1.4, y 0) and (z 0, y 1).
                int i0 = AddV(verts, norms, uvs, new Vector3(wx, f.y, f.x), side);
                int i1 = AddV(verts, norms, uvs, new Vector3(wx, b.y, b.x), side);
                int i2 = AddV(verts, norms, uvs, new Vector3(wx, t.y, t.x), side);
                // The winding is reversed on the +X side so that each side's front face points
                // along its own outward normal.
                if (A > 0) { tris.Add(i0); tris.Add(i2); tris.Add(i1); }
                else       { tris.Add(i0); tris.Add(i1); tris.Add(i2); }

                // 洞：A 侧一份；略微外移 ±0.002 / ±0.0015，避免与侧面重叠闪烁
                foreach (var hole in Holes)
                {
                    // Hole x maps to local Z and hole y to local Y. Every hole clears the bottom
                    // edge: for example, 0.21 - 0.155 leaves 0.055 for the first hole.
                    Vector2 center = new Vector2(hole.x, hole.y);
                    float r = hole.z;
                    // 发光环
                    AddRing(verts, norms, uvs, holeT, center, r, r * 0.86f, wx + A * 0.002f, A, 1f);
                    // 深色盖
                    AddDisc(verts, norms, uvs, holeT, center, r * 0.86f * 0.98f, wx + A * 0.0015f, A, 0.25f);
                }
            }

            // ── 底面 [0] ──
            AddQuad(verts, norms, uvs, tris,
                new Vector3(-span, 0f, 0f), new Vector3(span, 0f, 0f),
                new Vector3(span, 0f, BaseZ), new Vector3(-span, 0f, BaseZ),
                Vector3.down);
            // ── 门侧面（z=0）[0] ──
            AddQuad(verts, norms, uvs, tris,
                new Vector3(-span, 0f, 0f), new Vector3(-span, HeightY, 0f),
                new Vector3(span, HeightY, 0f), new Vector3(span, 0f, 0f),
                Vector3.back);
            // ── 背侧斜面 [0] ──
            Vector3 r0 = new Vector3(-span, HeightY, 0f);
            Vector3 r1 = new Vector3( span, HeightY, 0f);
            Vector3 r2 = new Vector3( span, 0f, BaseZ);
            Vector3 r3 = new Vector3(-span, 0f, BaseZ);
            // The slope is perpendicular to (0, BaseZ, HeightY), ≈ (0, 0.814, 0.581).
            Vector3 rn = new Vector3(0f, BaseZ, HeightY).normalized;
            // The corners are passed in the order r0, r3, r2, r1 so that the AddQuad winding faces
            // along rn instead of into the wedge.
            AddQuad(verts, norms, uvs, tris, r0, r3, r2, r1, rn);

            // The whole mesh holds 3 + 3*(42+22) = 195 vertices per side, two sides, plus 12 for
            // the three quads, which makes 402. That is well within the default 16-bit index
            // range.
            var mesh = new Mesh();
            mesh.name = "DorraVel_Wedge";
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            // Submesh 1 needs a second material slot on the renderer, or the hole rings and caps
            // are not drawn.
            mesh.SetTriangles(tris,  0);
            mesh.SetTriangles(holeT, 1);
            mesh.RecalculateBounds();
            return mesh;
        }

        // ===================== 工具 =====================
        private static int AddV(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, Vector3 p, Vector3 n)
        {
            // The default UV projects (z, y) scaled by 0.8, so vertex (0.6, 1, 0) maps to (0,
            // 0.8). Faces lying flat in Z or Y collapse this way: every door-face vertex gets u=0
            // and every bottom vertex gets v=0.
            verts.Add(p); norms.Add(n); uvs.Add(new Vector2(p.z * 0.8f, p.y * 0.8f));
            return verts.Count - 1;
        }

        private static void AddQuad(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs,
                                    List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
        {
            // Each quad gets four vertices of its own, so its normal is not averaged with
            // neighbouring faces.
            int ia = AddV(verts, norms, uvs, a, n), ib = AddV(verts, norms, uvs, b, n);
            int ic = AddV(verts, norms, uvs, c, n), id = AddV(verts, norms, uvs, d, n);
            // The quad is split as a-b-c and a-c-d, so callers must pass the corners in order
            // around the quad, with winding matching the desired facing.
            tris.Add(ia); tris.Add(ib); tris.Add(ic);
            tris.Add(ia); tris.Add(ic); tris.Add(id);
        }

        // 圆环：外圈 r=outer + 内圈 r=inner。x = 壁位置；normalSign = 面朝向（+1/-1）
        private static void AddRing(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs,
                                    List<int> tris, Vector2 center, float rOuter, float rInner,
                                    float x, int normalSign, float emissiveBoost)
        {
            int start = verts.Count;
            Vector3 n = new Vector3(normalSign, 0f, 0f);
            for (int i = 0; i <= Segments; i++)
            {
                // Because i runs up to Segments inclusive, the last vertex pair repeats the first
                // at t = 2π and closes the ring without wrapping indices.
                float t = (i / (float)Segments) * Mathf.PI * 2f;
                float cos = Mathf.Cos(t), sin = Mathf.Sin(t);
                Vector3 o = new Vector3(x, center.y + sin * rOuter, center.x + cos * rOuter);
                Vector3 ip = new Vector3(x, center.y + sin * rInner, center.x + cos * rInner);
                int oi = AddV(verts, norms, uvs, o, n);
                int ii = AddV(verts, norms, uvs, ip, n);
                // The planar UV is replaced so the outer edge sits at (0.1, 1) and the inner edge
                // at (0.9*boost, 0). With a boost of 1, the inner u is 0.9.
                uvs[oi] = new Vector2(0.1f, 1f);
                uvs[ii] = new Vector2(0.9f * emissiveBoost, 0f);
            }
            for (int i = 0; i < Segments; i++)
            {
                // Pair i is laid out as outer o0, inner o0+1, with the next outer at o0+2 and the
                // next inner at o0+3. Each segment is two triangles across those four vertices.
                int o0 = start + i * 2;
                if (normalSign > 0)
                {
                    tris.Add(o0); tris.Add(o0 + 1); tris.Add(o0 + 3);
                    tris.Add(o0); tris.Add(o0 + 3); tris.Add(o0 + 2);
                }
                else
                {
                    tris.Add(o0); tris.Add(o0 + 3); tris.Add(o0 + 1);
                    tris.Add(o0); tris.Add(o0 + 2); tris.Add(o0 + 3);
                }
            }
        }

        // 径向扇形盖：中心 + 多边形扇面（shade 作 UV.x，让扇面明度不同，不依赖 material 值）
        private static void AddDisc(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs,
                                    List<int> tris, Vector2 center, float r, float x, int normalSign, float shade)
        {
            Vector3 n = new Vector3(normalSign, 0f, 0f);
            int c = AddV(verts, norms, uvs, new Vector3(x, center.y, center.x), n);
            // With shade 0.25, the centre UV is (0.125, 0.125) while the rim vertices get (0.25,
            // 0.25).
            uvs[c] = new Vector2(0.5f * shade, 0.5f * shade);

            // The start index is taken after the centre vertex is added, so the rim begins at c+1
            // and the fan indices below stay consecutive.
            int start = verts.Count;
            for (int i = 0; i <= Segments; i++)
            {
                float t = (i / (float)Segments) * Mathf.PI * 2f;
                Vector3 p = new Vector3(x, center.y + Mathf.Sin(t) * r, center.x + Mathf.Cos(t) * r);
                int ip = AddV(verts, norms, uvs, p, n);
                uvs[ip] = new Vector2(shade, shade);
            }
            for (int i = 0; i < Segments; i++)
            {
                // Each segment is a fan triangle from the centre to two adjacent rim vertices,
                // with the winding flipped by side as in AddRing.
                if (normalSign > 0) { tris.Add(c); tris.Add(start + i + 1); tris.Add(start + i); }
                else                { tris.Add(c); tris.Add(start + i); tris.Add(start + i + 1); }
            }
        }
    }
}
