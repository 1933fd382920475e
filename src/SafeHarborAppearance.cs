/*
 * Gives the harbor dock piece its look and physical shape in three ways. Apply hides the base
 * piece and stretches its first mesh into a deck, with a box collider, optional corner pilings and
 * a row of lamps. ApplyModel swaps in an imported model, tags its meshes as use targets, adds
 * lanterns and grid-based pilings, and reports the berth point and deck length. ApplyBlueprint
 * clones the game's building pieces into the prefab. ApplyModelTransform and ApplyPieceTransform
 * assign the DockTuning values outright, so they can run again after the build. CreateLamp builds
 * every lamp and leaves a BerthLamp marker, whose BaseLocalPosition, Slot and Locked flag
 * ApplyModelTransform reads back.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System;
using UnityEngine;
using System.Reflection;

namespace SafeHarbor
{
internal static class SafeHarborAppearance
{
    /// <summary>Hides the base dock and builds a platform shaped like the chosen spec.</summary>
    public static void Apply(GameObject prefab, float deckWidth, float deckLength, bool addPilings, float pilingLength, int berths, float berthSpacing, GameObject lampPrefab, float lampScale, Vector3 lampOffset, bool statusLights)
    {
        // The first child mesh that also has a renderer with a material supplies both the deck
        // shape and the material for pilings and lamps. If no child qualifies, both stay null.
        Mesh baseMesh = null;
        Material baseMaterial = null;
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            var rend = filter.GetComponent<MeshRenderer>();
            if (rend == null || rend.sharedMaterial == null) continue;
            baseMesh = filter.sharedMesh;
            baseMaterial = rend.sharedMaterial;
            break;
        }

        // Base renderers and colliders are disabled rather than removed, so the new deck and the
        // BoxCollider are the only visible and solid parts.
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
        foreach (var col in prefab.GetComponentsInChildren<Collider>(true)) col.enabled = false;

        // This collider thickness is used when no mesh is found. Otherwise the base mesh height is
        // used, at least 0.1.
        float deckTopHint = 0.3f;

        if (baseMesh != null)
        {
            var meshBounds = baseMesh.bounds;
            deckTopHint = Mathf.Max(0.1f, meshBounds.size.y);
            // Sizes are floored at 0.01 so the divisions below cannot divide by zero on a flat
            // mesh.
            float baseX = Mathf.Max(0.01f, meshBounds.size.x);
            float baseZ = Mathf.Max(0.01f, meshBounds.size.z);

            var deck = new GameObject("SafeHarborDeck");
            deck.transform.SetParent(prefab.transform, false);
            // Stretches the base mesh so its footprint becomes deckWidth by deckLength while
            // keeping its height. Example: a 2 x 0.3 x 4 mesh with deckWidth 8 and deckLength 12
            // gets scale (4, 1, 3).
            deck.transform.localScale = new Vector3(deckWidth / baseX, 1f, deckLength / baseZ);
            // Shifting down by the mesh's top puts the deck surface at the prefab origin, y = 0.
            deck.transform.localPosition = new Vector3(0f, -meshBounds.max.y, 0f);
            deck.AddComponent<MeshFilter>().sharedMesh = baseMesh;
            deck.AddComponent<MeshRenderer>().sharedMaterial = baseMaterial;
        }
        else
        {
            Jotunn.Logger.LogWarning("Safe Harbor: base dock piece had no usable mesh; falling back to a plain platform.");
            // A cube primitive is 1 unit per side, so scale (width, 0.4, length) placed at y =
            // -0.2 spans from -0.4 up to the origin.
            var deck = GameObject.CreatePrimitive(PrimitiveType.Cube);
            deck.name = "SafeHarborDeck";
            // Destroy is deferred to the end of the frame. The primitive's own collider goes
            // because the BoxCollider below covers the deck.
            UnityEngine.Object.Destroy(deck.GetComponent<Collider>());
            deck.transform.SetParent(prefab.transform, false);
            deck.transform.localScale = new Vector3(deckWidth, 0.4f, deckLength);
            deck.transform.localPosition = new Vector3(0f, -0.2f, 0f);
            if (baseMaterial != null) deck.GetComponent<MeshRenderer>().sharedMaterial = baseMaterial;
        }

        // The collider spans from -deckTopHint up to 0, matching the deck top at the origin.
        // Example: a hint of 0.3 gives size y 0.3 centred at -0.15.
        var collider = prefab.AddComponent<BoxCollider>();
        collider.size = new Vector3(deckWidth, deckTopHint, deckLength);
        collider.center = new Vector3(0f, -deckTopHint * 0.5f, 0f);

        // baseMaterial is only set together with baseMesh, so pilings appear only on the
        // stretched-mesh path.
        if (addPilings && baseMaterial != null)
        {
            // Legs sit 0.6 in from each edge. With deckWidth 8 and deckLength 12, the corners are
            // at x ±3.4 and z ±5.4.
            float insetX = deckWidth * 0.5f - 0.6f;
            float insetZ = deckLength * 0.5f - 0.6f;
            // Pilings are at least 1 m long whatever the setting says.
            float pile = Mathf.Max(1f, pilingLength);
            Vector3[] anchors =
            {
                new Vector3(-insetX, 0f, -insetZ),
                new Vector3(insetX, 0f, -insetZ),
                new Vector3(-insetX, 0f, insetZ),
                new Vector3(insetX, 0f, insetZ),
            };
            for (int i = 0; i < anchors.Length; i++)
            {
                var leg = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                leg.name = "SafeHarborPiling" + i;
                UnityEngine.Object.Destroy(leg.GetComponent<Collider>());
                leg.transform.SetParent(prefab.transform, false);
                leg.transform.localPosition = new Vector3(anchors[i].x, -pile * 0.5f, anchors[i].z);
                // Unity's cylinder primitive is 2 units tall and 1 unit wide. A y scale of pile/2,
                // centred at -pile/2, makes the leg hang from the deck down to -pile, and the x
                // and z scale of 0.5 makes it 0.5 m thick.
                leg.transform.localScale = new Vector3(0.5f, pile * 0.5f, 0.5f);
                leg.GetComponent<MeshRenderer>().sharedMaterial = baseMaterial;
            }
        }

        if (statusLights && berths > 0)
        {
            // Lamps go in a row 1 m in from the deck's -Z edge.
            float lampZ = -deckLength * 0.5f + 1.0f;
            for (int i = 0; i < berths; i++)
            {
                // Centres the row on x = 0. With 3 berths and spacing 5, the lamps land at -5, 0
                // and 5.
                float x = (i - (berths - 1) * 0.5f) * berthSpacing;
                CreateLamp(prefab.transform, lampPrefab, baseMaterial, i, new Vector3(x, 0f, lampZ),
                           lampScale, lampOffset, false, 0);
            }
        }
    }

    /// <summary>
    /// Replaces the placeholder piece's own meshes and colliders with the imported model,
    /// makes the model's meshes use targets, adds lamps and pilings, and reports the berth
    /// point and the deck length.
    /// </summary>
    public static void ApplyModel(GameObject prefab, GameObject model, DockTuning tuning,
                                  GameObject lampPrefab, bool statusLights,
                                  out Vector3 berthLocal, out float deckLength)
    {
        // Clear the placeholder's meshes rather than destroying its filters, and hide
        // its renderers.
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            // Clearing sharedMesh leaves the MeshFilter components in place while removing what
            // they draw.
            if (filter != null) filter.sharedMesh = null;
        }
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            renderer.enabled = false;

        // Remove the placeholder's colliders.
        var placeholderColliders = prefab.GetComponentsInChildren<Collider>(true);
        // The collider list is taken before the model is parented, so only the placeholder's
        // colliders are destroyed. DestroyImmediate removes them at once rather than at the end of
        // the frame.
        for (int i = 0; i < placeholderColliders.Length; i++)
        {
            if (placeholderColliders[i] != null) UnityEngine.Object.DestroyImmediate(placeholderColliders[i]);
        }

        // A missing tuning falls back to a default DockTuning, so every later read of its fields
        // works.
        if (tuning == null) tuning = new DockTuning();
        model.name = "SafeHarborModel";
        // worldPositionStays false keeps the model's local values under the prefab;
        // ApplyModelTransform overwrites them further down.
        model.transform.SetParent(prefab.transform, false);
        // Put the model on a layer the player can interact with.
        SetLayerRecursive(model, InteractLayer());

        // The model's first material is reused for lamps and pilings.
        Material skin = null;
        // skin is the material of the first MeshRenderer found in the model, inactive children
        // included. It may stay null.
        var skinRenderer = model.GetComponentInChildren<MeshRenderer>(true);
        if (skinRenderer != null) skin = skinRenderer.sharedMaterial;

        // Every model mesh with real geometry becomes a use target; its own mesh
        // collider is dropped.
        var meshFilters = model.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < meshFilters.Length; i++)
        {
            var filter = meshFilters[i];
            if (filter == null || filter.sharedMesh == null) continue;
            // Fewer than three vertices cannot form a triangle, so such meshes are not made use
            // targets.
            if (filter.sharedMesh.vertexCount < 3) continue;

            // Any MeshCollider on a use target is removed. EnsureDockColliders is the method that
            // adds non-convex MeshColliders to meshes that lack one.
            var old = filter.GetComponent<MeshCollider>();
            if (old != null) UnityEngine.Object.DestroyImmediate(old);
            // The check keeps a second DockUse from being added to a node that already has one.
            if (filter.gameObject.GetComponent<DockUse>() == null)
                filter.gameObject.AddComponent<DockUse>();
        }

        if (statusLights)
        {
            // Returns how many of the named fixture parts yielded a lantern centre; each of them
            // gets a locked lamp.
            int fitted = AttachFixtureLamps(model.transform, lampPrefab, skin);

            // Without any fixture, two free lamps are placed at the tuned Lamp and Lamp2 points.
            // Both carry berth 0 and slot 0.
            if (fitted == 0)
            {
                CreateLamp(model.transform, lampPrefab, skin, 0,
                           new Vector3(tuning.LampX, tuning.LampY, tuning.LampZ),
                           1f, Vector3.zero, false, 0);
                CreateLamp(model.transform, lampPrefab, skin, 0,
                           new Vector3(tuning.Lamp2X, tuning.Lamp2Y, tuning.Lamp2Z),
                           1f, Vector3.zero, false, 0);
            }
        }

        // Apply the tuned scale / position / rotation to the model.
        ApplyModelTransform(prefab.transform, tuning);

        DockMechanism.Install(model.transform);

        // Pilings are built when the AddPilings setting is missing or true. They use PilingLength,
        // or 20 m when that setting is missing. They come after ApplyModelTransform because
        // BuildLegs reads the model's current scale and world-to-local matrix.
        if (SafeHarborPlugin.AddPilings == null || SafeHarborPlugin.AddPilings.Value)
        {
            float pile = SafeHarborPlugin.PilingLength != null ? SafeHarborPlugin.PilingLength.Value : 20f;
            BuildLegs(model.transform, skin, pile);
        }

        // Bounds / berth come from the model itself (model space == prefab local).
        bool haveBounds = TryGetModelBounds(prefab.transform, out var bounds);
        // deckLength is the longer horizontal side of the model bounds in prefab units, or 18 when
        // the model has no mesh.
        deckLength = haveBounds ? Mathf.Max(bounds.size.x, bounds.size.z) : 18f;
        // The berth point is moved by the tuned offset and yaw but not by GlobalScale.
        berthLocal = ModelPoint(tuning, new Vector3(tuning.BerthX, tuning.BerthY, tuning.BerthZ));
    }

    /// <summary>
    /// Collider policy for imported dock models: every mesh with real geometry gets a
    /// non-convex MeshCollider, except the pilings and meshes that already have one.
    /// </summary>
    public static void EnsureDockColliders(GameObject root)
    {
        if (root == null) return;

        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null) continue;
            if (filter.sharedMesh.vertexCount < 3) continue;
            // Meshes under a DockLegs container are the pilings, and they get no collider.
            if (filter.GetComponentInParent<DockLegs>() != null) continue;
            if (filter.GetComponent<MeshCollider>() != null) continue;

            var mc = filter.gameObject.AddComponent<MeshCollider>();
            mc.sharedMesh = filter.sharedMesh;
            // Non-convex makes the collider follow the mesh's exact triangles rather than a convex
            // hull around them.
            mc.convex = false;
        }
    }

    /// <summary>
    /// Applies the tuned global offset, yaw and scale to the SafeHarborModel child, then resizes
    /// and repositions its lamps and refits its pilings. Every value is assigned rather than
    /// accumulated, so repeated calls do not compound. A missing root, tuning or model child makes
    /// the method do nothing.
    /// </summary>
    public static void ApplyModelTransform(Transform dockRoot, DockTuning tuning)
    {
        if (dockRoot == null || tuning == null) return;
        Transform model = dockRoot.Find("SafeHarborModel");
        if (model == null) return;

        // Zero or negative GlobalScale counts as 1.
        float scale = tuning.GlobalScale <= 0f ? 1f : tuning.GlobalScale;
        model.localPosition = new Vector3(tuning.GlobalX, tuning.GlobalY, tuning.GlobalZ);
        model.localRotation = Quaternion.Euler(0f, tuning.GlobalYaw, 0f);
        model.localScale = Vector3.one * scale;

        // Lamps are children of the model, so this scale multiplies the GlobalScale
        // too. Divide it out to keep the slider's size meaning "actual size" at any
        // dock scale.
        float lampScale = Mathf.Clamp(tuning.LampScale, 0.1f, 3f) / scale;
        var lamps = model.GetComponentsInChildren<BerthLamp>(true);
        Vector3[] defaults =
        {
            new Vector3(tuning.LampX, tuning.LampY, tuning.LampZ),
            new Vector3(tuning.Lamp2X, tuning.Lamp2Y, tuning.Lamp2Z),
        };
        for (int i = 0; i < lamps.Length; i++)
        {
            var lamp = lamps[i];
            if (lamp == null) continue;
            lamp.transform.localScale = Vector3.one * lampScale;

            if (lamp.Locked)
            {
                // Fixture lamps stay at their measured spot, moved only by their nudge.
                float modelScale = Mathf.Max(0.001f, scale);
                // The nudge is in prefab metres, so it is divided by the model scale before it is
                // added to the model-local base position. With scale 2, a 1 m nudge moves the lamp
                // 0.5 model units.
                lamp.transform.localPosition = lamp.BaseLocalPosition + LightNudge(tuning, lamp.Slot) / modelScale;
            }
            else
            {
                // Free lamps take their position by index: the first gets Lamp, and the second and
                // any later ones get Lamp2. BaseLocalPosition is reset as well, and rotation is
                // cleared.
                Vector3 defaultLocal = defaults[Mathf.Min(i, defaults.Length - 1)];
                lamp.BaseLocalPosition = defaultLocal;
                lamp.transform.localPosition = defaultLocal;
                lamp.transform.localRotation = Quaternion.identity;
            }
        }

        Transform legs = model.Find("SafeHarborLegs");
        if (legs != null)
        {
            var dockLegs = legs.GetComponent<DockLegs>();
            // Pilings are refit after the model's scale changes. The SafeHarborLegs child only
            // exists once BuildLegs has run.
            if (dockLegs != null) dockLegs.Fit(model);
        }
    }

    /// <summary>
    /// Places a piling under every area of the model that carries enough geometry,
    /// anchored at that area's lowest point.
    /// </summary>
    private static void BuildLegs(Transform model, Material material, float length)
    {
        length = Mathf.Max(1f, length);
        float modelScale = Mathf.Max(0.001f, Mathf.Abs(model.localScale.x));
        // Cells are 4.75 prefab units wide whatever the model scale; with model scale 2 they are
        // 2.375 model units. The scale floor keeps the division finite.
        float cellSize = 4.75f / modelScale;
        // Combined with each mesh's localToWorld, this maps vertices into model space, so all
        // cells share one frame.
        Matrix4x4 toModel = model.worldToLocalMatrix;
        var cells = new Dictionary<long, LegCell>();

        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null) continue;
            // Meshes under 24 vertices and lamp meshes do not count toward pilings.
            if (filter.sharedMesh.vertexCount < 24) continue;
            if (filter.GetComponentInParent<BerthLamp>() != null) continue;

            Matrix4x4 toLocal = toModel * filter.transform.localToWorldMatrix;
            Vector3[] verts = filter.sharedMesh.vertices;
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 p = toLocal.MultiplyPoint3x4(verts[i]);
                int cellX = Mathf.FloorToInt(p.x / cellSize);
                int cellZ = Mathf.FloorToInt(p.z / cellSize);
                // Packs cellX into the high 32 bits and cellZ into the low 32. Casting cellZ to
                // uint stops a negative value from sign-extending over cellX. Example: cell (1,
                // -1) gives 0x00000001FFFFFFFF.
                long key = ((long)cellX << 32) | (uint)cellZ;

                LegCell cell;
                // When the key is new, TryGetValue leaves cell at its default, and the
                // short-circuit sets MinY from this first vertex instead of keeping 0.
                if (!cells.TryGetValue(key, out cell) || p.y < cell.MinY) cell.MinY = p.y;
                // The sums are doubles, so the mean keeps its precision over many vertices.
                cell.SumX += p.x;
                cell.SumZ += p.z;
                cell.Count++;
                cells[key] = cell;
            }
        }

        var anchors = new List<Vector3>();
        foreach (LegCell cell in cells.Values)
        {
            // Cells with fewer than 12 vertices get no piling. Each anchor sits at the cell's mean
            // X and Z and its lowest Y.
            if (cell.Count < 12) continue;
            anchors.Add(new Vector3((float)(cell.SumX / cell.Count), cell.MinY, (float)(cell.SumZ / cell.Count)));
        }

        // The container keeps an identity transform, so the anchors stay in model space.
        var legs = new GameObject("SafeHarborLegs");
        legs.transform.SetParent(model, false);
        legs.transform.localPosition = Vector3.zero;
        legs.transform.localRotation = Quaternion.identity;
        legs.transform.localScale = Vector3.one;

        for (int i = 0; i < anchors.Count; i++)
        {
            // Each piling is created at the container's origin. Only Anchors and Length are handed
            // to DockLegs, whose Fit call follows.
            var leg = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            leg.name = "SafeHarborPiling" + i;
            // Pilings carry no collider.
            UnityEngine.Object.DestroyImmediate(leg.GetComponent<Collider>());
            leg.transform.SetParent(legs.transform, false);
            var rend = leg.GetComponent<MeshRenderer>();
            if (material != null && rend != null) rend.sharedMaterial = material;
        }

        var dockLegs = legs.AddComponent<DockLegs>();
        dockLegs.Anchors = anchors.ToArray();
        dockLegs.Length = length;
        dockLegs.Fit(model);
        Jotunn.Logger.LogInfo("Safe Harbor: added " + anchors.Count + " pilings, " + length.ToString("0") + "m long.");
    }

    /// <summary>
    /// Per-cell accumulator holding the lowest vertex Y, the running X and Z sums and the vertex
    /// count. Because it is a struct, BuildLegs writes each updated copy back into the dictionary.
    /// </summary>
    private struct LegCell
    {
        public float MinY;
        public double SumX, SumZ;
        public int Count;
    }

    /// <summary>
    /// Node names looked up in the imported model. The array index becomes the lamp's slot, which
    /// LightNudge maps to a nudge set.
    /// </summary>
    private static readonly string[] FixtureLightParts = { "tripo_part_83", "tripo_part_93", "tripo_part_67" };

    /// <summary>
    /// Maps a point given in model metres into prefab-local space by rotating it by the tuned yaw
    /// and adding the tuned offset; scale is not applied. With null tuning the point comes back
    /// unchanged. Example: yaw 90, offset (0, 1, 0) and point (2, 0, 0) give (0, 1, -2).
    /// </summary>
    public static Vector3 ModelPoint(DockTuning tuning, Vector3 meters)
    {
        if (tuning == null) return meters;
        Quaternion rot = Quaternion.Euler(0f, tuning.GlobalYaw, 0f);
        return new Vector3(tuning.GlobalX, tuning.GlobalY, tuning.GlobalZ) + rot * meters;
    }


    /// <summary>
    /// Builds a dock out of individual Valheim building pieces (the "load all" path). Each
    /// blueprint piece is a real prefab cloned into the root with its original local transform,
    /// then adjusted by that piece's fine-tune and everything by the global transform. Keeping
    /// every floor / wall as its own piece means every gap is real and the dock is walkable on top.
    /// </summary>
    public static void ApplyBlueprint(GameObject prefab, DockBlueprint blueprint, Vector3 center,
                                      DockTuning tuning, GameObject lampPrefab, bool statusLights,
                                      out Vector3 berthLocal, out float deckLength)
    {
        // The base dock renders nothing — the blueprint's own pieces (their prefab renderers,
        // real colliders and all) are the dock.
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
        // These are disabled rather than destroyed, as in Apply. The cloned pieces' own colliders
        // are added later and stay active.
        foreach (var col in prefab.GetComponentsInChildren<Collider>(true)) col.enabled = false;

        Quaternion globalRot = Quaternion.Euler(0f, tuning.GlobalYaw, 0f);
        Vector3 globalOffset = new Vector3(tuning.GlobalX, tuning.GlobalY, tuning.GlobalZ);
        // Zero or negative GlobalScale counts as 1.
        float globalScale = tuning.GlobalScale <= 0f ? 1f : tuning.GlobalScale;

        Material skin = null;

        for (int i = 0; i < blueprint.Pieces.Count; i++)
        {
            BlueprintPiece piece = blueprint.Pieces[i];
            GameObject visual = SafeHarborPlugin.FindVanillaPrefab(piece.Name);
            // Pieces whose prefab can't be found are skipped, but the index still advances, so
            // child names and tuning entries stay aligned with blueprint order.
            if (visual == null) continue;

            // Cloned as a child with its local values kept; ApplyPieceTransform overwrites them.
            GameObject child = UnityEngine.Object.Instantiate(visual, prefab.transform, false);
            child.name = "SH_BP_" + i;
            // Colliders are kept, so the pieces stay solid.
            StripForDecoration(child, true);

            // The first placed piece with a MeshRenderer supplies the lamp's fallback material.
            if (skin == null)
            {
                var r = child.GetComponentInChildren<MeshRenderer>(true);
                if (r != null) skin = r.sharedMaterial;
            }

            ApplyPieceTransform(child.transform, piece, i, tuning, center, globalRot, globalOffset, globalScale);
        }

        // Only SH_BP_ children count toward the bounds. Without any of them, deckLength is 18.
        deckLength = TryGetBlueprintBounds(prefab.transform, out var bounds)
            ? Mathf.Max(bounds.size.x, bounds.size.z) : 18f;
        // Unlike ModelPoint, this berth is scaled by GlobalScale before the rotation and offset
        // are applied.
        berthLocal = globalOffset + globalRot * (globalScale * new Vector3(tuning.BerthX, tuning.BerthY, tuning.BerthZ));

        if (statusLights)
        {
            // The lamp offset goes through the same scale and yaw and is added on top of the berth
            // point; CreateLamp clamps the tuned LampScale.
            Vector3 lampOffset = globalRot * (globalScale * new Vector3(tuning.LampX, tuning.LampY, tuning.LampZ));
            CreateLamp(prefab.transform, lampPrefab, skin, 0, berthLocal, tuning.LampScale, lampOffset);
        }
    }

    /// <summary>Positions one blueprint piece: built value, plus its tuned offset / yaw / scale.</summary>
    public static void ApplyPieceTransform(Transform child, BlueprintPiece piece, int index, DockTuning tuning,
                                           Vector3 center, Quaternion globalRot, Vector3 globalOffset, float globalScale)
    {
        // Without a tuning entry, the piece keeps its built position relative to center.
        float dx = piece.Position.x - center.x;
        float dy = piece.Position.y - center.y;
        float dz = piece.Position.z - center.z;
        float yaw = 0f;
        float scale = 1f;
        // A PieceTune at the same index replaces the relative position outright with its X, Y and
        // Z, and supplies the yaw to add and the scale factor.
        if (tuning != null && tuning.Pieces != null && index < tuning.Pieces.Count)
        {
            PieceTune t = tuning.Pieces[index];
            dx = t.X; dy = t.Y; dz = t.Z; yaw = t.Yaw; scale = t.Scale;
        }

        // Offsets scale with the dock and rotate with it; yaws only add.
        child.localPosition = globalOffset + globalRot * (globalScale * new Vector3(dx, dy, dz));
        // Example for the position just set: GlobalScale 2, yaw 90 and relative (2, 2, 0) give
        // scaled (4, 4, 0), rotated to (0, 4, -4), then shifted by GlobalX/Y/Z.
        Vector3 e = piece.Rotation.eulerAngles;
        // The tuned yaw is added to the piece's own Y angle before the global yaw turns the whole
        // piece.
        child.localRotation = globalRot * Quaternion.Euler(e.x, e.y + yaw, e.z);
        // Each axis of the piece's own scale is multiplied by GlobalScale times the piece's tuned
        // scale.
        child.localScale = Vector3.Scale(piece.Scale, Vector3.one * (globalScale * scale));
    }

    /// <summary>
    /// Adds a lamp at each known lantern part of the model and returns how many were placed.
    /// </summary>
    private static int AttachFixtureLamps(Transform model, GameObject lampPrefab, Material fallbackMaterial)
    {
        int created = 0;

        for (int i = 0; i < FixtureLightParts.Length; i++)
        {
            // Parts missing from the model, or whose mesh yields no centre, are skipped without a
            // lamp.
            Transform partNode = FindModelNode(model, FixtureLightParts[i]);
            if (partNode == null) continue;

            if (!TryGetLanternCenter(model, partNode, out Vector3 center)) continue;

            // These lamps are locked to their measured spot, and slot i selects their nudge set.
            CreateLamp(model, lampPrefab, fallbackMaterial, 0, center, 1f,
                       Vector3.zero, true, i);
            created++;
        }

        return created;
    }

    private static Transform FindModelNode(Transform root, string name)
    {
        if (root == null || string.IsNullOrEmpty(name)) return null;

        // Depth-first search that includes inactive nodes and returns the first node with the
        // name.
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (transform == null || transform.name != name) continue;
            // A node whose parent has the same name is skipped, so the same-named parent is the
            // one returned.
            if (transform.parent != null && transform.parent.name == name) continue;
            return transform;
        }

        return null;
    }

    /// <summary>
    /// Finds the lantern's light center in model-local space. For larger parts only the
    /// upper part of the mesh counts, so the light sits in the lantern rather than halfway
    /// up its post.
    /// </summary>
    private static bool TryGetLanternCenter(Transform model, Transform part, out Vector3 modelLocal)
    {
        modelLocal = Vector3.zero;
        // Only the part's first MeshFilter is measured.
        var filter = part.GetComponentInChildren<MeshFilter>(true);
        if (filter == null || filter.sharedMesh == null) return false;

        Vector3[] vertices = filter.sharedMesh.vertices;
        if (vertices == null || vertices.Length == 0) return false;

        Transform t = filter.transform;

        float fullMinX = float.MaxValue, fullMinY = float.MaxValue, fullMinZ = float.MaxValue;
        float fullMaxX = float.MinValue, fullMaxY = float.MinValue, fullMaxZ = float.MinValue;
        var modelPoints = new Vector3[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            // Each vertex goes from mesh space to world space and then into model space, so the
            // centre is model-local.
            Vector3 mp = model.InverseTransformPoint(t.TransformPoint(vertices[i]));
            modelPoints[i] = mp;
            fullMinX = Mathf.Min(fullMinX, mp.x); fullMinY = Mathf.Min(fullMinY, mp.y); fullMinZ = Mathf.Min(fullMinZ, mp.z);
            fullMaxX = Mathf.Max(fullMaxX, mp.x); fullMaxY = Mathf.Max(fullMaxY, mp.y); fullMaxZ = Mathf.Max(fullMaxZ, mp.z);
        }

        // fullSize is the largest of the three box sides.
        float fullSize = Mathf.Max(fullMaxX - fullMinX, Mathf.Max(fullMaxY - fullMinY, fullMaxZ - fullMinZ));

        // Example: a part running from y = 2 to 4 gives cutY 3.1. If its largest side is at least
        // 0.15, only vertices at or above 3.1 count.
        float cutY = fullMinY + (fullMaxY - fullMinY) * 0.55f;
        bool tallPost = fullSize >= 0.15f;

        int n = 0;
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        for (int i = 0; i < modelPoints.Length; i++)
        {
            Vector3 mp = modelPoints[i];
            if (tallPost && mp.y < cutY) continue;
            n++;
            minX = Mathf.Min(minX, mp.x); minY = Mathf.Min(minY, mp.y); minZ = Mathf.Min(minZ, mp.z);
            maxX = Mathf.Max(maxX, mp.x); maxY = Mathf.Max(maxY, mp.y); maxZ = Mathf.Max(maxZ, mp.z);
        }

        if (n == 0) return false;

        // The result is the centre of the kept vertices' box, not their mean.
        modelLocal = new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f);
        return true;
    }

    /// <summary>Per-lantern nudge in model-space meters.</summary>
    private static Vector3 LightNudge(DockTuning tuning, int slot)
    {
        if (tuning == null) return Vector3.zero;
        // Slots 1 and 2 use the Light2 and Light3 nudges; slot 0 and any other value use the base
        // Light nudge.
        if (slot == 1) return new Vector3(tuning.Light2NudgeX, tuning.Light2NudgeY, tuning.Light2NudgeZ);
        if (slot == 2) return new Vector3(tuning.Light3NudgeX, tuning.Light3NudgeY, tuning.Light3NudgeZ);
        return new Vector3(tuning.LightNudgeX, tuning.LightNudgeY, tuning.LightNudgeZ);
    }

    /// <param name="lockToSpot">Keep the copy exactly where it was in the source mesh (fixture lanterns).</param>
    private static void CreateLamp(Transform parent, GameObject lampPrefab, Material fallbackMaterial, int berth,
                                   Vector3 baseLocalPosition, float lampScale, Vector3 lampOffset,
                                   bool lockToSpot = false, int slot = 0)
    {
        float scale = Mathf.Clamp(lampScale, 0.1f, 3f);

        var go = new GameObject("SafeHarborLamp" + berth);

        // Build the lamp while the wrapper is inactive; activate it only after the
        // setup is complete.
        go.SetActive(false);

        GameObject visual;
        if (lampPrefab != null)
        {
            // Because the clone is instantiated under an inactive parent, its components don't run
            // Awake until activation, so StripForDecoration removes their logic before any of it
            // starts.
            visual = UnityEngine.Object.Instantiate(lampPrefab, go.transform, false);
            visual.name = "Lantern";
            StripForDecoration(visual, false);
            // Every descendant is activated first, so the deactivations HideLampPosts makes next
            // are not undone.
            SetActiveRecursive(visual);
            HideLampPosts(visual);
            // CropPoles then trims post geometry that shares a mesh with the lantern.
            CropPoles(visual);
        }
        else
        {
            visual = CreateFallbackLamp(fallbackMaterial);
            visual.transform.SetParent(go.transform, false);
        }

        // Reuse a light the lantern brings along, otherwise add a point light.
        var light = go.GetComponentInChildren<Light>(true);
        // When the lantern has no Light, a point light is added to the wrapper; the fallback lamp
        // creates none of its own.
        if (light == null)
        {
            light = go.AddComponent<Light>();
            light.type = LightType.Point;
        }
        light.enabled = true;
        // Range and intensity are clamped. For example, a light with range 20 becomes 10, and one
        // with intensity 3 becomes 1.4.
        light.range = Mathf.Clamp(light.range, 6f, 10f);
        light.intensity = Mathf.Clamp(light.intensity, 0.8f, 1.4f);

        // Bounds are measured in the wrapper's frame while the wrapper is still unparented with
        // identity transform, so the shift is in the visual's own units.
        if (TryGetLocalBounds(go.transform, out var bounds))
        {
            // Fixture lanterns are centred on their spot; other lamps stand on it.
            if (lockToSpot)
                visual.transform.localPosition -= bounds.center;
            else
                visual.transform.localPosition -= new Vector3(0f, bounds.min.y, 0f);
        }

        // Parented with worldPositionStays false, then given its final local placement and clamped
        // scale.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = baseLocalPosition + lampOffset;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one * scale;

        // The marker stores the base position without the offset. ApplyModelTransform reads it
        // back to place locked lamps.
        var marker = go.AddComponent<BerthLamp>();
        marker.Berth = berth;
        marker.Slot = slot;
        marker.BaseLocalPosition = baseLocalPosition;
        marker.Locked = lockToSpot;

        // The lamp is activated only now, once it is fully built and parented.
        go.SetActive(true);
    }

    private static void SetActiveRecursive(GameObject root)
    {
        if (root == null) return;
        var transforms = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i] != null) transforms[i].gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Lantern prefabs can carry post and lantern in one mesh. Trims off the narrow
    /// post below the wide lantern part.
    /// </summary>
    private static void CropPoles(GameObject lamp)
    {
        if (lamp == null) return;

        foreach (var filter in lamp.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null) continue;
            var cropped = CropVerticalPole(filter.sharedMesh);
            if (cropped != null) filter.sharedMesh = cropped;
        }
    }

    private static Mesh CropVerticalPole(Mesh source)
    {
        // A lantern is only an upright post when height dwarfs the footprint.
        if (source == null || !source.isReadable || source.vertexCount < 12) return null;

        var srcBounds = source.bounds;
        Vector3 size = srcBounds.size;
        // Meshes under 0.75 tall, or not at least 1.7 times taller than each horizontal side, are
        // left as they are. Example: a 0.4 by 0.4 footprint needs a height of at least 0.75.
        if (size.y < 0.75f || size.y < size.x * 1.7f || size.y < size.z * 1.7f) return null;

        Vector3[] verts = source.vertices;
        const int slices = 16;
        var radius = new float[slices];
        float minY = srcBounds.min.y;
        float height = Mathf.Max(0.001f, size.y);
        Vector3 c = srcBounds.center;

        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 v = verts[i];
            // Vertices are sorted into 16 height slices; the top vertex would give index 16 and is
            // clamped to 15.
            int idx = Mathf.Clamp((int)((v.y - minY) / height * slices), 0, slices - 1);
            float dx = v.x - c.x, dz = v.z - c.z;
            // r is the horizontal distance from the bounds centre, and each slice keeps its widest
            // vertex.
            float r = Mathf.Sqrt(dx * dx + dz * dz);
            if (r > radius[idx]) radius[idx] = r;
        }

        float peak = 0f;
        for (int i = 0; i < slices; i++) if (radius[i] > peak) peak = radius[i];
        // Meshes whose peak radius is under 0.02 are left uncropped.
        if (peak < 0.02f) return null;

        // The scan runs from the top slice down and passes over narrow slices above any wide one.
        // cut ends at the lowest slice of the first run at least half the peak radius, and the
        // next narrow slice stops the scan.
        int cut = slices - 1;
        bool sawWide = false;
        for (int i = slices - 1; i >= 0; i--)
        {
            if (radius[i] >= peak * 0.5f)
            {
                cut = i;
                sawWide = true;
            }
            else if (sawWide) break;
        }

        // A wide run reaching down to slice 0 or 1 leaves no post worth cutting.
        if (!sawWide || cut <= 1) return null;

        // Example: height 2, minY 0 and cut 12 give 1.5 - 0.1 = 1.4. The 5% margin keeps the
        // lantern's lowest edge.
        float cutY = minY + (cut / (float)slices) * height - height * 0.05f;

        int[] tris = source.triangles;
        var kept = new List<int>(tris.Length);
        // A triangle is kept only if all three corners are at or above cutY.
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int a = tris[t], b = tris[t + 1], d = tris[t + 2];
            if (verts[a].y >= cutY && verts[b].y >= cutY && verts[d].y >= cutY)
            {
                kept.Add(a);
                kept.Add(b);
                kept.Add(d);
            }
        }

        // No crop is made when fewer than four triangles remain, or when over 85% of the indices
        // survive so that little would be removed.
        if (kept.Count < 12 || kept.Count > tris.Length * 0.85f) return null;

        var cropped = new Mesh { name = source.name + "_lantern" };
        // The full vertex array is kept and the triangle indices still point into it, so dropped
        // vertices simply go unused.
        cropped.vertices = verts;
        cropped.triangles = kept.ToArray();
        // Normals, UVs and colours are copied only when their length matches the vertex count.
        if (source.normals != null && source.normals.Length == verts.Length) cropped.normals = source.normals;
        if (source.uv != null && source.uv.Length == verts.Length) cropped.uv = source.uv;
        if (source.colors != null && source.colors.Length == verts.Length) cropped.colors = source.colors;
        cropped.RecalculateBounds();
        // Normals are recalculated only when none were copied.
        if (cropped.normals == null || cropped.normals.Length == 0)
            cropped.RecalculateNormals();
        return cropped;
    }

    private static void HideLampPosts(GameObject lamp)
    {
        if (lamp == null) return;

        foreach (var child in lamp.GetComponentsInChildren<Transform>(true))
        {
            if (child == null || child == lamp.transform) continue;

            // Case-insensitive name test: any descendant, inactive ones included, whose name
            // contains pole, post, stake or stand is switched off.
            string n = child.name.ToLowerInvariant();
            if (n.Contains("pole") || n.Contains("post") || n.Contains("stake") || n.Contains("stand"))
                child.gameObject.SetActive(false);
        }
    }

    private static GameObject CreateFallbackLamp(Material material)
    {
        var root = new GameObject("FallbackLantern");

        // A sphere primitive is 1 unit across, so scale 0.45 at y 0.35 puts its bottom at 0.125.
        // CreateLamp later shifts it so that bottom sits on the lamp's spot.
        var bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        bulb.name = "LampBulb";
        UnityEngine.Object.Destroy(bulb.GetComponent<Collider>());
        bulb.transform.SetParent(root.transform, false);
        bulb.transform.localPosition = new Vector3(0f, 0.35f, 0f);
        bulb.transform.localScale = Vector3.one * 0.45f;
        if (material != null)
            bulb.GetComponent<MeshRenderer>().sharedMaterial = material;

        return root;
    }

    /// <summary>Removes prefab logic/colliders from decorative clones. <paramref name="keepColliders"/> keeps the colliders of blueprint pieces.</summary>
    private static void StripForDecoration(GameObject root, bool keepColliders)
    {
        foreach (var component in root.GetComponentsInChildren<Component>(true))
        {
            // Transforms, mesh parts, lights and LOD groups survive, as do colliders when
            // keepColliders is set.
            if (component == null || component is Transform || component is MeshFilter || component is MeshRenderer
                || component is SkinnedMeshRenderer || component is Light || component is LODGroup) continue;
            if (keepColliders && component is Collider) continue;

            // A ZNetView is handed to SafeHarborPlugin.ReleaseAccidentalView before it is
            // destroyed.
            if (component is ZNetView view)
            {
                SafeHarborPlugin.ReleaseAccidentalView(view);
                UnityEngine.Object.DestroyImmediate(view);
            }
            // Particle effects and reflection probes stay.
            else if (!(component is ParticleSystem) && !(component is ParticleSystemRenderer) && !(component is ReflectionProbe))
                UnityEngine.Object.DestroyImmediate(component);
        }
    }

    /// <summary>
    /// Builds the union of all mesh and skinned-mesh bounds under root, expressed in root's local
    /// space. Returns false when nothing under root has a mesh.
    /// </summary>
    private static bool TryGetLocalBounds(Transform root, out Bounds bounds)
    {
        bounds = new Bounds();
        bool found = false;
        Matrix4x4 toLocal = root.worldToLocalMatrix;

        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null) continue;
            Bounds fb = TransformBounds(toLocal * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds);
            // The first box seeds the union, because a default Bounds at the origin would stretch
            // the result toward it.
            if (!found) { bounds = fb; found = true; }
            else bounds.Encapsulate(fb);
        }

        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null) continue;
            // Skinned meshes contribute their renderer's localBounds.
            Bounds fb = TransformBounds(toLocal * smr.transform.localToWorldMatrix, smr.localBounds);
            if (!found) { bounds = fb; found = true; }
            else bounds.Encapsulate(fb);
        }

        return found;
    }

    /// <summary>
    /// Bounds of only this dock's blueprint pieces (the root's "SH_BP_" children).
    /// </summary>
    private static bool TryGetBlueprintBounds(Transform root, out Bounds bounds)
    {
        bounds = new Bounds();
        bool found = false;
        Matrix4x4 toLocal = root.worldToLocalMatrix;

        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null) continue;
            // Meshes outside an SH_BP_ child, such as the lamp's, are left out.
            if (!UnderBlueprint(filter.transform, root)) continue;

            Bounds fb = TransformBounds(toLocal * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds);
            if (!found) { bounds = fb; found = true; }
            else bounds.Encapsulate(fb);
        }

        return found;
    }

    /// <summary>
    /// Bounds of the imported model only (the "SafeHarborModel" child), leaving out its lamps.
    /// </summary>
    private static bool TryGetModelBounds(Transform root, out Bounds bounds)
    {
        bounds = new Bounds();
        bool found = false;
        Matrix4x4 toLocal = root.worldToLocalMatrix;

        Transform model = root.Find("SafeHarborModel");
        if (model == null) return false;

        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null) continue;
            // Lamp meshes are left out, while piling meshes under the model still count.
            if (filter.GetComponentInParent<BerthLamp>() != null) continue;
            Bounds fb = TransformBounds(toLocal * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds);
            if (!found) { bounds = fb; found = true; }
            else bounds.Encapsulate(fb);
        }

        return found;
    }

    /// <summary>
    /// A physics layer that the player prefab's interact mask includes, so the dock
    /// can be hovered and used.
    /// </summary>
    internal static int InteractLayer()
    {
        int mask = 0;
        bool found = false;
        if (ZNetScene.instance != null)
        {
            var playerPrefab = ZNetScene.instance.GetPrefab("Player");
            Player player = playerPrefab != null ? playerPrefab.GetComponent<Player>() : null;
            if (player != null)
            {
                // m_interactMask is read by reflection, whether it is public or not.
                FieldInfo field = typeof(Player).GetField("m_interactMask",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null && field.GetValue(player) is LayerMask layerMask)
                {
                    mask = layerMask.value;
                    found = true;
                }
            }
        }

        // Returns the first of these layers that exists and, when the player's mask was read, is
        // in that mask. Without a mask, it returns the first one that exists.
        foreach (string name in new[] { "piece", "item", "Default", "piece_nonsolid", "static_solid" })
        {
            int l = LayerMask.NameToLayer(name);
            if (l >= 0 && (!found || (mask & (1 << l)) != 0)) return l;
        }
        // If none of the named layers is in the mask, the lowest layer bit set in the mask is
        // used; failing that, layer 0.
        if (found)
        {
            // Otherwise any layer of the interact mask.
            for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) return i;
        }
        return 0;
    }

    private static void SetLayerRecursive(GameObject root, int layer)
    {
        if (root == null) return;
        var transforms = root.GetComponentsInChildren<Transform>(true);
        // Every descendant, inactive ones included, gets the layer.
        for (int i = 0; i < transforms.Length; i++) transforms[i].gameObject.layer = layer;
    }

    private static bool UnderBlueprint(Transform t, Transform root)
    {
        while (t != null && t.parent != root) t = t.parent;
        // The loop walks up to the node directly under root. If root is not an ancestor, t runs
        // off to null and the result is false.
        return t != null && t.name.StartsWith("SH_BP_");
    }

    private static Bounds TransformBounds(Matrix4x4 matrix, Bounds local)
    {
        // The box centre is moved by the full matrix.
        Vector3 center = matrix.MultiplyPoint3x4(local.center);
        Vector3 extents = local.extents;
        Vector3 ax = matrix.MultiplyVector(new Vector3(extents.x, 0f, 0f));
        Vector3 ay = matrix.MultiplyVector(new Vector3(0f, extents.y, 0f));
        Vector3 az = matrix.MultiplyVector(new Vector3(0f, 0f, extents.z));
        // Each axis of the new box sums the absolute projections of the three transformed
        // half-axes, giving the smallest axis-aligned box around the rotated one. Example: a 90°
        // yaw turns extents (2, 1, 0.5) into (0.5, 1, 2).
        Vector3 ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                                  Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                                  Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
        return new Bounds(center, ext * 2f);
    }
}
}
