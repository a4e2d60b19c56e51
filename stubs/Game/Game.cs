// Stand-in for the game (Assembly-CSharp): the local player entity with its first-person hands
// and cursor sprites, the entity base with its death check, damage info, and the lobby pane's
// open animation. Plain stand-in of the game, not the game: only the members that the plug-in
// looks up by reflection, in the signatures it checks; the host sets their state.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class GameEntity : MonoBehaviour
{
    public bool dead;
    public bool IsDead() => dead;
}

public class Damageable : MonoBehaviour
{
    public class DamageInfo { public float amount; }
}

public class ENT_Player : GameEntity
{
    public static ENT_Player playerObject;
    public bool crouching;
    public List<Hand> hands = new List<Hand>();
    public Dictionary<string, UISprite> uiSpriteDict = new Dictionary<string, UISprite>();

    public class UISprite { public string id; public Sprite sprite; }
    public class HandPose { public string id; public Sprite sprite; }

    public class Hand
    {
        public int id;
        public SpriteRenderer handSprite, handForegroundSprite;
        public Image uiInteract;
        public List<HandPose> handPoses = new List<HandPose>();

        public Sprite GetPoseSprite(string pose)
        {
            foreach (var p in handPoses) if (p.id == pose) return p.sprite;
            return null;
        }

        public void SetInteractionSprite(Sprite sprite, Sprite fallback)
        {
            if (uiInteract != null) uiInteract.sprite = sprite ?? fallback;
        }
    }

    public bool IsCrouching() => crouching;
    public void Kill(string type, Damageable.DamageInfo info) => dead = true;
}

public class UI_LerpOpen : MonoBehaviour
{
    public bool state;
    public CanvasGroup group;
    public UnityEvent eventOnShow = new UnityEvent(), eventOnHide = new UnityEvent();

    public void Show() { state = true; eventOnShow.Invoke(); }
    public void Hide() { state = false; eventOnHide.Invoke(); }
}
