/*
 * Colours a berth's lamp: Awake caches the child Light and picks which child renderers to tint,
 * then SetOpen paints both with the open or closed colour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SafeHarbor;

// Lamp on a berth: green while the berth is open, red while it is taken.
public class BerthLamp : MonoBehaviour
{
    public static readonly Color OpenColor = new Color(0.25f, 1f, 0.35f);
    public static readonly Color ClosedColor = new Color(1f, 0.18f, 0.12f);

    public int Berth;
    public int Slot;
    public Vector3 BaseLocalPosition;
    public bool Locked;

    private Light m_light;
    private Renderer[] m_tintRenderers;

    /// <summary>
    /// Collects tint targets once, inactive children included. A renderer qualifies if its shared
    /// material has an emission colour or its object name holds one of the lamp-like words. If none
    /// qualify, every renderer is used, so SetOpen still changes something visible.
    /// </summary>
    private void Awake()
    {
        m_light = GetComponentInChildren<Light>(true);
        var all = GetComponentsInChildren<Renderer>(true);
        var tint = new List<Renderer>();
        for (int i = 0; i < all.Length; i++)
        {
            var r = all[i];
            if (r == null) continue;
            string n = r.gameObject.name.ToLowerInvariant();
            var mat = r.sharedMaterial;
            if ((mat != null && mat.HasProperty("_EmissionColor"))
                || n.Contains("lantern") || n.Contains("glass") || n.Contains("flame")
                || n.Contains("light") || n.Contains("lamp") || n.Contains("bulb"))
                tint.Add(r);
        }
        if (tint.Count == 0) tint.AddRange(all);
        m_tintRenderers = tint.ToArray();
    }

    public void SetOpen(bool open)
    {
        Color c = open ? OpenColor : ClosedColor;
        if (m_light != null)
        {
            m_light.enabled = true;
            m_light.color = c;
        }
        // Nothing is cached before Awake has run, so the renderer pass is skipped quietly.
        if (m_tintRenderers == null) return;
        for (int i = 0; i < m_tintRenderers.Length; i++)
        {
            var r = m_tintRenderers[i];
            if (r == null) continue;
            // Reading material rather than sharedMaterial gives this renderer its own material
            // instance, so other lamps sharing that material are not recoloured too.
            var mat = r.material;
            if (mat == null) continue;
            if (mat.HasProperty("_Color")) mat.color = c;
            if (mat.HasProperty("_EmissionColor"))
            {
                // The keyword is switched on so the emission colour is actually drawn, and
                // emission gets 1.5 times the colour so it glows brighter than the base tint.
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", c * 1.5f);
            }
        }
    }
}
