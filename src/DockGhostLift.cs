using UnityEngine;

namespace SafeHarbor
{
    // Marker component; carries no state or behaviour of its own.
    internal class DockGhostLift : MonoBehaviour
    {
    }
}
