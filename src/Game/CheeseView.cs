/*
 * Shows one cheese as a built mesh with two materials. Each Sync either holds the cheese above its
 * carrier's view, or bobs and spins it at its sim position, and it hides the cheese once it is
 * delivered.
 */
using UnityEngine;
using DorraVel.Art;

namespace DorraVel.Game
{
  public sealed class CheeseView : MonoBehaviour
  {
    MeshRenderer _r;

    public static CheeseView Create(Transform parent, int id)
    {
      var go = new GameObject("Cheese_" + id);
      go.transform.SetParent(parent, false);
      var mf = go.AddComponent<MeshFilter>();
      mf.sharedMesh = DorraVelMesh.Build();
      var r = go.AddComponent<MeshRenderer>();
      r.sharedMaterials = new Material[]
      {
        CyberMaterials.CheeseGel(),
        CyberMaterials.Emissive(new Color(0.9f,0.45f,0.1f,0.5f), CyberPalette.Amber, 3.5f),
      };
      var cv = go.AddComponent<CheeseView>(); cv._r = r;
      go.transform.localScale = Vector3.one * 0.85f;
      return cv;
    }

    public void Sync(DorraVel.Core.Cheese ch, DorraVel.Core.Agent carrier, Transform carrierView)
    {
      Vector3 worldPos;
      // Both the carrier and its view are needed; if a carrier has no view, the cheese falls back
      // to its sim position.
      if (carrier != null && carrierView != null)
      {
        // A carried cheese follows the carrier's rendered, smoothed transform rather than the sim
        // position, so it stays on the visible body.
        worldPos = carrierView.position + new Vector3(0, 1.05f, 0);
      }
      else
      {
        // Adding the id to the phase offsets each cheese's bob, so cheeses do not rise and fall in
        // unison.
        float bob = Mathf.Sin(Time.time*1.6f + ch.Id)*0.03f;
        worldPos = new Vector3(ch.Pos.x, 0.42f + bob, ch.Pos.z);
      }
      transform.position = worldPos;
      // The cheese spins 12 degrees per second only when free, and a carried cheese keeps whatever
      // heading it last had.
      if (carrier == null) transform.Rotate(Vector3.up, 12f*Time.deltaTime);

      bool vis = ch.State != DorraVel.Core.CheeseState.Delivered;
      if (gameObject.activeSelf != vis) gameObject.SetActive(vis);
    }
  }
}
