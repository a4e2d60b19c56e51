using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace WKPmxAvatar {
public sealed class AvatarSelectionSync : MonoBehaviour {
    internal Plugin Owner;
    private Type network, uiManager; private object previousNetwork;
    private ulong previousLobby; private string published; private float next, nextPublish;
    private static WeakReference<GameObject> mountedScreen;
    private float nextUiRecovery;
    public static void AfterDictionary(ref Dictionary<string,string> __result){
        Plugin plugin=Plugin.Instance;
        if(plugin!=null && __result!=null && ModelCatalog.ValidId(plugin.PersonalModelId)) __result["wkpmx.avatar.v1"]=plugin.PersonalModelId;
    }
    public static void AfterReceive(object __instance, Dictionary<string,string> __0){
        Plugin plugin=Plugin.Instance;
        if(plugin==null || __0==null) return;
        // A missing key leaves id null, and null is still passed on to ReceiveSelection.
        string id; __0.TryGetValue("wkpmx.avatar.v1",out id);
        plugin.ReceiveSelection(__instance,id);
    }
    public void Invalidate(){ published=null; next=0; }
    internal static object ExistingNetwork(Type t) {
        for(Type c=t;c!=null;c=c.BaseType) {
            // Static fields declared on base types are not returned for the derived type, so the
            // chain is walked one declared level at a time.
            FieldInfo f=c.GetField("_instance",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
            if(f!=null) return f.GetValue(null);
        }
        return null;
    }
    private void Update(){
        if(Owner==null || Time.unscaledTime<next) return;
        next=Time.unscaledTime+1;
        try{
            if(uiManager==null) uiManager=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("WKMPMod.UI.UI_Manager")).FirstOrDefault(t=>t!=null);
            GameObject mounted; bool hasMount=mountedScreen!=null && mountedScreen.TryGetTarget(out mounted) && mounted!=null;
            if(!hasMount && Time.unscaledTime>=nextUiRecovery) {
                nextUiRecovery=Time.unscaledTime+5; // survive already-open lobby and mod load-order race
                if(uiManager!=null) foreach(UnityEngine.Object o in Resources.FindObjectsOfTypeAll(uiManager)) {
                    Component c=o as Component; if(c!=null && c.gameObject.scene.IsValid()) AfterLobbyScreen(o);
                }
            }
            if(network==null) network=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("WKMPMod.NetWork.MPSteamworks")).FirstOrDefault(t=>t!=null);
            object instance=ExistingNetwork(network);
            // Unity's overloaded == reports a destroyed object as null while the C# reference is
            // still set, so a destroyed network singleton is treated the same as none and the
            // lobby state is reset.
            if(instance==null || (instance as UnityEngine.Object)==null && instance is UnityEngine.Object) { Reset(); return; }
            object inLobby=network.GetProperty("IsInLobby")?.GetValue(instance); if(!(inLobby is bool) || !(bool)inLobby) { Reset(); return; }
            ulong lobby=Convert.ToUInt64(network.GetProperty("LobbyId").GetValue(instance));
            // A new network instance or lobby drops all remote selections and forces the local id
            // to be republished.
            if(!ReferenceEquals(previousNetwork,instance) || previousLobby!=lobby){ Owner.ClearSelections(); published=null; previousNetwork=instance; previousLobby=lobby; }
            MethodInfo get=network.GetMethod("GetMemberData",new[]{typeof(ulong),typeof(string)});
            if(get==null) return;
            string mine=Owner.PersonalModelId;
            if(ModelCatalog.ValidId(mine) && (mine!=published || Time.unscaledTime>=nextPublish)){
                // Verify and reapply the published value periodically.
                ulong local=Convert.ToUInt64(network.GetProperty("UserSteamId",BindingFlags.Public|BindingFlags.Static)?.GetValue(null)??0UL);
                // A zero local id skips the read, so the value is always written. Otherwise it is
                // written only when the stored value differs.
                if((local==0UL?null:get.Invoke(instance,new object[]{local,"wkpmx.avatar.v1"}) as string)!=mine)
                    network.GetMethod("SetMemberData",new[]{typeof(string),typeof(string)}).Invoke(instance,new object[]{"wkpmx.avatar.v1",mine});
                published=mine; nextPublish=Time.unscaledTime+5;
            }
            foreach(object remote in Owner.RemoteContainers){ ulong id=Convert.ToUInt64(remote.GetType().GetProperty("PlayerId").GetValue(remote));
                // Empty or missing values are ignored, so polling never clears a selection
                // received earlier.
                string value=get.Invoke(instance,new object[]{id,"wkpmx.avatar.v1"}) as string; if(!string.IsNullOrEmpty(value)) Owner.ReceiveSelection(remote,value); }
        }catch(Exception e){
            // After a failure, polling backs off to 5 seconds instead of 1.
            Owner.SelectionWarning(e.GetBaseException().Message); next=Time.unscaledTime+5;
        }
    }
    /// <summary>
    /// ClearSelections runs only if a network or lobby was being tracked, so repeated resets
    /// outside a lobby do not clear again.
    /// </summary>
    private void Reset(){ if(previousNetwork!=null || previousLobby!=0) Owner.ClearSelections(); previousNetwork=null; previousLobby=0; published=null; }
    public static void AfterLobbyScreen(object __instance) {
        Plugin plugin=Plugin.Instance; if(plugin==null) return;
        try {
            GameObject screen=AccessTools.Field(__instance.GetType(),"_mpScreen")?.GetValue(__instance) as GameObject;
            if(screen!=null) { LobbyAvatarMenu.Mount(screen,plugin); mountedScreen=new WeakReference<GameObject>(screen); }
        } catch(Exception e) { plugin.SelectionWarning(e.Message); }
    }
}
internal sealed class BoundedWeakCache<T> where T:class {
    private readonly int capacity; private readonly Dictionary<string,WeakReference<T>> entries=new Dictionary<string,WeakReference<T>>(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> dead=new List<string>(); public int Hits{get;private set;} public int Loads{get;private set;} public int Keys{get{return entries.Count;}}
    public BoundedWeakCache(int capacity){ if(capacity<1) throw new ArgumentOutOfRangeException("capacity"); this.capacity=capacity; }
    public T Get(string key,Func<T> factory){ if(key==null || factory==null) throw new ArgumentNullException(); T cached; WeakReference<T> r;
        if(entries.TryGetValue(key,out r) && r.TryGetTarget(out cached)){ Hits++; return cached; } T c=factory(); if(c==null) throw new InvalidOperationException("Resource factory returned null"); Loads++;
        // Entries are only purged when the cache is full, and only those whose target has been
        // collected. Live entries are never evicted.
        if(entries.Count>=capacity){ dead.Clear(); foreach(var e in entries) if(!e.Value.TryGetTarget(out cached)) dead.Add(e.Key); foreach(var k in dead) entries.Remove(k); dead.Clear(); }
        // When the cache is still full after purging, the value is returned but not stored unless
        // its key already has a dead entry. With capacity 2 and two live keys, a third key reloads
        // through the factory on every call.
        if(entries.Count<capacity || entries.ContainsKey(key)) entries[key]=new WeakReference<T>(c); return c; }
}
/// <summary>
/// The high execution order runs this after scripts with a lower order in each frame.
/// </summary>
[DefaultExecutionOrder(10500)] public sealed class MotionPlayer:MonoBehaviour{
 private Dictionary<int,MotionClip> cache=new Dictionary<int,MotionClip>();
 /// <summary>
 /// The cache is keyed by index only, so a later call with another folder or target reuses the clip
 /// loaded first.
 /// </summary>
 public float PreloadExternal(string folder,int index,Transform[] target){MotionClip c;if(!cache.TryGetValue(index,out c)){c=MotionClip.Load(System.IO.Path.Combine(folder,"clip-"+index+"-pmx.wkpmotion"),target);cache.Add(index,c);}return c.Duration;}
 private Transform[] bones;private float heightScale;
 private float groundFootY;
 private Transform leftFoot,rightFoot;
 public float BaseFeetOffset=0f;
 public float VisualLift{get;private set;}
 public void Initialize(string folder,Transform[] target,float height){
  // heightScale is height/2.1, so a height of 4.2 gives 2.
  PreloadExternal(folder,7,target);bones=target;heightScale=height/2.1f;
  var basePose=new Vector3[target.Length];var baseRotation=new Quaternion[target.Length];
  for(int i=0;i<target.Length;i++){basePose[i]=target[i].localPosition;baseRotation[i]=target[i].localRotation;}
  leftFoot=Array.Find(bones,b=>b.name=="左足首");rightFoot=Array.Find(bones,b=>b.name=="右足首");
  // Clip 7 at time 0 gives the reference foot height. The captured base pose is then restored so
  // that initialising leaves the model unposed.
  cache[7].Sample(bones,0f,heightScale);groundFootY=FeetY();
  for(int i=0;i<bones.Length;i++){bones[i].localPosition=basePose[i];bones[i].localRotation=baseRotation[i];}
  VisualLift=0f;transform.localPosition=Vector3.up*BaseFeetOffset;enabled=true;}
 /// <summary>
 /// Returns 0 unless both foot bones were found by name, which makes the reference and the lift 0.
 /// </summary>
 float FeetY(){return leftFoot!=null && rightFoot!=null?Mathf.Min(transform.InverseTransformPoint(leftFoot.position).y,transform.InverseTransformPoint(rightFoot.position).y):0f;}
 public void SampleExternal(int index,float normalized,bool onGround){MotionClip clip;if(bones==null || !cache.TryGetValue(index,out clip))throw new InvalidOperationException("External motion not loaded");
  clip.Sample(bones,normalized,heightScale);
  // The lift is the drop of the lower foot below its clip-7 start height, clamped to 0 to
  // 0.4×heightScale. With heightScale 1, ground 0.1 and feet at -0.2, the model rises 0.3. It is
  // always 0 off the ground.
  VisualLift=onGround?Mathf.Clamp(groundFootY-FeetY(),0f,0.4f*heightScale):0f;
  transform.localPosition=Vector3.up*(BaseFeetOffset+VisualLift);}
 public void Stop(){enabled=false;VisualLift=0f;transform.localPosition=Vector3.up*BaseFeetOffset;}
}
/// <summary>
/// The order places this after MotionPlayer in each frame.
/// </summary>
[DefaultExecutionOrder(12000)] public sealed class FirstPersonSkin:MonoBehaviour{
 public static FirstPersonSkin Current;
 public Func<bool> HandsEnabled,PawEnabled;
 public Func<float> HandScale;
 public Func<float> HandBrightness;
 public string Folder;
 public Action<string> Warn;
 private FirstPersonAssets assets;
 private HeldHandSkin heldSkin;
 private bool heldFailed;
 private Type playerType;
 private object player;
 private readonly HashSet<object> hands=new HashSet<object>();
 private bool failed;
 private readonly Dictionary<Sprite,bool> cursorMap=new Dictionary<Sprite,bool>();
 private readonly Dictionary<Image,Sprite> cursorOriginals=new Dictionary<Image,Sprite>();
 private readonly HashSet<SpriteRenderer> genericRenderers=new HashSet<SpriteRenderer>();
 private readonly HashSet<SpriteRenderer> seenGeneric=new HashSet<SpriteRenderer>();
 private readonly List<SpriteRenderer> staleGeneric=new List<SpriteRenderer>();
 private readonly Dictionary<object,PoseRequest> poseRequests=new Dictionary<object,PoseRequest>();
 private bool handsWereEnabled;
 private static readonly string[] HandRendererFields=new string[]{"handSprite","handForegroundSprite"};
 private sealed class PoseRequest{public string Pose;public Sprite Source;}
 public string Status{get{return failed?"First person: resource load failed; original visuals retained":assets==null?"First person: not loaded":("First person: 5 poses; "+(heldFailed?"held resource error":(heldSkin?.Status??"held not loaded")));}}
 private void Awake(){Current=this;}
 private bool Enabled(Func<bool> flag){return flag!=null && flag();}
 private bool Ensure(){if(assets!=null)return true;if(failed || String.IsNullOrEmpty(Folder))return false;
  try{assets=new FirstPersonAssets(Folder);return true;}catch(Exception e){failed=true;if(Warn!=null)Warn("First person skin unavailable: "+e.Message);return false;}}
 private void Refresh(){
  if(playerType==null)playerType=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("ENT_Player")).FirstOrDefault(t=>t!=null);
  object current=playerType==null?null:playerType.GetField("playerObject",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)?.GetValue(null);
  UnityEngine.Object currentObject=current as UnityEngine.Object;
  // A destroyed player object still passes the plain reference check, so Unity's overloaded == is
  // used to map it to null before comparing with the cached player.
  if(!ReferenceEquals(currentObject,null) && currentObject==null)current=null;
  // Rebuilds unless the player is unchanged and both lists are filled. A player without hand
  // cursor entries is rescanned on every call.
  if(ReferenceEquals(player,current) && hands.Count>0 && cursorMap.Count>0)return;
  // Saved pose requests survive a rescan and are dropped only when the player object changes.
  if(!ReferenceEquals(player,current)){poseRequests.Clear();handsWereEnabled=false;}
  player=current;hands.Clear();cursorMap.Clear();if(player==null)return;
  if(playerType.GetField("hands")?.GetValue(player) is System.Collections.IEnumerable all) foreach(object o in all) if(o!=null)hands.Add(o);
  // Only these five cursor ids are replaced. "hand-grabbed" and "hand-grab" map to the closed paw.
  if(playerType.GetField("uiSpriteDict")?.GetValue(player) is System.Collections.IDictionary d) foreach(System.Collections.DictionaryEntry e in d){string id=e.Key as string; if(id!="hand" && id!="hand-grabbed" && id!="hand-open" && id!="hand-grab" && id!="hand-grabbable")continue;
   Sprite s=e.Value?.GetType().GetField("sprite")?.GetValue(e.Value) as Sprite; if(s!=null)cursorMap[s]=id=="hand-grabbed" || id=="hand-grab";}
 }
 public Sprite ReplacePose(object hand,string pose,Sprite original){
  if(original==null)return original;
  if(!Enabled(HandsEnabled)){
   PoseRequest saved;
   // While hands are disabled, only poses for already tracked hands are recorded, so re-enabling
   // can resume them.
   if(hand!=null && poseRequests.TryGetValue(hand,out saved)){ saved.Pose=pose; saved.Source=assets.Original(original); }
   return original;
  }
  if(!Ensure())return original;Refresh();
  if(!hands.Contains(hand))return original;return SelectPose(hand,pose,original);
 }
 private Sprite SelectPose(object hand,string pose,Sprite original){
  // A hand without an id field is treated as id 1.
  Type ht=hand.GetType();int id=Convert.ToInt32(ht.GetField("id")?.GetValue(hand)??1);
  SpriteRenderer r=ht.GetField("handSprite")?.GetValue(hand) as SpriteRenderer;bool parentFlip=false;
  // Each ancestor with a negative x scale toggles the parity, so two mirrored ancestors cancel
  // out.
  if(r!=null)for(Transform t=r.transform;t!=null;t=t.parent)if(t.localScale.x<0f)parentFlip=!parentFlip;
  // Hand id 0, the renderer's flipX and the mirror parity are XORed. Hand 0 with one mirrored
  // ancestor therefore counts as the left hand.
  bool rightVisual=(id==0)^(r!=null && r.flipX)^parentFlip;
  Sprite replacement=assets.Replace(pose,original,rightVisual,HandScale==null?0.85f:HandScale());
  if(assets.IsHand(replacement)) {
   PoseRequest request;if(!poseRequests.TryGetValue(hand,out request))poseRequests.Add(hand,request=new PoseRequest());
   request.Pose=pose;request.Source=assets.Original(original);
  }
  return replacement;
 }
 private void ResumeGenericPoses(){
  foreach(object h in hands){Type t=h.GetType();
   SpriteRenderer r=t.GetField("handSprite")?.GetValue(h) as SpriteRenderer;
   SpriteRenderer front=t.GetField("handForegroundSprite")?.GetValue(h) as SpriteRenderer;
   // Hands with a visible foreground sprite are skipped.
   if(r==null || (front!=null && front.sprite!=null)) continue;
   PoseRequest request;
   // The saved pose is reused only if the renderer still shows the recorded source sprite.
   // Otherwise the stock pose whose sprite matches is used.
   if(poseRequests.TryGetValue(h,out request) && r.sprite==request.Source && Array.IndexOf(FirstPersonAssets.Poses,request.Pose)>=0){
    r.sprite=SelectPose(h,request.Pose,request.Source);continue;
   }
   if(!(t.GetField("handPoses",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)?.GetValue(h) is System.Collections.IEnumerable stock))continue;
   foreach(object pose in stock){if(pose==null)continue;Type pt=pose.GetType();string id=pt.GetField("id")?.GetValue(pose) as string;
    Sprite original=pt.GetField("sprite")?.GetValue(pose) as Sprite;
    if(original!=null && original==r.sprite && Array.IndexOf(FirstPersonAssets.Poses,id)>=0){r.sprite=SelectPose(h,id,original);break;}}}
 }
 public Sprite ReplaceCursor(object hand,Sprite original){
  if(!Enabled(PawEnabled) || original==null || !Ensure())return original;Refresh();
  bool closed;if(!hands.Contains(hand) || !cursorMap.TryGetValue(original,out closed))return original;
  Image ui=hand.GetType().GetField("uiInteract")?.GetValue(hand) as Image;if(ui!=null)cursorOriginals[ui]=original;return assets.Paw(closed);
 }
 private void LateUpdate(){Sync();}
 private void RestoreGeneric(SpriteRenderer r){if(r!=null && assets!=null && assets.IsHand(r.sprite))r.sprite=assets.Original(r.sprite);}
 public void Sync(){
  bool active=Enabled(HandsEnabled);
  if(!active){RestoreHands();}
  else if(Ensure()){
   Refresh();
   // Runs only on the switch from disabled to enabled, because renderers keep original sprites
   // while disabled.
   if(!handsWereEnabled)ResumeGenericPoses();
   if(heldSkin==null && !heldFailed){
    try{heldSkin=new HeldHandSkin(System.IO.Path.Combine(Folder,"Held"));}
    catch(Exception e){heldFailed=true;if(Warn!=null)Warn("Held hand skin unavailable: "+e.Message);}
   }
   if(heldSkin!=null)heldSkin.Sync(hands,HandBrightness==null?0.7f:HandBrightness());
   seenGeneric.Clear();
   foreach(object hand in hands)foreach(string field in HandRendererFields){
    SpriteRenderer r=hand.GetType().GetField(field)?.GetValue(hand) as SpriteRenderer;
    if(r!=null && assets.IsHand(r.sprite)){genericRenderers.Add(r);seenGeneric.Add(r);}}
   staleGeneric.Clear();
   // Renderers that were destroyed or no longer show a replacement on a current hand are restored
   // and stop being tracked.
   foreach(SpriteRenderer r in genericRenderers)if(r==null || !seenGeneric.Contains(r))staleGeneric.Add(r);
   foreach(SpriteRenderer r in staleGeneric){RestoreGeneric(r);genericRenderers.Remove(r);}
  }
  handsWereEnabled=active;
  if(!Enabled(PawEnabled))RestoreCursors();
 }
 private void RestoreHands(){
  if(heldSkin!=null)heldSkin.Restore();
  if(assets==null)return;
  foreach(SpriteRenderer r in genericRenderers)RestoreGeneric(r);
  genericRenderers.Clear();
  foreach(object hand in hands)foreach(string field in HandRendererFields)
   RestoreGeneric(hand.GetType().GetField(field)?.GetValue(hand) as SpriteRenderer);
 }
 private void RestoreCursors(){if(assets==null)return;foreach(KeyValuePair<Image,Sprite> e in cursorOriginals)if(e.Key!=null && assets.IsPaw(e.Key.sprite))e.Key.sprite=e.Value;cursorOriginals.Clear();}
 /// <summary>
 /// Sprites are restored before assets are disposed, because restoring looks up originals in the
 /// assets.
 /// </summary>
 private void OnDestroy(){RestoreHands();RestoreCursors();poseRequests.Clear();if(heldSkin!=null)heldSkin.Dispose();if(assets!=null)assets.Dispose();if(Current==this)Current=null;}
}
}
