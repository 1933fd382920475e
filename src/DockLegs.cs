/*
 * Hangs each child transform as a vertical leg below its matching anchor, dividing the leg size by
 * the model's x scale.
 */
using UnityEngine;

namespace SafeHarbor
{
    class DockLegs : MonoBehaviour
    {
        public float Length = 20f;
        public float Diameter = 0.5f;
        public Vector3[] Anchors = null;

        public void Fit(Transform model)
        {
            if (model == null || Anchors == null)
            {
                return;
            }
            // Only the x scale is read, and the 0.001 floor keeps the divisions below finite when
            // the scale is zero.
            float modelScale = Mathf.Max(0.001f, Mathf.Abs(model.localScale.x));
            // For example, Length 20 at model scale 2 gives halfLength 5, used as both the
            // downward offset and the y scale.
            float halfLength = Length / (2f * modelScale); 
            float diameter = Diameter / modelScale;
            // Children or anchors past the shorter of the two counts are left unchanged.
            int count = Mathf.Min(transform.childCount, Anchors.Length);
            for (int j = 0; j < count; ++j)
            {
                Transform leg = transform.GetChild(j);
                Vector3 anchor = Anchors[j];
                leg.localPosition = new Vector3(anchor.x, anchor.y - halfLength, anchor.z);
                leg.localRotation = Quaternion.identity;
                leg.localScale = new Vector3(diameter, halfLength, diameter);
            }
        }
    }
}
