/*
 * Holds shared neon colours and cached shader property IDs, plus a factory that builds a new
 * Material on every call. Each factory method resolves its shader through Find, which falls back
 * from the named shader to Standard and then to Hidden/Internal-Colored, and throws only if all
 * three are absent. Transparent starts from the Emissive result and then switches that Standard
 * material to alpha blending. The custom-shader builders set properties by name, so any property
 * the resolved shader lacks is silently ignored.
 */
using UnityEngine;

namespace DorraVel.Art
{
    /// <summary>赛博配色与常用 Shader 属性 ID。</summary>
    public static class CyberPalette
    {
        public static readonly Color Magenta = new Color(1.00f, 0.18f, 0.53f);   // #FF2E88
        public static readonly Color Cyan    = new Color(0.13f, 0.94f, 1.00f);   // #22EFFF
        public static readonly Color Amber   = new Color(1.00f, 0.71f, 0.28f);   // #FFB547
        public static readonly Color DeepBase = new Color(0.039f, 0.047f, 0.071f); // #0A0C12
        public static readonly Color Steel   = new Color(0.16f, 0.18f, 0.22f);
        public static readonly Color Danger  = new Color(1.00f, 0.24f, 0.24f);

        /// <summary>
        /// Converting names to integer IDs once, at type initialisation, lets the SetColor calls
        /// below pass an int instead of a string. EmissionId is used by Emissive, BaseColorId by
        /// WetMetal and CheeseGel, and ColorId by HoloPanel and RiftPlasma.
        /// </summary>
        public static readonly int EmissionId  = Shader.PropertyToID("_EmissionColor");
        public static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        public static readonly int ColorId     = Shader.PropertyToID("_Color");
    }

    /// <summary>
    /// 材质工厂。
    /// 自定义 Shader（WetMetalFloor / CheeseGel / HoloPanel / RiftPlasma）通过 Shader.Find 按名字查找，
    /// 属性名写错时 Material.SetColor 不会报错（Unity 行为）。
    /// </summary>
    public static class CyberMaterials
    {
        // 找不到时依次回退 Standard、Hidden/Internal-Colored，全部缺失才抛异常。
        public static Shader Find(string name)
        {
            // Shader.Find returns null for a name it cannot resolve, and that null result drives
            // each fallback step below.
            var s = Shader.Find(name);
            if (s != null) return s;
            Debug.LogWarning($"[CyberMaterials] 未找到 Shader：{name}，回退 Standard。请确认 Shader 已随工程导入。");
            s = Shader.Find("Standard");
            if (s != null) return s;
            // 连 Standard 都没有 → 打包还是没带上东西，给个紧急兜底并大声报告。
            s = Shader.Find("Hidden/Internal-Colored");
            if (s != null)
            {
                Debug.LogError($"[CyberMaterials] 打包后找不到「{name}」，连 Standard 也不在构建里。已改用 Hidden/Internal-Colored 兜底（颜色 / 发光会失真）。根因是这些 Shader 没有随构建包含 —— 打包入口会自动补进 Always Included Shaders，菜单「赛博奶酪 → 修复 Shader 包含」也能单独补。");
                return s;
            }
            // This is reached only when all three lookups return null, and the exception passes
            // out through whichever factory method called Find.
            throw new System.Exception($"[CyberMaterials] 没有任何可用 Shader（{name} / Standard / Hidden/Internal-Colored 全部缺失）—— 构建的资源包不完整。");
        }

        /// <summary>自发光材质（Standard）。</summary>
        public static Material Emissive(Color baseColor, Color emission, float intensity = 3f)
        {
            // The caller owns a separate instance, so changing one material does not affect others
            // built by the same method.
            var m = new Material(Find("Standard"));
            m.SetColor("_Color", baseColor);
            m.EnableKeyword("_EMISSION");
            // Multiplying by intensity pushes the colour past 1 for HDR glow. For example, Amber
            // at 1.4 gives roughly (1.4, 0.99, 0.39), with alpha also scaled to 1.4.
            m.SetColor(CyberPalette.EmissionId, emission * intensity);
            // With this flag, the emission contributes to realtime global illumination instead of
            // being left out of GI.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            return m;
        }

        /// <summary>半透明自发光材质：Alpha 混合，关深度写入。</summary>
        public static Material Transparent(Color tint, Color emission, float intensity = 2f)
        {
            var m = Emissive(tint, emission, intensity);
            // At runtime, setting _Mode alone changes nothing. The blend factors, ZWrite, keywords
            // and queue below carry the actual transparent state that Standard expects.
            m.SetFloat("_Mode", 3f);            // Transparent
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are off so that surfaces behind this one are still drawn and then
            // blended underneath it.
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // Queue 3000 is Unity's Transparent queue, which draws after opaque geometry at 2000.
            m.renderQueue = 3000;
            return m;
        }

        /// <summary>湿金属地面材质。</summary>
        public static Material WetMetal()
        {
            // If this shader falls back to Standard, the custom properties _Puddle and _NeonTint
            // have no effect.
            var m = new Material(Find("DorraVel/WetMetalFloor"));
            m.SetColor(CyberPalette.BaseColorId, new Color(0.1f, 0.11f, 0.14f));
            m.SetFloat("_Smoothness", 0.86f);
            m.SetFloat("_Puddle", 0.55f);
            // Colour times float scales all four channels, so the tint is about (0.046, 0.33,
            // 0.35) with an alpha of 0.35.
            m.SetColor("_NeonTint", CyberPalette.Cyan * 0.35f);
            return m;
        }

        /// <summary>芝士奶油半透明楔块材质。</summary>
        public static Material CheeseGel()
        {
            var m = new Material(Find("DorraVel/CheeseGel"));
            // The alpha of 0.72 makes the wedge see-through, but only if the resolved shader uses
            // alpha from _BaseColor.
            m.SetColor(CyberPalette.BaseColorId, new Color(1f, 0.62f, 0.22f, 0.72f));
            m.SetColor("_CircuitA", CyberPalette.Magenta);
            m.SetColor("_CircuitB", CyberPalette.Cyan);
            m.SetFloat("_HoleGlow", 2.4f);
            return m;
        }

        /// <summary>全息投影屏材质。</summary>
        public static Material HoloPanel()
        {
            var m = new Material(Find("DorraVel/HoloPanel"));
            m.SetColor(CyberPalette.ColorId, CyberPalette.Cyan);
            m.SetFloat("_ScanSpeed", 1.4f);
            return m;
        }

        /// <summary>中央裂隙等离子体材质。</summary>
        public static Material RiftPlasma()
        {
            var m = new Material(Find("DorraVel/RiftPlasma"));
            m.SetColor(CyberPalette.ColorId, CyberPalette.Magenta);
            m.SetColor("_CoreColor", CyberPalette.Cyan);
            m.SetFloat("_Intensity", 3.2f);
            return m;
        }
    }
}
