/*
 * Adds an AVATAR button and a model picker to the lobby pane, kept in step with the game's open
 * and close animation of that pane. Mount attaches the overlay, reads the animation component's
 * private fields by reflection and subscribes to its show and hide events. SyncVisibility runs
 * from those events and on every LateUpdate, drives a CanvasGroup gate and closes the picker
 * whenever it may not be used. Picking a row only sets a pending choice; APPLY saves it, and
 * DETAILS then opens that model's options.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace WKPmxAvatar {
public sealed class LobbyAvatarMenu:MonoBehaviour{
 /// <summary>
 /// exitUntil is the unscaled time until which the pane's closing animation is treated as still
 /// running; it is 0 when the pane is not closing.
 /// </summary>
 Plugin owner;TMP_FontAsset font;NativeLobbyStyle style;Component nativeAnimation;CanvasGroup nativeGroup,gate;UnityEvent shown,hidden;float exitUntil;
 /// <summary>
 /// pending is the row highlighted in the list but not yet applied; detailsId is the model the
 /// details page was opened for.
 /// </summary>
 GameObject hostPane,modal;RectTransform panel,detailsPanel,content;TMP_Text status,summary,detailsTitle,detailsInfo,detailsStatus,handToggle,pawToggle,materialToggle,lightingToggle;GameObject rossiOptions;string pending;string detailsId;
 /// <summary>
 /// Reads a field of any access level by name through AccessTools. It yields null for a null
 /// instance or for a field that does not exist.
 /// </summary>
 static object Field(object instance,string name)=>instance==null?null:AccessTools.Field(instance.GetType(),name)?.GetValue(instance);
 /// <summary>
 /// True only when the private state field holds a boolean true; a missing field or one of another
 /// type reads as closed.
 /// </summary>
 bool AnimationOpen=>nativeAnimation!=null&&(Field(nativeAnimation,"state") as bool?)==true;
 public static bool Mount(GameObject screen,Plugin plugin){
  // Mounting again on the same screen does nothing and still reports success.
  if(screen.GetComponentInChildren<LobbyAvatarMenu>(true)!=null)return true;
  Transform host=screen.transform.Find("Lobby Pane");if(host==null)return false;
  Component animation=host.GetComponents<Component>().FirstOrDefault(c=>c!=null&&c.GetType().Name=="UI_LerpOpen");
  if(animation==null){plugin.SelectionWarning("Native lobby animation unavailable; avatar entry not mounted.");return false;}
  GameObject overlay=new GameObject("WKPmx_AvatarSelection",typeof(RectTransform),typeof(CanvasGroup));overlay.layer=host.gameObject.layer;overlay.transform.SetParent(host,false);Stretch(overlay.GetComponent<RectTransform>());
  // The gate starts invisible and non-interactive until SyncVisibility decides otherwise.
  // nativeGroup falls back to the pane's own CanvasGroup when the animation has no group field.
  LobbyAvatarMenu m=overlay.AddComponent<LobbyAvatarMenu>();m.owner=plugin;m.hostPane=host.gameObject;m.nativeAnimation=animation;m.nativeGroup=Field(animation,"group") as CanvasGroup??host.GetComponent<CanvasGroup>();m.gate=overlay.GetComponent<CanvasGroup>();m.gate.ignoreParentGroups=false;m.gate.alpha=0;m.gate.blocksRaycasts=m.gate.interactable=false;m.style=new NativeLobbyStyle(screen);m.font=m.style.Font;m.Build();
  m.shown=Field(animation,"eventOnShow") as UnityEvent;m.hidden=Field(animation,"eventOnHide") as UnityEvent;m.shown?.AddListener(m.NativeShow);m.hidden?.AddListener(m.NativeHide);m.SyncVisibility();return true;
 }
 static void Stretch(RectTransform r){r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.offsetMin=r.offsetMax=Vector2.zero;}
 static RectTransform Box(string name,Transform parent,Vector2 anchor,Vector2 pivot,Vector2 pos,Vector2 size){
  var o=new GameObject(name,typeof(RectTransform)){layer=parent.gameObject.layer};o.transform.SetParent(parent,false);var r=o.GetComponent<RectTransform>();r.anchorMin=r.anchorMax=anchor;r.pivot=pivot;r.anchoredPosition=pos;r.sizeDelta=size;return r;
 }
 TMP_Text Label(Transform parent,string text,int size=20){
  // Labels fill their parent inside a 12×5 margin and ignore raycasts, so clicks reach the button
  // beneath them.
  var r=Box("Label",parent,Vector2.zero,Vector2.zero,Vector2.zero,Vector2.zero);Stretch(r);r.offsetMin=new Vector2(12,5);r.offsetMax=new Vector2(-12,-5);var t=r.gameObject.AddComponent<TextMeshProUGUI>();t.font=font;t.text=text;t.richText=false;t.fontSize=size;t.color=new Color(.94f,.94f,.95f);t.alignment=TextAlignmentOptions.Left;t.raycastTarget=false;return t;
 }
 Button ButtonAt(Transform parent,string name,string text,Vector2 anchor,Vector2 pivot,Vector2 pos,Vector2 size,Action click){
  var r=Box(name,parent,anchor,pivot,pos,size);var img=r.gameObject.AddComponent<Image>();var b=r.gameObject.AddComponent<Button>();b.targetGraphic=img;style.Button(b);
  // Any exception from a click is caught, shown in both status lines and passed to the plugin's
  // warning log, so one failed action leaves the menu usable.
  b.onClick.AddListener(()=>{try{click();}catch(Exception e){if(status!=null)status.text="Could not apply. Check BepInEx/LogOutput.log.";if(detailsStatus!=null)detailsStatus.text="Could not apply. Check BepInEx/LogOutput.log.";owner.SelectionWarning(e.Message);}});Label(r,text);return b;
 }
 void Build(){
  ButtonAt(transform,"OpenAvatarPicker","AVATAR",Vector2.one,Vector2.one,new Vector2(-22,-20),new Vector2(220,44),Open);
  modal=Box("AvatarPickerOverlay",transform,Vector2.zero,Vector2.zero,Vector2.zero,Vector2.zero).gameObject;Stretch(modal.GetComponent<RectTransform>());modal.AddComponent<Image>().color=new Color(0,0,0,.72f);
  panel=Box("AvatarPickerPanel",modal.transform,new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(LobbyLayout.Width,LobbyLayout.Height));style.Surface(panel.gameObject.AddComponent<Image>());
  Label(Box("Title",panel,Vector2.up,Vector2.up,new Vector2(14,-12),new Vector2(450,42)),"MY AVATAR",26);
  ButtonAt(panel,"Close","CLOSE",Vector2.one,Vector2.one,new Vector2(-16,-16),new Vector2(100,38),()=>modal.SetActive(false));
  Label(Box("Description",panel,Vector2.up,Vector2.up,new Vector2(14,-62),new Vector2(592,58)),"Choose how other players see you.\nThey need this addon version and the same model.",19);
  summary=Label(Box("CurrentSelection",panel,Vector2.up,Vector2.up,new Vector2(14,-124),new Vector2(592,40)),"",19);
  // Content is pinned to the top of the viewport and spans its width. The layout group stacks the
  // rows, and the size fitter grows the content's height to their total, which gives the
  // ScrollRect something to scroll.
  var viewport=Box("ModelList",panel,Vector2.up,Vector2.up,new Vector2(22,-182),new Vector2(576,334));style.Surface(viewport.gameObject.AddComponent<Image>());viewport.gameObject.AddComponent<RectMask2D>();var scroll=viewport.gameObject.AddComponent<ScrollRect>();scroll.horizontal=false;scroll.vertical=true;scroll.scrollSensitivity=28;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.viewport=viewport;content=Box("Content",viewport,Vector2.up,Vector2.up,Vector2.zero,Vector2.zero);content.anchorMax=Vector2.one;content.anchorMin=Vector2.up;var layout=content.gameObject.AddComponent<VerticalLayoutGroup>();layout.spacing=8;layout.padding=new RectOffset(8,8,8,8);layout.childControlWidth=layout.childControlHeight=true;layout.childForceExpandHeight=false;content.gameObject.AddComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;scroll.content=content;
  status=Label(Box("Status",panel,Vector2.zero,Vector2.zero,new Vector2(14,84),new Vector2(592,56)),"",17);
  ButtonAt(panel,"Rescan","RESCAN",Vector2.zero,Vector2.zero,new Vector2(22,26),new Vector2(140,44),()=>{owner.RescanModels();Rebuild();status.text=owner.Models.Warnings.Count>0?string.Join("\n",owner.Models.Warnings.Take(2)):"Model library updated.";});
  ButtonAt(panel,"Details","DETAILS",new Vector2(.5f,0),new Vector2(.5f,0),new Vector2(0,26),new Vector2(160,44),OpenDetails);
  // Saves whichever row is pending; the rebuild then updates the summary to the new current model.
  ButtonAt(panel,"Apply","APPLY",Vector2.right,Vector2.right,new Vector2(-22,26),new Vector2(140,44),()=>{owner.ChoosePersonalModel(pending);Rebuild();status.text="Saved. Open DETAILS for this model's options.";});
  BuildDetails();
  modal.SetActive(false);
 }
 void BuildDetails(){
  detailsPanel=Box("ModelDetailsPanel",modal.transform,new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(LobbyLayout.Width,LobbyLayout.Height));style.Surface(detailsPanel.gameObject.AddComponent<Image>());
  detailsTitle=Label(Box("Title",detailsPanel,Vector2.up,Vector2.up,new Vector2(14,-12),new Vector2(450,42)),"MODEL DETAILS",26);
  ButtonAt(detailsPanel,"Back","BACK",Vector2.one,Vector2.one,new Vector2(-16,-16),new Vector2(100,38),BackToModels);
  detailsInfo=Label(Box("ModelInfo",detailsPanel,Vector2.up,Vector2.up,new Vector2(14,-70),new Vector2(592,90)),"",19);
  rossiOptions=Box("RossiOptions",detailsPanel,Vector2.zero,Vector2.zero,Vector2.zero,Vector2.zero).gameObject;Stretch(rossiOptions.GetComponent<RectTransform>());
  // Each toggle does nothing unless CanEditRossi holds; otherwise it flips the stored setting and
  // redraws all four labels.
  var hands=ButtonAt(rossiOptions.transform,"HandsToggle","",Vector2.up,Vector2.up,new Vector2(22,-190),new Vector2(576,48),()=>{if(!CanEditRossi())return;owner.SetFirstPersonHands(!owner.FirstPersonHands.Value);RefreshToggles();detailsStatus.text="Rossi hand preference saved.";});handToggle=hands.GetComponentInChildren<TMP_Text>();
  var paw=ButtonAt(rossiOptions.transform,"PawToggle","",Vector2.up,Vector2.up,new Vector2(22,-254),new Vector2(576,48),()=>{if(!CanEditRossi())return;owner.SetPawPrompts(!owner.PawPrompts.Value);RefreshToggles();detailsStatus.text="Rossi paw cursor preference saved.";});pawToggle=paw.GetComponentInChildren<TMP_Text>();
  float y=318;var material=ButtonAt(rossiOptions.transform,"MaterialToggle","",Vector2.up,Vector2.up,new Vector2(22,-y),new Vector2(576,48),()=>{if(!CanEditRossi())return;owner.SetEndfield(!owner.EndfieldEnabled.Value);RefreshToggles();detailsStatus.text="Material preference saved. Local rendering assets are required.";});materialToggle=material.GetComponentInChildren<TMP_Text>();
  var lighting=ButtonAt(rossiOptions.transform,"LightingToggle","",Vector2.up,Vector2.up,new Vector2(22,-y-64),new Vector2(576,48),()=>{if(!CanEditRossi())return;owner.SetSceneLighting(!owner.SceneLighting.Value);RefreshToggles();detailsStatus.text="Scene lighting preference saved. Requires r7 materials.";});lightingToggle=lighting.GetComponentInChildren<TMP_Text>();
  detailsStatus=Label(Box("DetailsStatus",detailsPanel,Vector2.zero,Vector2.zero,new Vector2(14,84),new Vector2(592,90)),"",18);
  ButtonAt(detailsPanel,"Done","DONE",Vector2.right,Vector2.right,new Vector2(-22,26),new Vector2(140,44),BackToModels);
  detailsPanel.gameObject.SetActive(false);
 }
 /// <summary>
 /// Rossi options can be edited only while the details page shows the applied model and the plugin
 /// reports Rossi as selected.
 /// </summary>
 void BackToModels(){detailsPanel.gameObject.SetActive(false);panel.gameObject.SetActive(true);} bool CanEditRossi()=>detailsId==owner.PersonalModelId&&owner.RossiSelected;
 /// <summary>
 /// Details open only for the applied model. A row that is pending but not applied is refused with
 /// a message, and an id no longer in the library opens nothing.
 /// </summary>
 void OpenDetails(){if(pending!=owner.PersonalModelId){status.text="Apply the selected model before opening DETAILS.";return;}var m=owner.Models.Find(pending);if(m==null)return;detailsId=m.Id;detailsTitle.text=m.Name+" - DETAILS";bool rossi=ModelProfiles.SupportsRossiOptions(m.Id);rossiOptions.SetActive(rossi);detailsInfo.text=rossi?"Appearance options for Rossi.\nAll preferences affect only this client.":"No additional settings are available for this model yet.";detailsStatus.text=rossi?"Preferences are remembered for Rossi.\nOther models use their own settings.":"This page is reserved for this model's own options.";RefreshToggles();panel.gameObject.SetActive(false);detailsPanel.gameObject.SetActive(true);Resize();}
 /// <summary>
 /// Refuses to open unless the pane is open and interactable; the list starts on the applied model.
 /// </summary>
 void Open(){if(!SyncVisibility())return;pending=owner.PersonalModelId;Rebuild();status.text="Choose and APPLY a model. Use DETAILS for its options.";detailsPanel.gameObject.SetActive(false);panel.gameObject.SetActive(true);modal.SetActive(true);Resize();}
 void RefreshToggles(){handToggle.text=HandAppearanceOptions.ToggleLabel(owner.FirstPersonHands.Value);pawToggle.text="Paw cursor: "+(owner.PawPrompts.Value?"ON":"OFF");materialToggle.text="Rossi r7 materials: "+(owner.EndfieldEnabled.Value?"ON":"OFF");lightingToggle.text="Scene lighting: "+(owner.SceneLighting.Value?"ON":"OFF")+(owner.EndfieldEnabled.Value?"":" (requires r7 materials)");}
 /// <summary>
 /// Both panels get one uniform scale from LobbyLayout.Scale of the overlay's current size, so the
 /// fixed Width×Height layout fits the screen.
 /// </summary>
 void Resize(){if(panel==null)return;var rt=(RectTransform)transform;var scale=Vector3.one*LobbyLayout.Scale(rt.rect.width,rt.rect.height);panel.localScale=detailsPanel.localScale=scale;}
 /// <summary>
 /// If the pending id vanished after a rescan, the selection falls back to the applied model. Old
 /// rows are deactivated before Destroy because Destroy takes effect only at the end of the frame,
 /// and the layout group skips inactive children. Each row's click captures its own copy of id.
 /// </summary>
 void Rebuild(){if(owner.Models.Find(pending)==null)pending=owner.PersonalModelId;foreach(Transform child in content){child.gameObject.SetActive(false);Destroy(child.gameObject);}foreach(var e in owner.Models.Entries){string id=e.Id;bool selected=id==pending;var btn=ButtonAt(content,"Model_"+id,(selected?"[X] ":"[ ] ")+e.Name,Vector2.zero,Vector2.zero,Vector2.zero,new Vector2(550,48),()=>{pending=id;Rebuild();status.text="Click APPLY to save your selection.";});btn.gameObject.AddComponent<LayoutElement>().preferredHeight=48;style.Mark(btn,selected);}summary.text="Current: "+(owner.Models.Find(owner.PersonalModelId)?.Name??"Unavailable model (using fallback)");}
 /// <summary>
 /// Takes the longest of the three lerp times, skipping missing or non-finite values, and clamps it
 /// to 0–10 s; for example, .3, .2 and .5 give .5.
 /// </summary>
 float ExitDuration(){float duration=0;foreach(var name in new[]{"positionLerpTime","scaleLerpTime","fadeOutLerpTime"}){object v=Field(nativeAnimation,name);if(v is float fv&&float.IsFinite(fv))duration=Mathf.Max(duration,fv);}return Mathf.Clamp(duration,0,10);}
 /// <summary>
 /// Hiding starts an exit window of that length and closes the picker at once.
 /// </summary>
 void NativeShow(){exitUntil=0;SyncVisibility();} void NativeHide(){exitUntil=Time.unscaledTime+ExitDuration();if(modal!=null)modal.SetActive(false);SyncVisibility();}
 /// <summary>
 /// LobbyVisibility receives the seconds left in the exit window, which turn negative once it has
 /// passed. show can be true while open is false, which leaves the button visible but not
 /// clickable. The return value gates Open.
 /// </summary>
 bool SyncVisibility(){bool host=hostPane!=null&&hostPane.activeInHierarchy,direction=AnimationOpen;bool show=LobbyVisibility.DuringAnimation(host,direction,exitUntil-Time.unscaledTime);bool open=show&&direction&&(nativeGroup==null||nativeGroup.interactable);gate.alpha=show?1:0;gate.interactable=gate.blocksRaycasts=open;if(!open&&modal!=null)modal.SetActive(false);return open;}
 /// <summary>
 /// Removes the listeners added in Mount, so the animation events keep no reference to a destroyed
 /// menu.
 /// </summary>
 void OnDisable(){exitUntil=0;if(modal!=null)modal.SetActive(false);}void OnDestroy(){shown?.RemoveListener(NativeShow);hidden?.RemoveListener(NativeHide);}
 /// <summary>
 /// While the picker is open, the panels are rescaled every frame to follow changes in the
 /// overlay's size.
 /// </summary>
 void LateUpdate(){if(SyncVisibility()&&modal!=null&&modal.activeSelf)Resize();}
}
}
