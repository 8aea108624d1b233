using AnimalLeash.Visual;
using UnityEngine;

namespace MonsterLeash.Visual;

// The monster leash is the animal leash with iron spikes around the collar.
internal static class LeashModel
{
    /// <summary>
    /// Starts from the red animal leash model and adds the collar band and spikes as one extra
    /// "spikes" object.
    /// </summary>
    public static GameObject Build()
    {
        var obj = Models.LeashItem(AnimalLeash.Gameplay.LeashKind.Red);

        var parts = new PartSet();
        var tilt = Quaternion.Euler(6f, 25f, -4f);
        var collar = new Vector3(0.010f, 0.05f, 0f);
        // Iron band around the leather collar...
        MeshKit.Torus(parts[Mats.Leather], collar + Vector3.up * 0.012f, tilt,
            0.075f, 0.017f, 22, 6, 3f, 1f);
        MeshKit.Torus(parts[Mats.Iron], collar + Vector3.up * 0.024f, tilt,
            0.077f, 0.009f, 22, 6, 3f, 1f);
        // ...and eight spikes pointing outwards, around the whole collar.
        for (int i = 0; i < 8; i++)
        {
            // The angle steps by 45° (2π / 8), which spaces the eight spikes evenly around the
            // collar.
            float a = i * Mathf.PI * 2f / 8f;
            var outward = tilt * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // The spike roots sit at radius 0.088, just outside the iron band's outer edge (0.077
            // + 0.009 = 0.086).
            var root = collar + Vector3.up * 0.018f + outward * 0.088f;
            MeshKit.Cylinder(parts[Mats.Iron], root, root + outward * 0.035f
                + Vector3.up * 0.006f, 0.009f, 0.0008f, 8, true, true);
        }
        parts.Emit(obj.transform, "spikes");
        return obj;
    }
}
