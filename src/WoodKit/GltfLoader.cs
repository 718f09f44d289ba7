/*
 * Turns a binary glTF (.glb) into a GameObject tree. LoadEmbedded reads a manifest resource into
 * bytes. Load parses those bytes with SharpGLTF and makes a named root under the given parent. Add
 * then recurses through the default scene's nodes, copying each node's local translation, rotation
 * and scale. Each node's mesh primitives are merged into one Unity mesh with a single material
 * taken from the first primitive's base colour.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BELVIVIK.ElleFen;
using UnityEngine;
using Gltf = SharpGLTF.Schema2;

namespace BELVIVIK.WoodKit;

// Builds .glb models as object trees: one object a node, with its mesh and base colour.
internal static class GltfLoader
{
    // A .glb embedded in this assembly under its file name
    public static GameObject LoadEmbedded(string file, Transform parent)
    {
        using Stream s = typeof(GltfLoader).Assembly.GetManifestResourceStream(file);
        // ParseGLB takes a byte array, so the stream is copied to memory. For a missing resource
        // the stream is null, and CopyTo throws.
        using var m = new MemoryStream();
        s.CopyTo(m);
        // The root is named after the file without its extension: "AQ_Angel.glb" gives "AQ_Angel".
        return Load(m.ToArray(), Path.GetFileNameWithoutExtension(file), parent);
    }

    public static GameObject Load(byte[] data, string name, Transform parent)
    {
        var root = new GameObject(name);
        root.transform.SetParent(parent, false);
        foreach (Gltf.Node n in Gltf.ModelRoot.ParseGLB(data).DefaultScene.VisualChildren) { Add(n, root.transform); }
        return root;
    }

    private static void Add(Gltf.Node n, Transform parent)
    {
        var go = new GameObject(n.Name ?? "Node");
        go.transform.SetParent(parent, false);
        var t = n.LocalTransform;
        // Components are copied as they are, with no axis flip from glTF's right-handed space.
        go.transform.localPosition = new Vector3(t.Translation.X, t.Translation.Y, t.Translation.Z);
        go.transform.localRotation = new Quaternion(t.Rotation.X, t.Rotation.Y, t.Rotation.Z, t.Rotation.W);
        go.transform.localScale = new Vector3(t.Scale.X, t.Scale.Y, t.Scale.Z);
        if (n.Mesh != null)
        {
            // The primitives share one mesh, in the first one's material.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            foreach (Gltf.MeshPrimitive p in n.Mesh.Primitives)
            {
                // first shifts each primitive's indices past the vertices already added: after 24
                // vertices, a second primitive's index 0 is stored as 24.
                int first = verts.Count;
                verts.AddRange(p.GetVertexAccessor("POSITION").AsVector3Array().Select(v => new Vector3(v.X, v.Y, v.Z)));
                // Only positions and indices are copied, so the mesh has no normals or UVs.
                tris.AddRange(p.GetIndices().Select(i => first + (int)i));
            }
            var mesh = new Mesh { vertices = verts.ToArray(), triangles = tris.ToArray() };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Gltf.Material mat = n.Mesh.Primitives[0].Material;
            // A node with no material or no BaseColor channel gets white, with every component 1.
            System.Numerics.Vector4 c = mat?.FindChannel("BaseColor")?.Color ?? System.Numerics.Vector4.One;
            // Shared by name and colour, so each load reuses the material.
            go.AddComponent<MeshRenderer>().sharedMaterial = FortifyApi.Mat($"glb_{mat?.Name}_{c}", new Color(c.X, c.Y, c.Z, c.W), 0f, 0.5f);
        }
        // Children are built after their parent's transform is set, so their local values nest
        // under it.
        foreach (Gltf.Node k in n.VisualChildren) { Add(k, go.transform); }
    }
}
