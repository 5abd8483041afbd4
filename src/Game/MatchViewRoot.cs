/*
 * Mirrors a MatchState onto the arena's GameObjects every frame. Init must run first, because it
 * creates the Actors, Props, RiftView and ItemFx roots that later calls parent objects to. Init
 * also builds the shared hazard and plate materials and indexes the scene's prebuilt item, rocket,
 * hole, door and table views by id. Sync creates agent and cheese views the first time an id is
 * seen and keeps them, and it only updates prebuilt views found in the indexes. Plates,
 * projectiles, ice patches and traps are drawn from index-based pools whose unused tail is hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using DorraVel.Core;
using DorraVel.Art;

namespace DorraVel.Game
{
  // Binds deterministic sim state -> Unity GameObjects.
  // Creates agents on first sight.
  public sealed class MatchViewRoot : MonoBehaviour
  {
    Transform _actors, _props, _rift, _fx;
    /// <summary>
    /// These maps are keyed by sim id; entries are added on first sight and nothing here removes
    /// them, so an id keeps its view for later frames.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, AgentView> _agents = new System.Collections.Generic.Dictionary<int, AgentView>();
    readonly System.Collections.Generic.Dictionary<int, CheeseView> _cheeses = new System.Collections.Generic.Dictionary<int, CheeseView>();
    readonly System.Collections.Generic.Dictionary<int, Transform> _rockets = new System.Collections.Generic.Dictionary<int, Transform>();
    readonly System.Collections.Generic.Dictionary<int, HoleView> _holes = new System.Collections.Generic.Dictionary<int, HoleView>();
    readonly System.Collections.Generic.Dictionary<int, ItemView> _items = new System.Collections.Generic.Dictionary<int, ItemView>();
    readonly System.Collections.Generic.Dictionary<int, DoorView> _doors = new System.Collections.Generic.Dictionary<int, DoorView>();
    readonly System.Collections.Generic.Dictionary<int, TableView> _tables = new System.Collections.Generic.Dictionary<int, TableView>();

    // Pools for transient world-space objects (projectiles, ice, traps, plates),
    // reused instead of created per frame.
    readonly System.Collections.Generic.List<Transform> _projPool = new System.Collections.Generic.List<Transform>();
    readonly System.Collections.Generic.List<Transform> _icePool = new System.Collections.Generic.List<Transform>();
    readonly System.Collections.Generic.List<Transform> _trapPool = new System.Collections.Generic.List<Transform>();
    readonly System.Collections.Generic.List<Transform> _platePool = new System.Collections.Generic.List<Transform>();
    /// <summary>
    /// Pool objects get one of these materials when created; the projectile, ice and plate loops
    /// reassign a material every frame, while traps keep _trapMat.
    /// </summary>
    Material _projIce, _projLit, _iceMat, _iceMatWarn, _trapMat, _plateMat, _plateEmptyMat;

    /// <summary>
    /// Exposes the rift root that Sync moves, scales and toggles.
    /// </summary>
    public Transform RiftRoot => _rift;

    public void Init(Transform arenaRoot)
    {
      _actors = new GameObject("Actors").transform; _actors.SetParent(arenaRoot, false);
      _props = new GameObject("Props").transform;   _props.SetParent(arenaRoot, false);
      _rift = new GameObject("RiftView").transform; _rift.SetParent(arenaRoot, false);
      _fx = new GameObject("ItemFx").transform;     _fx.SetParent(arenaRoot, false);

      _projIce = CyberMaterials.Emissive(new Color(0.05f, 0.18f, 0.22f), CyberPalette.Cyan, 3.0f);
      _projLit = CyberMaterials.Emissive(new Color(0.24f, 0.10f, 0.02f), CyberPalette.Amber, 3.2f);
      _iceMat = CyberMaterials.Transparent(new Color(0.35f, 0.85f, 1f, 0.30f), CyberPalette.Cyan, 2.2f);
      _iceMatWarn = CyberMaterials.Transparent(new Color(1f, 0.75f, 0.35f, 0.34f), CyberPalette.Amber, 2.4f);
      _trapMat = CyberMaterials.Emissive(new Color(0.06f, 0.06f, 0.07f), new Color(0.9f, 0.9f, 0.95f), 1.2f);
      _plateMat = CyberMaterials.Emissive(new Color(0.26f, 0.14f, 0.03f), CyberPalette.Amber, 2.0f);
      _plateEmptyMat = CyberMaterials.Emissive(new Color(0.06f, 0.09f, 0.11f), CyberPalette.Cyan, 0.6f);

      // index the scene's decor / item nodes by their stable ids.
      var itemsRoot = arenaRoot.Find("Items");
      // Each lookup tolerates a missing container. Passing true includes inactive children, so
      // views hidden in the scene are still indexed, and a duplicate id keeps the last view found.
      if (itemsRoot != null)
        foreach (var iv in itemsRoot.GetComponentsInChildren<ItemView>(true))
          if (iv != null) _items[iv.ItemId] = iv;

      var rocketRoot = arenaRoot.Find("Rockets");
      if (rocketRoot != null)
        for (int i = 0; i < rocketRoot.childCount; i++)
        {
          var child = rocketRoot.GetChild(i);
          // Rocket ids come from child names, so Rocket_12 maps to id 12; names without the prefix
          // or a numeric suffix are skipped.
          if (child.name.StartsWith("Rocket_") && int.TryParse(child.name.Substring("Rocket_".Length), out int rid))
            _rockets[rid] = child;
        }

      var holesRoot = arenaRoot.Find("Holes");
      if (holesRoot != null)
        foreach (var hv in holesRoot.GetComponentsInChildren<HoleView>(true))
          if (hv != null) _holes[hv.HoleId] = hv;

      var doorsRoot = arenaRoot.Find("Doors");
      if (doorsRoot != null)
        foreach (var dv in doorsRoot.GetComponentsInChildren<DoorView>(true))
          if (dv != null) _doors[dv.DoorId] = dv;

      var blockRoot = arenaRoot.Find("Blockers");
      if (blockRoot != null)
        foreach (var tv in blockRoot.GetComponentsInChildren<TableView>(true))
          if (tv != null && tv.TableId >= 0) _tables[tv.TableId] = tv;
    }

    public void Sync(MatchState st)
    {
      // ---- agents ----
      for (int i = 0; i < st.Agents.Count; i++)
      {
        var ag = st.Agents[i];
        // An agent's view is built the first time its id appears, and later frames reuse it.
        if (!_agents.TryGetValue(ag.Id, out var v))
        {
          v = AgentView.Create(_actors, ag);
          _agents[ag.Id] = v;
        }
        // Sync runs first, so the bound-rocket override below replaces the position and heading it
        // sets.
        v.Sync(ag);

        // Bound to a rocket: hold the agent above it, with a fixed heading per rocket.
        if (ag.State == AgentState.Bound && ag.BoundRocketId >= 0 && ag.BoundRocketId < st.Rockets.Count)
        {
          var r = st.Rockets[ag.BoundRocketId];
          // SnapTo also resets the view's smoothing, so each frame's Sync eases from the position
          // held above the rocket; the held height bobs 0.05 around 1.55.
          v.SnapTo(new Vector3(r.Pos.x, 1.55f + Mathf.Sin(Time.time * 3f) * 0.05f, r.Pos.z));
          // The heading is 37 degrees times the rocket id, e.g. id 3 faces 111 degrees.
          v.transform.rotation = Quaternion.Euler(0f, r.Id * 37f, 0f);
        }
      }

      // ---- rockets: shown until gone ----
      for (int i = 0; i < st.Rockets.Count; i++)
      {
        var r = st.Rockets[i];
        // Only rockets whose id was indexed from the scene are drawn, and the others are ignored.
        if (!_rockets.TryGetValue(r.Id, out var t) || t == null) continue;
        // SetActive is called only when the state changes.
        if (t.gameObject.activeSelf != !r.Gone) t.gameObject.SetActive(!r.Gone);
        if (!r.Gone)
        {
          // a busy rocket pulses in width
          float s = r.Busy ? 1f + Mathf.Sin(Time.time * 7f) * 0.06f : 1f;
          // A busy rocket's X and Z scale swings between 0.94 and 1.06 at 7 radians per second; an
          // idle one returns to 1.
          t.localScale = new Vector3(s, 1f, s);
        }
      }

      // ---- cheeses ----
      for (int i = 0; i < st.Cheeses.Count; i++)
      {
        var ch = st.Cheeses[i];
        if (!_cheeses.TryGetValue(ch.Id, out var v))
        {
          v = CheeseView.Create(_props, ch.Id);
          _cheeses[ch.Id] = v;
        }
        Agent carrier = null;
        // CarrierId is used as an index into st.Agents, and the view is then looked up by that
        // agent's Id; if any piece is missing, the cheese stays at its sim position.
        if (ch.CarrierId >= 0 && ch.CarrierId < st.Agents.Count)
          carrier = st.Agents[ch.CarrierId];
        AgentView cv = null;
        if (carrier != null) _agents.TryGetValue(carrier.Id, out cv);
        v.Sync(ch, carrier, cv != null ? cv.transform : null);
      }

      // ---- holes ---- (Hole.Delivered drives the deposit glow)
      for (int i = 0; i < st.Holes.Count; i++)
      {
        var h = st.Holes[i];
        // Holes, doors and tables that have no indexed scene view are skipped.
        if (_holes.TryGetValue(h.Id, out var hv) && hv != null)
          hv.SetOccupied(h.Delivered);
      }

      // ---- doors ---- open / broken state.
      for (int i = 0; i < st.Doors.Count; i++)
      {
        var d = st.Doors[i];
        if (_doors.TryGetValue(d.Id, out var dv) && dv != null)
          dv.Sync(d.Open, d.Broken);
      }

      // ---- movable tables ---- sim-driven hit marks + breakage.
      for (int i = 0; i < st.Tables.Count; i++)
      {
        var tb = st.Tables[i];
        if (_tables.TryGetValue(tb.Id, out var tv) && tv != null)
          tv.Sync(tb.Hits, tb.Broken);
      }

      // ---- rift ---- grows as its health drops
      if (st.Rifts.Count > 0)
      {
        var rift = st.Rifts[0];
        _rift.gameObject.SetActive(true);
        // The position is assigned only when it differs from the sim value, with Y pinned to 0.
        if (_rift.position != new Vector3(rift.Pos.x, 0, rift.Pos.z))
          _rift.position = new Vector3(rift.Pos.x, 0f, rift.Pos.z);
        // s is Hp over MaxHp, or 0 when MaxHp is not positive; the lerp maps an s of 1 to scale 1
        // and an s of 0 to scale 1.35.
        float s = rift.MaxHp > 0 ? rift.Hp / rift.MaxHp : 0f;
        _rift.localScale = Vector3.one * Mathf.Lerp(1.35f, 1f, s);
      }
      else _rift.gameObject.SetActive(false);

      // ---- fruit plates (pooled) ----
      int pi = 0;
      // Plate i always uses pool slot i, and HideExtra then hides the slots beyond the plate
      // count.
      for (int i = 0; i < st.RiftPlates.Count; i++, pi++)
      {
        var fp = st.RiftPlates[i];
        var pv = Pool(_platePool, pi, PrimitiveType.Cylinder, "Plate", _plateMat);
        pv.gameObject.SetActive(true);
        pv.position = new Vector3(fp.Pos.x, 0.06f, fp.Pos.z);
        // Example: if RiftPlateFruits were 4, a plate with 2 fruits has full at 0.5, so the width
        // factor is 0.6 + 0.2 = 0.8, giving 0.496; an empty plate is 0.372 wide and a full one
        // 0.62.
        float full = MatchRules.RiftPlateFruits > 0 ? Mathf.Clamp01((float)fp.Fruits / MatchRules.RiftPlateFruits) : 0f;
        // scale shows how loaded the plate is (empty = the small dimmer disc)
        pv.localScale = new Vector3(0.62f, 0.05f, 0.62f) * (0.6f + 0.4f * full);
        // The material follows HasFruit rather than the fruit count, and it is reassigned every
        // frame because a slot can hold a different plate from one frame to the next.
        pv.GetComponent<Renderer>().sharedMaterial = fp.HasFruit ? _plateMat : _plateEmptyMat;
      }
      HideExtra(_platePool, pi);

      SyncItems(st);
      SyncHazards(st);
    }

    // Ground pickups map onto the scene's item nodes by id.
    void SyncItems(MatchState st)
    {
      for (int i = 0; i < st.GroundItems.Count; i++)
      {
        var gi = st.GroundItems[i];
        if (_items.TryGetValue(gi.Id, out var v) && v != null)
          v.SetTaken(gi.Taken);
      }
    }

    // Projectiles, ice patches and traps use pooled world-space objects.
    void SyncHazards(MatchState st)
    {
      int pi = 0;
      // Projectile i maps straight to slot i, with no Gone check, so every listed projectile is
      // drawn.
      for (int i = 0; i < st.Projectiles.Count; i++, pi++)
      {
        var p = st.Projectiles[i];
        var v = Pool(_projPool, pi, PrimitiveType.Sphere, "Proj", _projIce);
        v.gameObject.SetActive(true);
        v.position = new Vector3(p.Pos.x, p.Pos.y, p.Pos.z);
        bool lit = p.Kind == ItemKind.Firecracker;
        v.GetComponent<Renderer>().sharedMaterial = lit ? _projLit : _projIce;
        float pulse = lit ? 0.34f : 0.28f;
        // A firecracker with fuse left pulses its size by up to 14 percent at 18 radians per
        // second.
        if (lit && p.Fuse > 0f) pulse *= 1f + Mathf.Sin(Time.time * 18f) * 0.14f;
        v.localScale = Vector3.one * pulse;
      }
      HideExtra(_projPool, st.Projectiles.Count);

      int ii = 0;
      // Gone patches are skipped, and ii advances only for drawn ones, which keeps the used slots
      // packed at the front so HideExtra can hide the rest.
      for (int i = 0; i < st.IcePatches.Count; i++)
      {
        var ip = st.IcePatches[i];
        if (ip.Gone) continue;
        var v = Pool(_icePool, ii, PrimitiveType.Cylinder, "IcePatch", _iceMat);
        v.gameObject.SetActive(true);
        v.position = new Vector3(ip.Pos.x, ip.Pos.y + 0.018f, ip.Pos.z);
        // The cylinder primitive is one unit across, so scaling by twice the radius makes the disc
        // match the patch radius.
        float d = ip.Radius * 2f;
        v.localScale = new Vector3(d, 0.008f, d);
        // Patches with less than 3 Life left switch to the amber warning material.
        var mat = ip.Life < 3f ? _iceMatWarn : _iceMat;
        v.GetComponent<Renderer>().sharedMaterial = mat;
        ii++;
      }
      HideExtra(_icePool, ii);

      // Traps use the same packed scheme as ice patches, with the sim yaw applied to each one.
      int ti = 0;
      for (int i = 0; i < st.Traps.Count; i++)
      {
        var tr = st.Traps[i];
        if (tr.Gone) continue;
        var v = Pool(_trapPool, ti, PrimitiveType.Cube, "Trap", _trapMat);
        v.gameObject.SetActive(true);
        v.position = new Vector3(tr.Pos.x, tr.Pos.y + 0.04f, tr.Pos.z);
        v.rotation = Quaternion.Euler(0f, tr.Yaw, 0f);
        v.localScale = new Vector3(0.8f, 0.08f, 0.8f);
        ti++;
      }
      HideExtra(_trapPool, ti);
    }

    // Grow-on-demand pools: hide the extras rather than destroying them.
    Transform Pool(System.Collections.Generic.List<Transform> pool, int index, PrimitiveType type, string name, Material mat)
    {
      // Grows the pool until the requested slot exists; new objects have no collider, are parented
      // to ItemFx and start inactive, so callers must activate them.
      while (pool.Count <= index)
      {
        var go = GameObject.CreatePrimitive(type);
        go.name = $"{name}_{pool.Count}";
        Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(_fx, false);
        go.GetComponent<Renderer>().sharedMaterial = mat;
        go.SetActive(false);
        pool.Add(go.transform);
      }
      return pool[index];
    }

    static void HideExtra(System.Collections.Generic.List<Transform> pool, int used)
    {
      // Deactivates every slot from used onward, touching only those still active, and keeps them
      // for reuse.
      for (int i = used; i < pool.Count; i++)
        if (pool[i].gameObject.activeSelf) pool[i].gameObject.SetActive(false);
    }
  }
}
