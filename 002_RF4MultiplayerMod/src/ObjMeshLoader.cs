/*
 * Reads a Wavefront OBJ file line by line into arrays ready for a mesh. Positions, texture
 * coordinates and normals are collected in file order. Each face corner's index triple is mapped
 * to one output vertex, so corners sharing position, UV and normal share an index, and faces are
 * split into triangles as fans. Load returns null when the file is missing or yields no triangles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RF4MultiplayerMod
{
    internal sealed class ObjMeshData
    {
        /// <summary>
        /// Vertices, Normals and UVs are parallel arrays of equal length; Triangles indexes into
        /// them, three entries per triangle.
        /// </summary>
        public Vector3[] Vertices { get; init; } = Array.Empty<Vector3>();
        public Vector3[] Normals { get; init; } = Array.Empty<Vector3>();
        public Vector2[] UVs { get; init; } = Array.Empty<Vector2>();
        public int[] Triangles { get; init; } = Array.Empty<int>();
        public bool HasNormals { get; init; }
    }

    /// <summary>
    /// Minimal Wavefront OBJ reader (v, vn, vt, f).
    /// </summary>
    internal static class ObjMeshLoader
    {
        public static ObjMeshData Load(string path)
        {
            if (!File.Exists(path)) return null;

            var verts = new List<Vector3>(1024);
            var norms = new List<Vector3>(1024);
            var uvs = new List<Vector2>(1024);

            var outV = new List<Vector3>(2048);
            var outN = new List<Vector3>(2048);
            var outUV = new List<Vector2>(2048);
            var outT = new List<int>(4096);
            // OBJ indexes positions, UVs and normals separately, while the output needs one index
            // per vertex. A triple such as (4, 2, 7) gets an output slot on first sight and reuses
            // it afterwards.
            var dedup = new Dictionary<(int v, int vt, int vn), int>(2048);
            bool hasN = false;

            // Holds one face's output indexes; corners beyond the 32nd are ignored.
            Span<int> polyIdx = stackalloc int[32];

            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.Length < 2 || line[0] == '#') continue;

                if (line.StartsWith("v ", StringComparison.Ordinal))
                {
                    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4 &&
                        TryF(p[1], out float x) && TryF(p[2], out float y) && TryF(p[3], out float z))
                        verts.Add(new Vector3(x, y, z));
                    continue;
                }

                if (line.StartsWith("vn ", StringComparison.Ordinal))
                {
                    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4 &&
                        TryF(p[1], out float x) && TryF(p[2], out float y) && TryF(p[3], out float z))
                        norms.Add(new Vector3(x, y, z));
                    continue;
                }

                if (line.StartsWith("vt ", StringComparison.Ordinal))
                {
                    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 3 && TryF(p[1], out float u) && TryF(p[2], out float v))
                        uvs.Add(new Vector2(u, v));
                    continue;
                }

                if (!line.StartsWith("f ", StringComparison.Ordinal))
                    continue;

                var tok = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length < 4)
                    continue;

                int count = 0;
                for (int i = 1; i < tok.Length && count < polyIdx.Length; i++)
                {
                    // A token may be v, v/vt, v//vn or v/vt/vn. An empty slot parses to -1; a
                    // missing UV becomes (0, 0) and a missing normal becomes Vector3.Up.
                    var parts = tok[i].Split('/', StringSplitOptions.None);
                    int vi = ParseIdx(parts[0], verts.Count);
                    int ti = parts.Length > 1 ? ParseIdx(parts[1], uvs.Count) : -1;
                    int ni = parts.Length > 2 ? ParseIdx(parts[2], norms.Count) : -1;
                    // A corner whose position index is invalid, or refers to a vertex not yet
                    // read, is dropped. A face can therefore end with fewer than three corners and
                    // produce no triangle.
                    if (vi < 0 || vi >= verts.Count)
                        continue;

                    var key = (vi, ti, ni);
                    if (!dedup.TryGetValue(key, out int outIdx))
                    {
                        outIdx = outV.Count;
                        outV.Add(verts[vi]);
                        outUV.Add(ti >= 0 && ti < uvs.Count ? uvs[ti] : new Vector2(0f, 0f));
                        outN.Add(ni >= 0 && ni < norms.Count ? norms[ni] : Vector3.Up);
                        if (ni >= 0 && ni < norms.Count) hasN = true;
                        dedup[key] = outIdx;
                    }

                    polyIdx[count++] = outIdx;
                }

                // Fan triangulation from the first corner: a quad a, b, c, d gives (a, b, c) and
                // (a, c, d), and n corners give n - 2 triangles.
                for (int i = 1; i + 1 < count; i++)
                {
                    outT.Add(polyIdx[0]);
                    outT.Add(polyIdx[i]);
                    outT.Add(polyIdx[i + 1]);
                }
            }

            if (outV.Count == 0 || outT.Count == 0)
                return null;

            return new ObjMeshData
            {
                Vertices = outV.ToArray(),
                Normals = outN.ToArray(),
                UVs = outUV.ToArray(),
                Triangles = outT.ToArray(),
                HasNormals = hasN
            };
        }

        private static bool TryF(string s, out float v)
        {
            // InvariantCulture makes a decimal point parse the same whatever the system locale.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Turns OBJ's 1-based index into 0-based, and a negative index into one relative to the
        /// elements read so far. With 10 vertices, 3 maps to 2 and -1 maps to 9; zero or unparsable
        /// text gives -1.
        /// </summary>
        private static int ParseIdx(string s, int listCount)
        {
            if (string.IsNullOrEmpty(s)) return -1;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return -1;
            if (i > 0) return i - 1;
            if (i < 0) return listCount + i; // negative indices are from end
            return -1;
        }
    }
}
