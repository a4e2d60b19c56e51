/*
 * Builds and drives a renderer-only copy of whatever item a hand component holds, reading the item
 * from the hand's private "_item" field by reflection. When the held item changes, Sync captures
 * its mesh renderers as parts and records their ancestor parents. On every call after that it
 * re-bakes skinned meshes, copies materials and property blocks, and hides the sources with
 * forceRenderingOff. Placement comes from a grip-profile pose (or a plain hand offset), which
 * TryAssembly's copied node hierarchy can replace, and matching parts are then blended toward an
 * accepted pose. Dispose restores each source's earlier forceRenderingOff and destroys what was
 * created, and Sync calls it whenever the item disappears or changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WKPmxAvatar {
    // A per-frame renderer copy of the held item's meshes, posed at the networked hand.
    // The copy carries no colliders, so held items are visual only.
    public sealed class VisualHeldItem : IDisposable {
        /// <summary>
        /// True while part views are parented under copied nodes instead of the visual root.
        /// TryAssembly sets it, and Sync or Dispose clears it.
        /// </summary>
        public bool AssemblyActive { get; private set; }

        /// <summary>
        /// One captured source renderer and its copy. WasOff is the source's forceRenderingOff at
        /// capture, for Dispose to restore. Baked is set only for skinned renderers and is
        /// destroyed in Dispose. Geometry is the source's shared mesh, used for identity checks.
        /// Path is relative to the item root.
        /// </summary>
        private sealed class Part {
            public readonly List<Material> Materials = new List<Material>();
            public Renderer Source; public MeshRenderer View; public bool WasOff;
            public Mesh Baked; public Mesh Geometry; public MeshFilter Filter; public string Path;
        }

        /// <summary>
        /// A sprite renderer that is mirrored only while the assembly pose is active.
        /// </summary>
        private sealed class AttachedSprite { public SpriteRenderer Source; public SpriteRenderer View; public bool WasOff; }
        /// <summary>
        /// Nodes are appended parent-first, because CopyNode creates a transform's parent copy
        /// before the transform's own copy.
        /// </summary>
        private sealed class Node { public Transform Source, Copy, Parent; }
        private readonly List<AttachedSprite> attachedSprites = new List<AttachedSprite>();

        /// <summary>
        /// Seeded with item root to visual root, so CopyNode's recursion stops at the root.
        /// </summary>
        private readonly Dictionary<Transform, Transform> nodeCopies = new Dictionary<Transform, Transform>();
        private readonly List<Node> nodes = new List<Node>();
        /// <summary>
        /// Each captured ancestor (root excluded) mapped to its parent at capture time. TryAssembly
        /// refuses if any entry has been destroyed or reparented.
        /// </summary>
        private readonly Dictionary<Transform, Transform> sourceParents = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Reused buffer for TryAssembly's renderer scan, so the scan does not allocate a new list
        /// on each call.
        /// </summary>
        private readonly List<Renderer> sourceRenderers = new List<Renderer>();
        /// <summary>
        /// Shared scratch block, created lazily in Sync and cleared before each copy.
        /// </summary>
        private MaterialPropertyBlock block;

        private GameObject Item(Component hand) {
            // Null if hand is null, the field is absent, or its value is not a GameObject.
            return hand?.GetType().GetField("_item", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(hand) as GameObject;
        }
        public string ActiveItemName(Component hand) {
            GameObject item = Item(hand); if (item == null || !item.activeInHierarchy) return null;
            // Unity appends "(Clone)" to instantiated objects; for example "Knife(Clone)" becomes
            // "Knife".
            return ItemGripProfiles.Name(hand, item)?.Replace("(Clone)", "").Trim();
        }
        public bool ItemActive(Component hand) {
            GameObject item = Item(hand); return item != null && item.activeInHierarchy;
        }
        public ItemGripProfile Profile(Component hand) {
            GameObject item = Item(hand); if (item == null || !item.activeInHierarchy) return null;
            return ItemGripProfiles.Find(ItemGripProfiles.Name(hand, item));
        }

        /// <summary>
        /// Makes the sprite scan run once per captured item; Dispose resets it so the next item is
        /// scanned.
        /// </summary>
        private bool spritesInspected;
        private readonly List<Part> parts = new List<Part>();
        private GameObject source, visual;
        /// <summary>
        /// Union of all part bounds corners, in item-root local space. The anchor fields hold the
        /// single part with the largest world-scaled bounds volume, used for meshAnchor pivots.
        /// </summary>
        private Bounds bounds;
        private Bounds anchorBounds; private Transform anchorTransform; private float anchorVolume;
        public void Sync(Component hand, Transform networkHand, Vector3 palm, Quaternion? palmFrame = null) {
            Sync(hand, networkHand, palm, palmFrame, null);
        }
        public void Sync(Component hand, Transform networkHand, Vector3 palm, Quaternion? palmFrame, AcceptedItemPose? acceptedPose) {
            Sync(hand, networkHand, palm, palmFrame, acceptedPose, null);
        }
        /// <summary>
        /// A missing or inactive item, or a null networkHand, disposes the copy and returns, so the
        /// originals render again.
        /// </summary>
        public void Sync(Component hand, Transform networkHand, Vector3 palm, Quaternion? palmFrame, AcceptedItemPose? acceptedPose, AssemblyGripPose? assemblyPose) {
            // Maps 0, 1 and 2 to local right, up and forward; any other index yields forward.
            Func<int,Vector3> axis = a => a == 0 ? Vector3.right : a == 1 ? Vector3.up : Vector3.forward;
            GameObject item = Item(hand); if (item == null || !item.activeInHierarchy || networkHand == null) { Dispose(); return; }
            // Capture happens only on an item change. Dispose runs first so parts and maps never
            // mix two items.
            if (item != source) {
                Dispose(); source = item; visual = new GameObject("WKPmx_HeldVisualOnly"); bool any = false;
                foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true)) {
                    // Skinned renderers are baked into a new owned mesh, and mesh renderers share
                    // their filter's mesh. Other renderer types, and renderers without a mesh, get
                    // no part and no recorded ancestors.
                    Mesh mesh = null, baked = null; if (r is SkinnedMeshRenderer skinned) { baked = new Mesh(); skinned.BakeMesh(baked); mesh = baked; }
                    else if (r is MeshRenderer) mesh = r.GetComponent<MeshFilter>()?.sharedMesh; if (mesh == null) continue;
                    for (Transform ancestor = r.transform; ancestor != null && ancestor != item.transform; ancestor = ancestor.parent)
                        if (!sourceParents.ContainsKey(ancestor)) sourceParents.Add(ancestor, ancestor.parent);
                    // The absolute scale product keeps mirrored scale from giving a negative
                    // volume. For example, bounds of 1×2×0.5 with lossyScale (2,2,-1) gives 1 × 4
                    // = 4.
                    Bounds b = mesh.bounds; float volume = b.size.x * b.size.y * b.size.z *
                        Mathf.Abs(r.transform.lossyScale.x * r.transform.lossyScale.y * r.transform.lossyScale.z);
                    // Strict comparison, so the earlier renderer wins a tie.
                    if (anchorTransform == null || volume > anchorVolume) { anchorTransform = r.transform; anchorBounds = b; anchorVolume = volume; }
                    // Bits 0, 1 and 2 of corner pick the min or max on x, y and z; corner 5
                    // (binary 101) is (+x,-y,+z). Each corner goes through the renderer into world
                    // space and then into item-root space, so nested or rotated children are
                    // measured in one frame.
                    for (int corner = 0; corner < 8; corner++) {
                        Vector3 local = b.center + Vector3.Scale(b.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                        local = item.transform.InverseTransformPoint(r.transform.TransformPoint(local));
                        // The first corner seeds a zero-size box; encapsulating into a default
                        // Bounds would also take in the origin.
                        if (!any) { bounds = new Bounds(local, Vector3.zero); any = true; } else bounds.Encapsulate(local);
                    }
                    // The copy keeps the source's layer, so camera culling masks treat it like the
                    // original.
                    GameObject copy = new GameObject("HeldPart") { layer = r.gameObject.layer };
                    copy.transform.SetParent(visual.transform, false);
                    copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer view = copy.AddComponent<MeshRenderer>();
                    view.sharedMaterials = r.sharedMaterials; view.shadowCastingMode = r.shadowCastingMode;
                    view.receiveShadows = r.receiveShadows; view.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                    // For skinned parts Geometry is the source asset mesh, not the bake, so
                    // identity checks see the asset's name and counts.
                    parts.Add(new Part { Source = r, View = view, WasOff = r.forceRenderingOff, Baked = baked,
                        Geometry = r is SkinnedMeshRenderer sk ? sk.sharedMesh : mesh, Filter = r.GetComponent<MeshFilter>(),
                        Path = RelativePath(r.transform, item.transform)});
                }
            }
            // Only two hard-coded item-name and child-path pairs get a mirrored light; all other
            // sprites are left alone. The raw profile name is used here, without the clone-suffix
            // stripping.
            if (!spritesInspected && source != null) {
                spritesInspected = true; string itemName = ItemGripProfiles.Name(hand, item);
                foreach (var r in item.GetComponentsInChildren<SpriteRenderer>(true)) {
                    string sourcePath = RelativePath(r.transform, item.transform);
                    bool crystal = (itemName == "Item_Artifact_CraftCube" || itemName == "Item_Artifact_CraftCube_Dev") &&
                        sourcePath == "Items_CraftCube/FX_RunningLight_Red";
                    bool companion = itemName == "Item_Trinket_CalmingBuddy" &&
                        sourcePath == "FX_RunningLight_Red";
                    if (!crystal && !companion) continue;
                    GameObject copy = new GameObject("HeldAttachedLight"); copy.layer = r.gameObject.layer;
                    copy.transform.SetParent(visual.transform, false);
                    // The view gets its sprite and settings only during an assembly sync.
                    attachedSprites.Add(new AttachedSprite { Source = r, View = copy.AddComponent<SpriteRenderer>(), WasOff = r.forceRenderingOff });
                    // Sprite ancestors join sourceParents, so TryAssembly's hierarchy check covers
                    // them too.
                    for (Transform t = r.transform; t != null && t != item.transform; t = t.parent)
                        if (!sourceParents.ContainsKey(t)) sourceParents.Add(t, t.parent);
                }
            }
            ItemGripProfile profile = Profile(hand);
            // Without a profile, the copy is shifted by palm minus the hand position, at scale 1
            // with no extra rotation.
            Vector3 genericPosition = palm - networkHand.position; float size = 1f; Quaternion direction = Quaternion.identity;
            Vector3 pivot = networkHand.position;
            // bounds is only valid once at least one part exists.
            if (profile != null && parts.Count > 0) {
                // The longest bounds axis is the item's forward axis, the shortest its up axis.
                int fwd = bounds.size.y > bounds.size.x ? 1 : 0; if (bounds.size.z > bounds.size[fwd]) fwd = 2;
                // Up is the shortest bounds axis; for size (0.1, 0.5, 0.02), fwd is 1 and up is 2.
                int up = bounds.size.x < bounds.size.y ? 0 : 1; if (bounds.size.z < bounds.size[up]) up = 2;
                if (up == fwd) up = (fwd + 1) % 3;
                // The default pivot sits behind the center along forward by edge times the length.
                // With length 0.5 and edge 0.4, it sits 0.2 toward the negative end.
                Vector3 local = bounds.center - axis(fwd) * (bounds.size[fwd] * profile.edge);
                Vector3 vector = Vector3.Scale(bounds.size, item.transform.lossyScale);
                float dimension = Mathf.Max(Mathf.Abs(vector.x), Mathf.Max(Mathf.Abs(vector.y), Mathf.Abs(vector.z)));
                // Scales the copy so its largest world dimension equals maxDimension, clamped to
                // 0.05–1.2; a largest side of 0.5 with maxDimension 0.3 gives 0.6. The 0.0001
                // floor avoids dividing by zero.
                size = Mathf.Clamp(profile.maxDimension / Mathf.Max(0.0001f, dimension), 0.05f, 1.2f);
                pivot = item.transform.TransformPoint(local);
                if (profile.meshAnchor != null && anchorTransform != null) {
                    float[] ratio = profile.meshAnchor;
                    // Ratios are fractions of the anchor bounds size, added to its center in the
                    // anchor renderer's local space; (0, 0.5, 0) is the top-face center on y.
                    // Needs three elements.
                    pivot = anchorTransform.TransformPoint(anchorBounds.center + Vector3.Scale(anchorBounds.size, new Vector3(ratio[0], ratio[1], ratio[2])));
                }
                // Both shapes build the same rotation, which turns the item's shortest axis onto
                // the palm frame's forward and its longest axis onto the palm frame's up. Other
                // shapes, or a missing palmFrame, keep identity, so the item's world orientation
                // is kept.
                if (profile.shape == "pinch" && palmFrame.HasValue) {
                    Quaternion natural = Quaternion.LookRotation(axis(up), axis(fwd));
                    direction = palmFrame.Value * Quaternion.Inverse(natural) * Quaternion.Inverse(item.transform.rotation);
                } else if (profile.shape == "syringe" && palmFrame.HasValue) {
                    Quaternion natural = Quaternion.LookRotation(axis(up), axis(fwd));
                    direction = palmFrame.Value * Quaternion.Inverse(natural) * Quaternion.Inverse(item.transform.rotation);
                }
            }
            // Every point p maps to palm + direction·((p − pivot)·size), which puts the pivot on
            // the palm; this value is where the item root lands.
            Vector3 position = profile == null ? item.transform.position + genericPosition :
                palm + direction * ((item.transform.position - pivot) * size);
            // Assembly is tried only when no accepted pose is given.
            bool assembly = assemblyPose.HasValue && !acceptedPose.HasValue &&
                TryAssembly(assemblyPose.Value, ItemGripProfiles.Name(hand, item), position, direction, size);
            // Leaving assembly puts views back under a unit root, because the generic path writes
            // lossyScale·size as localScale, which assumes a unit-scale parent.
            if (!assembly && AssemblyActive) {
                foreach (Part entry in parts) if (entry.View != null) entry.View.transform.SetParent(visual.transform, false);
                visual.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity); visual.transform.localScale = Vector3.one;
                AssemblyActive = false;
            }
            if (block == null) block = new MaterialPropertyBlock();
            // Attached light sprites follow the assembled copy; the original is hidden while the copy shows.
            foreach (AttachedSprite sprite in attachedSprites) if (sprite.Source != null && sprite.View != null) {
                // Outside assembly the mirrored light is hidden and the original's render state is
                // restored.
                if (!assembly) { sprite.View.enabled = false; sprite.Source.forceRenderingOff = sprite.WasOff; continue; }
                // CopyNode may create this node now, after TryAssembly's node pass has run, so its
                // local transform is copied here as well.
                Transform attachedNode = CopyNode(sprite.Source.transform);
                attachedNode.localPosition = sprite.Source.transform.localPosition;
                attachedNode.localRotation = sprite.Source.transform.localRotation;
                attachedNode.localScale = sprite.Source.transform.localScale;
                if (sprite.View.transform.parent != attachedNode) sprite.View.transform.SetParent(attachedNode, false);
                sprite.View.transform.localPosition = Vector3.zero;
                sprite.View.transform.localRotation = Quaternion.identity; sprite.View.transform.localScale = Vector3.one;
                sprite.View.sprite = sprite.Source.sprite; sprite.View.sharedMaterial = sprite.Source.sharedMaterial;
                sprite.View.color = sprite.Source.color; sprite.View.flipX = sprite.Source.flipX;
                sprite.View.flipY = sprite.Source.flipY; sprite.View.drawMode = sprite.Source.drawMode;
                sprite.View.size = sprite.Source.size; sprite.View.maskInteraction = sprite.Source.maskInteraction;
                sprite.View.sortingLayerID = sprite.Source.sortingLayerID;
                sprite.View.sortingOrder = sprite.Source.sortingOrder;
                sprite.View.enabled = sprite.Source.enabled && sprite.Source.gameObject.activeInHierarchy;
                // The property block is copied so per-renderer overrides also show on the copy.
                block.Clear(); sprite.Source.GetPropertyBlock(block); sprite.View.SetPropertyBlock(block);
                sprite.Source.forceRenderingOff = true;
            }
            foreach (Part entry in parts) {
                if (entry.Source == null || entry.View == null) continue;
                // Re-baking keeps the copy on the skinned source's current pose.
                if (entry.Baked != null && entry.Source is SkinnedMeshRenderer live) live.BakeMesh(entry.Baked);
                // The Materials list is reused to avoid allocating a new one on each call.
                entry.Source.GetSharedMaterials(entry.Materials);
                entry.View.SetSharedMaterials(entry.Materials);
                entry.View.enabled = entry.Source.enabled && entry.Source.gameObject.activeInHierarchy;
                if (!assembly) {
                    entry.View.transform.SetPositionAndRotation(
                        profile == null ? entry.Source.transform.position + genericPosition :
                        palm + direction * ((entry.Source.transform.position - pivot) * size),
                        direction * entry.Source.transform.rotation);
                    // lossyScale only approximates scale under skewed parents.
                    entry.View.transform.localScale = entry.Source.transform.lossyScale * size;
                }
                if (acceptedPose.HasValue) {
                    AcceptedItemPose accepted = acceptedPose.Value;
                    // Applies only when the profile's item matches and this part's mesh name,
                    // vertex count and submesh count match. Weight is clamped to 0..1, where 0
                    // leaves the pose unchanged and 1 snaps to the target.
                    if (profile?.item == accepted.Item && entry.Geometry != null &&
                        entry.Geometry.name == accepted.Mesh && entry.Geometry.vertexCount == accepted.Vertices &&
                        entry.Geometry.subMeshCount == accepted.Submeshes) {
                        float w = Mathf.Clamp01(accepted.Weight);
                        entry.View.transform.position = Vector3.Lerp(entry.View.transform.position, accepted.Position, w);
                        entry.View.transform.rotation = Quaternion.Slerp(entry.View.transform.rotation, accepted.Rotation, w);
                        entry.View.transform.localScale = Vector3.Lerp(entry.View.transform.localScale, accepted.Scale, w);
                    }
                }
                // One block per material slot, so slot-specific overrides carry over.
                for (int slot = 0; slot < entry.Materials.Count; slot++) {
                    block.Clear(); entry.Source.GetPropertyBlock(block, slot); entry.View.SetPropertyBlock(block, slot);
                }
                // Set on each call while the copy exists; Dispose restores WasOff.
                entry.Source.forceRenderingOff = true;
            }
        }
        /// <summary>
        /// Slash-joined names below root down to t, so root/A/B gives "A/B". Returns "" for the
        /// root itself and null when t is not under root.
        /// </summary>
        private static string RelativePath(Transform t, Transform root) {
            if (t == root) return "";
            string result = t.name; t = t.parent;
            while (t != null && t != root) { result = t.name + "/" + result; t = t.parent; }
            return t == root ? result : null;
        }
        private static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
        private static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        // Fully validate before touching Unity objects.
        private bool TryAssembly(AssemblyGripPose a, string itemName, Vector3 genericPosition, Quaternion deltaRotation, float genericSize) {
            // Rejects a different item name, a part count that differs or is outside 1–128, a
            // weight outside 0..1, or a non-finite position or scale.
            if (a.Item != itemName || a.Parts == null || a.Parts.Length != parts.Count || parts.Count == 0 ||
                parts.Count > 128 || !Finite(a.Weight) || a.Weight < 0f || a.Weight > 1f ||
                !Finite(a.Position) || !Finite(a.Scale)) return false;
            // The captured rotation must be a unit quaternion, within 0.001 in squared length.
            Quaternion rq = a.Rotation; float mag = rq.x * rq.x + rq.y * rq.y + rq.z * rq.z + rq.w * rq.w;
            if (!Finite(mag) || Mathf.Abs(mag - 1f) > .001f) return false;
            Matrix4x4 m = source.transform.localToWorldMatrix;
            // The item root's basis columns as the generic placement would pose them. Their
            // lengths become the scale, signed like the captured scale.
            Vector3 x = deltaRotation * (Vector3)m.GetColumn(0) * genericSize;
            Vector3 y = deltaRotation * (Vector3)m.GetColumn(1) * genericSize;
            Vector3 z = deltaRotation * (Vector3)m.GetColumn(2) * genericSize;
            Vector3 s = new Vector3(x.magnitude * Mathf.Sign(a.Scale.x), y.magnitude * Mathf.Sign(a.Scale.y), z.magnitude * Mathf.Sign(a.Scale.z));
            // Each generic scale component must be at least 1e-5, and each captured one between
            // 1e-5 and 10 in size.
            for (int i = 0; i < 3; i++) if (!Finite(s[i]) || Mathf.Abs(s[i]) < 1e-5f || Mathf.Abs(a.Scale[i]) < 1e-5f || Mathf.Abs(a.Scale[i]) > 10f) return false;
            // Dividing by a signed scale flips that axis, so a mirrored sign must still produce a
            // right-handed basis.
            x /= s.x; y /= s.y; z /= s.z;
            // A rigid, non-mirrored orthonormal basis is required.
            if (Mathf.Abs(Vector3.Dot(x, y)) > .001f || Mathf.Abs(Vector3.Dot(x, z)) > .001f ||
                Mathf.Abs(Vector3.Dot(y, z)) > .001f || Vector3.Dot(Vector3.Cross(x, y), z) < .999f) return false;
            // Generic root orientation with forward z and up y, the starting point of the blend.
            Quaternion genericRotation = Quaternion.LookRotation(z, y);
            // Every copied node's current hierarchy must still match the exact capture.
            foreach (var pair in sourceParents) if (pair.Key == null || pair.Key.parent != pair.Value) return false;
            // Every renderer under the item that has a mesh must be a captured part, and a skinned
            // renderer without a mesh fails. The drawable count must equal the part count.
            source.GetComponentsInChildren<Renderer>(true, sourceRenderers); int drawables = 0;
            foreach (Renderer child in sourceRenderers) {
                Mesh mesh = child is SkinnedMeshRenderer sk ? sk.sharedMesh :
                    child is MeshRenderer ordinary ? child.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh == null) { if (child is SkinnedMeshRenderer) return false; continue; }
                bool known = false;
                foreach (var candidate in parts) if (candidate.Source == child) { known = true; break; }
                if (!known) return false; drawables++;
            }
            if (drawables != parts.Count) return false;
            for (int i = 0; i < parts.Count; i++) {
                Part p = parts[i]; if (p.Source == null || p.View == null) return false;
                SkinnedMeshRenderer ss = p.Source as SkinnedMeshRenderer;
                // Checks that each part's mesh is unchanged since capture and that its path
                // resolved.
                if ((ss != null ? p.Baked == null || ss.sharedMesh != p.Geometry : p.Filter == null || p.Filter.sharedMesh != p.Geometry) || p.Path == null) return false;
                int matches = 0;
                // Counts capture entries with the same path, mesh name, vertex count and submesh
                // count.
                foreach (AssemblyPartIdentity id in a.Parts) {
                    if (id == null || id.Path != p.Path || id.Mesh != p.Geometry.name ||
                        id.Vertices != p.Geometry.vertexCount || id.Submeshes != p.Geometry.subMeshCount) continue;
                    matches++;
                }
                // Capture and runtime must contain exactly one matching object for this part.
                if (matches != 1) return false;
            }
            // Node copies are built once, on the first assembly that passes validation.
            if (nodeCopies.Count == 0) {
                nodeCopies.Add(source.transform, visual.transform);
                foreach (Part p in parts) CopyNode(p.Source.transform);
            }
            // Put each part view under the copy of its source transform.
            if (!AssemblyActive) {
                foreach (Part p in parts) {
                    // With a zero local transform, each view sits exactly on its copied node.
                    p.View.transform.SetParent(nodeCopies[p.Source.transform], false);
                    p.View.transform.localPosition = Vector3.zero; p.View.transform.localRotation = Quaternion.identity; p.View.transform.localScale = Vector3.one;
                }
                AssemblyActive = true;
            }
            // Copies local values from source to copy on each call, so the copied hierarchy
            // reproduces the source's current arrangement.
            foreach (Node node in nodes) {
                node.Copy.localPosition = node.Source.localPosition;
                node.Copy.localRotation = node.Source.localRotation;
                node.Copy.localScale = node.Source.localScale;
            }
            // Blends by weight from the generic pose to the captured pose; a weight of 0.25 lands
            // a quarter of the way.
            visual.transform.SetPositionAndRotation(Vector3.Lerp(genericPosition, a.Position, a.Weight), Quaternion.Slerp(genericRotation, a.Rotation, a.Weight));
            visual.transform.localScale = Vector3.Lerp(s, a.Scale, a.Weight);
            return true;
        }
        /// <summary>
        /// Returns the existing copy, or builds the chain down from the nearest copied ancestor; it
        /// throws for transforms outside the item root.
        /// </summary>
        private Transform CopyNode(Transform t) {
            if (nodeCopies.TryGetValue(t, out Transform copy)) return copy;
            if (t == null || !t.IsChildOf(source.transform)) throw new InvalidOperationException("Invalid assembly hierarchy");
            Transform parent = CopyNode(t.parent);
            Transform child = new GameObject("HeldNode_" + t.name).transform; child.SetParent(parent, false);
            nodeCopies.Add(t, child); nodes.Add(new Node { Source = t, Copy = child, Parent = t.parent }); return child;
        }
        /// <summary>
        /// Baked meshes are destroyed separately because they are not under the visual root;
        /// destroying the root takes every HeldPart and HeldNode child with it.
        /// </summary>
        public void Dispose() {
            foreach (AttachedSprite sprite in attachedSprites) if (sprite.Source != null) sprite.Source.forceRenderingOff = sprite.WasOff;
            attachedSprites.Clear(); spritesInspected = false;
            foreach (Part entry in parts) {
                if (entry.Source != null) entry.Source.forceRenderingOff = entry.WasOff;
                if (entry.Baked != null) Kill(entry.Baked);
            }
            parts.Clear(); nodes.Clear(); nodeCopies.Clear(); sourceParents.Clear(); sourceRenderers.Clear(); AssemblyActive = false;
            if (visual != null) Kill(visual);
            // bounds and anchorBounds are left as they are; the next capture reseeds them, and a
            // null anchorTransform lets the first renderer claim the anchor.
            source = visual = null; anchorTransform = null; anchorVolume = 0f;
        }
        /// <summary>
        /// Uses deferred Destroy in play mode and DestroyImmediate outside it.
        /// </summary>
        private static void Kill(UnityEngine.Object o) { if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o); }
    }
}
