/*
 * Checks two pieces of art output. The mesh from DorraVelMesh.Build must wind each triangle so
 * that its face normal points the same way as its first vertex's normal. ArenaBuilder must place
 * wall caps, room floor pieces and item pickups relative to their own base height (6.2 here)
 * rather than ground level. The Engine collection keeps these tests from running in parallel with
 * other tests in that collection, and EngineHost is reset before and after the arena test.
 */
using System.Collections.Generic;
using System.Reflection;
using DorraVel.Art;
using DorraVel.Core;
using UnityEngine;
using Xunit;

namespace DorraVel.Tests
{
    [Collection("Engine")]
    public class ArtTests
    {
        static T Field<T>(Mesh m, string name)
        {
            // Reads a non-public instance field of Mesh by name through reflection.
            return (T)typeof(Mesh).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m);
        }

        [Fact]
        public void Every_wedge_triangle_faces_along_its_vertex_normals()
        {
            var mesh = DorraVelMesh.Build();
            var v = Field<List<Vector3>>(mesh, "_vertices");
            var n = Field<List<Vector3>>(mesh, "_normals");
            foreach (var tris in Field<Dictionary<int, List<int>>>(mesh, "_triangles").Values)
                for (int i = 0; i < tris.Count; i += 3)
                {
                    Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                    // Cross product e1 × e2: its direction follows the triangle's winding, and a
                    // positive dot product with the first vertex's normal means the two agree.
                    var face = new Vector3(e1.y * e2.z - e1.z * e2.y, e1.z * e2.x - e1.x * e2.z, e1.x * e2.y - e1.y * e2.x);
                    var nn = n[tris[i]];
                    Assert.True(face.x * nn.x + face.y * nn.y + face.z * nn.z > 0f, "triangle at " + i + " faces against " + nn.x + "," + nn.y + "," + nn.z);
                }
        }

        [Fact]
        public void Wall_caps_room_floors_and_items_sit_on_their_own_base_height()
        {
            EngineHost.Reset();
            var map = new MatchMap();
            MatchMap.AddBlockAt(map, 0f, 0f, 6f, 0.8f, 6.2f, 3.6f, AabbKind.RoomWall);
            map.Rooms.Add(new RoomDef("Up", -10f, -10f, 10f, 10f, 1));
            map.ItemSpots.Add(new ItemSpot(5f, 6.2f, 5f, ItemKind.Ice));
            var arena = new GameObject("ArenaBuilder").AddComponent<ArenaBuilder>().Build(map);

            var cap = arena.Find("WallCaps").Find("Cap_0");
            // A block base of 6.2 plus a height of 3.6 puts its top at 9.8, so the cap is expected
            // at 9.95 and its glow at 10.11.
            Assert.Equal(6.2f + 3.6f + 0.15f, cap.Find("Cap").position.y, 3);
            Assert.Equal(6.2f + 3.6f + 0.31f, cap.Find("CapGlow").position.y, 3);
            var room = arena.Find("RoomFloors").Find("Room_Up");
            Assert.Equal(6.2f + 0.006f, room.Find("Tint").position.y, 3);
            Assert.Equal(6.2f + 0.012f, room.Find("EdgeN").position.y, 3);
            // One engine step of 0.1 s runs before the item's height is checked: it must lie 0.02
            // to 0.1 above its 6.2 floor.
            EngineHost.Step(0.1f);
            Assert.InRange(arena.Find("Items").Find("Item_0").position.y, 6.2f + 0.02f, 6.2f + 0.1f);
            EngineHost.Reset();
        }
    }
}
