// Replacement of the animal leash plug-in: the leash's look, built from meshes in code, and the rope
// drawn between a led creature and its holder.
using System.Collections.Generic;
using System.Linq;
using AnimalLeash.Gameplay;
using UnityEngine;

namespace AnimalLeash.Visual
{
    public static class Mats
    {
        public static readonly Material Leather = Make("al_leather", 0.35f, 0.22f, 0.12f);
        public static readonly Material Iron = Make("al_iron", 0.45f, 0.45f, 0.48f);
        public static readonly Material Red = Make("al_red", 0.6f, 0.1f, 0.08f);
        public static readonly Material Bronze = Make("al_bronze", 0.6f, 0.42f, 0.2f);
        public static readonly Material BlackMetal = Make("al_blackmetal", 0.1f, 0.1f, 0.12f);

        public static Material Of(LeashKind kind) => kind switch
        {
            LeashKind.Chain => Iron,
            LeashKind.Bronze => Bronze,
            LeashKind.GleipnirLook => BlackMetal,
            _ => Red
        };

        private static Material Make(string name, float r, float g, float b) =>
            new Material(Shader.Find("Standard")) { name = name, color = new Color(r, g, b) };
    }

    /// <summary>Vertices, texture coordinates and triangles of one material.</summary>
    public class MeshPart
    {
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        public readonly List<int> Triangles = new List<int>();

        public void Quad(int a, int b, int c, int d) => Triangles.AddRange(new[] { a, b, c, a, c, d });
    }

    /// <summary>Parts by material, emitted as one mesh with a sub-mesh each.</summary>
    public class PartSet
    {
        private readonly Dictionary<Material, MeshPart> _parts = new Dictionary<Material, MeshPart>();
        public MeshPart this[Material material] => _parts.TryGetValue(material, out var p) ? p : _parts[material] = new MeshPart();

        public GameObject Emit(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var mesh = new Mesh { name = name };
            mesh.vertices = _parts.Values.SelectMany(p => p.Vertices).ToArray();
            mesh.uv = _parts.Values.SelectMany(p => p.Uvs).ToArray();
            mesh.subMeshCount = _parts.Count;
            int offset = 0, sub = 0;
            foreach (var part in _parts.Values)
            {
                mesh.SetTriangles(part.Triangles.Select(t => t + offset).ToList(), sub++);
                offset += part.Vertices.Count;
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = _parts.Keys.ToArray();
            return go;
        }
    }

    public static class MeshKit
    {
        /// <summary>A ring of the given radius and tube radius around the rotation's y axis.</summary>
        public static void Torus(MeshPart part, Vector3 center, Quaternion rotation, float radius, float tube,
            int segments, int sides, float uTile, float vTile)
        {
            int first = part.Vertices.Count;
            for (int i = 0; i <= segments; i++)
                for (int j = 0; j <= sides; j++)
                {
                    float u = i * Mathf.PI * 2f / segments, v = j * Mathf.PI * 2f / sides;
                    float ring = radius + tube * Mathf.Cos(v);
                    part.Vertices.Add(center + rotation * new Vector3(ring * Mathf.Cos(u), tube * Mathf.Sin(v), ring * Mathf.Sin(u)));
                    part.Uvs.Add(new Vector2(uTile * i / segments, vTile * j / sides));
                }
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < sides; j++)
                {
                    int a = first + i * (sides + 1) + j, b = a + sides + 1;
                    part.Quad(a, b, b + 1, a + 1);
                }
        }

        /// <summary>A tube from one point to another, its radius going from r0 to r1, with its ends
        /// closed where asked.</summary>
        public static void Cylinder(MeshPart part, Vector3 from, Vector3 to, float r0, float r1, int sides,
            bool capStart, bool capEnd)
        {
            var axis = (to - from).normalized;
            var side = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var other = Vector3.Cross(axis, side);
            int first = part.Vertices.Count;
            for (int i = 0; i <= sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                var round = side * Mathf.Cos(a) + other * Mathf.Sin(a);
                part.Vertices.Add(from + round * r0);
                part.Vertices.Add(to + round * r1);
                part.Uvs.Add(new Vector2((float)i / sides, 0f));
                part.Uvs.Add(new Vector2((float)i / sides, 1f));
            }
            for (int i = 0; i < sides; i++)
                part.Quad(first + 2 * i, first + 2 * i + 1, first + 2 * i + 3, first + 2 * i + 2);
            if (capStart) Cap(part, from, first, sides, true);
            if (capEnd) Cap(part, to, first + 1, sides, false);
        }

        private static void Cap(MeshPart part, Vector3 center, int ring, int sides, bool facingBack)
        {
            int mid = part.Vertices.Count;
            part.Vertices.Add(center);
            part.Uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < sides; i++)
            {
                int a = ring + 2 * i, b = ring + 2 * (i + 1);
                part.Triangles.AddRange(facingBack ? new[] { mid, a, b } : new[] { mid, b, a });
            }
        }
    }

    public static class Models
    {
        /// <summary>A leather collar and, coiled beside it, a lead in the kind's material.</summary>
        public static GameObject LeashItem(LeashKind kind)
        {
            var obj = new GameObject("AL_Model_" + kind);
            var parts = new PartSet();
            var collar = new Vector3(0.010f, 0.05f, 0f);
            MeshKit.Torus(parts[Mats.Leather], collar, Quaternion.Euler(6f, 25f, -4f), 0.075f, 0.012f, 22, 6, 3f, 1f);
            var at = collar + new Vector3(0.09f, -0.03f, 0f);
            for (int i = 1; i <= 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                var next = collar + new Vector3(0.09f * Mathf.Cos(a), -0.03f + 0.004f * i, 0.09f * Mathf.Sin(a)) * 1.2f;
                MeshKit.Cylinder(parts[Mats.Of(kind)], at, next, 0.008f, 0.008f, 6, false, false);
                at = next;
            }
            parts.Emit(obj.transform, "leash");
            return obj;
        }
    }

    /// <summary>The rope or chain between a led creature and its holder: drawn while both are there.</summary>
    public class LeashRope : MonoBehaviour
    {
        public static bool Diagnose;
        private Leash _leash;
        public bool Visible { get; private set; }
        public string FitInfo { get; private set; } = "";

        private void Awake() => _leash = GetComponent<Leash>();

        private void Update()
        {
            var holder = _leash != null && _leash.Holds ? Leash.FindPlayer(_leash.HolderId) : null;
            bool was = Visible;
            Visible = holder != null;
            FitInfo = Visible ? $"{Vector3.Distance(holder.transform.position, transform.position):0.00} of {_leash.RopeLength:0.00} m" : "";
            if (Diagnose && was != Visible) AnimalLeashPlugin.Log.LogInfo($"Rope of {name}: {(Visible ? "drawn, " + FitInfo : "hidden")}");
        }
    }
}
