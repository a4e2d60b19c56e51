/*
 * Swaps the player's first-person hand sprites and hand-shaped interaction cursors for
 * replacements loaded from Folder, and puts the stored originals back when those features are
 * turned off or the component is destroyed. The game's player type and its fields are reached by
 * reflection by name. Refresh caches the current player's hands and the qualifying cursor sprites.
 * ReplacePose and ReplaceCursor are called per sprite to pick substitutes. Sync, run each
 * LateUpdate, reapplies remembered poses after re-enabling, drives the held-hand skin, and
 * restores renderers that stopped showing a replacement. A load failure is remembered and not
 * retried.
 */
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
/// <summary>
/// The high execution order runs LateUpdate after components with lower order values, so Sync sees
/// the sprites they set that frame.
/// </summary>
[DefaultExecutionOrder(12000)] public sealed class FirstPersonSkin:MonoBehaviour{
 public static FirstPersonSkin Current;
 /// <summary>
 /// A null delegate counts as disabled in Enabled; a null HandScale or HandBrightness falls back to
 /// 0.85 or 0.7.
 /// </summary>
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
 /// <summary>
 /// Per hand, the last requested pose and its unreplaced source sprite, used by ResumeGenericPoses
 /// when hands are switched back on.
 /// </summary>
 private readonly Dictionary<object,PoseRequest> poseRequests=new Dictionary<object,PoseRequest>();
 private bool handsWereEnabled;
 private static readonly string[] HandRendererFields=new string[]{"handSprite","handForegroundSprite"};
 private sealed class PoseRequest{public string Pose;public Sprite Source;}
 public string Status{get{return failed?"First person: resource load failed; original visuals retained":assets==null?"First person: not loaded":("First person: 5 poses; "+(heldFailed?"held resource error":(heldSkin?.Status??"held not loaded")));}}
 private void Awake(){Current=this;}
 private bool Enabled(Func<bool> flag){return flag!=null && flag();}
 /// <summary>
 /// An empty Folder returns false without setting failed, so loading is tried again once Folder is
 /// set.
 /// </summary>
 private bool Ensure(){if(assets!=null)return true;if(failed || String.IsNullOrEmpty(Folder))return false;
  try{assets=new FirstPersonAssets(Folder);return true;}catch(Exception e){failed=true;if(Warn!=null)Warn("First person skin unavailable: "+e.Message);return false;}}
 private void Refresh(){
  if(playerType==null)playerType=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("ENT_Player")).FirstOrDefault(t=>t!=null);
  object current=playerType==null?null:playerType.GetField("playerObject",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)?.GetValue(null);
  UnityEngine.Object currentObject=current as UnityEngine.Object;
  // A destroyed Unity object compares equal to null while its reference is still set; it is
  // treated as no player.
  if(!ReferenceEquals(currentObject,null) && currentObject==null)current=null;
  // The cache is reused only when the player is unchanged and both collections are filled;
  // otherwise it is rebuilt on every call.
  if(ReferenceEquals(player,current) && hands.Count>0 && cursorMap.Count>0)return;
  // A new player invalidates the pose keys and forces a resume pass on the next enabled Sync.
  if(!ReferenceEquals(player,current)){poseRequests.Clear();handsWereEnabled=false;}
  player=current;hands.Clear();cursorMap.Clear();if(player==null)return;
  if(playerType.GetField("hands")?.GetValue(player) is System.Collections.IEnumerable all) foreach(object o in all) if(o!=null)hands.Add(o);
  // Only these five cursor ids are kept; the value is true for hand-grabbed and hand-grab, and
  // this picks the closed paw.
  if(playerType.GetField("uiSpriteDict")?.GetValue(player) is System.Collections.IDictionary d) foreach(System.Collections.DictionaryEntry e in d){string id=e.Key as string; if(id!="hand" && id!="hand-grabbed" && id!="hand-open" && id!="hand-grab" && id!="hand-grabbable")continue;
   Sprite s=e.Value?.GetType().GetField("sprite")?.GetValue(e.Value) as Sprite; if(s!=null)cursorMap[s]=id=="hand-grabbed" || id=="hand-grab";}
 }
 public Sprite ReplacePose(object hand,string pose,Sprite original){
  if(original==null)return original;
  if(!Enabled(HandsEnabled)){
   PoseRequest saved;
   // Entries are only created in SelectPose after assets loaded, so Original is safe to call here;
   // updating them keeps the pose current while disabled.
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
  // Each negative x scale on the renderer or an ancestor flips the mirroring once.
  if(r!=null)for(Transform t=r.transform;t!=null;t=t.parent)if(t.localScale.x<0f)parentFlip=!parentFlip;
  // For example, id 0 with flipX false and one negative ancestor scale gives true XOR false XOR
  // true, which is false, so the left-hand art is chosen.
  bool rightVisual=(id==0)^(r!=null && r.flipX)^parentFlip;
  Sprite replacement=assets.Replace(pose,original,rightVisual,HandScale==null?0.85f:HandScale());
  // A pose is remembered only when the result is one of the loaded hand sprites.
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
   // Hands whose foreground renderer shows a sprite are left alone.
   if(r==null || (front!=null && front.sprite!=null)) continue;
   PoseRequest request;
   // The recorded pose is reused only if the renderer still shows its source; otherwise the stock
   // handPoses list is searched for the entry whose sprite is on screen.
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
  // The original is kept per Image so RestoreCursors can put it back.
  Image ui=hand.GetType().GetField("uiInteract")?.GetValue(hand) as Image;if(ui!=null)cursorOriginals[ui]=original;return assets.Paw(closed);
 }
 private void LateUpdate(){Sync();}
 /// <summary>
 /// Only sprites that came from the assets are reverted; anything else on the renderer stays.
 /// </summary>
 private void RestoreGeneric(SpriteRenderer r){if(r!=null && assets!=null && assets.IsHand(r.sprite))r.sprite=assets.Original(r.sprite);}
 public void Sync(){
  bool active=Enabled(HandsEnabled);
  if(!active){RestoreHands();}
  else if(Ensure()){
   Refresh();
   // Runs only on the first enabled Sync after being disabled or after a player change.
   if(!handsWereEnabled)ResumeGenericPoses();
   if(heldSkin==null && !heldFailed){
    // A failure here is remembered so the held skin is not loaded again.
    try{heldSkin=new HeldHandSkin(System.IO.Path.Combine(Folder,"Held"));}
    catch(Exception e){heldFailed=true;if(Warn!=null)Warn("Held hand skin unavailable: "+e.Message);}
   }
   if(heldSkin!=null)heldSkin.Sync(hands,HandBrightness==null?0.7f:HandBrightness());
   // Renderers showing a replacement are tracked; tracked ones that were destroyed or no longer
   // show one are restored and dropped, staged through staleGeneric because the set cannot change
   // while it is enumerated.
   seenGeneric.Clear();
   foreach(object hand in hands)foreach(string field in HandRendererFields){
    SpriteRenderer r=hand.GetType().GetField(field)?.GetValue(hand) as SpriteRenderer;
    if(r!=null && assets.IsHand(r.sprite)){genericRenderers.Add(r);seenGeneric.Add(r);}}
   staleGeneric.Clear();
   foreach(SpriteRenderer r in genericRenderers)if(r==null || !seenGeneric.Contains(r))staleGeneric.Add(r);
   foreach(SpriteRenderer r in staleGeneric){RestoreGeneric(r);genericRenderers.Remove(r);}
  }
  handsWereEnabled=active;
  // Cursor restoring runs each frame while the paw is off, whatever the hand setting.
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
 /// <summary>
 /// Images whose sprite is no longer a paw keep what they show; the map is emptied either way.
 /// </summary>
 private void RestoreCursors(){if(assets==null)return;foreach(KeyValuePair<Image,Sprite> e in cursorOriginals)if(e.Key!=null && assets.IsPaw(e.Key.sprite))e.Key.sprite=e.Value;cursorOriginals.Clear();}
 /// <summary>
 /// Restoring comes before disposal because reverting needs the assets' Original lookup.
 /// </summary>
 private void OnDestroy(){RestoreHands();RestoreCursors();poseRequests.Clear();if(heldSkin!=null)heldSkin.Dispose();if(assets!=null)assets.Dispose();if(Current==this)Current=null;}
}
}
