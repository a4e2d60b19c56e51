/*
 * Loads a binary motion file of per-bone local positions and rotations for a fixed bone list, and
 * plays it back onto transforms. Load builds a key from the file's full path, size and write time.
 * It asks a shared bounded cache for a clip, with Decode as the factory, then checks that the
 * returned clip's bone names match the given bones. Sample interpolates between two adjacent
 * frames and writes each bone's local position and rotation.
 */
namespace WKPmxAvatar;

using System.IO;
using System.Text;
using UnityEngine;

public sealed class MotionClip
{
  public static int SharedLoads => shared.Loads;
  public static int SharedHits => shared.Hits;
  public static int SharedKeys => shared.Keys;
  static readonly BoundedWeakCache<MotionClip> shared = new BoundedWeakCache<MotionClip>(128);
  string[] names; public int Frames, BoneCount; public float Rate;
  public Vector3[] Positions; public Quaternion[] Rotations;
  /// <summary>
  /// Frames counts samples, not gaps: 61 frames at Rate 30 give (61-1)/30 = 2 seconds.
  /// </summary>
  public float Duration => (Frames - 1) / Rate;
  public static MotionClip Load(string path, Transform[] bones)
  {
    string full=Path.GetFullPath(path);
    FileInfo info=new FileInfo(full);
    string key=full+"\n"+info.Length+"\n"+info.LastWriteTimeUtc.Ticks;
    MotionClip c=shared.Get(key,()=>Decode(full,bones));
    // A clip stored under this key may have been decoded for a different bone array, so the count
    // and names are checked again on every load.
    if(c.BoneCount!=bones.Length)throw new InvalidDataException("Cached motion rig mismatch");
    for(int i=0;i<bones.Length;i++)if(c.names[i]!=bones[i].name)throw new InvalidDataException("Cached motion requires matching bone names");
    return c;
  }
  static MotionClip Decode(string path,Transform[] bones)
  {
    // Layout: an 8-byte ASCII tag, int32 bone count, int32 frame count, float rate, one
    // length-prefixed name per bone, then frame-major samples of seven floats (position xyz,
    // rotation xyzw).
    FileInfo info=new FileInfo(path);if(info.Length<20||info.Length>33554432)throw new InvalidDataException("Motion size outside limits");
    using BinaryReader r=new BinaryReader(File.OpenRead(path),Encoding.UTF8);
    byte[] header=r.ReadBytes(8);if(Encoding.ASCII.GetString(header)!="WKPMOT01")throw new InvalidDataException("Motion header mismatch");
    MotionClip c=new MotionClip{BoneCount=r.ReadInt32(),Frames=r.ReadInt32(),Rate=r.ReadSingle()};
    if(c.BoneCount!=bones.Length||c.BoneCount<1||c.BoneCount>2048||c.Frames<2||c.Frames>36000||float.IsNaN(c.Rate)||float.IsInfinity(c.Rate)||c.Rate<=0||c.Rate>240)throw new InvalidDataException("Motion rig/sample mismatch");
    c.names=new string[bones.Length]; for(int i=0;i<bones.Length;i++){c.names[i]=r.ReadString();if(c.names[i]!=bones[i].name)throw new InvalidDataException("Motion requires the matching Rossi PMX rig");}
    // Each sample is 28 bytes, and the samples must end exactly at the end of the file; 50 bones
    // by 600 frames need 30,000 samples, or 840,000 bytes.
    long n=(long)c.BoneCount*c.Frames;if(n>1000000||r.BaseStream.Position+n*28!=r.BaseStream.Length)throw new InvalidDataException("Motion data length mismatch");
    c.Positions=new Vector3[n];c.Rotations=new Quaternion[n];
    for(long i=0;i<n;i++)
    {
      Vector3 p=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
      Quaternion q=new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
      float quatLen2=q.x*q.x+q.y*q.y+q.z*q.z+q.w*q.w;
      // Positions must lie within 10 units (squared length at most 100). Rotations must already
      // have a squared length within 0.001 of 1, and are then normalized.
      if(!Finite(p.x)||!Finite(p.y)||!Finite(p.z)||p.sqrMagnitude>100||!Finite(quatLen2)||Mathf.Abs(quatLen2-1)>0.001f)throw new InvalidDataException("Invalid motion sample");
      c.Positions[i]=p; c.Rotations[i]=q.normalized;
    }
    return c;
  }
  static bool Finite(float f)=>!float.IsNaN(f)&&!float.IsInfinity(f);
  public void Sample(Transform[] bones,float normalizedTime,float heightScale=1)
  {
    if(bones.Length!=BoneCount)throw new System.InvalidOperationException("Motion target changed");
    // Example: with Frames 61, normalizedTime 0.5 gives time 30, a 30, b 31 and lt 0; at 1.0, b is
    // capped at 60, so the last frame is held.
    float time=Mathf.Clamp01(normalizedTime)*(Frames-1);int a=Mathf.FloorToInt(time);int b=Mathf.Min(a+1,Frames-1);float lt=time-a;
    for(int i=0;i<BoneCount;i++)
    {
      // Samples are stored frame-major, so bone i of frame a is at a*BoneCount+i; heightScale
      // scales positions only.
      int pa=a*BoneCount+i,pb=b*BoneCount+i;bones[i].localPosition=Vector3.LerpUnclamped(Positions[pa],Positions[pb],lt)*heightScale;
      bones[i].localRotation=Quaternion.SlerpUnclamped(Rotations[pa],Rotations[pb],lt);
    }
  }
}
