/*
 * Overlays a fixed finger grip on both hands of a rig and reports where the held item's mesh
 * should sit on each wrist. The constructor resolves each hand's wrist and 15 joints, and it
 * rejects rigs whose size or bind layout differ from the definition. Each frame Tick undoes its
 * previous write, eases a per-hand weight and slerps the joints toward the stored rotations.
 * ItemPose reads that weight, and Restore or Reset return the bones.
 */
using System;
using System.IO;
using UnityEngine;
namespace WKPmxAvatar {
[Serializable]public sealed class AcceptedGripDefinition{public int schema;public string item,mesh,sourceRound,modelSHA256;public int boneCount,meshVertices,meshSubmeshes;public AcceptedHandDefinition[] hands;}
[Serializable]public sealed class AcceptedHandDefinition{public bool left;public float referencePalmSpan;public string[] bones;public float[][] rotations,bindPositions;public float[] meshPosition,meshRotation,meshScale;}
public sealed class AcceptedGripLayer {
 /// <summary>
 /// before holds the rotations read just before the last write, written holds what was written, and
 /// owns says whether that write is still outstanding.
 /// </summary>
 sealed class Hand {internal Transform wrist;internal Transform[] joints;internal Quaternion[] target,before,written;internal bool owns,matching;internal float weight,ratio;internal AcceptedHandDefinition definition;}
 readonly Hand left,right;readonly AcceptedGripDefinition definition;
 public const float EnterSeconds=.16f,ExitSeconds=.18f;
 static Vector3 V(float[] v)=>new Vector3(v[0],v[1],v[2]);static Quaternion Q(float[] v)=>new Quaternion(v[0],v[1],v[2],v[3]).normalized;
 static bool Finite(float x)=>!float.IsNaN(x)&&!float.IsInfinity(x);static void Values(float[] a,int length){if(a==null||a.Length!=length)throw new InvalidDataException("Grip array length");foreach(float v in a)if(!Finite(v))throw new InvalidDataException("Non-finite grip value");}
 public AcceptedGripLayer(Transform[] bones,AcceptedGripDefinition d){
  if(bones==null||bones.Length!=d.boneCount)throw new InvalidDataException("Accepted grip requires matching Rossi rig");
  definition=d;
  // A side that is listed twice keeps its later entry.
  foreach(var h in d.hands)if(h.left)left=Build(h,bones);else right=Build(h,bones);
  if(left==null||right==null)throw new InvalidDataException("Missing grip side");
 }
 public bool Matches(string name,bool active)=>active&&string.Equals(name,definition.item,StringComparison.Ordinal);
 public float Weight(bool isLeft)=>(isLeft?left:right).weight;
 /// <summary>
 /// A joint is reset only while its rotation still equals what was written, using the absolute dot
 /// so q and -q count as equal; a rotation set by other code since then is kept.
 /// </summary>
 static void Restore(Hand h){if(!h.owns)return;for(int i=0;i<15;i++)if(h.joints[i]!=null&&Mathf.Abs(Quaternion.Dot(h.joints[i].localRotation,h.written[i]))>.999999f)h.joints[i].localRotation=h.before[i];h.owns=false;}
 public void Restore(){Restore(left);Restore(right);}
 public void Reset(){Restore();left.weight=right.weight=0;left.matching=right.matching=false;}
 /// <summary>
 /// A step that is negative, non-finite or longer than .25 s drops both hands to rest instead of
 /// easing.
 /// </summary>
 public void Tick(float dt,bool leftHeld,bool rightHeld){if(!Finite(dt)||dt<0||dt>.25f){Reset();return;}Tick(left,dt,leftHeld);Tick(right,dt,rightHeld);}
 /// <summary>
 /// Restoring first makes the slerp start from this frame's pose. While held, weight rises by
 /// dt/EnterSeconds per call: dt .04 adds .25 and reaches 1 after four calls. At weight 0 nothing
 /// is written and owns stays false.
 /// </summary>
 static void Tick(Hand h,float dt,bool held){Restore(h);h.matching=held;h.weight=Mathf.MoveTowards(h.weight,held?1:0,dt/(held?EnterSeconds:ExitSeconds));float v=Mathf.SmoothStep(0,1,h.weight);if(v<=0)return;for(int i=0;i<15;i++){h.before[i]=h.joints[i].localRotation;h.joints[i].localRotation=Quaternion.Slerp(h.before[i],h.target[i],v);h.written[i]=h.joints[i].localRotation;}h.owns=true;}
 public AcceptedItemPose? ItemPose(bool isLeft){var h=isLeft?left:right;if(!h.matching||h.weight<=0)return null;var d=h.definition;return new AcceptedItemPose{Item=definition.item,Position=h.wrist.TransformPoint(V(d.meshPosition)*h.ratio),Rotation=h.wrist.rotation*Q(d.meshRotation),Scale=Vector3.Scale(h.wrist.lossyScale,V(d.meshScale)*h.ratio),Weight=Mathf.SmoothStep(0,1,h.weight),Mesh=definition.mesh,Vertices=definition.meshVertices,Submeshes=definition.meshSubmeshes};}
 static Hand Build(AcceptedHandDefinition hd,Transform[] pool) {
  string p=hd.left?"左":"右";Hand h=new Hand(){definition=hd,wrist=Find(p+"手首",pool),joints=new Transform[15],target=new Quaternion[15],before=new Quaternion[15],written=new Quaternion[15]};
  // The ratio compares the wrist-to-finger distance with referencePalmSpan: a distance of .08 over
  // a span of .1 gives .8. A ratio outside .25–4 rejects the rig.
  h.ratio=h.wrist.InverseTransformPoint(Find(p+"中指１",pool).position).magnitude/hd.referencePalmSpan;if(!Finite(h.ratio)||h.ratio<.25f||h.ratio>4)throw new InvalidDataException("Grip model size mismatch");
  // Each of the 15 joints must lie under the wrist and sit within .0005×ratio of its scaled bind
  // position.
  for(int i=0;i<15;i++){h.joints[i]=Find(hd.bones[i],pool);if(!h.joints[i].IsChildOf(h.wrist)||Vector3.Distance(h.joints[i].localPosition,V(hd.bindPositions[i])*h.ratio)>.0005f*h.ratio)throw new InvalidDataException("Grip bind layout mismatch: "+hd.bones[i]);h.target[i]=Q(hd.rotations[i]);}return h;
 }
 static Transform Find(string name,Transform[] pool)=>Array.Find(pool,t=>t!=null&&t.name==name)??throw new InvalidDataException("Grip joint missing: "+name);
}
}
