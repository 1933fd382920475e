using System.Collections.Generic;
using UnityEngine;

namespace SafeHarbor
{
    // Placed on every harbor dock. Holds up to Capacity ships, each in its own berth,
    // and keeps the link from each berth to its ship on the dock's ZDO.
    public class ShipDock : MonoBehaviour
    {
        // Which kind of dock this is: a blueprint-built dock (large or small) or the
        // marina model.
        public bool IsBlueprint;
        public bool IsModel;
        public bool IsSmall;

        // How many berths this dock has; clamped by Capacity.
        public int BerthCount = 1;
        // Metres between neighbouring berths in the plain row layout.
        public float BerthSpacing = 9.0f;
        // Length of the deck in metres.
        public float DeckLength = 18.0f;

        ZNetView m_nview;

        // How long each berth's ship has been missing from the world.
        float[] m_missingTime;
        // Whether this dock has been added to SafeHarborPlugin.Docks.
        bool m_registered;
        // Berth lamps below this node, for opening them when free and closing them
        // when a ship is docked.
        BerthLamp[] m_lamps;
        // The dock's deck mesh, and the material it arrived with, so the deck can be
        // repainted from config and put back when no material is given.
        MeshRenderer m_deckRenderer;
        Material m_baseDeckMaterial;
        float m_lampTimer;
        bool m_collidersReady;

        // Blueprint docks use their own tuned values, large or small.
        // Plain docks fall back to the simple capacity * spacing row layout.
        static DockBlueprint BlueprintFor(bool small) =>
            small ? SafeHarborPlugin.SmallBlueprint : SafeHarborPlugin.Blueprint;
        static DockTuning TuningFor(bool small) =>
            small ? SafeHarborPlugin.SmallTuning : SafeHarborPlugin.Tuning;
        static Vector3 CenterFor(bool small) =>
            small ? SafeHarborPlugin.SmallCenter : SafeHarborPlugin.BlueprintCenter;

        // Each berth stores its own docked ship under a different key on the dock's ZDO.
        static string ShipKey(int berth) => "SafeHarbor_ship_" + berth;

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();

            // Remember the dock's own deck material so that turning the setting off
            // puts it back.
            Transform deck = transform.Find("SafeHarborDeck");
            if (deck != null)
            {
                m_deckRenderer = deck.GetComponent<MeshRenderer>();
                if (m_deckRenderer != null) m_baseDeckMaterial = m_deckRenderer.sharedMaterial;
            }
        }

        // Move and scale the berth lamps relative to each lamp's own base position,
        // and optionally repaint the deck, falling back to its original material.
        public void ApplyLayout(Vector3 lampOffset, float lampScale, Material deckMaterial, bool applyMaterial)
        {
            if (m_lamps == null || m_lamps.Length == 0) m_lamps = GetComponentsInChildren<BerthLamp>(true);
            if (m_lamps != null)
            {
                for (int i = 0; i < m_lamps.Length; i++)
                {
                    BerthLamp lamp = m_lamps[i];
                    if (lamp == null) continue;
                    lamp.transform.localPosition = lamp.BaseLocalPosition + lampOffset;
                    lamp.transform.localScale = Vector3.one * Mathf.Clamp(lampScale, 0.1f, 3.0f);
                }
            }

            if (applyMaterial && m_deckRenderer != null)
                m_deckRenderer.sharedMaterial = deckMaterial != null ? deckMaterial : m_baseDeckMaterial;
        }

        // Keep the static list of docks up to date as this one is enabled and
        // disabled, so other code can find it without a scene scan.
        void OnEnable()
        {
            if (!m_registered)
            {
                SafeHarborPlugin.Docks.Add(this);
                m_registered = true;
            }
        }

        void OnDisable()
        {
            if (m_registered)
            {
                SafeHarborPlugin.Docks.Remove(this);
                m_registered = false;
            }
        }

        // This dock's persistent identity, which a docked ship stores to find the
        // same dock again after a reload.
        public ZDOID Uid
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid()) return ZDOID.None;
                return m_nview.GetZDO().m_uid;
            }
        }

        // How many berths this dock has, clamped to [1, 6] so a bad config value
        // cannot create an absurd number of ZDO keys.
        public int Capacity => Mathf.Clamp(BerthCount, 1, 6);

        // This berth's spot, in the dock's own space. The blueprint dock uses its
        // tuned offset from the dock's origin; every other dock falls back to laying
        // its berths out in a row.
        public Vector3 BerthLocalPosition(int berth)
        {
            // The marina model has its own transform and berth, so it is checked
            // first and does not use the blueprint tuning.
            if (IsModel && SafeHarborPlugin.Tuning != null)
            {
                DockTuning t = SafeHarborPlugin.Tuning;
                return SafeHarborAppearance.ModelPoint(t, new Vector3(t.BerthX, t.BerthY, t.BerthZ));
            }

            if (IsBlueprint)
            {
                DockTuning t = TuningFor(IsSmall);
                if (t != null)
                {
                    Quaternion global = Quaternion.Euler(0f, t.GlobalYaw, 0f);
                    // A zero or negative global scale is treated as 1, so a blank tuning value
                    // cannot collapse the berth onto the global offset.
                    float globalScale = t.GlobalScale > 0f ? t.GlobalScale : 1f;
                    return new Vector3(t.GlobalX, t.GlobalY, t.GlobalZ)
                           + global * (globalScale * new Vector3(t.BerthX, t.BerthY, t.BerthZ));
                }
            }

            int capacity = Capacity;
            // With capacity 3 and spacing 9, berths 0, 1 and 2 sit at x = -9, 0 and 9, so the row
            // is centred on the dock's origin.
            return new Vector3((berth - (capacity - 1) * 0.5f) * BerthSpacing, 0f, 0f);
        }

        // The same spot in the world, for anything that builds a walkway or a marker
        // without wanting to track the dock's pose itself.
        public Vector3 BerthWorldPosition(int berth) =>
            transform.TransformPoint(BerthLocalPosition(berth));

        public Quaternion BerthWorldRotation(int berth)
        {
            if (IsModel)
            {
                DockTuning model = SafeHarborPlugin.Tuning;
                // The model adds its global yaw here because its berth point is turned by the
                // model transform, while blueprint berths only add the berth yaw.
                if (model != null) return transform.rotation * Quaternion.Euler(0f, model.GlobalYaw + model.BerthYaw, 0f);
            }
            if (IsBlueprint)
            {
                DockTuning t = TuningFor(IsSmall);
                if (t != null) return transform.rotation * Quaternion.Euler(0f, t.BerthYaw, 0f);
            }
            return transform.rotation;
        }

        // Reposition the marina model from its tuning.
        public void ApplyModelTuning()
        {
            if (!IsModel) return;
            SafeHarborAppearance.ApplyModelTransform(transform, SafeHarborPlugin.Tuning);
        }

        public void ApplyBlueprintTuning()
        {
            DockBlueprint blueprint = BlueprintFor(IsSmall);
            DockTuning t = TuningFor(IsSmall);
            if (!IsBlueprint || blueprint == null || t == null) return;
            Quaternion global = Quaternion.Euler(0f, t.GlobalYaw, 0f);
            Vector3 offset = new Vector3(t.GlobalX, t.GlobalY, t.GlobalZ);
            float scale = t.GlobalScale > 0f ? t.GlobalScale : 1f;
            Vector3 center = CenterFor(IsSmall);
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                Transform pieceTransform = transform.Find("SH_BP_" + i);
                if (pieceTransform == null) continue;
                SafeHarborAppearance.ApplyPieceTransform(pieceTransform, blueprint.Pieces[i], i, t, center, global, offset, scale);
            }

            Vector3 berth = BerthLocalPosition(0);
            Vector3 lampOffset = global * (scale * new Vector3(t.LampX, t.LampY, t.LampZ));
            if (m_lamps == null || m_lamps.Length == 0) m_lamps = GetComponentsInChildren<BerthLamp>(true);
            if (m_lamps != null)
            {
                for (int i = 0; i < m_lamps.Length; i++)
                {
                    BerthLamp lamp = m_lamps[i];
                    if (lamp == null) continue;
                    lamp.BaseLocalPosition = berth;
                    lamp.transform.localPosition = berth + lampOffset;
                    lamp.transform.localScale = Vector3.one * Mathf.Clamp(t.LampScale, 0.1f, 3f);
                }
            }
        }

        // The ship this berth is tied up to, or ZDOID.None when it is free.
        public ZDOID GetDockedShip(int berth)
        {
            if (m_nview == null || !m_nview.IsValid()) return ZDOID.None;
            return m_nview.GetZDO().GetZDOID(ShipKey(berth));
        }

        // Whether this berth currently holds a ship.
        public bool IsBerthOccupied(int berth) => !GetDockedShip(berth).IsNone();

        // First free berth, scanning from berth 0. Returns false when all are taken,
        // so the caller can tell the player the dock is full.
        public bool TryFindFreeBerth(out int berth)
        {
            ForgetReleasedShips();
            berth = -1;
            int capacity = Capacity;
            for (int i = 0; i < capacity; i++)
            {
                if (IsBerthOccupied(i)) continue;
                berth = i;
                return true;
            }
            return false;
        }

        public void ForgetReleasedShips()
        {
            if (m_nview == null || !m_nview.IsValid() || ZDOMan.instance == null) return;
            // Ownership is claimed before any ZDO write, because this runs from TryFindFreeBerth
            // on whichever client asks for a berth.
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            ZDO dockZdo = m_nview.GetZDO();
            if (dockZdo == null) return;
            int capacity = Capacity;
            for (int i = 0; i < capacity; i++)
            {
                string key = ShipKey(i);
                ZDOID shipId = dockZdo.GetZDOID(key);
                if (shipId.IsNone()) continue;
                ZDO shipZdo = ZDOMan.instance.GetZDO(shipId);
                // A link is dropped only when the ship ZDO is loaded, is flagged SafeHarbor_free,
                // and has no live handler docking or docked; an unloaded ship keeps its berth.
                if (shipZdo == null || shipZdo.GetInt(ShipDockHandler.FreeZdoKey, 0) == 0 ||
                    ShipIsDockingAgain(shipId)) continue;
                dockZdo.RemoveZDOID(key);
            }
        }

        static bool ShipIsDockingAgain(ZDOID shipId)
        {
            if (shipId.IsNone() || ZNetScene.instance == null) return false;
            GameObject instance = ZNetScene.instance.FindInstance(shipId);
            ShipDockHandler handler = ShipDockHandler.FindActive(
                instance != null ? instance.GetComponent<Ship>() : null);
            return handler != null && (handler.IsDocked || handler.IsDocking);
        }

        // Reattach a ship that still names this dock but is no longer recorded in a
        // berth. It reacts to the live ship ZDO and does not depend on the dock list
        // having been populated before the ship loaded.
        public void RecoverLinkedShip()
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || Ship.Instances == null) return;

            // Recovery is only for an absent berth link.
            if (IsBerthOccupied(0))
                return;

            // Deliberately do not use GetDockedShip(). A second dock may still hold
            // this ship's old ZDOID after a rejected or interrupted dock attempt.
            // The ship's own SafeHarbor_dock link is the authority for where it
            // belongs.
            List<IMonoUpdater> ships = Ship.Instances;
            for (int i = 0; i < ships.Count; i++)
            {
                Ship ship = ships[i] as Ship;
                if (ship == null) continue;
                ZNetView shipNview = ship.GetComponent<ZNetView>();
                if (shipNview == null || !shipNview.IsValid()) continue;
                ZDO shipZdo = shipNview.GetZDO();
                if (shipZdo == null || shipZdo.GetInt(ShipDockHandler.FreeZdoKey, 0) != 0) continue;
                // A ship that names another dock, or none, is skipped, so only a ship pointing at
                // this dock's Uid is reattached.
                if (shipZdo.GetZDOID("SafeHarbor_dock") != Uid) continue;
                // A ship that another berth of this dock already records is not recovered.
                bool recorded = false;
                for (int b = 1; b < Capacity; b++) recorded |= GetDockedShip(b) == shipZdo.m_uid;
                if (recorded) continue;
                AssignShip(0, shipZdo.m_uid);
                return;
            }
        }

        // Record which berth the ship occupies. Claims ownership of the dock first,
        // since the ZDO is written from here.
        public void AssignShip(int berth, ZDOID ship)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(ShipKey(berth), ship);
        }

        // Free whichever berth holds this ship. Harmless when it holds no berth.
        // Claims ownership first, same as AssignShip.
        public void ReleaseShip(ZDOID ship)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            ZDO zdo = m_nview.GetZDO();
            int capacity = Capacity;
            for (int i = 0; i < capacity; i++)
            {
                // Every berth holding this ship is cleared, not just the first, so a duplicate
                // record cannot linger.
                if (zdo.GetZDOID(ShipKey(i)) == ship) zdo.RemoveZDOID(ShipKey(i));
            }
        }

        void Update()
        {
            if (!SafeHarborPlugin.Enabled.Value) return;
            if (m_nview == null || !m_nview.IsValid()) return;
            UpdateLamps();
            // Colliders are set up once per component life, on the first enabled update with a
            // valid view, on every client and not only the owner.
            if (!m_collidersReady)
            {
                SafeHarborAppearance.EnsureDockColliders(gameObject);
                m_collidersReady = true;
            }
            // Only the owner rewrites berth links and relatches ships; other clients just refresh
            // lamps.
            if (!m_nview.IsOwner()) return;
            if (ZNetScene.instance == null) return;

            // The timers must be resized before the loop, because Capacity can change between
            // frames and the loop indexes m_missingTime by berth.
            EnsureTimer();
            ForgetReleasedShips();
            RecoverLinkedShip();
            int capacity = Capacity;
            for (int i = 0; i < capacity; i++)
            {
            ZDOID shipId = GetDockedShip(i);
            if (shipId.IsNone())
            {
                m_missingTime[i] = 0f;
                continue;
            }

            GameObject shipObj = ZNetScene.instance.FindInstance(shipId);
            Ship ship = shipObj != null ? shipObj.GetComponent<Ship>() : null;
            if (ship == null)
            {
                // A released ship whose object is not loaded is cleared at once, without waiting
                // out the absence timer.
                if (ReleasedShip(shipId))
                {
                    SafeHarborPlugin.Debug("berth " + i + " ship already undocked; clearing it.");
                    m_nview.GetZDO().RemoveZDOID(ShipKey(i));
                    m_missingTime[i] = 0f;
                    continue;
                }

                // The ship object may not have loaded yet even though its ZDO still
                // exists. Do not clear the dock link until it has been absent for a
                // sustained interval.
                if (ShipStillExists(shipId))
                {
                    m_missingTime[i] = 0f;
                    continue;
                }

                m_missingTime[i] += Time.deltaTime;
                // The link is dropped only after 60 seconds in a row with neither a loaded object
                // nor a ZDO; any frame that finds either resets the count.
                if (m_missingTime[i] > 60f)
                {
                    SafeHarborPlugin.Debug("berth " + i + " ship is gone; clearing it.");
                    m_nview.GetZDO().RemoveZDOID(ShipKey(i));
                    m_missingTime[i] = 0f;
                }
                continue;
            }

            bool belongs;
            if (!ShipLinkReady(ship, out belongs))
            {
                // The ship object can exist briefly before its ZDO data has arrived.
                // Never remove the dock's persistent record during that unresolved
                // interval.
                m_missingTime[i] = 0f;
                continue;
            }

            // Unlike the other removals, this one leaves m_missingTime alone; the berth is now
            // free, so the next pass resets it to 0.
            if (!belongs)
            {
                // The ship has been released or names another dock; clear the stale
                // berth record.
                SafeHarborPlugin.Debug("berth " + i + " held a stale ship link; clearing it.");
                m_nview.GetZDO().RemoveZDOID(ShipKey(i));
                continue;
            }

            // The ship is here. Make sure it stays latched after a reload. Safe to
            // call repeatedly; the handler is only added when it is missing.
            m_missingTime[i] = 0f;
            // Checking for an existing handler first stops a second handler being added every
            // frame while the ship stays docked.
            if (ship.GetComponent<ShipDockHandler>() == null)
            {
                ship.gameObject.AddComponent<ShipDockHandler>().LoadDocked(ship, this, i);
                SafeHarborPlugin.Debug("relocked ship into berth " + i + " after load.");
            }
            }
        }

        void UpdateLamps()
        {
            // The lamps are cheap to check, but there is no reason to do it every
            // frame -- a lamp changing a moment late is invisible anyway.
            m_lampTimer += Time.deltaTime;
            // With a 0.25 s period the lamps are refreshed at most four times a second, whatever
            // the frame rate.
            if (m_lampTimer < 0.25f) return;
            m_lampTimer = 0f;

            if (m_lamps == null || m_lamps.Length == 0)
            {
                m_lamps = GetComponentsInChildren<BerthLamp>(true);
                if (m_lamps == null || m_lamps.Length == 0) return;
            }

            for (int i = 0; i < m_lamps.Length; i++)
            {
                BerthLamp lamp = m_lamps[i];
                if (lamp != null) lamp.SetOpen(!IsBerthOccupied(lamp.Berth));
            }
        }

        // A NetView can be active shortly before it has received its ZDO. That is a
        // temporary state, not proof of a rejected dock. Only report readable data
        // as belonging/not belonging to this dock.
        bool ShipLinkReady(Ship ship, out bool belongs)
        {
            belongs = false;
            if (ship == null) return false;
            ZNetView sn = ship.GetComponent<ZNetView>();
            if (sn == null || !sn.IsValid()) return false;
            ZDO z = sn.GetZDO();
            if (z == null) return false;
            ZDOID shipDock = z.GetZDOID("SafeHarbor_dock");

            // The free flag is checked before the dock link, so a released ship never belongs here
            // even if it still names this dock.
            if (z.GetInt(ShipDockHandler.FreeZdoKey, 0) != 0)
            {
                belongs = false;
                return true;
            }

            // A ship without a dock link, or linked to this dock, belongs here.
            belongs = shipDock.IsNone() || shipDock == Uid;
            return true;
        }

        static bool ReleasedShip(ZDOID id)
        {
            if (id.IsNone() || ZDOMan.instance == null) return false;
            ZDO z = ZDOMan.instance.GetZDO(id);
            return z != null && z.GetInt(ShipDockHandler.FreeZdoKey, 0) != 0;
        }

        static bool ShipStillExists(ZDOID id)
        {
            // Without a ZDO manager the ship is assumed to exist, so links are never timed out
            // while the network layer is down.
            if (id.IsNone() || ZDOMan.instance == null) return true;
            return ZDOMan.instance.GetZDO(id) != null;
        }

        // Keep the per-berth absence timers the same length as Capacity, which can
        // change at runtime.
        void EnsureTimer()
        {
            int capacity = Capacity;
            // Resizing allocates a fresh array, which resets all absence timers to zero.
            if (m_missingTime == null || m_missingTime.Length != capacity) m_missingTime = new float[capacity];
        }
    }
}
