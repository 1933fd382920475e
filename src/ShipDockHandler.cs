/*
 * Moves a ship into a dock berth, holds it there, and sends it back out, with the handler living
 * on the ship as a component. BeginDock or LoadDocked fills the references through Init and
 * freezes the rigidbody; Update then runs the ship through the Docking, Docked, Undocking and Idle
 * phases. Every move goes through SetPose, which writes the transform and the rigidbody, plus the
 * network ZDO when this client owns the ship. RememberLink and ClearPersistence write or erase the
 * berth link on both the dock and the ship's ZDO. One ship can carry several handlers, and
 * FindActive and AnotherHandlerHasBerth choose between them.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SafeHarbor
{
    // A ship berthed at a ShipDock. While docked the ship is frozen in place and held at its
    // berth, so people on it keep walking on it.
    public class ShipDockHandler : MonoBehaviour
    {
        /// <summary>
        /// Idle is both the starting state and the state after an undock; a nonzero m_cleanupAt is
        /// what separates the two.
        /// </summary>
        private enum Phase
        {
            Idle,
            Docking,
            Docked,
            Undocking
        }

        private Ship m_ship;
        private Rigidbody m_body;
        private ZNetView m_nview;
        private ZSyncTransform m_sync;

        private ShipDock m_dock;
        private int m_berth;
        private Phase m_phase = Phase.Idle;

        /// <summary>
        /// Progress of the current tween from 0 to 1, raised by deltaTime / m_duration each frame;
        /// it can pass 1 on the last frame, and Advance clamps it.
        /// </summary>
        private float m_timer;
        private float m_duration;
        private Vector3 m_startPos;
        private Quaternion m_startRot;
        private Vector3 m_targetPos;
        private Quaternion m_targetRot;

        /// <summary>
        /// ApplyLock stores these before freezing and ReleaseLock restores them, so they only mean
        /// something once ApplyLock has run.
        /// </summary>
        private RigidbodyConstraints m_originalConstraints;
        private bool m_originalGravity;
        /// <summary>
        /// Time at which a handler still in Idle after an undock destroys itself; 0 means no such
        /// wait, so an Idle handler that never undocked does nothing.
        /// </summary>
        private float m_cleanupAt;
        /// <summary>
        /// Together with m_probes, spaces the post-dock debug lines one second apart and stops
        /// after six.
        /// </summary>
        private float m_nextProbe;
        private int m_probes;

        private const string DockZdoKey = "SafeHarbor_dock";
        private const string BerthZdoKey = "SafeHarbor_berth";
        /// <summary>
        /// Set to 1 on the ship's ZDO when it is released and removed again by RememberLink.
        /// </summary>
        public const string FreeZdoKey = "SafeHarbor_free";

        /// <summary>
        /// Tuning values that were in effect when the target pose was last set; ApplyBerthYaw and
        /// ApplyShipLevel turn the target only by the change since then.
        /// </summary>
        private float m_yawBasis;
        private float m_rollBasis;

        public bool IsBusy => m_phase == Phase.Docking || m_phase == Phase.Undocking;
        public bool IsDocking => m_phase == Phase.Docking;
        public bool IsDocked => m_phase == Phase.Docked;
        public ShipDock Dock => m_dock;
        public int Berth => m_berth;

        /// <summary>
        /// Returns a handler that is docked or mid-move if there is one, otherwise the first
        /// non-null idle handler, otherwise null, including when the ship has no handlers.
        /// </summary>
        public static ShipDockHandler FindActive(Ship ship)
        {
            if (ship == null) return null;
            ShipDockHandler[] handlers = ship.GetComponents<ShipDockHandler>();
            ShipDockHandler idle = null;
            for (int i = 0; i < handlers.Length; i++)
            {
                ShipDockHandler handler = handlers[i];
                // Destroyed Unity components compare equal to null, so handlers already destroyed
                // this frame are skipped.
                if (handler == null) continue;
                if (handler.IsDocked || handler.IsBusy) return handler;
                if (idle == null) idle = handler;
            }
            return idle;
        }

        public void BeginDock(Ship ship, ShipDock dock, int berth)
        {
            // Init may destroy this component, so nothing may run after it fails; the start pose
            // is captured before the first move, and the lock is applied before the phase changes.
            if (!Init(ship, dock, berth)) return;
            m_startPos = ship.transform.position;
            m_startRot = ship.transform.rotation;
            SetCradleTarget(berth);
            // The floor keeps Advance from dividing by zero or a negative config value; a value of
            // 0 becomes 0.05 s, about three frames at 60 fps.
            m_duration = Mathf.Max(0.05f, SafeHarborPlugin.DockDuration.Value);
            m_timer = 0f;
            ApplyLock();
            m_phase = Phase.Docking;
            RememberLink();
            SafeHarborPlugin.Debug("docking into berth " + berth + " (" + RiderStatus() + " owner=" + (m_nview != null && m_nview.IsOwner()) + ").");
            SafeHarborPlugin.Message("Docking...");
        }

        public void BeginUndock()
        {
            // Undocking is accepted only from Docked; calls made while docking or undocking are
            // ignored.
            if (m_phase != Phase.Docked || m_dock == null || m_ship == null) return;

            // The link is cleared before the tween starts, so a save taken while the ship is
            // moving out does not put it back in the berth.
            ClearPersistence();

            m_startPos = m_ship.transform.position;
            m_startRot = m_ship.transform.rotation;

            Vector3 basePos = m_dock.BerthWorldPosition(m_berth);
            Quaternion baseRot = m_dock.BerthWorldRotation(m_berth);

            // The exit point lies at least half the deck length plus 22 m ahead of the berth; for
            // DeckLength 20 and UndockDistance 15 it is max(15, 32) = 32 m along the berth's
            // forward axis.
            float sternClearance = m_dock.DeckLength * 0.5f + 22f;
            float distance = Mathf.Max(SafeHarborPlugin.UndockDistance.Value, sternClearance);

            m_targetPos = basePos + (baseRot * Vector3.forward) * distance;
            m_targetPos.y = basePos.y;

            WaterVolume waterAtTarget = null;
            float waterAtTargetLevel = Floating.GetWaterLevel(m_targetPos, ref waterAtTarget);
            // Without a water volume at the target, the height stays at the berth base with no
            // lift.
            if (waterAtTarget != null) m_targetPos.y = waterAtTargetLevel;

            // The heading goes back to the berth's base rotation, dropping any saved pose and any
            // yaw or level tuning applied while docked.
            m_targetRot = baseRot;
            m_duration = Mathf.Max(0.05f, SafeHarborPlugin.UndockDuration.Value);
            m_timer = 0f;
            m_phase = Phase.Undocking;
            SafeHarborPlugin.Debug("undocking from berth " + m_berth + " (" + RiderStatus() + ").");
            SafeHarborPlugin.Message("Undocking...");
        }

        /// <summary>
        /// Does the same setup as BeginDock but skips the tween: the ship goes straight to the
        /// target and becomes Docked without OnDocked, so there is no sync call and no docked
        /// message.
        /// </summary>
        public void LoadDocked(Ship ship, ShipDock dock, int berth)
        {
            if (!Init(ship, dock, berth)) return;
            SetCradleTarget(berth);
            ApplyLock();
            SetPose(m_targetPos, m_targetRot);
            m_phase = Phase.Docked;
            RememberLink();
            RepairShip();
            SafeHarborPlugin.Debug("LoadDocked: re-cradled ship instantly into berth " + berth + ".");
        }

        /// <summary>
        /// Destroys the handler and returns false if the ship, the dock or the ship's Rigidbody is
        /// missing.
        /// </summary>
        private bool Init(Ship ship, ShipDock dock, int berth)
        {
            if (ship == null || dock == null)
            {
                Destroy(this);
                return false;
            }

            m_ship = ship;
            m_body = ship.GetComponent<Rigidbody>();
            m_nview = ship.GetComponent<ZNetView>();
            m_sync = ship.GetComponent<ZSyncTransform>();
            m_dock = dock;
            m_berth = berth;

            if (m_body == null)
            {
                Destroy(this);
                return false;
            }

            // Ownership matters because SetPose and the other writers update the ZDO only while
            // this client owns the ship.
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
                m_nview.ClaimOwnership();

            return true;
        }

        private void Update()
        {
            // A Unity-null check, so it also catches a ship or dock object that has been
            // destroyed.
            if (m_ship == null || m_body == null || m_dock == null)
            {
                // A ship whose dock is gone is let go, so it is not left frozen.
                if (m_phase != Phase.Idle) ReleaseLock();
                Destroy(this);
                return;
            }

            switch (m_phase)
            {
                case Phase.Docking:
                    Advance();
                    // Writing the link every docking frame keeps claiming ownership and keeps the
                    // berth marked as taken during the move.
                    RememberLink();
                    if (m_timer >= 1f)
                    {
                        // A final snap places the ship exactly on target, whatever step the last
                        // eased frame ended on.
                        SetPose(m_targetPos, m_targetRot);
                        m_phase = Phase.Docked;
                        OnDocked();
                    }
                    break;

                case Phase.Docked:
                    RememberLink();
                    MaintainDockedPose();
                    // Only a debug trace of position and velocity after docking; it does not
                    // change the pose.
                    if (m_probes < 6 && Time.time >= m_nextProbe)
                    {
                        m_probes++;
                        m_nextProbe += 1f;
                        SafeHarborPlugin.Debug("docked probe " + m_probes + ": " + m_ship.transform.position + " velocity=" + m_body.linearVelocity);
                    }
                    break;

                case Phase.Undocking:
                    Advance();
                    if (m_timer >= 1f)
                    {
                        SetPose(m_targetPos, m_targetRot);
                        FinishUndock();
                    }
                    break;

                // After undocking the handler lingers about 10 s, holding the exit heading while the
                // release push carries the ship on, and keeping the ship marked free. It stops early
                // if another handler on the same ship has taken a berth, so the two do not fight over
                // the pose.
                case Phase.Idle:
                    if (m_cleanupAt > 0f)
                    {
                        if (AnotherHandlerHasBerth())
                        {
                            Destroy(this);
                        }
                        else
                        {
                            // The velocity read here is the push set by ReleaseLock. SetPose
                            // zeroes it, so it is written back afterward for the next frame to
                            // read again; at 5 m/s and 60 fps the target moves about 0.083 m per
                            // frame along a fixed heading.
                            Vector3 push = m_body.linearVelocity;
                            m_targetPos += push * Time.deltaTime;
                            SetPose(m_targetPos, m_targetRot);
                            m_body.linearVelocity = push;
                            // Clearing every frame keeps the dock released and the free flag set
                            // while the ship drifts away.
                            ClearPersistence();
                            if (Time.time >= m_cleanupAt) Destroy(this);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Only Docked or Docking handlers count; a handler that is undocking does not make this
        /// one stop.
        /// </summary>
        private bool AnotherHandlerHasBerth()
        {
            ShipDockHandler[] handlers = GetComponents<ShipDockHandler>();
            for (int i = 0; i < handlers.Length; i++)
            {
                ShipDockHandler handler = handlers[i];
                if (handler == null || handler == this) continue;
                if (handler.IsDocked || handler.IsDocking) return true;
            }
            return false;
        }

        private void Advance()
        {
            // With a 2 s duration at 60 fps each frame adds about 0.0083, so the tween ends after
            // about 120 frames.
            m_timer += Time.deltaTime / m_duration;
            float clamped = Mathf.Clamp01(m_timer);
            // SmoothStep eases in and out: at t = 0.25 it gives 0.15625, and at 0.5 it gives 0.5.
            float eased = Mathf.SmoothStep(0f, 1f, clamped);
            SetPose(Vector3.Lerp(m_startPos, m_targetPos, eased), Quaternion.Slerp(m_startRot, m_targetRot, eased));
        }

        private void MaintainDockedPose()
        {
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
                m_nview.ClaimOwnership();

            // Drift is measured before the yaw and level steps, which may call SetPose on their
            // own; a drift of 1 m or less is not snapped back here.
            float drift = Vector3.Distance(m_ship.transform.position, m_targetPos);
            ApplyBerthYaw();
            ApplyShipLevel();
            if (drift > 1f)
            {
                SetPose(m_targetPos, m_targetRot);
                SafeHarborPlugin.Debug("docked: corrected drift of " + drift.ToString("0.0") + "m.");
            }

            if (m_body != null)
            {
                // The freeze is reapplied every frame, so the ship stays held even if its
                // rigidbody settings were changed after ApplyLock.
                m_body.constraints = RigidbodyConstraints.FreezeAll;
                m_body.useGravity = false;
                m_body.linearVelocity = Vector3.zero;
                m_body.angularVelocity = Vector3.zero;
            }

            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            {
                ZDO zdo = m_nview.GetZDO();
                if (zdo != null)
                {
                    zdo.SetPosition(m_targetPos);
                    zdo.SetRotation(m_targetRot);
                }
            }
        }

        /// <summary>
        /// Runs after Update, so a local player attached to the ship is placed back on the attach
        /// point after the ship has moved this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (m_phase == Phase.Docking || m_phase == Phase.Docked || m_phase == Phase.Undocking)
                SnapLocalRider();
        }

        /// <summary>
        /// Sets the transform and the rigidbody together and zeroes both velocities, so physics
        /// does not carry the ship off the pose just set.
        /// </summary>
        private void SetPose(Vector3 position, Quaternion rotation)
        {
            if (m_ship == null) return;

            m_ship.transform.SetPositionAndRotation(position, rotation);

            if (m_body != null)
            {
                m_body.position = position;
                m_body.rotation = rotation;
                m_body.linearVelocity = Vector3.zero;
                m_body.angularVelocity = Vector3.zero;
            }

            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            {
                ZDO zdo = m_nview.GetZDO();
                if (zdo != null)
                {
                    zdo.SetPosition(position);
                    zdo.SetRotation(rotation);
                }
            }

            SnapLocalRider();
        }

        /// <summary>
        /// Acts only when the local player's attach point is a child of the ship's transform; this
        /// client moves no other players.
        /// </summary>
        private void SnapLocalRider()
        {
            Player player = Player.m_localPlayer;
            if (player == null || m_ship == null) return;

            Transform attach = player.GetAttachPoint();
            if (attach == null || !attach.IsChildOf(m_ship.transform)) return;

            player.transform.position = attach.position;
            player.transform.rotation = attach.rotation;
        }

        /// <summary>
        /// Builds text for debug logs only.
        /// </summary>
        private string RiderStatus()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "no local player";
            Transform attach = player.GetAttachPoint();
            if (attach == null) return "rider: not attached";
            return "rider attach=" + attach.name + " onShip=" + (m_ship != null && attach.IsChildOf(m_ship.transform));
        }

        private void SetCradleTarget(int berth)
        {
            // The bases are recorded first, so later tuning changes are measured from this moment.
            // A pose saved for the dock takes the place of the berth target and the lift.
            m_yawBasis = CurrentBerthYaw();
            m_rollBasis = CurrentShipLevel();

            if (SafeHarborPlugin.TryGetSavedShipPose(m_dock, out m_targetPos, out m_targetRot))
                return;

            Vector3 basePos = m_dock.BerthWorldPosition(berth);
            // The lift is clamped at 0, so a negative config value never puts the target below the
            // berth.
            m_targetPos = basePos + Vector3.up * Mathf.Max(0f, SafeHarborPlugin.LiftHeight.Value);
            m_targetRot = m_dock.BerthWorldRotation(berth);
        }

        private void ApplyBerthYaw()
        {
            float now = CurrentBerthYaw();
            // DeltaAngle handles the wrap: a basis of 350 and a new value of 10 give 20, not -340.
            // Changes under 0.05 degrees are ignored.
            float delta = Mathf.DeltaAngle(m_yawBasis, now);
            if (Mathf.Abs(delta) < 0.05f) return;
            // Multiplying on the left turns the target around the world up axis.
            m_targetRot = Quaternion.Euler(0f, delta, 0f) * m_targetRot;
            m_yawBasis = now;
            SetPose(m_targetPos, m_targetRot);
        }

        private void ApplyShipLevel()
        {
            float now = CurrentShipLevel();
            float delta = Mathf.DeltaAngle(m_rollBasis, now);
            if (Mathf.Abs(delta) < 0.05f) return;
            // Multiplying on the right rolls the target around the ship's own forward axis.
            m_targetRot *= Quaternion.Euler(0f, 0f, delta);
            m_rollBasis = now;
            SetPose(m_targetPos, m_targetRot);
        }

        private static float CurrentBerthYaw()
        {
            // With no tuning both values stay 0, so no delta ever arises.
            return SafeHarborPlugin.Tuning == null ? 0f : SafeHarborPlugin.Tuning.BerthYaw;
        }

        private static float CurrentShipLevel()
        {
            return SafeHarborPlugin.Tuning == null ? 0f : SafeHarborPlugin.Tuning.ShipLevel;
        }

        private void ApplyLock()
        {
            // The values saved here are what ReleaseLock restores, so they should be read while
            // the body is still unfrozen.
            m_originalConstraints = m_body.constraints;
            m_originalGravity = m_body.useGravity;
            m_body.useGravity = false;
            m_body.constraints = RigidbodyConstraints.FreezeAll;
            m_body.linearVelocity = Vector3.zero;
            m_body.angularVelocity = Vector3.zero;
        }

        private void ReleaseLock()
        {
            if (m_body == null) return;
            m_body.constraints = m_originalConstraints;
            m_body.useGravity = m_originalGravity;
            m_body.linearVelocity = Vector3.zero;
            m_body.angularVelocity = Vector3.zero;

            // The push goes along the ship's current forward; a zero or negative UndockSpeed
            // leaves the ship still. This also runs when Update lets go of a ship whose dock is
            // gone.
            float push = SafeHarborPlugin.UndockSpeed.Value;
            if (push > 0f && m_ship != null) m_body.linearVelocity = m_ship.transform.forward * push;
        }

        private void OnDocked()
        {
            RememberLink();
            SyncNow();
            RepairShip();
            m_probes = 0;
            // The first probe fires one second after docking finishes.
            m_nextProbe = Time.time + 1f;
            SafeHarborPlugin.Debug("docked in berth " + m_berth + ": ship=" + m_ship.transform.position + " berth=" + m_dock.BerthWorldPosition(m_berth) + " rider=" + RiderStatus() + ".");
            SafeHarborPlugin.Message("Ship docked.");
        }

        private void FinishUndock()
        {
            // Clearing again here covers any link rewritten during the undock tween, and it also
            // releases the lock and gives the exit push.
            ClearPersistence();
            ReleaseLock();

            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            {
                ZDO zdo = m_nview.GetZDO();
                zdo.SetPosition(m_targetPos);
                zdo.SetRotation(m_targetRot);
            }

            SyncNow();
            m_phase = Phase.Idle;
            // Starts the roughly 10 s Idle wait handled in Update.
            m_cleanupAt = Time.time + 10f;
            SafeHarborPlugin.Debug("released from berth " + m_berth + ": owner=" + (m_nview != null && m_nview.IsOwner()) + " pos=" + m_ship.transform.position + " berth=" + m_dock.BerthWorldPosition(m_berth) + ".");
            SafeHarborPlugin.Message("Ship undocked.");
        }

        private void RepairShip()
        {
            if (m_ship == null) return;
            // Looks on the ship root first, then in its children, including inactive ones.
            WearNTear wnt = m_ship.GetComponent<WearNTear>();
            if (wnt == null) wnt = m_ship.GetComponentInChildren<WearNTear>(true);
            if (wnt != null) wnt.Repair();
        }

        private void RememberLink()
        {
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
                m_nview.ClaimOwnership();

            // The dock's berth entry is written only when the ship has a valid ZDO id.
            ZDOID shipId = ShipId();
            if (m_dock != null && !shipId.IsNone()) m_dock.AssignShip(m_berth, shipId);

            if (m_nview != null && m_nview.IsValid() && m_dock != null)
            {
                ZDO zdo = m_nview.GetZDO();
                // The ship's ZDO stores the dock Uid and the berth index, so the link can be read
                // back from the ship later.
                zdo.Set(DockZdoKey, m_dock.Uid);
                zdo.Set(BerthZdoKey, m_berth);
                zdo.RemoveInt(FreeZdoKey);
            }
        }

        private void ClearPersistence()
        {
            ZDOID shipId = ShipId();
            // The inverse of RememberLink; the dock is called even when the id is ZDOID.None.
            if (m_dock != null) m_dock.ReleaseShip(shipId);

            if (m_nview != null && m_nview.IsValid())
            {
                ZDO zdo = m_nview.GetZDO();
                zdo.RemoveZDOID(DockZdoKey);
                zdo.RemoveInt(BerthZdoKey);
                zdo.Set(FreeZdoKey, 1);
            }
        }

        private ZDOID ShipId()
        {
            // ZDOID.None stands for a ship with no valid net view.
            if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().m_uid;
            return ZDOID.None;
        }

        private void SyncNow()
        {
            // Does nothing when the ship has no ZSyncTransform.
            if (m_sync != null) m_sync.SyncNow();
        }
    }
}
