// Stand-in for UnityEngine.Mesh (Unity engine host): vertex, normal, uv, colour and per-submesh index arrays with real bounds and normal recalculation; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private Color[] colorArray = new Color[0];
        private readonly List<int[]> submeshes = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }
        /// <summary>
        /// This value is only stored. No 16-bit limit is enforced here, whereas Unity refuses more
        /// than 65535 vertices on a mesh whose format is UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// This is always true here. In Unity it is false for a mesh whose CPU-side copy was not
        /// kept, and that mesh's data cannot be read back.
        /// </summary>
        public bool isReadable { get; } = true;
        public int vertexCount => positions.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set => positions = (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalArray.Clone();
            set => normalArray = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])uvArray.Clone();
            set => uvArray = (Vector2[])value.Clone();
        }

        public Color[] colors
        {
            get => (Color[])colorArray.Clone();
            set => colorArray = (Color[])value.Clone();
        }

        public Color32[] colors32
        {
            get => System.Array.ConvertAll(colorArray, c => (Color32)c);
            set => colorArray = System.Array.ConvertAll(value, c => (Color)c);
        }

        // All submeshes' indices one after another; setting it leaves a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] indices in submeshes) all.AddRange(indices);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }

        /// <summary>
        /// The body is empty here. In Unity this only marks the mesh's buffers for frequent
        /// updates.
        /// </summary>
        public void MarkDynamic()
        {
        }

        public void Clear(bool keepVertexLayout = true)
        {
            positions = new Vector3[0];
            normalArray = new Vector3[0];
            uvArray = new Vector2[0];
            colorArray = new Color[0];
            submeshes.Clear();
            submeshes.Add(new int[0]);
            bounds = default;
        }

        public void SetVertices(IList<Vector3> inVertices) => positions = Slice(inVertices, 0, inVertices.Count);

        public void SetVertices(IList<Vector3> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            => positions = Slice(inVertices, start, length);

        public void GetVertices(List<Vector3> outVertices)
        {
            outVertices.Clear();
            outVertices.AddRange(positions);
        }

        public void GetNormals(List<Vector3> outNormals)
        {
            outNormals.Clear();
            outNormals.AddRange(normalArray);
        }

        /// <summary>
        /// The channel argument is ignored, so every channel writes the one array that uv returns.
        /// Unity keeps a separate set of coordinates per channel.
        /// </summary>
        public void SetUVs(int channel, IList<Vector2> uvs) => uvArray = Slice(uvs, 0, uvs.Count);

        public void SetUVs(int channel, IList<Vector2> uvs, int start, int length) => uvArray = Slice(uvs, start, length);

        public void SetColors(IList<Color> inColors) => colorArray = Slice(inColors, 0, inColors.Count);

        public void SetColors(IList<Color32> inColors) => SetColors(inColors, 0, inColors.Count);

        public void SetColors(IList<Color32> inColors, int start, int length)
        {
            colorArray = new Color[length];
            for (int i = 0; i < length; i++) colorArray[i] = inColors[start + i];
        }

        public void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetTriangles(triangles, 0, triangles.Count, submesh, calculateBounds, baseVertex);

        /// <summary>
        /// No index is checked against vertexCount, and the count is not checked to be a multiple
        /// of three, as Unity does before reporting an error. An index past the vertices makes
        /// RecalculateNormals throw IndexOutOfRangeException.
        /// </summary>
        public void SetTriangles(IList<int> triangles, int trianglesStart, int trianglesLength, int submesh,
            bool calculateBounds = true, int baseVertex = 0)
        {
            var indices = new int[trianglesLength];
            for (int i = 0; i < trianglesLength; i++) indices[i] = triangles[trianglesStart + i] + baseVertex;
            submeshes[submesh] = indices;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = positions[0], max = positions[0];
            foreach (Vector3 p in positions)
            {
                min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                max = Vector3.Max(max, p);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each vertex, then normalised.
        public void RecalculateNormals()
        {
            var sums = new Vector3[positions.Length];
            foreach (int[] indices in submeshes)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalArray = sums;
        }

        // Copies every array of another mesh (baking and instantiation).
        internal void CopyFrom(Mesh source)
        {
            positions = source.vertices;
            normalArray = source.normals;
            uvArray = source.uv;
            colorArray = source.colors;
            submeshes.Clear();
            foreach (int[] indices in source.submeshes) submeshes.Add((int[])indices.Clone());
            bounds = source.bounds;
            indexFormat = source.indexFormat;
        }

        private static T[] Slice<T>(IList<T> source, int start, int length)
        {
            var copy = new T[length];
            for (int i = 0; i < length; i++) copy[i] = source[start + i];
            return copy;
        }
    }
}
