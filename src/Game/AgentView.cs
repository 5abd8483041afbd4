/*
 * Builds and animates a body made of Unity primitives for one simulated agent, either a cat or a
 * rat. Create makes the GameObject, stores the agent's id and kind, and calls Build once to
 * assemble the chassis, head, visor, spine, legs, tail, claws for cats and a hidden shield ring.
 * Sync is then called with the sim agent every frame. It eases the root toward the sim position,
 * and it drives one gait phase that moves the legs, body tilt and tail. It also applies
 * visibility, the shield and pose overrides based on the agent's state. SnapTo resets the
 * smoothing state, so a position set by the caller is not glided away from.
 */
using System.Collections.Generic;
using UnityEngine;
using DorraVel.Art;

namespace DorraVel.Game
{
  // Rat = small quadruped; Cat = larger quadruped with plasma claws.
  public sealed class AgentView : MonoBehaviour
  {
    public int AgentId;
    public bool IsCat;

    /// <summary>
    /// Legs, tail, head and shield hang off the root, and the visor and claws hang off the head, so
    /// the root pose that Sync sets carries every part.
    /// </summary>
    Transform _root, _body, _head;
    Renderer[] _renderers;
    Transform _shield;
    /// <summary>
    /// The phase accumulates across frames and is shared by the leg and tail waves, which keeps
    /// them in step.
    /// </summary>
    float _phase;

    const float SmoothRate = 25f;                 // interpolation rate for replicated motion
    /// <summary>
    /// This is compared against a squared distance, so a gap of more than 2 units between the
    /// smoothed and sim positions snaps instead of gliding.
    /// </summary>
    const float TeleportSnapSqr = 4f;             // larger jumps (respawn/teleport) are snapped, not glided

    public static AgentView Create(Transform parent, DorraVel.Core.Agent a)
    {
      bool cat = a.IsCat;
      // Cats are named without the id, while rats get it appended, e.g. id 7 gives CyberRat_7.
      var go = new GameObject(cat ? "CyberCat" : "CyberRat_" + a.Id);
      go.transform.SetParent(parent, false);
      var v = go.AddComponent<AgentView>();
      v.AgentId = a.Id; v.IsCat = cat;
      v.Build(cat);
      return v;
    }

    void Build(bool isCat)
    {
      _root = transform;
      // Body length and thickness drive every part offset below, e.g. a leg sits girth*0.55 to the
      // side, which is 0.341 for a cat and 0.132 for a rat.
      float len = isCat ? 1.5f : 0.55f, girth = isCat ? 0.62f : 0.24f;

      // chassis
      _body = GameObject.CreatePrimitive(PrimitiveType.Capsule).transform;
      _body.name = "Chassis"; _body.SetParent(_root, false);
      _body.localPosition = new Vector3(0, girth, 0);
      // The capsule's long axis is Y, so rotating 90 degrees about X lays it along forward Z; Sync
      // adds up to 8 more degrees of tilt as speed rises.
      _body.localRotation = Quaternion.Euler(90, 0, 0);
      _body.localScale = new Vector3(girth * 0.9f, len * 0.5f, girth * 0.9f);
      Kill(_body.gameObject);
      _body.GetComponent<Renderer>().sharedMaterial = Carbon();

      // head
      _head = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
      _head.name = "Head"; _head.SetParent(_root, false);
      _head.localPosition = new Vector3(0, girth + (isCat ? 0.34f : 0.20f), len * (isCat ? 0.5f : 0.55f));
      _head.localScale = isCat ? new Vector3(0.46f, 0.34f, 0.50f) : new Vector3(0.22f, 0.18f, 0.26f);
      Kill(_head.gameObject);
      _head.GetComponent<Renderer>().sharedMaterial = Carbon();

      // optic visor (glowing band)
      var opt = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
      opt.name = isCat ? "OpticVisor" : "CamoOptic";
      opt.SetParent(_head, false);
      opt.localPosition = new Vector3(0, 0.05f, isCat ? 0.3f : 0.2f);
      opt.localScale = isCat ? new Vector3(0.42f, 0.09f, 0.18f) : new Vector3(0.2f, 0.06f, 0.1f);
      Kill(opt.gameObject);
      opt.GetComponent<Renderer>().sharedMaterial = CyberMaterials.Emissive(new Color(0.1f, 0.02f, 0.06f), isCat ? CyberPalette.Magenta : CyberPalette.Amber, 5f);

      // spine of energy cells
      var spine = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
      spine.name = "NeonSpine"; spine.SetParent(_body, false);
      spine.localPosition = new Vector3(0, 0, -0.1f);
      spine.localScale = new Vector3(0.12f, 0.9f, 0.12f);
      spine.localPosition = new Vector3(0, 0.5f, 0);
      spine.localRotation = Quaternion.Euler(-90,0,0);
      Kill(spine.gameObject);
      spine.GetComponent<Renderer>().sharedMaterial = CyberMaterials.Emissive(new Color(0.02f, 0.07f, 0.09f), isCat ? CyberPalette.Cyan : CyberPalette.Amber, 3.5f);

      // ---- 4 legs (rats: 4 legs; cats: 4 legs armoured) ----
      int legCount = 4;
      for (int i = 0; i < legCount; i++)
      {
        var leg = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
        leg.name = "ServoLeg_" + i; leg.SetParent(_root, false);
        // Indices 0 and 1 are front legs and even indices are left legs, giving 0 front-left, 1
        // front-right, 2 back-left and 3 back-right.
        bool frontish = i < 2; bool left = i % 2 == 0;
        leg.localPosition = new Vector3(left ? -girth*0.55f : girth*0.55f, girth*0.75f, frontish ? len*0.32f : -len*0.32f);
        leg.localScale = new Vector3(0.10f, girth*0.7f, 0.10f);
        Kill(leg.gameObject);
        leg.GetComponent<Renderer>().sharedMaterial = Carbon();
        _legs.Add(leg);
      }

      // tail
      int tailSegs = isCat ? 5 : 3;
      for (int s = 0; s < tailSegs; s++)
      {
        var t = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
        t.name = "TailSeg_" + s; t.SetParent(_root, false);
        // Segments trail back from the rear of the chassis, each one 0.16 further back than the
        // last.
        t.localPosition = new Vector3(0, girth*0.95f, -len*0.5f - s*0.16f);
        t.localScale = new Vector3(0.06f,0.09f,0.06f);
        t.localRotation = Quaternion.Euler(78,0,0);
        Kill(t.gameObject);
        t.GetComponent<Renderer>().sharedMaterial = CyberMaterials.Emissive(new Color(0.03f,0.03f,0.04f), isCat ? CyberPalette.Magenta : CyberPalette.Amber, 2.2f);
        _tail.Add(t);
      }

      if (isCat)
      {
        // plasma claws
        for (int i=0;i<3;i++)
        {
          var claw = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
          claw.name = "PlasmaClaw_" + i; claw.SetParent(_head, false);
          claw.localPosition = new Vector3(-0.12f + i*0.12f, -0.12f, 0.34f);
          claw.localScale = new Vector3(0.03f, 0.3f, 0.03f);
          claw.localRotation = Quaternion.Euler(24,0,0);
          Kill(claw.gameObject);
          claw.GetComponent<Renderer>().sharedMaterial = CyberMaterials.Emissive(new Color(0.1f,0,0.05f),CyberPalette.Magenta,6f);
        }
      }

      // shield ring (invulnerability)
      _shield = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
      _shield.name = "ShieldRing"; _shield.SetParent(_root, false);
      _shield.localPosition = new Vector3(0,0.035f,0);
      _shield.localScale = new Vector3(isCat?1.7f:1.35f, 0.012f, isCat?1.7f:1.35f);
      Kill(_shield.gameObject);
      _shield.GetComponent<Renderer>().sharedMaterial = CyberMaterials.Emissive(new Color(0.02f,0.08f,0.1f), CyberPalette.Cyan, 4.5f);
      // The ring starts hidden, and Sync turns it on only while the agent is invulnerable and
      // drawn.
      _shield.gameObject.SetActive(false);

      // GetComponentsInChildren skips inactive objects by default, so the shield ring hidden just
      // above is not in this array.
      _renderers = GetComponentsInChildren<Renderer>();
    }

    /// <summary>
    /// Primitives come with colliders, and removing them leaves these parts purely visual; Destroy
    /// takes effect at the end of the frame.
    /// </summary>
    static void Kill(GameObject go)
    {
      var c = go.GetComponent<Collider>();
      if (c) Object.Destroy(c);
    }

    /// <summary>
    /// Returns a new material on every call, so each part gets its own instance; the property names
    /// are those of Unity's Standard shader.
    /// </summary>
    static Material Carbon()
    {
      var m = new Material(CyberMaterials.Find("Standard"));
      m.SetColor("_Color", new Color(0.055f, 0.060f, 0.075f));
      m.SetFloat("_Metallic", 0.92f); m.SetFloat("_Glossiness", 0.82f);
      return m;
    }

    readonly List<Transform> _legs = new List<Transform>();
    readonly List<Transform> _tail = new List<Transform>();

    // Snap to a position (spawn / teleport) so the view doesn't glide across the field.
    public void SnapTo(Vector3 p)
    {
      // Setting _smoothPos and _hasPos as well as the transform makes the next Sync ease from here
      // rather than from a stale pose.
      _smoothPos = p; _hasPos = true;
      transform.position = p;
    }
    Vector3 _smoothPos;
    bool _hasPos;

    public void Sync(DorraVel.Core.Agent a)
    {
      // ---- Smooth the pose toward the simulation instead of popping it every tick.
      var target = new Vector3(a.Pos.x, a.Pos.y, a.Pos.z);
      // The first Sync, or a gap over the snap threshold, jumps straight to the sim position.
      if (!_hasPos || (target - _smoothPos).sqrMagnitude > TeleportSnapSqr)
      { _smoothPos = target; _hasPos = true; }                       // spawn / teleport / respawn — snap
      else
      {
        // Example: at 60 fps, k = 1 - e^(-25/60), which is about 0.34, so about a third of the
        // remaining gap closes each frame, and the closing rate per second is the same at any
        // frame rate.
        float k = 1f - Mathf.Exp(-SmoothRate * Time.deltaTime);       // frame-rate independent ease toward the sim pose
        _smoothPos = Vector3.Lerp(_smoothPos, target, k);
      }
      _root.position = _smoothPos;
      _root.rotation = Quaternion.Euler(0, a.Yaw, 0);

      // ---- gait ----
      float speed = a.Velocity.PlanarMagnitude;
      // Phase speed rises with planar speed, so at speed 2 it advances 2.4 + 3.2 = 5.6 per second;
      // because of the constant term, the tail still sways while the agent stands still.
      _phase += Time.deltaTime * (2.4f + speed * 1.6f);
      for (int i=0;i<_legs.Count;i++)
      {
        // Even and odd legs swing half a cycle apart, and the amplitude grows with speed up to 4,
        // e.g. speed 2 gives 0.5 * 22 = 11 degrees, and speed 4 or more gives the full 22.
        float sw = Mathf.Sin(_phase * 3.1f + (i%2==0?0f:Mathf.PI)) * Mathf.Clamp01(speed / 4f) * 22f;
        _legs[i].localRotation = Quaternion.Euler(sw, 0, 0);
      }
      // body lift
      _body.localRotation = Quaternion.Euler(90f + Mathf.Clamp(speed*1.2f, 0,8), 0,0);

      // tail swing
      for (int i=0;i<_tail.Count;i++)
      {
        // Each segment lags the one before it by 0.45 radians and swings wider, so a wave runs
        // down the tail; segment 0 swings 6 degrees and a cat's segment 4 swings 16.
        float sw = Mathf.Sin(_phase*1.7f - i*0.45f) * (6f + i*2.5f);
        _tail[i].localRotation = Quaternion.Euler(78, sw, 0);
      }

      // ---- state ----
      bool dead = a.State == DorraVel.Core.AgentState.Escaped || a.State == DorraVel.Core.AgentState.Eliminated;
      bool drawHolo = !dead;
      // Escaped or eliminated agents deactivate the whole view. Sync is a plain method called by
      // its owner, so a later state that is not dead reactivates the view.
      if (gameObject.activeSelf != drawHolo) gameObject.SetActive(drawHolo);

      if (_shield)
      {
        // While shown, the ring spins at 80 degrees per second.
        bool sh = a.Invulnerable && drawHolo;
        if (_shield.gameObject.activeSelf != sh) _shield.gameObject.SetActive(sh);
        if (sh) _shield.localRotation = Quaternion.Euler(0, Time.time*80f, 0);
      }

      // downed / carried: tipped onto the side.
      if (a.State == DorraVel.Core.AgentState.Downed || a.State == DorraVel.Core.AgentState.Carried)
      {
        // This replaces the upright rotation set above, rolling the body 70 degrees onto its side.
        _root.rotation = Quaternion.Euler(0, a.Yaw, 70);
      }
      else if (a.State == DorraVel.Core.AgentState.Bound)
      {
        _root.rotation = Quaternion.Euler(0, a.Yaw, 0);
        // The bob is added to the root after smoothing and not to _smoothPos, so it does not build
        // up across frames.
        _root.position += new Vector3(0, Mathf.Sin(Time.time*3f)*0.04f, 0);
      }
    }
  }
}
