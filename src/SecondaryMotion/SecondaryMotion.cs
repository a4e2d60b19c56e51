/*
 * Simulates hanging bone chains as Verlet particle chains stepped at a fixed 1/90 second. Each
 * BoneChain pins point 0 to the animated target root and carries the other points with inertia,
 * damping and gravity. It pulls them back toward the target shape and keeps segment lengths, bend
 * angle and capsule collisions in bounds. Reset, or the first Step, must come before simulation;
 * each Step leaves a velocity correction pending that FinishStep applies at the start of the next
 * Step. SkirtSurface couples three or more equal-length chains into a ring, nudging neighbor
 * points toward their target spacing.
 */
namespace WKPmxAvatar.SecondaryMotion;

using System;
using System.Numerics;

public readonly struct Capsule { public readonly Vector3 A,B; public readonly float RadiusA,RadiusB; public readonly int MinimumPoint;
 /// <summary>
 /// MinimumPoint is raised to at least 1, so chain point 0 is never pushed.
 /// </summary>
 public Capsule(Vector3 a,Vector3 b,float ra,float rb,int minimumPoint=1){A=a;B=b;RadiusA=ra;RadiusB=rb;MinimumPoint=Math.Max(1,minimumPoint);}
 /// <summary>
 /// Projects the point onto the segment, adds the interpolated radius and the particle radius, and
 /// pushes out along the offset; a point on the axis uses the normalized fallback, or +Z. Example:
 /// A (0,0,0), B (0,2,0), radii 0.1, particle 0.05, point (0.1,1,0) give t 0.5, total 0.15,
 /// distance 0.1 and correction (0.05,0,0).
 /// </summary>
 public Vector3 Correction(Vector3 point,float particleRadius,Vector3 fallback){var edge=B-A;float t=edge.LengthSquared()>1e-10f?Math.Clamp(Vector3.Dot(point-A,edge)/edge.LengthSquared(),0,1):0;var nearest=A+edge*t;float total=RadiusA+(RadiusB-RadiusA)*t+particleRadius;var d=point-nearest;float dist=d.Length();if(dist>=total)return Vector3.Zero;return (dist>1e-6f?d/dist:Unit(fallback,Vector3.UnitZ))*(total-dist);}
 static Vector3 Unit(Vector3 v,Vector3 fallback){return v.LengthSquared()>1e-10f?Vector3.Normalize(v):fallback;}
}

public sealed class ChainSettings { public float WorldInertia=1, Restoring=.2f, MaxDisplacement=.08f; public Vector3 Gravity; public float VelocityAttenuation; public float[] Damping,Radii;
 /// <summary>
 /// The default bend limit is 81 degrees between a segment and its target direction.
 /// </summary>
 public float ParticleSpeedLimit=float.PositiveInfinity,MovementSpeedLimit=float.PositiveInfinity; public float MaxAngleRadians=81f*MathF.PI/180f; }

public sealed class BoneChain
{
 /// <summary>
 /// previous holds the last positions for Verlet velocity, and lengths holds the rest segment
 /// lengths taken at Reset. stepRootDelta and pendingVelocity carry the root motion of the last
 /// Step until FinishStep uses it.
 /// </summary>
 public const float FixedDelta=1f/90f; readonly ChainSettings settings; readonly Vector3[] points,previous; readonly float[] lengths; Vector3 lastRoot,stepRootDelta; bool ready,pendingVelocity;
 public int Count=>points.Length; public Vector3 Point(int i)=>points[i];
 /// <summary>
 /// Damping and Radii are per point, so their lengths must equal the point count, which must be 2
 /// to 64.
 /// </summary>
 public BoneChain(int count,ChainSettings settings){if(count<2||count>64||settings==null||settings.Damping?.Length!=count||settings.Radii?.Length!=count)throw new ArgumentException("Chain dimensions");this.settings=settings;points=new Vector3[count];previous=new Vector3[count];lengths=new float[count];}
 static bool Finite(Vector3 p)=>float.IsFinite(p.X)&&float.IsFinite(p.Y)&&float.IsFinite(p.Z);
 static Vector3 Unit(Vector3 p,Vector3 fallback)=>p.LengthSquared()>1e-12f?Vector3.Normalize(p):fallback;
 /// <summary>
 /// Both vectors must be unit length. If the angle exceeds the limit, the baseline is rotated
 /// toward the direction by exactly the limit; a parallel or opposite pair gets an arbitrary
 /// perpendicular axis.
 /// </summary>
 Vector3 LimitDirection(Vector3 direction,Vector3 baseline)
 {
  var angle=MathF.Acos(Math.Clamp(Vector3.Dot(direction,baseline),-1,1));
  if(angle<=settings.MaxAngleRadians)return direction;
  var axis=Vector3.Cross(baseline,direction);
  if(axis.LengthSquared()<1e-10f)axis=Vector3.Cross(baseline,Math.Abs(baseline.X)<.9f?Vector3.UnitX:Vector3.UnitY);
  return Vector3.Transform(baseline,Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis),settings.MaxAngleRadians));
 }
 public void MovePoint(int index,Vector3 correction)
 {
  if(index<=0||index>=Count||!Finite(correction))throw new ArgumentException("Invalid constrained point");
  // Shifting previous by the same amount means the correction adds no Verlet velocity.
  points[index]+=correction;previous[index]+=correction;
 }
 /// <summary>
 /// Re-pins the root, applies collisions, then rebuilds each segment at its rest length within the
 /// angle limit. It walks from root to tip so each point uses its already-placed parent.
 /// </summary>
 public void ProjectShape(Vector3[] target,Capsule[] colliders)
 {
  points[0]=target[0];
  for(int i=1;i<Count;i++)
  {
   var baseline=Unit(target[i]-target[i-1],Vector3.UnitY);
   if(colliders!=null)foreach(var c in colliders)if(i>=c.MinimumPoint)points[i]+=c.Correction(points[i],settings.Radii[i],baseline);
   points[i]=points[i-1]+LimitDirection(Unit(points[i]-points[i-1],baseline),baseline)*lengths[i];
  }
 }
 public void Reset(Vector3[] target)
 {
  if(target.Length!=Count)throw new ArgumentException("Target count");
  // Rest lengths come from the target pose here; a zero-length segment would leave no direction to
  // rebuild along, so it is rejected.
  for(int i=0;i<Count;i++){if(!Finite(target[i]))throw new ArgumentException("Non-finite animation point");points[i]=previous[i]=target[i];if(i>0){lengths[i]=Vector3.Distance(target[i-1],target[i]);if(lengths[i]<1e-6f)throw new ArgumentException("Zero-length segment");}}
  lastRoot=target[0];stepRootDelta=Vector3.Zero;pendingVelocity=false;ready=true;
 }
 public void FinishStep()
 {
  if(!pendingVelocity)return;
  // Converts the per-1/60-second attenuation to the fixed step: with 0.3 the factor is 0.7^(2/3),
  // about 0.79.
  float attenuation=MathF.Pow(1f-Math.Clamp(settings.VelocityAttenuation,0,.999f),FixedDelta*60f);
  for(int i=1;i<Count;i++)
  {
   var vel=points[i]-previous[i]-stepRootDelta;
   vel*=attenuation;
   float maxVel=settings.ParticleSpeedLimit*FixedDelta;if(vel.Length()>maxVel)vel=Vector3.Normalize(vel)*maxVel;
   // Velocity is measured without the root's own motion, then attenuated and capped, and the root
   // motion is added back when previous is set.
   previous[i]=points[i]-stepRootDelta-vel;
  }
  pendingVelocity=false;
 }
 public bool Step(Vector3[] target,Capsule[] colliders)
 {
  if(target.Length!=Count)throw new ArgumentException("Target count");foreach(var p in target)if(!Finite(p))throw new ArgumentException("Non-finite target");
  FinishStep();
  // A root jump of more than 2 units, or no prior Reset, restarts from the target pose and returns
  // false.
  if(!ready||Vector3.Distance(target[0],lastRoot)>2){Reset(target);return false;}
  var rootDelta=target[0]-lastRoot;lastRoot=target[0];stepRootDelta=rootDelta;pendingVelocity=true;float dt=FixedDelta;
  var rootVelocity=rootDelta;float maxMove=settings.MovementSpeedLimit*dt;if(rootVelocity.Length()>maxMove)rootVelocity=Vector3.Normalize(rootVelocity)*maxMove;
  for(int i=1;i<Count;i++)
  {
   // With WorldInertia 1 and no speed limit this is zero, so points keep their world position
   // while the root moves; at 0 they travel with the root. Root motion beyond MovementSpeedLimit
   // is carried along whatever WorldInertia is.
   Vector3 inertial=rootDelta-rootVelocity*Math.Clamp(settings.WorldInertia,0,1);
   points[i]+=inertial;previous[i]+=inertial;
   // Damping is defined per 1/60 second and rescaled to the 1/90 step; gravity enters as
   // acceleration times dt squared.
   Vector3 vel=(points[i]-previous[i])*MathF.Pow(1-Math.Clamp(settings.Damping[i],0,.99f),dt*60);
   previous[i]=points[i];points[i]+=vel+settings.Gravity*(dt*dt);
  }
  points[0]=previous[0]=target[0];
  // With Restoring 0.2 and dt 1/90, relaxation is 1-exp(-0.04), about 0.039, split across the 10
  // iterations.
  float relaxation=1f-MathF.Exp(-Math.Max(0,settings.Restoring)*18f*dt);
  for(int iteration=0;iteration<10;iteration++)
   for(int i=1;i<Count;i++)
   {
    var baseline=Unit(target[i]-target[i-1],Vector3.UnitY);
    var parentRestoration=points[i-1]+baseline*lengths[i];
    points[i]=Vector3.Lerp(points[i],parentRestoration,relaxation/10f);
    var displacement=points[i]-target[i];float maxDisp=settings.MaxDisplacement;
    // Keeps each point within MaxDisplacement of its target point; a value of zero or less
    // disables the clamp.
    if(maxDisp>0&&displacement.LengthSquared()>maxDisp*maxDisp)points[i]=target[i]+Vector3.Normalize(displacement)*maxDisp;
    points[i]=points[i-1]+LimitDirection(Unit(points[i]-points[i-1],baseline),baseline)*lengths[i];
    // Collisions run after the length rebuild, so they can stretch a segment; the pass that
    // follows the loop restores lengths and angles.
    if(colliders!=null)foreach(var c in colliders)if(i>=c.MinimumPoint)points[i]+=c.Correction(points[i],settings.Radii[i],baseline);
   }
  for(int i=1;i<Count;i++){var baseline=Unit(target[i]-target[i-1],Vector3.UnitY);points[i]=points[i-1]+LimitDirection(Unit(points[i]-points[i-1],baseline),baseline)*lengths[i];}
  // Any non-finite result discards the state and restarts from the target, returning false.
  for (int i = 0; i < Count; i++) { if (!Finite(points[i])) { Reset(target); return false; } }
  return true;
 }
 /// <summary>
 /// Returns the largest difference between a current segment length and its rest length.
 /// </summary>
 public float MaximumLengthError(){float e=0;for(int i=1;i<Count;i++)e=Math.Max(e,Math.Abs(Vector3.Distance(points[i-1],points[i])-lengths[i]));return e;}
}

public static class SkirtSurface
{
 static void Edge(BoneChain[] chains,Vector3[][] targets,int a,int levelA,int b,int levelB,float strength)
 {
  // Rest spacing is taken from the two target points, so the surface keeps the animated pose's
  // spacing.
  var delta=chains[b].Point(levelB)-chains[a].Point(levelA);float actual=delta.Length(),rest=Vector3.Distance(targets[a][levelA],targets[b][levelB]);
  if(actual<1e-7f)return;float freeCount=(levelA!=0?1:0)+(levelB!=0?1:0);if(freeCount==0)return;
  // The error is split over the free endpoints, and root points (level 0) never move. Example:
  // actual 1.2, rest 1.0, strength 0.7 and both ends free: each end moves 0.07 toward the other,
  // leaving 1.06.
  Vector3 move=delta*((actual-rest)/actual*strength/freeCount);if(levelA>0)chains[a].MovePoint(levelA,move);if(levelB>0)chains[b].MovePoint(levelB,-move);
 }
 public static void Solve(BoneChain[] chains,Vector3[][] targets,Capsule[][] colliders,int passes=48)
 {
  if(chains.Length<3||targets.Length!=chains.Length||colliders.Length!=chains.Length)throw new ArgumentException("Surface dimensions");
  // Every chain is assumed to have the same count as chains[0]. Levels run from 1 up to the
  // second-to-last point, so tip points are never coupled.
  int levels=chains[0].Count-1;
  for(int pass=0;pass<passes;pass++)
  {
   for(int level=1;level<levels;level++)
    for(int offset=0;offset<chains.Length;offset++)
    {
     // The starting chain shifts with each pass so no chain is always corrected first, and b wraps
     // so the last chain links to the first.
     int a=(offset+pass)%chains.Length,b=(a+1)%chains.Length;
     // Adds one stiffer edge to the neighbor's same level and two weaker diagonal edges, each to a
     // point one level nearer the root.
     Edge(chains,targets,a,level,b,level,.7f);Edge(chains,targets,a,level,b,level-1,.35f);Edge(chains,targets,b,level,a,level-1,.35f);
    }
   // Each pass ends by re-projecting every chain so lengths, angle limits and collisions hold
   // after the edge moves.
   for(int c=0;c<chains.Length;c++)chains[c].ProjectShape(targets[c],colliders[c]);
  }
 }
 public static float MaximumRelativeEdgeError(BoneChain[] chains,Vector3[][] target)
 {
  // Measures the relative error of each same-level neighbor distance against its target, skipping
  // target distances near zero.
  float e=0;for(int a=0;a<chains.Length;a++){int b=(a+1)%chains.Length;for(int i=1;i<chains[a].Count-1;i++){float x=Vector3.Distance(target[a][i],target[b][i]);if(x>1e-6f)e=Math.Max(e,Math.Abs(Vector3.Distance(chains[a].Point(i),chains[b].Point(i))-x)/x);}}return e;
 }
 public static (float error,int chain,int level) WorstEdge(BoneChain[] chains,Vector3[][] target)
 {
  (float error,int chain,int level) worst=(0,0,0);
  for(int a=0;a<chains.Length;a++)
   for(int i=1;i<chains[a].Count-1;i++)
   {
    int b=(a+1)%chains.Length;
    // Uses absolute rather than relative error, and reports the chain and level of the worst edge.
    float e=Math.Abs(Vector3.Distance(chains[a].Point(i),chains[b].Point(i))-Vector3.Distance(target[a][i],target[b][i]));
    if(e>worst.error)worst=(e,a,i);
   }
  return worst;
 }
}
