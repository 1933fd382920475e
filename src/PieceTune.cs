using System;

namespace SafeHarbor
{
    /// <summary>Placement tuning for one named piece of the dock.</summary>
    [Serializable]
    public class PieceTune
    {
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        /// <summary>
        /// The piece this entry applies to, matched by name.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// Defaults to 1 so an entry that omits the scale keeps the piece at its authored size.
        /// </summary>
        public float Scale = 1f;
    }
}
