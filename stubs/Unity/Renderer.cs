// Stand-in for UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter (Unity engine host): material slots, shadow and sorting settings and a copied property block; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] slots = new Material[0];
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        // The first slot; setting it on a renderer with no slots makes one.
        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set
            {
                if (slots.Length == 0) slots = new Material[1];
                slots[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set => slots = (Material[])value.Clone();
        }

        // The renderer keeps a copy of the block's values, as Unity does.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            this.properties.Clear();
            foreach (var pair in properties.values) this.properties[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        // With no bones to pose, the baked mesh is the shared mesh as it stands.
        public void BakeMesh(Mesh mesh, bool useScale = false) => mesh.CopyFrom(sharedMesh);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
