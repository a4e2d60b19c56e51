/*
 * Plain data holders for a physics profile: bone names and parent indices, rest values, and chain
 * and collider definitions, with public fields and no checks of their own.
 */
namespace WKPmxAvatar.RuntimePhysics;

public sealed class Profile
{
  public string[] Names;public int[] Parents;public float[][] Rest;public ChainDefinition[] Chains;
  public ColliderDefinition[] Colliders;
}

public sealed class ChainDefinition
{
  public string Name,Source;
  public int[] Bones,Colliders;
  public float[] Tip,Damping,Radii,Gravity;
  public float WorldInertia,Restoring,MaxDisplacement,VelocityAttenuation;
  public float ParticleSpeedLimit,MovementSpeedLimit,AngleDegrees;
  public bool Skirt;
}

public sealed class ColliderDefinition
{
  public int Bone,MinimumPoint;
  public float[] A,B;public float RA,RB;
}
