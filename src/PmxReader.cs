/*
 * Parses a PMX 2.0/2.1 binary model into PmxData, keeping vertices with up to four bone weights,
 * triangle indices, texture paths, per-material colour, flags, texture and index count, and bones
 * with parent and inherit links. Every other field is still read and thrown away so the stream
 * stays aligned. Counts, index sizes, floats and cross references are checked while reading or in
 * passes afterwards, and any violation throws before anything is returned. Vertex weights are
 * normalized last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WKPmxAvatar
{
    /// <summary>
    /// Indices is one flat triangle list that the materials split, in order, by their IndexCount
    /// values.
    /// </summary>
    public sealed class PmxData
    {
        public struct V3 { public float X, Y, Z; }
        public sealed class Vertex { public V3 Position, Normal; public float U, V; public int[] Bones = new int[4]; public float[] Weights = new float[4]; }
        public sealed class Material { public string Name; public float R, G, B, A; public byte Flags; public int Texture, IndexCount; }
        /// <summary>
        /// InheritParent stays -1 unless the bone's flags carry an inherit link.
        /// </summary>
        public sealed class Bone { public string Name, English; public V3 Position; public int Parent, InheritParent = -1; public float InheritWeight; public ushort Flags; }
        public string Name;
        public Vertex[] Vertices;
        public int[] Indices;
        public string[] Textures;
        public Material[] Materials;
        public Bone[] Bones;
        /// <summary>
        /// Counts vertices read in deformation modes 3 and 4.
        /// </summary>
        public int ApproximateWeights;
    }

    // Strict PMX 2.0/2.1 parser. Unknown indices/corrupt sizes fail before mesh construction.
    public sealed class PmxReader : IDisposable
    {
        /// <summary>
        /// encoding and the index widths are set by Parse from the header, so Text and Index cannot
        /// be used before that.
        /// </summary>
        private readonly BinaryReader r; private Encoding encoding; private int vertexSize, textureSize, boneSize, additionalUV;
        /// <summary>
        /// leaveOpen is true, so disposing the reader leaves the caller's stream open.
        /// </summary>
        private PmxReader(Stream stream) { r = new BinaryReader(stream, Encoding.UTF8, true); }
        public void Dispose() { r.Dispose(); }
        /// <summary>
        /// Every count is checked before an array is allocated, so a corrupt size throws instead of
        /// allocating huge memory.
        /// </summary>
        private int Count(int max = 2000000) { int n = r.ReadInt32(); if (n < 0 || n > max) throw new InvalidDataException("PMX count out of range: " + n); return n; }
        private byte[] Bytes(int n) { var b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return b; }
        /// <summary>
        /// Strings are length-prefixed byte runs of up to 16 MiB, decoded with the encoding chosen
        /// in the header.
        /// </summary>
        private string Text() { return encoding.GetString(Bytes(Count(16 * 1024 * 1024))); }
        private float F() { float v = r.ReadSingle(); if (float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("Non-finite PMX number"); return v; }
        private PmxData.V3 V3() { return new PmxData.V3 { X = F(), Y = F(), Z = F() }; }
        private void Floats(int n) { for (int i = 0; i < n; i++) F(); }
        private int Index(int size, bool unsigned = false)
        {
            // Signed 1- and 2-byte reads sign-extend, so 0xFF becomes -1 (no reference); unsigned
            // reads are used for vertex indices, which allows up to 65535 with 2 bytes.
            switch (size) { case 1: return unsigned ? r.ReadByte() : (sbyte)r.ReadByte(); case 2: return unsigned ? r.ReadUInt16() : r.ReadInt16(); case 4: return r.ReadInt32(); default: throw new InvalidDataException("Invalid PMX index size"); }
        }
        public static PmxData Read(Stream stream) { using (var reader = new PmxReader(stream)) return reader.Parse(); }
        private PmxData Parse()
        {
            if (Encoding.ASCII.GetString(Bytes(4)) != "PMX ") throw new InvalidDataException("Not PMX");
            float version = F(); if (Math.Abs(version - 2) > .001f && Math.Abs(version - 2.1f) > .001f) throw new InvalidDataException("Only PMX 2.0/2.1 supported");
            // globals[0] picks the text encoding, globals[1] is the count of extra UV vectors (0
            // to 4), and bytes 2 to 7 are index widths, each of which must be 1, 2 or 4.
            byte[] globals = Bytes(r.ReadByte()); if (globals.Length < 8 || globals[0] > 1 || globals[1] > 4) throw new InvalidDataException("Invalid PMX header");
            for (int i = 2; i < 8; i++) if (globals[i] != 1 && globals[i] != 2 && globals[i] != 4) throw new InvalidDataException("Invalid PMX index size");
            // The UTF-8 decoder is created to throw on invalid bytes rather than substitute
            // characters.
            encoding = globals[0] == 0 ? Encoding.Unicode : new UTF8Encoding(false, true); additionalUV = globals[1]; vertexSize = globals[2]; textureSize = globals[3]; boneSize = globals[5];
            // Keeps the first name and skips the three following header texts.
            var m = new PmxData { Name = Text() }; Text(); Text(); Text();
            m.Vertices = new PmxData.Vertex[Count()];
            foreach (int i in Range(m.Vertices.Length))
            {
                // Each extra UV is four floats, read only to advance the stream.
                var v = new PmxData.Vertex { Position = V3(), Normal = V3(), U = F(), V = F() }; Floats(additionalUV * 4);
                byte mode = r.ReadByte();
                switch (mode)
                {
                    case 0: v.Bones[0] = Index(boneSize); v.Weights[0] = 1; break;
                    // Two-bone modes store only the first weight, and the second is its
                    // complement; mode 3 also skips nine floats of extra data.
                    case 1: case 3: v.Bones[0] = Index(boneSize); v.Bones[1] = Index(boneSize); v.Weights[0] = F(); v.Weights[1] = 1 - v.Weights[0]; if (mode == 3) { Floats(9); m.ApproximateWeights++; } break;
                    case 2: case 4: for (int b = 0; b < 4; b++) v.Bones[b] = Index(boneSize); for (int w = 0; w < 4; w++) v.Weights[w] = F(); if (mode == 4) m.ApproximateWeights++; break;
                    default: throw new InvalidDataException("Unknown PMX deformation");
                }
                // The trailing per-vertex float is discarded.
                F(); m.Vertices[i] = v;
            }
            m.Indices = new int[Count(12000000)]; if (m.Indices.Length % 3 != 0) throw new InvalidDataException("Invalid triangle count");
            // Vertex indices are range-checked against the vertex array here, so later code can
            // index Vertices directly.
            for (int i = 0; i < m.Indices.Length; i++) { int idx = Index(vertexSize, true); if (idx < 0 || idx >= m.Vertices.Length) throw new InvalidDataException("Invalid vertex index"); m.Indices[i] = idx; }
            m.Textures = new string[Count(10000)]; for (int i = 0; i < m.Textures.Length; i++) m.Textures[i] = Text();
            m.Materials = new PmxData.Material[Count(10000)];
            long total = 0;
            for (int i = 0; i < m.Materials.Length; i++)
            {
                var mat = new PmxData.Material { Name = Text() }; Text();
                mat.R = F(); mat.G = F(); mat.B = F(); mat.A = F(); Floats(7); mat.Flags = r.ReadByte(); Floats(5);
                // The second texture index and the byte after it are skipped; a texture of -1
                // means no texture.
                mat.Texture = Index(textureSize); Index(textureSize); r.ReadByte(); if (mat.Texture < -1 || mat.Texture >= m.Textures.Length) throw new InvalidDataException("Invalid texture index");
                // Toon mode 0 stores a texture index and mode 1 stores a single byte; any other
                // value throws.
                byte toon = r.ReadByte(); if (toon == 0) Index(textureSize); else if (toon == 1) r.ReadByte(); else throw new InvalidDataException("Invalid toon mode");
                Text(); mat.IndexCount = Count(12000000); if (mat.IndexCount % 3 != 0) throw new InvalidDataException("Invalid material triangles");
                total += mat.IndexCount; m.Materials[i] = mat;
            }
            // Materials must consume exactly all indices, so each material's range of Indices,
            // taken in order, is in bounds.
            if (total != m.Indices.Length) throw new InvalidDataException("Material triangle count mismatch");
            m.Bones = new PmxData.Bone[Count(20000)];
            for (int i = 0; i < m.Bones.Length; i++)
            {
                // The Int32 after the parent index is skipped.
                var b = new PmxData.Bone { Name = Text(), English = Text(), Position = V3(), Parent = Index(boneSize) }; r.ReadInt32();
                ushort flags = r.ReadUInt16(); b.Flags = flags;
                // Flag 0x0001 stores the bone's end as a bone index; otherwise it is stored as
                // three floats.
                if ((flags & 0x0001) != 0) Index(boneSize); else Floats(3);
                if ((flags & 0x0300) != 0) { b.InheritParent = Index(boneSize); b.InheritWeight = F(); }
                if ((flags & 0x0400) != 0) Floats(3); if ((flags & 0x0800) != 0) Floats(6);
                if ((flags & 0x2000) != 0) r.ReadInt32();
                // The IK block holds a target index, an Int32, a float, and a list of links, each
                // with a bone index and optional six limit floats.
                if ((flags & 0x0020) != 0) { Index(boneSize); r.ReadInt32(); F(); int ik = Count(20000); for (int j = 0; j < ik; j++) { Index(boneSize); if (r.ReadByte() != 0) Floats(6); } }
                m.Bones[i] = b;
            }
            // Bone links are checked only after every bone is read, because they may point forward
            // in the list.
            for (int i = 0; i < m.Bones.Length; i++)
            {
                if (m.Bones[i].InheritParent < -1 || m.Bones[i].InheritParent >= m.Bones.Length || m.Bones[i].InheritParent == i) throw new InvalidDataException("Invalid inherit bone index");
                // Walks up the parent chain until -1; an out-of-range parent throws, and so does a
                // chain longer than the bone count. Example: bone 0 with parent 1 and bone 1 with
                // parent 0 exceed two steps and throw.
                for (int p = i, steps = 0; p != -1; p = m.Bones[p].Parent) if (p < 0 || p >= m.Bones.Length || ++steps > m.Bones.Length) throw new InvalidDataException("Invalid/cyclic PMX bone hierarchy");
            }
            foreach (var v in m.Vertices)
            {
                float sum = 0;
                for (int i = 0; i < 4; i++)
                {
                    // A weight outside 0 to 1, or a positive weight on an invalid bone, throws;
                    // zero-weight slots are reset to bone 0 so later lookups stay in range.
                    if (v.Weights[i] < 0 || v.Weights[i] > 1 || (v.Weights[i] > 0 && (v.Bones[i] < 0 || v.Bones[i] >= m.Bones.Length))) throw new InvalidDataException("Invalid bone weight");
                    if (v.Weights[i] == 0) v.Bones[i] = 0;
                    sum += v.Weights[i];
                }
                if (sum < .00001f) throw new InvalidDataException("Zero vertex weight");
                // Example: mode 2 weights 0.5, 0.5, 0.5, 0.5 sum to 2 and become 0.25 each.
                for (int i = 0; i < 4; i++) v.Weights[i] /= sum;
            }
            if (m.Vertices.Length == 0 || m.Bones.Length == 0) throw new InvalidDataException("Empty PMX model");
            return m;
        }
        /// <summary>
        /// Lazy index sequence used by the vertex loop.
        /// </summary>
        private static IEnumerable<int> Range(int n) { for (int i = 0; i < n; i++) yield return i; }
    }
}
