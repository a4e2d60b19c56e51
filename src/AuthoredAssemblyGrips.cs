using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace WKPmxAvatar
{
    [Serializable] public sealed class AssemblyPartIdentity
    { public string Path; public string Mesh; public int Vertices; public int Submeshes; }

    [Serializable] public sealed class AuthoredAssemblyGrip
    {
        public int schema; public int boneCount; public string item; public string sourceRound;
        public string modelSHA256; public AssemblyPartIdentity[] parts; public AuthoredAssemblyHand[] hands;
    }

    [Serializable] public sealed class AuthoredAssemblyHand
    {
        public bool left; public float referencePalmSpan; public string[] bones;
        public float[][] rotations; public float[][] bindPositions;
        public float[] itemRootPosition, itemRootRotation, itemRootScale;
    }

    public static partial class AuthoredAssemblyGrips
    {
        public const string ModelSHA256 = "2ddc88f62ea9c801910904aadbb773833c82d0dd0afad6f614c670235de91e46";

        static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
        static void Values(float[] a, int length)
        {
            if (a == null || a.Length != length) throw new System.IO.InvalidDataException("Assembly grip vector length");
            foreach (float d in a) if (!Finite(d)) throw new System.IO.InvalidDataException("Non-finite assembly grip value");
        }
        /// <summary>
        /// A rotation needs four finite components whose squared length is within 0.001 of 1, so
        /// 0.9995 passes and 0.998 fails.
        /// </summary>
        static void Rotation(float[] a) { Values(a, 4); float f = 0f; foreach (float d in a) f += d * d; if (Mathf.Abs(f - 1f) > .001f) throw new System.IO.InvalidDataException("Assembly grip rotation"); }
        public static AuthoredAssemblyGrip[] Load(string json)
        {
            // Length is capped at 1,048,576 characters before parsing, and null text is rejected.
            if (json == null || json.Length > 1048576) throw new System.IO.InvalidDataException("Assembly grip size cap");
            var grips = JsonConvert.DeserializeObject<AuthoredAssemblyGrip[]>(json);
            // A JSON "null" deserializes to null, so it fails here along with files of more than
            // 128 grips.
            if (grips == null || grips.Length > 128) throw new System.IO.InvalidDataException("Assembly grip count");
            var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var grip in grips)
            {
                Validate(grip);
                // Item names key the grip layer's pose dictionaries, so they must be unique under
                // ordinal comparison.
                if (!names.Add(grip.item)) throw new System.IO.InvalidDataException("Duplicate assembly grip item");
            }
            return grips;
        }
    }
}
