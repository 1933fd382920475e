using UnityEngine;

namespace SafeHarbor
{
    /// <summary>
    /// Points of interaction (the proxies are just model parts):
    ///   tripo_part_139 — the PULL (smart hotspot): E opens the dock controls.
    ///   tripo_part_13  — the INDICATOR: it turns as the lever throws.
    ///
    /// The parts are found BY THEIR NAMES beneath the model.
    /// </summary>
    public class DockMechanism : MonoBehaviour, Interactable, Hoverable
    {
        public const string LeverName = "tripo_part_139";
        public const string GearName  = "tripo_part_13";

        /// <summary>
        /// The turn of the lever and the gear when the lever is fully thrown, about the local Z axis.
        /// </summary>
        const float PullDegrees = -45f;

        Transform m_lever, m_gear;
        Quaternion m_leverRest, m_gearRest;
        float m_shown, m_goal;
        bool m_ready, m_bound;
        bool m_poseSynced;

        /// <summary>Binds the lever and gear found beneath <paramref name="model"/>.</summary>
        public static void Install(Transform model)
        {
            if (model == null) return;
            var lever = FindPart(model, LeverName);
            var gear  = FindPart(model, GearName);
            if (lever == null || gear == null)
            {
                Jotunn.Logger.LogWarning($"Safe Harbor: lever/gear parts not found " +
                    $"(lever={lever != null} gear={gear != null}).");
                return;
            }

            // Both parts pivot about the centre of the gear's geometry, taken from the gear's frame
            // into its parent's.
            var pivot = gear.localPosition + gear.localRotation * Vector3.Scale(gear.localScale, PartCenter(gear));
            // The lever takes the same point, so it only lines up when both parts share one parent.
            ShiftPivot(gear,  pivot);
            ShiftPivot(lever, pivot);

            // Install on the LEVER (the PULL).
            DockMechanism mechanism = lever.GetComponent<DockMechanism>();
            // Reusing an existing component keeps a second Install on the same model from stacking
            // a second mechanism on the lever.
            if (mechanism == null) mechanism = lever.gameObject.AddComponent<DockMechanism>();
            mechanism.m_lever = lever;
            mechanism.m_gear = gear;
            // The rest poses are read after ShiftPivot has moved the parts, so every later turn is
            // applied about the gear's centre.
            mechanism.m_leverRest = lever.localRotation;
            mechanism.m_gearRest = gear.localRotation;
            mechanism.m_ready = true;
            AddSwitchHotspot(lever);
            if (model.GetComponent<DockUse>() == null) model.gameObject.AddComponent<DockUse>();
            Jotunn.Logger.LogInfo($"Safe Harbor: lever {LeverName} drives gear {GearName}.");
        }

        /// <summary>
        /// The pull as a SMART hotspot: a transform CHILD of the lever part, so
        /// it rotates/moves with the model.
        /// </summary>
        static void AddSwitchHotspot(Transform lever)
        {
            // A cloned model already carries the hotspot, so a second one is never added under the
            // lever.
            if (lever.Find("DryDockSwitch") != null) return;
            var go = new GameObject("DryDockSwitch");
            go.layer = SafeHarborAppearance.InteractLayer();
            go.transform.SetParent(lever, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // Unity multiplies collider size by lossyScale, so the lever's scale
            // is cancelled here to keep the hotspot a fixed size.
            float lx = Mathf.Max(0.001f, Mathf.Abs(lever.lossyScale.x));
            // With a lever lossyScale.x of 3, the local scale becomes 0.3 and the unit box spans
            // 0.9 in world units; the 0.001 floor keeps a zero scale from dividing by zero.
            go.transform.localScale = Vector3.one * (0.9f / lx);

            var box = go.AddComponent<BoxCollider>();
            box.size = Vector3.one;

            if (go.GetComponent<DockUse>() == null) go.AddComponent<DockUse>();
        }

        // Behaviours on a piece that was cloned into existence are bound here
        // from the transform they ride on.
        void OnEnable()
        {
            // Install already bound this instance; rebinding here would overwrite the rest poses
            // it recorded.
            if (m_bound) return;
            m_lever = transform;

            // Walk up to the model root, then find the gear beneath it.
            Transform p = transform;
            // If no ancestor is named SafeHarborModel, p ends null and the mechanism stays
            // unready.
            while (p != null && p.name != "SafeHarborModel")
                p = p.parent;
            m_gear = p != null ? FindPart(p, GearName) : null;

            m_leverRest = m_lever.localRotation;
            m_gearRest = m_gear != null ? m_gear.localRotation : Quaternion.identity;
            m_ready = m_gear != null;
            // An instance that found no gear stays unbound, so OnEnable tries again the next time
            // the object is enabled.
            m_bound = m_ready;
        }

        /// <summary>
        /// Drive the mechanism from the ship's dry-dock state.
        /// </summary>
        public void SetPulled(bool pulled) { m_goal = pulled ? 1f : 0f; }

        /// <summary>
        /// Below the halfway goal it throws, otherwise it returns, so repeated calls alternate.
        /// </summary>
        public void Toggle() { SetPulled(m_goal < 0.5f); }

        void Update()
        {
            if (!m_ready || m_lever == null || m_gear == null) return;

            // Once the dock's ZNetView is valid, read the state a single time:
            // with no free berth the lever starts fully thrown.
            if (!m_poseSynced)
            {
                var dock = GetComponentInParent<ShipDock>();
                var nview = dock != null ? dock.GetComponent<ZNetView>() : null;
                if (nview != null && nview.IsValid())
                {
                    m_poseSynced = true;
                    if (!dock.TryFindFreeBerth(out _))
                    {
                        m_goal = 1f;
                        // Setting the shown value too makes the lever appear thrown at once
                        // instead of animating there on load.
                        m_shown = 1f;
                    }
                }
            }

            // A full throw from 0 to 1 takes 0.45 seconds; at 60 fps each frame advances about
            // 0.037.
            m_shown = Mathf.MoveTowards(m_shown, m_goal, Time.deltaTime / 0.45f);
            // SmoothStep eases both ends, so at the midpoint of the travel the gear sits at -22.5
            // degrees.
            float deg = PullDegrees * Mathf.SmoothStep(0f, 1f, m_shown);
            Quaternion turn = Quaternion.Euler(0f, 0f, deg);

            // ABSOLUTE every frame, so an accumulating Rotate never drifts.
            m_lever.localRotation = m_leverRest * turn;
            m_gear.localRotation = m_gearRest * turn;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, so one press opens the menu once rather than on every
            // held frame.
            if (hold || !m_ready) return false;
            var dock = GetComponentInParent<ShipDock>();
            if (dock == null) return false;
            SafeHarborPlugin.OpenDockMenu(dock);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverText()
        {
            return HoverLabel() + "Dock controls";
        }

        public string GetHoverName() { return "Lever"; }

        public float GetHoverOffset() { return 8f; }

        internal static string HoverLabel()
        {
            string key = "E";
            if (ZInput.instance != null)
                key = ZInput.instance.GetBoundKeyString("Use", false);
            return "[<color=yellow><b>" + key + "</b></color>] ";
        }

        // ---- naming ------------------------------------------------------------

        static Transform FindPart(Transform model, string name)
        {
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != name) continue;
                // Never match a holder nested inside a part of the same name.
                if (t.parent != null && t.parent.name == name) continue;
                return t;
            }
            return null;
        }

        /// <summary>
        /// Position, in the part's own local space, of the part's mesh CENTRE.
        /// A part's transform origin is usually nowhere near the centre, so the
        /// pivot has to be taken from the geometry.
        /// </summary>
        static Vector3 PartCenter(Transform part)
        {
            // Axis-aligned box over every MeshFilter in the part's own hierarchy,
            // measured in the part's frame.
            var filters = part.GetComponentsInChildren<MeshFilter>(true);
            bool any = false;
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            for (int i = 0; i < filters.Length; i++)
            {
                var mf = filters[i];
                if (mf == null || mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;                 // local to the mesh
                // Each MeshFilter has its own local transform — fold its centre into
                // the part's frame.
                Vector3 centerInPart = part.InverseTransformPoint(mf.transform.TransformPoint(b.center));
                Vector3 ext = b.extents;
                // Using lossyScale gives world-sized extents; they match the part's frame only
                // when the part itself is unscaled and the mesh is not rotated relative to it.
                Vector3 ls = mf.transform.lossyScale;
                Vector3 halfInPart = new Vector3(
                    Mathf.Abs(ext.x * ls.x),
                    Mathf.Abs(ext.y * ls.y),
                    Mathf.Abs(ext.z * ls.z));
                Vector3 pLo = centerInPart - halfInPart;
                Vector3 pHi = centerInPart + halfInPart;
                if (!any) { lo = pLo; hi = pHi; any = true; }
                else
                {
                    lo = Vector3.Min(lo, pLo);
                    hi = Vector3.Max(hi, pHi);
                }
            }
            // A part with no meshes keeps its own origin as the pivot.
            if (!any) return Vector3.zero;
            return (lo + hi) * 0.5f;
        }

        /// <summary>Make <paramref name="pivotInParent"/> the part's origin, moving every
        /// child back by the same amount so the group keeps its own body.</summary>
        static void ShiftPivot(Transform part, Vector3 pivotInParent)
        {
            // The pivot is given in the part's parent space, so the difference is the offset to
            // add to localPosition.
            Vector3 offset = pivotInParent - part.localPosition;
            // The children sit in the part's own frame, so they move back by the offset taken into
            // it.
            Vector3 back = Matrix4x4.TRS(Vector3.zero, part.localRotation, part.localScale).inverse.MultiplyVector(offset);
            for (int i = 0; i < part.childCount; i++)
                part.GetChild(i).localPosition -= back;
            part.localPosition += offset;
        }
    }
}
