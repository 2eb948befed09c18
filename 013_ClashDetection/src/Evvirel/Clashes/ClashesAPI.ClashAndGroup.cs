/*
 * Wraps stored clash and clash-group records for the clash detection views: Clash and Group read
 * and write their record's fields, pack their flags into a state bit field, and set the record's
 * changed flag from most setters. Points, boxes and cameras are moved between stored form and
 * viewer space through a linked CAD part entity, found lazily from a scene bind id and cached in
 * the wrapper. Both classes build vim.SMarker.RClash issue records; Group gathers its clashes'
 * items sorted by number and picks the link by the most frequent scene bind id among its clashes.
 * CollectActions holds back tryAddTestsAction with a shared counter until the outermost scope is
 * disposed, and RunTestStat accumulates per-run counters that Add merges.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project;
using System.Linq;
using static ralveto.Project.Props5;
using aux;
using vim;
using static vim.Marker;
using Vector3 = UnityEngine.Vector3;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        /// <summary>
        /// Holds one SClash record in s and exposes it through IClash; entity lookups cache their
        /// factory ids and slots in slots, and points are placed through the side A link entity
        /// cached in linkEntityIdA.
        /// </summary>
        public sealed class Clash : IClash
        {
            /// <summary>
            /// s.state packs every flag of this clash into one long: bits 0-1 review status, bit 2
            /// IsNew, bit 3 IsClashing, bit 4 IsApproved, bit 5 IsUserDefinedView, bit 6
            /// first-object mode, bit 7 previous-issue auto flag, bits 8-9 previous-issue status,
            /// bits 10-11 process state. A new flag must use a free bit.
            /// </summary>
            SClash s;
            /// <summary>
            /// Link entity of side A, looked up from s.sceneBindUniqueIdA on first use by
            /// findLinkEntityIdA or set by setBind; an empty value means it has not been looked up
            /// yet.
            /// </summary>
            EntityID linkEntityIdA;
            /// <summary>
            /// Fills result with the first-object entities of side B when B is true, else side A,
            /// through SceneBuilder.Get, and returns Get's int result. The factory id and slot
            /// fields are passed by ref so Get can write what it resolves back into this clash's
            /// slots for later calls; each side keeps separate fields.
            /// </summary>
            public int FirstObject(bool B, List<EntityID> result)
            {

                SceneBuilder sb = SceneBuilder.Handle;

                if (B)
                    return sb.Get(s.sceneBindUniqueIdB, s.firstObjectB_evvirel_id, ref slots.factoryIdB, ref slots.firstObjectSlotB, slots.entities_cache, result);
                else
                    return sb.Get(s.sceneBindUniqueIdA, s.firstObjectA_evvirel_id, ref slots.factoryIdA, ref slots.firstObjectSlotA, slots.entities_cache, result);

            }

            /// <summary>
            /// Same as FirstObject but with the chosen side's geometry id and geometry slot;
            /// factoryIdA or factoryIdB is shared between the two kinds of lookup.
            /// </summary>
            public int Geometry(bool B, List<EntityID> result)
            {

                SceneBuilder sb = SceneBuilder.Handle;

                if (B)
                    return sb.Get(s.sceneBindUniqueIdB, s.geometryB_evvirel_id, ref slots.factoryIdB, ref slots.geometrySlotB, slots.entities_cache, result);
                else
                    return sb.Get(s.sceneBindUniqueIdA, s.geometryA_evvirel_id, ref slots.factoryIdA, ref slots.geometrySlotA, slots.entities_cache, result);

            }

            /// <summary>
            /// Returns one side's entities in the mode set by IsCollideAsFirstObject: first objects
            /// when the bit is set, geometry otherwise. The int result of the lookup is dropped.
            /// </summary>
            public List<EntityID> EntityIds(bool B)
            {

                List<EntityID> result = new List<EntityID>(1);

                if (IsCollideAsFirstObject)
                    FirstObject(B, result);
                else
                    Geometry(B, result);

                return result;

            }

            /// <summary>
            /// Overload that fills SceneBuilder.ClashV70Item records instead of ids and also passes
            /// this clash's Center and Contacts; both getters run on every call, each converting
            /// points through the link transform and into viewer space.
            /// </summary>
            public int FirstObject(bool B, List<SceneBuilder.ClashV70Item> result)
            {

                SceneBuilder sb = SceneBuilder.Handle;

                if (B)
                    return sb.Get(s.sceneBindUniqueIdB, s.firstObjectB_evvirel_id,
                        ref slots.factoryIdB, ref slots.firstObjectSlotB, slots.entities_cache,
                        Center, Contacts, result);
                else
                    return sb.Get(s.sceneBindUniqueIdA, s.firstObjectA_evvirel_id,
                        ref slots.factoryIdA, ref slots.firstObjectSlotA, slots.entities_cache,
                        Center, Contacts, result);

            }

            /// <summary>
            /// Geometry counterpart of the ClashV70Item overload of FirstObject, with the same
            /// per-call evaluation of Center and Contacts.
            /// </summary>
            public int Geometry(bool B, List<SceneBuilder.ClashV70Item> result)
            {

                SceneBuilder sb = SceneBuilder.Handle;

                if (B)
                    return sb.Get(s.sceneBindUniqueIdB, s.geometryB_evvirel_id,
                        ref slots.factoryIdB, ref slots.geometrySlotB, slots.entities_cache,
                        Center, Contacts, result);
                else
                    return sb.Get(s.sceneBindUniqueIdA, s.geometryA_evvirel_id,
                        ref slots.factoryIdA, ref slots.geometrySlotA, slots.entities_cache,
                        Center, Contacts, result);

            }

            /// <summary>
            /// Per-wrapper cache handed by ref to SceneBuilder.Get; it starts from
            /// ClashEntitySlots(0) and is a field of this wrapper, not of s, so a new Clash over
            /// the same record looks its entities up again.
            /// </summary>
            ClashEntitySlots slots = new ClashEntitySlots(0);

            /// <summary>
            /// Wraps the record as given; nothing is looked up until a getter needs the link entity
            /// or the scene entities.
            /// </summary>
            public Clash(SClash s)
            {
                this.s = s;
            }

            public Guid GUID { get { return s.GUID; } }
            public string Name
            {
                get { return s.Name; }
                set
                {
                    // Compared with the string inequality operator, so setting the same text
                    // leaves the changed flag alone.
                    if (s.Name != value)
                    {
                        s.Name = value;
                        change();
                    }
                }
            }


            public DateTime FoundAt
            {

                // Reuses the stored ticks and only labels the result UTC; no time zone conversion
                // is made, so a value stored with local ticks comes back with the same ticks
                // marked UTC.
                get { return new DateTime(s.FoundAt.Ticks, DateTimeKind.Utc); }

                set
                {
                    // Stores and marks changed even when the value equals the old one, unlike
                    // Name.
                    s.FoundAt = value;
                    change();
                }

            }

            public long Number { get { return s.Number; } }

            /// <summary>
            /// Bit 6 of s.state; it switches EntityIds and GetSerializable to the first-object ids
            /// and is one of the three bits NewRClashItem carries over.
            /// </summary>
            const long IsFirsObjectBit = 1L << 6;

            public bool IsCollideAsFirstObject
            {

                get { return (s.state & IsFirsObjectBit) != 0; }

                set
                {

                    if (this.IsCollideAsFirstObject != value)
                    {
                        // Clear then set, so the bit ends equal to value whatever it was before;
                        // other bits of s.state stay as they are.
                        s.state &= ~IsFirsObjectBit;
                        if (value)
                            s.state |= IsFirsObjectBit;
                        change();
                    }

                }

            }



            #region Group operations

            public Guid GroupGUID
            {
                get { return s.GroupGUID; }
                set
                {
                    // Only the id on this record changes; no Group object is touched here.
                    if (s.GroupGUID != value)
                    {
                        s.GroupGUID = value;
                        change();
                    }
                }
            }

            #endregion

            #region Issue operations

            public Guid IssueGUID
            {
                // Stored in s.SingleIssueGUID; Group keeps its own IssueGUID in its record.
                get { return s.SingleIssueGUID; }
                set
                {
                    if (s.SingleIssueGUID != value)
                    {
                        s.SingleIssueGUID = value;
                        change();
                    }
                }
            }

            /// <summary>
            /// Bit 7 holds the auto flag and bits 8-9 (mask 3 &lt;&lt; 8 = 768) the previous-issue
            /// status; the shift of 8 moves the status into and out of place.
            /// </summary>
            const long PrevIssuesStatusAuto = 1L << 7;
            const long PrevIssuesStatus = 3L << 8;

            const int PrevIssuesStatusShift = 8;

            public vim.Marker.StatusExt PrevIssueStatusExtend
            {

                get
                {
                    // Reads bits 8-9 as a StatusEnum and bit 7 as IsAuto. Example: state 0x280
                    // gives status 2 (0x200 >> 8) with IsAuto true (0x80).
                    return new vim.Marker.StatusExt
                        ((vim.Marker.StatusEnum)((s.state & PrevIssuesStatus) >> PrevIssuesStatusShift),
                        (s.state & PrevIssuesStatusAuto) != 0);
                }

                set
                {

                    // Compared through StatusExt.Equals, so a set with the same status and auto
                    // flag does not mark the record changed.
                    if (!this.PrevIssueStatusExtend.Equals(value))
                    {
                        // Bits 8-9 are cleared and the status is shifted in without a mask, so
                        // only status values 0-3 stay inside those two bits.
                        s.state = (s.state & ~PrevIssuesStatus) | ((long)value.Status << PrevIssuesStatusShift);
                        s.state &= ~PrevIssuesStatusAuto;
                        if (value.IsAuto)
                            s.state |= PrevIssuesStatusAuto;
                        change();
                    }

                }
            }


            #endregion

            public ClashReviewStatus ReviewStatus
            {
                get
                {
                    // Bits 0-1 of s.state, read as ClashReviewStatus, so only four values fit.
                    return (ClashReviewStatus)(int)(s.state & 3);
                }
                set
                {

                    if (ReviewStatus != value)
                    {
                        // Clears bits 0-1 and ORs in the value widened from int; with value 2 the
                        // low bits become binary 10 and the rest of the state stays.
                        s.state &= ~3L;
                        s.state |= (int)value;
                        change();
                    }
                }
            }

            /// <summary>
            /// Bit 2; GetSerializable exports it as New, but NewRClashItem does not copy it.
            /// </summary>
            const long IsNewB = 1L << 2;

            public bool IsNew
            {

                get { return (s.state & IsNewB) != 0; }

                set
                {

                    if (IsNew != value)
                    {
                        s.state &= ~IsNewB;
                        if (value)
                            s.state |= IsNewB;
                        change();
                    }
                }
            }

            /// <summary>
            /// Bit 3; while it is clear, Status reports Resolved whatever IsApproved says.
            /// </summary>
            const long IsClashingB = 1L << 3;

            public bool IsClashing
            {

                get { return (s.state & IsClashingB) != 0; }

                set
                {

                    if (IsClashing != value)
                    {
                        s.state &= ~IsClashingB;
                        if (value)
                            s.state |= IsClashingB;
                        change();
                    }
                }
            }

            /// <summary>
            /// Bit 4; Status uses it only while IsClashing is set, whereas GetSerializable reads it
            /// alone to decide whether to export the approval name and date.
            /// </summary>
            const long IsApprovedB = 1L << 4;

            public bool IsApproved
            {

                get { return (s.state & IsApprovedB) != 0; }

                set
                {

                    if (IsApproved != value)
                    {
                        s.state &= ~IsApprovedB;
                        if (value)
                            s.state |= IsApprovedB;
                        change();
                    }
                }
            }

            /// <summary>
            /// Read-only view of s.ApprovedBy; ApprovedByEmail reads and writes the same field, and
            /// GetSerializable passes it through GetUserNameForExport.
            /// </summary>
            public string ApprovedBy
            {
                get { return s.ApprovedBy; }
            }

            public string ApprovedByEmail
            {

                get { return s.ApprovedBy; }

                set
                {
                    // Writes without comparing and marks the record changed; IsApproved is not
                    // touched here.
                    s.ApprovedBy = value;
                    change();
                }
            }

            public DateTime ApprovedAt
            {

                // As with FoundAt, the stored ticks are labelled UTC with no conversion.
                get { return new DateTime(s.ApprovedAt.Ticks, DateTimeKind.Utc); }

                set
                {
                    s.ApprovedAt = value;
                    change();
                }


            }

            /// <summary>
            /// Bit 5; Group keeps its own user-defined-view flag at bit 3 of its state.
            /// </summary>
            const long IsUserDefinedViewB = 1L << 5;

            public bool IsUserDefinedView
            {

                get { return (s.state & IsUserDefinedViewB) != 0; }

                set
                {
                    if (IsUserDefinedView != value)
                    {
                        s.state &= ~IsUserDefinedViewB;
                        if (value)
                            s.state |= IsUserDefinedViewB;
                        change();
                    }
                }

            }

            /// <summary>
            /// Bits 10-11, mask 3 &lt;&lt; 10 = 3072, the highest bits used in the clash layout.
            /// </summary>
            const long ProcessStateMask = 3L << 10;
            const int ProcessStateShift = 10;

            /// <summary>
            /// The issue process state that the sync still has to post as a "!rcp=N" comment
            /// (0 = none), bits 10-11 of s.state. The caller marks the row changed.
            /// </summary>
            public int ProcessState
            {
                get { return (int)((s.state & ProcessStateMask) >> ProcessStateShift); }
                // The shifted value is masked, so only its low two bits are kept: setting 5
                // (binary 101) stores 1.
                set { s.state = (s.state & ~ProcessStateMask) | (((long)value << ProcessStateShift) & ProcessStateMask); }
            }

            public ClashStatus Status
            {

                // Derived from two bits, not stored: clashing and approved gives Approved,
                // clashing alone gives New, not clashing gives Resolved.
                get
                {
                    if (IsClashing)
                    {
                        if (IsApproved)
                            return ClashStatus.Approved;
                        else
                            return ClashStatus.New;
                    }
                    else
                        return ClashStatus.Resolved;
                }
            }

            /// <summary>
            /// Resolves linkEntityIdA once by looking up a PermanentInstanceCadPartId built from
            /// s.sceneBindUniqueIdA in SceneProps. A failed lookup caches EntityID(-1, -1, 0),
            /// which is no longer empty, so later calls skip the search; the result is whatever
            /// IsValid says of the cached id.
            /// </summary>
            bool findLinkEntityIdA()
            {

                if(linkEntityIdA.IsEmpty)
                {

                    PermanentInstanceCadPartId pcfp = new PermanentInstanceCadPartId();

                    // The stored id is a ulong and is cast to the long field of the lookup key.
                    pcfp.sceneBindUniqueId = (long)s.sceneBindUniqueIdA;

                    if (!SceneProps.Instance.Find(pcfp, out linkEntityIdA))
                        linkEntityIdA = new EntityID(-1, -1, 0);
                    
                }

                return linkEntityIdA.IsValid;

            }
            /// <summary>
            /// Sets the link entity directly and bypasses the lookup; passing an empty id makes the
            /// next findLinkEntityIdA search again.
            /// </summary>
            public void setBind(EntityID head)
            {
                linkEntityIdA = head;
            }
            public Vector3 Center
            {

                get
                {
                    // Starts from the absolute point; when the link entity resolves and its
                    // transform can be read, the point stored relative to the link (Bind) is moved
                    // through that transform instead. Either way the result is converted from
                    // world to viewer space and then to a Unity vector.
                    vim.Vector3d pA = s.Center.Abs;

                    {
                        if (findLinkEntityIdA() && SceneBuilder.Handle.project.bind3D.GetTransform(
                        linkEntityIdA,
                        out vim.Transform_d transform_d,  // The transformation.
                        false                                 // Indicates if the transformation must come from a live CAD part. Live CAD parts refreshes itself from the BindServer. Off-line CAD parts do not refresh themselves.				
                        ))
                            pA = transform_d.TransformPoint(s.Center.Bind);
                    }

                    return 
                    SceneBuilder.Handle.project.bind3D.ConvertWorldToViewer(pA).toUnity2();

                }


            }



            public List<UnityEngine.Vector3> Contacts
            {

                get
                {
                    // Returns null, not an empty list, when the record's contact list is null or
                    // empty, so callers must handle null.
                    if(s.Contacts?.Count>0)
                    {
                        List<UnityEngine.Vector3> a= new List<UnityEngine.Vector3>(s.Contacts.Count);
                        // The link is resolved once before the loop, but GetTransform is called
                        // again for each contact.
                        bool hasLinkEntityIdA = findLinkEntityIdA();
                        foreach (SCenter p in s.Contacts)
                        {
                            vim.Vector3d pA = p.Abs;
                            // A contact falls back to its absolute point whenever no transform is
                            // found, as Center does.
                            if (hasLinkEntityIdA && SceneBuilder.Handle.project.bind3D.GetTransform(
                        linkEntityIdA,
                        out vim.Transform_d transform_d,  // The transformation.
                        false                                 // Indicates if the transformation must come from a live CAD part. Live CAD parts refreshes itself from the BindServer. Off-line CAD parts do not refresh themselves.				
                        ))
                                pA = transform_d.TransformPoint(p.Bind);

                            a.Add(
                            SceneBuilder.Handle.project.bind3D.ConvertWorldToViewer(pA).toUnity2());
                        }

                        return a;
                    }

                    return null;
                }
            }

            public Box Box
            {
                get
                {
                    // A stored null box comes back as null without resolving the link.
                    if (s.Box == null)
                        return null;

                    // Called to fill the cache; convert receives linkEntityIdA even when the
                    // lookup failed and the sentinel id is cached.
                    findLinkEntityIdA();
                    return ClashesAPI.convert(s.Box, linkEntityIdA);

                }

                set
                {

                    // Null clears the stored box; any other value is converted into stored form
                    // relative to the link before saving, and the record is marked changed in both
                    // cases.
                    if (value == null)
                        s.Box = null;
                    else
                    {

                        findLinkEntityIdA();

                        s.Box = ClashesAPI.convert(value, linkEntityIdA);
                    }

                    change();

                }

            }

            public Camera Camera
            {

                get
                {
                    // Same pattern as Box: null stays null, and the link is resolved before
                    // convert in both directions.
                    if (s.Camera == null)
                        return null;

                    findLinkEntityIdA();
                    return ClashesAPI.convert(s.Camera, linkEntityIdA);
                }

                set
                {

                    if (value == null)
                        s.Camera = null;
                    else
                    {

                        findLinkEntityIdA();

                        s.Camera = ClashesAPI.convert(value, linkEntityIdA);
                    }

                    change();

                }

            }

            public string Level
            {

                // The location strings Level, Room, Zone, Area and Space are stored and marked
                // changed without comparing with the old value.
                get { return s.Level; }

                set
                {
                    s.Level = value;
                    change();
                }

            }

            public string Room
            {

                get { return s.Room; }

                set
                {
                    s.Room = value;
                    change();
                }


            }

            public string Zone
            {

                get { return s.Zone; }

                set
                {
                    s.Zone = value;
                    change();
                }

            }

            public string Area
            {

                get { return s.Area; }

                set
                {
                    s.Area = value;
                    change();
                }

            }

            public string Space
            {

                get { return s.Space; }

                set
                {
                    s.Space = value;
                    change();
                }

            }

            public SGrid ClosestGrid
            {

                // ClosestGrid and GridsInProximity store the given values and mark changed on
                // every set; GridsInProximity maps to s.GridIntersectionsInProximity.
                get { return s.ClosestGrid; }

                set
                {
                    s.ClosestGrid = value;
                    change();
                }

            }

            public List<vim.SGridPair> GridsInProximity
            {

                get { return s.GridIntersectionsInProximity; }

                set
                {
                    s.GridIntersectionsInProximity = value;
                    change();
                }

            }

            public string SrcA
            {
                // SrcA and SrcB are plain stored strings, marked changed on every set.
                get { return s.SrcA; }
                set
                {
                    s.SrcA = value;
                    change();
                }
            }

            public string SrcB
            {
                get { return s.SrcB; }
                set
                {

                    s.SrcB = value;
                    change();
                }
            }

            /// <summary>
            /// Builds the issue item for this clash. With IsAddClashNumberToIssueName, a clash
            /// named Pipe with number 12 becomes Pipe [12].
            /// </summary>
            public vim.SMarker.RClashItem NewRClashItem(bool IsAddClashNumberToIssueName)
            {
                vim.SMarker.RClashItem r = new vim.SMarker.RClashItem();

                r.GUID = s.GUID;

                r.FoundAt = s.FoundAt;

                if (IsAddClashNumberToIssueName)
                    r.Name = string.Format("{0} [{1}]", s.Name, s.Number);
                else
                    r.Name = s.Name;

                // Only the first-object, clashing and approved bits are carried over: state 0x5C
                // (bits 2, 3, 4 and 6) gives the item 0x58, dropping IsNew; review status, the
                // view flag, previous-issue bits and process state are left out too.
                r.state = s.state & (
                    IsFirsObjectBit |
                    IsClashingB |
                    IsApprovedB
                    );
                r.Number = s.Number;

                r.ApprovedBy = s.ApprovedBy;
                r.ApprovedAt = s.ApprovedAt;

                // Both id kinds are copied for each side, with the mode in the copied bit 6, so
                // either first objects or geometry can be looked up from the item.
                r.sceneBindUniqueIdA = s.sceneBindUniqueIdA;
                r.firstObjectA_evvirel_id = s.firstObjectA_evvirel_id;
                r.geometryA_evvirel_id = s.geometryA_evvirel_id;

                r.sceneBindUniqueIdB = s.sceneBindUniqueIdB;
                r.firstObjectB_evvirel_id = s.firstObjectB_evvirel_id;
                r.geometryB_evvirel_id = s.geometryB_evvirel_id;

                // The stored center and contacts go in as stored, not through the Center and
                // Contacts getters, so no viewer conversion is applied.
                r.center = s.Center;

                r.Level = s.Level;
                r.Room = s.Room;
                r.Zone = s.Zone;
                r.Area = s.Area;
                r.Space = s.Space;

                r.ClosestGrid = s.ClosestGrid;
                r.GridIntersectionsInProximity = s.GridIntersectionsInProximity;

                r.SrcA = s.SrcA;
                r.SrcB = s.SrcB;

                r.Contacts = s.Contacts;

                return r;
            }

            /// <summary>
            /// Builds a single-clash issue: one item from NewRClashItem, the current test's name
            /// and GUID from ClashesAPI.Instance.currentTest, and the three colours as given.
            /// </summary>
            public RClash NewRClash(int ColorSelectionA, int ColorSelectionB, int ColorResolvedIgnored,
                bool IsAddClashNumberToIssueName, out Bind3d bind3d)
            {

                vim.SMarker.RClash r = new vim.SMarker.RClash();

                r.GUID = s.GUID;

                if (IsAddClashNumberToIssueName)
                    r.Name = string.Format("{0} [{1}]", s.Name, s.Number);
                else
                    r.Name = s.Name;

                // Sets the value 2 in the record's state; Group.NewRClash sets 1 there, and only
                // for manual groups.
                r.state |= 2;

                r.Number = s.Number;

                r.test = ClashesAPI.Instance.currentTest.Name;
                r.testGUID = ClashesAPI.Instance.currentTest.GUID;

                r.ColorSelectionA = ColorSelectionA;
                r.ColorSelectionB = ColorSelectionB;
                r.ColorResolvedIgnored = ColorResolvedIgnored;

                r.items = new List<vim.SMarker.RClashItem>(1);
                r.items.Add(NewRClashItem(IsAddClashNumberToIssueName));

                bind3d = null;
                // bind3d stays null unless the side A link resolves and SceneProps maps that
                // entity back to a PermanentInstanceCadPartId; side B is not consulted, whereas
                // Group.NewRClash tries the most frequent scene bind id.
                if (findLinkEntityIdA())
                {
                    PermanentInstanceCadPartId pcfp;

                    if (SceneProps.Instance.Find(linkEntityIdA, out pcfp))
                    {
                        bind3d = new Bind3d(pcfp);
                    }
                }

                return new RClash(r);
            }

            /// <summary>
            /// Shows this clash for inspection: side A geometry opaque red and side B transparent
            /// green, both selected and isolated, then flies the camera toward the center. It is
            /// async void, so callers cannot await it.
            /// </summary>
            public async void DebugView()
            {

                SceneBuilder.ITreeModel m = SceneBuilder.Instance.TreeModel;

                List<SceneBuilder.ClashV60> v = new List<SceneBuilder.ClashV60>(2);

                v.Add(new SceneBuilder.ClashV60()
                {
                    IsOpaque = true,
                    color = SceneBuilder.Color_Red,
                    Entities = new List<EntityID>()
                }
                );

                v.Add(new SceneBuilder.ClashV60()
                {
                    IsOpaque = false,
                    color = SceneBuilder.Color_Green,
                    Entities = new List<EntityID>()
                }
                );

                // v[0] gets side A and v[1] side B, matching the red and green entries above.
                Geometry(false, v[0].Entities);
                Geometry(true, v[1].Entities);


                await m.ApplyClashesAsync(v, null, 0);

                m.UnSelectedAll();

                // A second list holds both sides together for selection; it is filled again rather
                // than reusing the lists in v.
                List<EntityID> e = new List<EntityID>();
                Geometry(false, e);
                Geometry(true, e);

                foreach (EntityID ii in e)
                    m.SetIsSelected(ii, true);

                // The order select, isolate, unselect leaves nothing selected once the view is
                // isolated.
                await m.DoVisualOperation(SceneBuilder.VisualOperationEnum.Isolate, new UnityEngine.Color32());

                m.UnSelectedAll();

                // Distance back from the center, along the view direction, at which the camera
                // stops.
                float r = 9;

                Vector3 p = UnityHelpers.Camera3d.transform.position;
                // Direction from the current camera position to the center; Center is recomputed
                // on each read. Example: camera at (0, 0, 0) and center at (0, 0, 20) give f = (0,
                // 0, 1) and, if PrepareCameraForViewer leaves f unchanged, position (0, 0, 11).
                Vector3 f = (Center - p).normalized;

                Vector3 u = AdvancedCamera.CalculateUp(f);

                // f and u are passed by ref and may be adjusted before the position is derived
                // from f.
                UnityHelpers.PrepareCameraForViewer(ref f, ref u);

                Vector3 position = Center - f * r;

                AdvancedCamera.Instance.FlyCamera(
        position, f, u, false, null);
            }

            /// <summary>
            /// internal_body returns a reference to the field itself, so writes through it reach
            /// this wrapper's record; Group reads the scene bind ids through it.
            /// </summary>
            public SClash body { get { return s; } }
            public ref SClash internal_body { get { return ref s; } }

            /// <summary>
            /// Sets only the record's changed flag; saving or syncing is left to whatever reads
            /// s.changed.
            /// </summary>
            void change()
            {
                s.changed = true;
            }


            public SClashWrapper GetSerializable()
            {
                // Flattens the clash for export. The approval name and date are filled only when
                // IsApproved is set, else an empty string and default DateTime; the ids come from
                // first objects or geometry according to IsCollideAsFirstObject, and Grid is null
                // when there is no closest grid.
                SClashWrapper item = new SClashWrapper
                {
                    ParentGroupGuid = GroupGUID.ToString(),
                    ClashName = Name,
                    ClashNumber = Number,
                    ClashingStatus = Status,
                    New = IsNew,
                    Grid = ClosestGrid?.ToString(),
                    Level = Level,
                    Room = Room,
                    Area = Area,
                    Zone = Zone,
                    Space = Space,
                    ApprovedBy = IsApproved ? ClashDetection.ClashDetectionDataHelper.GetUserNameForExport(ApprovedByEmail) : string.Empty,
                    ApprovedAt = IsApproved ? ApprovedAt : default,
                    FoundAt = this.FoundAt,
                    EvvirelId1 = IsCollideAsFirstObject ? s.firstObjectA_evvirel_id : s.geometryA_evvirel_id,
                    EvvirelId2 = IsCollideAsFirstObject ? s.firstObjectB_evvirel_id : s.geometryB_evvirel_id,
                    AuthoringToolId1 = null,
                    AuthoringToolId2 = null,
                };

                return item;
            }

        }

        /// <summary>
        /// Holds one SGroup record in s; group flags live in s.state with the StateBits layout, and
        /// boxes and cameras are placed through linkEntityId, chosen from the clashes' scene bind
        /// ids by SetCameraAndBox.
        /// </summary>
        public sealed class Group : IClashGroup
        {
            /// <summary>
            /// The group packs its flags into s.state with a different layout from Clash: bits 0-1
            /// review status, bit 2 IsManual, bit 3 IsUserDefinedView, bit 4 previous-issue auto
            /// flag, bits 5-6 previous-issue status, bits 7-8 process state. Masks from one class
            /// must not be used on the other.
            /// </summary>
            [Flags]
            enum StateBits
            {

                ReviewStatus = 3,
                IsManual = 4,
                IsUserDefinedView = 8,

                PrevIssuesStatusAuto = 16,
                /// <summary>
                /// 3 &lt;&lt; 5 = 96, bits 5-6; PrevIssuesStatusShift below is a shift count kept
                /// as an enum member, not a bit.
                /// </summary>
                PrevIssuesStatus = 3 << PrevIssuesStatusShift,

                PrevIssuesStatusShifted = 3,
                PrevIssuesStatusShift = 5,

            }

            SGroup s;
            /// <summary>
            /// Cached link entity for s.sceneBindUniqueId; SetCameraAndBox resets it to empty so
            /// findLinkEntityId looks it up again.
            /// </summary>
            EntityID linkEntityId;



            public Guid GUID { get { return s.GUID; } }

            public string Name
            {
                get { return s.Name; }
                set
                {
                    if (s.Name != value)
                    {
                        s.Name = value;
                        change();
                    }
                }
            }

            public long Number { get { return s.Number; } }

            #region Issue operations

            /// <summary>
            /// 1 &lt;&lt; (5 - 1) = 16, the same bit as StateBits.PrevIssuesStatusAuto;
            /// PrevIssuesStatus is 96, bits 5-6.
            /// </summary>
            const int PrevIssuesStatusAuto = 1 << ((int)StateBits.PrevIssuesStatusShift - 1);
            const int PrevIssuesStatus = 3 << (int)StateBits.PrevIssuesStatusShift;

            const int PrevIssuesStatusShift = (int)StateBits.PrevIssuesStatusShift;

            public Guid IssueGUID
            {
                get { return s.IssueGUID; }
                set
                {
                    if (s.IssueGUID != value)
                    {
                        s.IssueGUID = value;
                        change();
                    }
                }
            }

            public vim.Marker.StatusExt PrevIssueStatusExtend
            {

                get
                {
                    // Same decoding as in Clash but with shift 5: state 0x50 (80) gives status 2
                    // (64 >> 5) with IsAuto true (16).
                    return new vim.Marker.StatusExt
                        ((StatusEnum)((s.state & PrevIssuesStatus) >> PrevIssuesStatusShift),
                        (s.state & PrevIssuesStatusAuto) != 0);
                }

                set
                {

                    if (!this.PrevIssueStatusExtend.Equals(value))
                    {
                        // Bits 5-6 are cleared and the status is shifted in without a mask, so
                        // only status values 0-3 stay within those two bits.
                        s.state = (s.state & ~PrevIssuesStatus) | ((int)value.Status << PrevIssuesStatusShift);
                        s.state &= ~PrevIssuesStatusAuto;
                        if (value.IsAuto)
                            s.state |= PrevIssuesStatusAuto;
                        change();
                    }

                }
            }


            #endregion

            /// <summary>
            /// Derives the group status from its clashes, not from s: any New clash makes it New,
            /// else any Approved makes it Approved, else Resolved, also for an empty sequence.
            /// Example: {Resolved, Approved, New} gives New; {Resolved, Approved} gives Approved.
            /// The sequence may be enumerated twice, so it must yield the same items on a second
            /// pass.
            /// </summary>
            public ClashStatus GetClashStatus(IEnumerable<IClash> clashes)
            {
                ClashStatus groupStatus = ClashStatus.Resolved;
                foreach (var clash in clashes)
                {
                    if (clash.Status == ClashStatus.New)
                    {
                        groupStatus = ClashStatus.New;
                        break;
                    }
                }
                if (groupStatus == ClashStatus.Resolved)
                    foreach (var clash in clashes)
                    {
                        if (clash.Status == ClashStatus.Approved)
                        {
                            groupStatus = ClashStatus.Approved;
                            break;
                        }
                    }
                return groupStatus;
            }

            public ClashReviewStatus ReviewStatus
            {
                get
                {
                    // Bits 0-1, the same place as in Clash, so review values read the same in both
                    // layouts.
                    return (ClashReviewStatus)(int)(s.state & (int)StateBits.ReviewStatus);
                }

                set
                {

                    if (ReviewStatus != value)
                    {
                        s.state &= ~(int)StateBits.ReviewStatus;
                        s.state |= (int)value;
                        change();
                    }
                }
            }

            public bool IsManual
            {

                // Bit 2; NewRClash turns it into the value 1 in the issue state.
                get { return (s.state & (int)StateBits.IsManual) != 0; }

                set
                {

                    if (IsManual != value)
                    {
                        s.state &= ~(int)StateBits.IsManual;
                        if (value)
                            s.state |= (int)StateBits.IsManual;
                        change();
                    }

                }
            }

            public bool IsUserDefinedView
            {

                get { return (s.state & (int)StateBits.IsUserDefinedView) != 0; }

                set
                {


                    if (IsUserDefinedView != value)
                    {
                        s.state &= ~(int)StateBits.IsUserDefinedView;
                        if (value)
                            s.state |= (int)StateBits.IsUserDefinedView;
                        change();
                    }
                }

            }

            /// <summary>
            /// Bits 7-8, mask 384; the setter keeps only the low two bits of the value, so 6
            /// (binary 110) stores 2.
            /// </summary>
            const long ProcessStateMask = 3L << 7;
            const int ProcessStateShift = 7;

            /// <summary>
            /// As Clash.ProcessState, in bits 7-8 of the group's s.state.
            /// </summary>
            public int ProcessState
            {
                get { return (int)((s.state & ProcessStateMask) >> ProcessStateShift); }
                set { s.state = (s.state & ~ProcessStateMask) | (((long)value << ProcessStateShift) & ProcessStateMask); }
            }

            /// <summary>
            /// When the group's issue was approved (the time of the approving comment);
            /// DateTime.MinValue when not approved.
            /// </summary>
            public DateTime ApprovedAt
            {
                get { return new DateTime(s.ApprovedAt.Ticks, DateTimeKind.Utc); }
            }


            /// <summary>
            /// Same caching as Clash.findLinkEntityIdA, keyed by s.sceneBindUniqueId as chosen by
            /// SetCameraAndBox; a failed lookup caches EntityID(-1, -1, 0) and is not repeated
            /// until the cache is reset.
            /// </summary>
            bool findLinkEntityId()
            {
                if (linkEntityId.IsEmpty)
                {

                    PermanentInstanceCadPartId pcfp = new PermanentInstanceCadPartId();

                    pcfp.sceneBindUniqueId = s.sceneBindUniqueId;

                    if (!SceneProps.Instance.Find(pcfp, out linkEntityId))
                        linkEntityId = new EntityID(-1, -1, 0);

                }

                return linkEntityId.IsValid;
            }

            public Box Box
            {
                get
                {
                    if (s.Box == null)
                        return null;
                    // Box and Camera follow the Clash pattern, converting relative to the group's
                    // link entity resolved from its own scene bind id.
                    findLinkEntityId();
                    return ClashesAPI.convert(s.Box, linkEntityId);
                }

                set
                {

                    if (value == null)
                        s.Box = null;
                    else
                    {
                        findLinkEntityId();
                        s.Box = ClashesAPI.convert(value, linkEntityId);
                    }

                    change();

                }

            }

            public Camera Camera
            {

                get
                {
                    if (s.Camera == null)
                        return null;
                    findLinkEntityId();
                    return ClashesAPI.convert(s.Camera, linkEntityId);
                }

                set
                {

                    if (value == null)
                        s.Camera = null;
                    else
                    {
                        findLinkEntityId();
                        s.Camera = ClashesAPI.convert(value, linkEntityId);
                    }

                    change();

                }

            }

            /// <summary>
            /// Sets the group's camera and box relative to the scene bind id most common among its
            /// clashes. Each clash adds one to the count of its A id and one to its B id; ids are
            /// tried from the highest count down and the first whose entity resolves is kept.
            /// Example: clashes (A 7, B 9) and (A 7, B 11) count 7 twice and 9 and 11 once, so 7 is
            /// tried first; ties follow the dictionary's order.
            /// </summary>
            public void SetCameraAndBox(IEnumerable<IClash> clashes, Camera camera, Box box)
            {

                Dictionary<ulong, int> hs = new Dictionary<ulong, int>();

                Clash c;
                foreach (IClash cc in clashes)
                {
                    // Each item must be a Clash, since its internal record is read.
                    c = cc as Clash;

                    ulong hA = c.internal_body.sceneBindUniqueIdA;
                    int hA_count;
                    if (hs.TryGetValue(hA, out hA_count))
                        hs[hA] = hA_count + 1;
                    else
                        hs.Add(hA, 1);

                    // A clash with the same id on both sides counts that id twice.
                    ulong hB = c.internal_body.sceneBindUniqueIdB;
                    int hB_count;
                    if (hs.TryGetValue(hB, out hB_count))
                        hs[hB] = hB_count + 1;
                    else
                        hs.Add(hB, 1);

                }
                // Reset before the search so that, with no clashes or no id that resolves, no
                // earlier link is kept.
                s.sceneBindUniqueId = 0;
                linkEntityId = new EntityID();

                foreach (var k in hs.OrderByDescending(key => key.Value))
                {
                    s.sceneBindUniqueId = (long)k.Key;
                    // Emptying the cache forces findLinkEntityId to look up this candidate instead
                    // of returning the previous result.
                    linkEntityId = new EntityID();
                    if (findLinkEntityId())
                        break;
                }

                // When no candidate resolved, the last one tried is still in s.sceneBindUniqueId
                // and linkEntityId is empty or holds the failure sentinel, so the id is cleared to
                // 0; camera and box are then converted with that linkEntityId.
                if (linkEntityId.IsEmpty || !linkEntityId.IsValid)
                    s.sceneBindUniqueId = 0;


                // Null arguments clear the stored value; the record is marked changed in every
                // case.
                if (camera == null)
                    s.Camera = null;
                else
                    s.Camera = ClashesAPI.convert(camera, linkEntityId);

                if (box == null)
                    s.Box = null;
                else
                    s.Box = ClashesAPI.convert(box, linkEntityId);

                change();

            }

            /// <summary>
            /// Builds one issue for the whole group from the given clashes, which are enumerated
            /// twice: once for the items and once to pick bind3d. Unlike SetCameraAndBox, it
            /// changes neither s.sceneBindUniqueId nor linkEntityId.
            /// </summary>
            public vim.Marker.RClash NewRClash(IEnumerable<Clash> clashes, int ColorSelectionA, int ColorSelectionB, int ColorResolvedIgnored,
                bool IsAddClashNumberToIssueName, out Bind3d bind3d)
            {
                vim.SMarker.RClash r = new vim.SMarker.RClash();

                r.GUID = s.GUID;

                if (IsAddClashNumberToIssueName)
                    r.Name = string.Format("{0} [{1}]", s.Name, s.Number);
                else
                    r.Name = s.Name;
                if (IsManual)
                    r.state |= 1;//IsManual
                r.Number = s.Number;

                r.test = ClashesAPI.Instance.currentTest.Name;
                r.testGUID = ClashesAPI.Instance.currentTest.GUID;

                r.ColorSelectionA = ColorSelectionA;
                r.ColorSelectionB = ColorSelectionB;
                r.ColorResolvedIgnored = ColorResolvedIgnored;

                r.items = new List<vim.SMarker.RClashItem>();
                
                foreach (Clash c in clashes)
                {
                    r.items.Add(c.NewRClashItem(IsAddClashNumberToIssueName));
                }

                // Items are ordered by clash Number, ascending, whatever order the clashes came
                // in.
                r.items.Sort((vim.SMarker.RClashItem i1, vim.SMarker.RClashItem i2) => { return i1.Number.CompareTo(i2.Number); });


                bind3d = null;


                Dictionary<ulong, int> hs = new Dictionary<ulong, int>();

                foreach (var cc in clashes)
                {
                    Clash c = (Clash)cc;

                    ulong hA = c.internal_body.sceneBindUniqueIdA;
                    int hA_count;
                    if (hs.TryGetValue(hA, out hA_count))
                        hs[hA] = hA_count + 1;
                    else
                        hs.Add(hA, 1);

                    ulong hB = c.internal_body.sceneBindUniqueIdB;
                    int hB_count;
                    if (hs.TryGetValue(hB, out hB_count))
                        hs[hB] = hB_count + 1;
                    else
                        hs.Add(hB, 1);

                }

                ulong sceneBindUniqueId = 0;
                // Candidates run from most to least frequent; bind3d comes from the first whose id
                // finds an entity that maps back to a PermanentInstanceCadPartId, and stays null
                // if none does.
                foreach (var k in hs.OrderByDescending(key => key.Value))
                {
                    sceneBindUniqueId = (ulong)k.Key;

                    PermanentInstanceCadPartId pcfp = new PermanentInstanceCadPartId();
                    pcfp.sceneBindUniqueId = (long)sceneBindUniqueId;

                    // Two lookups: scene bind id to entity, then entity back to its
                    // PermanentInstanceCadPartId, from which Bind3d is built.
                    if (SceneProps.Instance.Find(pcfp, out EntityID ii))
                    {
                        PermanentInstanceCadPartId pcfpA;
                        if (SceneProps.Instance.Find(ii, out pcfpA))
                        {
                            bind3d = new Bind3d(pcfpA);

                            break;

                        }

                    }

                }


                return new RClash(r);
            }


            public SGroup body { get { return s; } }
            /// <summary>
            /// As in Clash, internal_body gives a reference to the record field so it can be read
            /// or written in place.
            /// </summary>
            public ref SGroup internal_body { get { return ref s; } }
            void change()
            {
                s.changed = true;
            }

            public Group(SGroup s)
            {
                this.s = s;
            }

            public SGroupWrapper GetSerializable()
            {
                // Exports Status as the group's ReviewStatus cast to int, not the ClashStatus that
                // GetClashStatus derives.
                SGroupWrapper group = new SGroupWrapper
                {
                    Guid = GUID.ToString(),
                    GroupName = Name,
                    Number = Number,
                    Status = (int)ReviewStatus
                };
                return group;
            }
        }

        /// <summary>
        /// Counts open scopes in ClashesAPI.Instance.actionsSleepCounter under actionsLock;
        /// tryAddTestsAction is held back until the outermost scope for the same project is
        /// disposed.
        /// </summary>
        class CollectActions : IDisposable
        {

            ralveto.Project prj;

            public CollectActions()
            {

                // The project is captured so Dispose can tell whether it is still the one that was
                // counted; with no project, nothing is counted and Dispose does nothing.
                prj = ClashesAPI.Instance.project;

                if (prj == null)
                    return;

                lock (ClashesAPI.Instance.actionsLock)
                {
                    ClashesAPI.Instance.actionsSleepCounter++;

                }
            }

            public void Dispose()
            {
                // If the project changed since construction, the counter is not decremented.
                if (prj == null || prj != ClashesAPI.Instance.project)
                    return;

                lock (ClashesAPI.Instance.actionsLock)
                {

                    ClashesAPI.Instance.actionsSleepCounter--;

                    // Only the decrement that brings the counter to zero calls tryAddTestsAction,
                    // still inside the lock.
                    if (ClashesAPI.Instance.actionsSleepCounter == 0)
                    {
                        ClashesAPI.Instance.tryAddTestsAction();
                    }

                }
            }
        }

        public partial class Box
        {

            public Vector3 Right
            {
                get;
                set;
            }

        }

        /// <summary>
        /// Plain view data of Unity vectors and a field of view; Clash and Group store it through
        /// ClashesAPI.convert relative to their link entity.
        /// </summary>
        public class Camera
        {

            public Vector3 Position
            {
                get;
                set;
            }

            public Vector3 Forward
            {
                get;
                set;
            }

            public Vector3 Up
            {
                get;
                set;
            }

            public float Fov
            {
                get;
                set;
            }

        }


        #region Run Stat


        public partial class RunTestStat
        {
            /// <summary>
            /// Counters that Add sums when stats are merged.
            /// </summary>
            public long closedIssuesCount, reopenedIssuesCount, createdIssuesCount,
                evvirelIdDublicatesCount, removedClashesCount, removedGroupsCount, addedClashesCount,
                addedGroupsCount, addedSingleGroupsCount,
                selectedACount, selectedBCount;
            public int screenshotsTaken;
            public long clashesResolved;
            /// <summary>
            /// ORed by Add, so it stays true once any merged stat has set it.
            /// </summary>
            public bool anyIssueStatusChanged;

            public string clashTestName;

            public amazon.lib.ResultInfo TestResult;
            public amazon.lib.ResultInfo RelinquishResult;

            /// <summary>
            /// Timing fields; Add merges none of them, nor clashesLimit, testsCount, clashTestName
            /// or the two results, which keep the values set on this instance.
            /// </summary>
            public long debugMetadataElapsed_Total, debugMetadataElapsed_Grids, debugMetadataElapsed_Levels, debugMetadataElapsed_Rooms,
                debugMetadataElapsed_Spaces, debugMetadataElapsed_Zones, debugMetadataElapsed_Areas;

            public long debugElapsedTotalAppearanceAndScreenshot, debugElapsedAppearance,
                debugElapsedColors, debugElapsedBox;

            internal long debugElapsedBox_GetAABB;
            public long debugElapsedCamera, debugWaitForRender,
    debugClashingElapsed;

            public int debugClashesFound, debugGroupsComposed;

            /// <summary>The most clashes the run takes (ProgressData.testing_ClashesLimit) and how many tests it covers.</summary>
            public int clashesLimit, testsCount;

            /// <summary>
            /// Starts the stat of a run from the result it works on: its clashes and groups, the clashes it added,
            /// its clash limit and the number of tests.
            /// </summary>
            public void Setup(int clashesFound, int groupsComposed, long addedClashes, int clashesLimit, int testsCount)
            {
                debugClashesFound = clashesFound;
                debugGroupsComposed = groupsComposed;
                addedClashesCount = addedClashes;
                this.clashesLimit = clashesLimit;
                this.testsCount = testsCount;
            }

            public long debugTotalRunElapsed;
            public long debugCheckManualRemovedClosedReopenedIssuesElaspsed;

            internal string debugGroupingsString;

            internal long debugGroupingTotalElasped;

            /// <summary>
            /// Merges another stat into this one and returns this for chaining; null leaves it
            /// unchanged. Only the counters, screenshotsTaken, clashesResolved and the status flag
            /// are combined.
            /// </summary>
            public RunTestStat Add(RunTestStat other)
            {

                if (other != null)
                {

                    closedIssuesCount += other.closedIssuesCount;
                    reopenedIssuesCount += other.reopenedIssuesCount;
                    createdIssuesCount += other.createdIssuesCount;

                    evvirelIdDublicatesCount += other.evvirelIdDublicatesCount;

                    removedClashesCount += other.removedClashesCount;
                    removedGroupsCount += other.removedGroupsCount;

                    addedClashesCount += other.addedClashesCount;
                    addedGroupsCount += other.addedGroupsCount;
                    addedSingleGroupsCount += other.addedSingleGroupsCount;

                    selectedACount += other.selectedACount;
                    selectedBCount += other.selectedBCount;

                    screenshotsTaken += other.screenshotsTaken;

                    clashesResolved += other.clashesResolved;

                    anyIssueStatusChanged |= other.anyIssueStatusChanged;

                }

                return this;

            }

            public RunTestStat(string clashTestName)
            {
                // Only the test name is set; every counter starts at zero.
                this.clashTestName = clashTestName;
            }


        }
        #endregion
    }
}
