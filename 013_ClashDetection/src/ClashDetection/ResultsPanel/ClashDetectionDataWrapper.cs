/*
 * Wraps one clash record (ClashData) as a results-panel row. Captions and grid data are read
 * straight from ClashData. Edits to name, parent group, review status and approval are written
 * both to the wrapper and back into ClashData, and each edit is followed by a redraw of the
 * affected column. SetIsIgnored and SetReviewStatus both go through StartIgnore/StopIgnore, which
 * keeps approval and review status in step. Instances come from a lazily created static pool and
 * go back to it through Recycle.
 */
using System;
using System.Collections.Generic;
using aux;
using ClashDetection.ResultsPanel;
using static ralveto.Project.Props5;
using vim;

namespace ClashDetection.ResultsPanel
{
    public class ClashDetectionDataWrapper : ClashBase
    {
        /// <summary>
        /// Shared pool for all single-clash rows, created on first Spawn or Recycle by SpawnPool.
        /// </summary>
        private static LObjectPool<ClashDetectionDataWrapper> elementsPool;

        #region ClashBase

        /// <summary>
        /// The protected setters discard the value, so these captions always reflect ClashData and
        /// cannot be overwritten through the base class.
        /// </summary>
        public override string LevelCaption { get => ClashData.Level; protected set { return; } }
        public override string RoomCaption { get => ClashData.Room; protected set { return; } }
        public override string ZoneCaption { get => ClashData.Zone; protected set { return; } }
        public override string AreaCaption { get => ClashData.Area; protected set { return; } }
        public override string SpaceCaption { get => ClashData.Space; protected set { return; } }

        public override List<SGridPair> GridsInProximity => ClashData.GridsInProximity;
        public override SGrid ClosestGrid => ClashData.ClosestGrid;
        public override bool IsGroup => false;

        /// <summary>
        /// Base cleanup runs first, then the instance goes back to the shared pool; it must not be
        /// used after this call.
        /// </summary>
        public override void Recycle()
        {
            base.Recycle();
            Recycle(this);
        }

        public override void RefreshClashingState()
        {
            // Still clashing and approved gives Approved, still clashing and not approved gives
            // Clashing, and no longer clashing gives Resolved whatever the approval. The Clashing
            // column is redrawn only when the state changes.
            eClashState state = eClashState.Resolved;

            if (IsStillClashing)
                state = IsApproved ? eClashState.Approved : eClashState.Clashing;
            else
                state = eClashState.Resolved;

            if (ClashingState != state)
            {
                ClashingState = state;
                RefreshColumnContent(eHeaderType.Clashing);
            }
        }

        /// <summary>
        /// Ignoring is stored as approval: true starts an approval, false withdraws it, and a value
        /// equal to the current IsApproved does nothing.
        /// </summary>
        public override void SetIsIgnored(bool value)
        {
            if (IsApproved != value)
            {
                if (value)
                    StartIgnore();
                else
                    StopIgnore();
            }
        }

        private void StartIgnore()
        {
            if (IsApproved) return;

            IsApproved = true;
            ClashData.IsApproved = true;
            // The row shows a user name derived from the current user's e-mail, while ClashData
            // keeps the e-mail itself.
            ApprovedBy = ClashDetectionDataHelper.GetUserNameFromEMail(UserInfo.CurrentUserEMail);
            ClashData.ApprovedByEmail = UserInfo.CurrentUserEMail;
            RefreshColumnContent(eHeaderType.ApprovedBy);

            ApprovedAt = DateTime.UtcNow;
            ClashData.ApprovedAt = ApprovedAt;
            RefreshColumnContent(eHeaderType.ApprovedAt);

            // Must follow the IsApproved change, because RefreshClashingState reads IsApproved to
            // choose between Approved and Clashing.
            RefreshClashingState();
            RefreshColumnContent(eHeaderType.Status);
        }

        private void StopIgnore()
        {
            if (IsApproved == false) return;

            IsApproved = false;
            ClashData.IsApproved = false;
            ApprovedBy = null;
            ClashData.ApprovedByEmail = ApprovedBy;
            RefreshColumnContent(eHeaderType.ApprovedBy);

            RefreshColumnContent(eHeaderType.ApprovedAt);

            RefreshClashingState();
            RefreshColumnContent(eHeaderType.Status);
        }

        public override void SetName(string value)
        {
            ClashData.Name = value;
            RefreshClashName(value);
        }

        public override void SetParent(ClashDetectionGroupDataWrapper parent)
        {
            Parent = parent;
            // Detaching with a null parent stores Guid.Empty as the group link in ClashData.
            ClashData.GroupGUID = parent != null ? parent.GUID : Guid.Empty;
        }

        public override void SetReviewStatus(eReviewStatus value)
        {
            // Leaving the Approved status withdraws approval and entering it starts one, so after
            // this call IsApproved is true exactly when the new status is Approved.
            if (IsApproved && value != eReviewStatus.Approved)
            {
                StopIgnore();
            }
            else if (IsApproved == false && value == eReviewStatus.Approved)
            {
                StartIgnore();
            }

            ReviewStatus = value;
            RefreshColumnContent(eHeaderType.Status);
            ClashData.ReviewStatus = ClashDetectionDataHelper.GetClashReviewStatus(value);
        }

        public override void GetClashingItems(bool second, List<EntityID> auxList)
        {
            // A single clash has no children, so collecting its items is the same as collecting
            // its own item.
            GetClashingItem(second, auxList);
        }

        public override void GetClashingItem(bool second, List<EntityID> auxList)
        {
            // IsCollideAsFirstObject decides whether items come from ClashData.FirstObject or
            // ClashData.Geometry, with the second flag passed through; the ClashV70Item overload
            // below makes the same choice.
            if (ClashData.IsCollideAsFirstObject)
            {
                ClashData.FirstObject(second, auxList);
            }
            else
            {
                ClashData.Geometry(second, auxList);
            }
        }

        public override void GetClashingItem(bool second, List<SceneBuilder.ClashV70Item> auxList)
        {
            if (ClashData.IsCollideAsFirstObject)
            {
                ClashData.FirstObject(second, auxList);
            }
            else
            {
                ClashData.Geometry(second, auxList);
            }
        }

        #endregion //ClashBase

        #region Object Pool

        public static ClashDetectionDataWrapper Spawn()
        {
            SpawnPool();
            return elementsPool.Spawn();
        }

        public static void Recycle(ClashDetectionDataWrapper element)
        {
            SpawnPool();
            elementsPool.Recycle(element);
        }

        private static void SpawnPool()
        {
            if (elementsPool == null)
                elementsPool = new LObjectPool<ClashDetectionDataWrapper>();
        }

        #endregion //Object Pool
    }
}
