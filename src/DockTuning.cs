/*
 * Holds placement offsets for the dock as plain public fields that can be serialized, plus a list
 * of PieceTune entries, one for each named piece. Any field left unset keeps the default given
 * here.
 */
using System;
using System.Collections.Generic;

namespace SafeHarbor
{
    /// <summary>Placement tuning for the dock, its berth, ship, lamps, lights and pieces.</summary>
    [Serializable]
    public class DockTuning
    {
        public float GlobalX;
        public float GlobalY;
        public float GlobalZ;
        public float GlobalYaw;
        public float BerthX;
        public float BerthY;
        public float BerthZ;
        public float BerthYaw;
        public float ShipLevel;
        public bool HasShipPose;
        public float ShipX;
        public float ShipY;
        public float ShipZ;
        public float ShipRotX;
        public float ShipRotY;
        public float ShipRotZ;
        public float LampX;
        public float Lamp2X;
        public float LightNudgeX;
        public float LightNudgeY;
        public float LightNudgeZ;
        public float Light2NudgeX;
        public float Light2NudgeY;
        public float Light2NudgeZ;
        public float Light3NudgeX;
        public float Light3NudgeY;
        public float Light3NudgeZ;
        /// <summary>
        /// Starts at 1, not 0 like the offsets above, so a new instance sets no shrink of its own.
        /// </summary>
        public float GlobalScale = 1f;
        /// <summary>
        /// With ShipRotX, ShipRotY and ShipRotZ at zero, this default of 1 gives (0,0,0,1), which
        /// is the identity quaternion.
        /// </summary>
        public float ShipRotW = 1f;
        public float LampY = 0.5f;
        public float LampZ = -6f;
        public float Lamp2Y = 0.5f;
        /// <summary>
        /// This mirrors LampZ's default of -6, so the two lamps start 6 units either side of zero
        /// on Z.
        /// </summary>
        public float Lamp2Z = 6f;
        public float LampScale = 1f;
        public string DeckMaterial = "";
        /// <summary>
        /// Starts empty, not null, so a new instance can be looped over or added to straight away.
        /// </summary>
        public List<PieceTune> Pieces = new List<PieceTune>();
    }
}
