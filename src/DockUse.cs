using UnityEngine;

namespace SafeHarbor
{
    /// <summary>
    /// The dry dock's point of use: a Hoverable whose label and E handler live
    /// together.  It defers to a <see cref="DockMechanism"/> beneath it when there
    /// is one.
    /// </summary>
    public class DockUse : MonoBehaviour, Interactable, Hoverable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A mechanism beneath this object takes over, so the hold rule and readiness check
            // apply there too.
            var mech = GetComponentInChildren<DockMechanism>(true);
            if (mech != null) return mech.Interact(user, hold, alt);

            // Without a mechanism the menu opens on any press, held or not.
            var dock = GetComponentInParent<ShipDock>();
            if (dock == null) return false;
            SafeHarborPlugin.OpenDockMenu(dock);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverText()
        {
            return DockMechanism.HoverLabel() + "Dock controls";
        }

        public string GetHoverName() { return "Dry dock"; }
        public float GetHoverOffset() { return 8f; }
    }
}
