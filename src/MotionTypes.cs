/*
 * Plain data types for avatar motion. Two structs carry an item's position, rotation, scale and
 * weight, with either mesh counts or assembly parts. The enums fix numeric codes for remote motion
 * phase and material surface mode, and name the kinds of ground transition.
 */
using UnityEngine;

namespace WKPmxAvatar
{
    public struct AcceptedItemPose
    {
        public string Item;
        public Vector3 Position, Scale;
        public Quaternion Rotation;
        public float Weight;
        public string Mesh;
        public int Vertices, Submeshes;
    }

    public struct AssemblyGripPose
    {
        public string Item;
        public Vector3 Position, Scale;
        public Quaternion Rotation;
        public float Weight;
        public AssemblyPartIdentity[] Parts;
    }

    public enum RemoteMotionPhase
    {
        Ground = 0,
        Rising = 1,
        Falling = 2,
        Landing = 3,
        Suspended = 4
    }

    public enum GroundTransitionKind { None, Start, Stop, Slowdown, Turn }

    internal enum MaterialSurface
    {
        Hidden = 0,
        Opaque = 1,
        Cutout = 2,
        Transparent = 3
    }
}
