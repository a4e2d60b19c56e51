/*
 * Loads and checks assembly grips from JSON: Load caps the text size, parses an array with
 * Newtonsoft.Json, runs Validate on each grip and rejects repeated item names. Validate ties a
 * grip to one model through a fixed SHA-256 string and a bone count, then checks each hand's joint
 * arrays and item root transform. Every failure throws InvalidDataException, so a caller gets
 * either a fully checked array or an exception.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace WKPmxAvatar
{
    /// <summary>
    /// Apart from requiring a non-empty array, parts are not checked here;
    /// AuthoredGripLayer.AssemblyPose passes the grip's array through as Parts.
    /// </summary>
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
        /// <summary>
        /// rotations holds 15 quaternions as x, y, z, w and bindPositions 15 local positions; the
        /// item root arrays give a position, a quaternion and a scale relative to the wrist.
        /// </summary>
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
        /// The squared length must be within 0.001 of 1: (0, 0, 0, 0.9995) sums to 0.99900025 and
        /// passes, while (0, 0, 0, 0.999) sums to 0.998001 and throws.
        /// </summary>
        static void Rotation(float[] a) { Values(a, 4); float f = 0f; foreach (float d in a) f += d * d; if (Mathf.Abs(f - 1f) > .001f) throw new System.IO.InvalidDataException("Assembly grip rotation"); }
        /// <summary>
        /// A grip names its item, the model it was captured on and its parts, and holds one hand
        /// per side with 15 joints each.
        /// </summary>
        public static void Validate(AuthoredAssemblyGrip grip)
        {
            if (grip == null || string.IsNullOrEmpty(grip.item) || grip.parts == null || grip.parts.Length == 0 || grip.hands == null || grip.hands.Length != 2)
                throw new System.IO.InvalidDataException("Assembly grip shape");
            // The hash check is an ordinal, case-sensitive string comparison, so the same digest
            // in upper-case hex is rejected.
            if (grip.modelSHA256 != ModelSHA256 || grip.boneCount != 498) throw new System.IO.InvalidDataException("Assembly grip model mismatch");
            // Unequal left flags on the two hands mean exactly one left and one right.
            if (grip.hands[0] == null || grip.hands[1] == null || grip.hands[0].left == grip.hands[1].left) throw new System.IO.InvalidDataException("Assembly grip sides");
            foreach (var hand in grip.hands)
            {
                if (!Finite(hand.referencePalmSpan) || hand.referencePalmSpan <= 0f || hand.bones == null || hand.bones.Length != 15 ||
                    hand.rotations == null || hand.rotations.Length != 15 || hand.bindPositions == null || hand.bindPositions.Length != 15)
                    throw new System.IO.InvalidDataException("Assembly grip hand");
                for (int i = 0; i < 15; i++) { Rotation(hand.rotations[i]); Values(hand.bindPositions[i], 3); }
                Values(hand.itemRootPosition, 3); Rotation(hand.itemRootRotation); Values(hand.itemRootScale, 3);
            }
        }
        public static AuthoredAssemblyGrip[] Load(string json)
        {
            // The cap counts UTF-16 characters, not bytes, and applies before any parsing.
            if (json == null || json.Length > 1048576) throw new System.IO.InvalidDataException("Assembly grip size cap");
            var grips = JsonConvert.DeserializeObject<AuthoredAssemblyGrip[]>(json);
            if (grips == null || grips.Length > 128) throw new System.IO.InvalidDataException("Assembly grip count");
            var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var grip in grips)
            {
                Validate(grip);
                // Names compare ordinally, so two names that differ only in case both pass; a null
                // grip has already failed inside Validate.
                if (!names.Add(grip.item)) throw new System.IO.InvalidDataException("Duplicate assembly grip item");
            }
            return grips;
        }
    }
}
