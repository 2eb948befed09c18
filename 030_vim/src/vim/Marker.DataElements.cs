/*
 * Keeps a marker's editable data, each field paired with a t_ timestamp that its setter sets to
 * UTC plus ralveto.Utils.LocalClockOffset seconds only when the value really changes. Comments are
 * read lazily from api.GetLastOrderComments into an ordered cache, guarded by lock(this). A second
 * cached view, Comments, is built from that list, filtered and sorted. insertComments, addComments
 * and the remove methods merge into the ordered cache by GUID, move the Commented/Updated times
 * forward and clear the view so it is rebuilt. Set and the updateBind3d methods copy camera,
 * section cuts and sheet through a bind transform, the set/get pairs convert to and from SMarker
 * objects, and the InternalProperty methods wrap a bag that is created on first use.
 */
namespace vim {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using ICSharpCode.SharpZipLib.Zip;

  public partial class Marker {
    #region data elements

    /// <summary>
    /// Setting the same value again leaves t_Visibility as it was, so the timestamp records the
    /// last real change.
    /// </summary>
    public VisibilityEnum Visibility {
      get {
        return visibility;
      }
      set {
        if (!Equals(visibility, value)) {
          visibility = value;
          t_Visibility = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }
      }
    }
    public DateTime t_Visibility { get; private set; }

    /// <summary>
    /// The change test uses IsEquals, which ignores order and case and treats null like an empty
    /// list. For example ["Pipe","Wall"] replaced by ["wall","PIPE"] keeps both the old list and
    /// the old stamp. A real change also rebuilds tagsSet.
    /// </summary>
    public List<string> Tags {
      get {
        return tags;
      }
      set {
        if (!IsEquals(tags, value)) {
          tags = value;
          t_Tags = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
          updateTagsSet();
        }
      }
    }
    public DateTime t_Tags { get; private set; }
    /// <summary>
    /// Rebuilds tagsSet from Tags, which folds duplicates together. The set uses the default
    /// case-sensitive comparer. When Tags is null the set is only cleared, and stays null if it was
    /// never created.
    /// </summary>
    public void updateTagsSet() {
      if (tagsSet != null) tagsSet.Clear();
      if (this.Tags != null) {
        if (tagsSet == null) tagsSet = new HashSet<string>();
        foreach (var it in this.Tags) {
          if (!tagsSet.Contains(it))
            tagsSet.Add(it);
        }
      }
    }
    /// <summary>
    /// Merges tags from another source by appending only those not already in tagsSet, and returns
    /// whether anything was appended. Nothing is appended while tagsSet is null.
    /// </summary>
    protected internal bool _addTags(List<string> stags, DateTime st_tags) {
      var modified = false;
      foreach (var it in stags) {
        if (tagsSet != null && !tagsSet.Contains(it)) {
          if (tags == null) tags = new List<string>();
          tags.Add(it);
          modified = true;
        }
      }
      if (modified) {
        // The source's timestamp is kept instead of the local clock, so the merged value carries
        // the time it was set where it came from.
        t_Tags = st_tags;
        updateTagsSet();
      }
      return modified;
    }

    public DateTime Deadline {
      get {
        return deadline;
      }
      set {
        if (!Equals(deadline, value)) {
          deadline = value;
          t_Deadline = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }
      }
    }
    public DateTime t_Deadline { get; private set; }
    /// <summary>
    /// Unlike the Deadline setter, this stores value and stamp with no comparison, so t_Deadline
    /// takes st_deadline even when the date is unchanged.
    /// </summary>
    protected internal void _setDeadline(DateTime sdeadline, DateTime st_deadline) {
      deadline = sdeadline;
      t_Deadline = st_deadline;
    }
    public int LastOrderComments { get; private set; }
    public int LastRequestOrderComments { get; protected internal set; }
    public bool IsExecSyncComments { get; protected internal set; }
    /// <summary>
    /// Takes the same lock as the getters, so the next read of orderComments fetches again through
    /// api.GetLastOrderComments and Comments is rebuilt from that.
    /// </summary>
    internal void resetCachedComments() {
      lock (this) {
        cachedComments = null;
        cachedOrderComments = null;
      }
    }
    /// <summary>
    /// Built on first read after an invalidation. Each comment gets its position in the ordered
    /// list in orderIndx, and diff comments that touch none of the listed fields are dropped. The
    /// rest are sorted by Created, with orderIndx breaking ties. Example: ordered [A t=5, B t=3, C
    /// t=5] gives B, A, C.
    /// </summary>
    public List<Comment> Comments {
      get {
        lock (this) {
          if (cachedComments == null) {
            cachedComments = new List<Comment>();
            List<Comment> cocs = orderComments;
            if (cocs.Count > 0) {
              for (int i = 0; i < cocs.Count; i++) {
                var coc = cocs[i];
                coc.orderIndx = i;
                // Fields is a flag mask. A DiffComment whose flags share no bit with this set, for
                // example one that records only a camera change, stays out of the visible list.
                if (coc is DiffComment dc && (dc.Fields & (Marker.Field.Reporter | Marker.Field.Title | Marker.Field.Status | Marker.Field.Assigned | Marker.Field.Watchers | Marker.Field.Visibility | Marker.Field.Tags | Marker.Field.Deadline | Marker.Field.Priority | Marker.Field.StampColor | Marker.Field.StampAbbr | Marker.Field.Procore | Marker.Field.CDELinks)) == 0) continue;
                  cachedComments.Add(coc);
              }
              /// Просто сортирует увеличению времени добавления ч ID
              cachedComments.Sort(
                new Comparison<Comment>(
                  (x, y) => {
                    // Ticks are long, so the sign of the difference is mapped to -1/1 rather than
                    // cast to int, which could overflow for times far apart.
                    var c = x.Created.Ticks - y.Created.Ticks;
                    if (c != 0)
                      return c < 0 ? -1 : 1;
                    return x.orderIndx - y.orderIndx;
                  }
                )
              );
            }
          }
          return cachedComments;
        }
      }
    }
    /// <summary>
    /// Comments reads this property while holding lock(this). That works because a C# lock can be
    /// re-entered by the thread that holds it.
    /// </summary>
    internal List<Comment> orderComments {
      get {
        lock (this) {
          if (cachedOrderComments == null)
            cachedOrderComments = api.GetLastOrderComments(this);
          return cachedOrderComments;
        }
      }
    }
    /// <summary>
    /// Takes the entry out and puts it back before the first entry with a larger Id or with Id 0,
    /// so unnumbered entries stay after it. Example: Ids [3,7,0,5] with indx 3 become [3,5,7,0].
    /// The entry is appended when no such place is found.
    /// </summary>
    private void reorderComment(List<Comment> ordComments, int indx) {
      var putc = ordComments[indx];
      ordComments.RemoveAt(indx);
      for (int i = 0; i < ordComments.Count; i++) {
        var o = ordComments[i];
        if (putc.Id < o.Id || o.Id == 0) {
          ordComments.Insert(i, putc);
          return;
        }
      }
      //Наверно быть не должно вообще
      ordComments.Add(putc);
    }
    /// <summary>
    /// Entries with Id 0 or less are left where they are. With a predecessor, only that neighbour
    /// is checked, and an Id of 0 or a larger Id there triggers a move. Only at index 0 is the next
    /// entry compared instead.
    /// </summary>
    private void checkOrderComment(List<Comment> ordComments, int indx) {
      var putc = ordComments[indx];
      if (putc.Id <= 0)
        return;
      if (indx > 0) {
        var c = ordComments[indx - 1];
        if (c.Id == 0 || c.Id > putc.Id) {
          reorderComment(ordComments, indx);
        } else {

        }
      } else if (indx < ordComments.Count - 1) {
        var c = ordComments[indx + 1];
        if (c.Id != 0 && c.Id < putc.Id) {
          //Конечно не совсем верно, потому что ID комментариев записываются блоками и по сети они могут придти в любом порядке
          reorderComment(ordComments, indx);
        } else {

        }
      }
    }
    /// <summary>
    /// Merges comments from the server into the loaded ordered cache, matching by GUID. Matches are
    /// updated in place with from(), unmatched ones are appended as new Comment objects, and each
    /// touched entry is checked for Id order. If the cache is not loaded, it stays unloaded and
    /// comments are only converted for the result. Commented/Updated move forward in both cases.
    /// </summary>
    internal List<Comment> insertComments(List<SMarker.Comment> scomments, bool fillResult) {
      var listAdded = new List<Comment>();
      var l = cachedOrderComments;
      if (l != null) {
        foreach (var cs in scomments) {
          if (cs == null)
            continue;
          updateCommentedUpdated(cs);
          Comment find = null;
          int i = 0;
          // i is declared outside the loop so that after it runs it holds the matched index, or
          // l.Count when nothing matched. That is the index of the appended entry, and
          // checkOrderComment uses it.
          for (; i < l.Count; i++) {
            var c = l[i];
            //Найдём по GUID и не будем сравнивать ID, так как ID комментариев в последней версии указана не всегда на текущей версии только
            //но это не совсем коректно, но мы полагаемся на то, что на текущей версии приходящие комментарии не будут идентичны, В остальных случиях
            //ID у них будет указана
            if (c.GUID == cs.GUID) {
              find = c;
              break;
            }
          }
          if (find == null) {
            var v = Comment.create(cs);
            l.Add(v);
            if (fillResult)
              listAdded.Add(v);
          } else {
            find.from(cs);
            if (fillResult)
              listAdded.Add(find);
          }
          checkOrderComment(l, i);
        }
      } else {
        foreach (var cs in scomments) {
          if (cs == null)
            continue;
          updateCommentedUpdated(cs);
          if (fillResult)
            listAdded.Add(Comment.create(cs));
        }
      }
      // Returned comments are marked as posted and ordered by ascending Id, whatever order the
      // input had.
      foreach (var c in listAdded)
        c.isPosted = true;
      /// Просто сортирует увеличению ID
      listAdded.Sort(
        new Comparison<Comment>(
          (x, y) => x.Id - y.Id
        )
      );
      // Clears the derived view so the next read of Comments includes the merged entries.
      cachedComments = null;
      return listAdded;
    }
    /// <summary>
    /// Добавляет к комментариям маркера последние очередные комментарии
    /// </summary>
    /// <param name="comments">Список очередных комментариев в порядке периметра Z</param>
    internal void addComments(List<Comment> comments) {
      // Counts the incoming comments before anything else. When the marker Id is 0, both order
      // counters grow by this amount, whether or not the cache is loaded.
      int i = comments.Count;
      var l = cachedOrderComments;
      if (l != null) {
        foreach (var c in comments) {
          c.isPosted = false;//Не совсем логично, если присваивается метод Insert коментариев
          l.Add(c);
        }
      }
      if (Id == 0) {
        LastOrderComments += i;
        LastRequestOrderComments += i;
      }
      // The list overload never sets Commented/Updated earlier than the marker's Created, and
      // never moves them back.
      updateCommentedUpdated(comments);
      cachedComments = null;
    }
    /// <summary>
    /// Удаляет из комментариев соответствующих комментариев из списка
    /// </summary>
    /// <param name="comments"></param>
    internal void removeComments(List<SMarker.Comment> comments) {
      // Removes the first cached entry whose GUID matches each incoming comment. When the cache is
      // not loaded this does nothing, and Commented/Updated are never recalculated.
      var l = cachedOrderComments;
      if (l != null) {
        foreach (var cs in comments) {
          Comment find = null;
          foreach (var c in l) {
            if (c.GUID == cs.GUID) {
              find = c;
              break;
            }
          }
          if (find != null) {
            l.Remove(find);
          }
        }
        cachedComments = null;
      }
    }

    /// <summary>
    /// Single-item form of removeComments. It ignores null input, and clears the derived view only
    /// when an entry was actually removed.
    /// </summary>
    internal void removeComment(SMarker.Comment cs) {
      if (cs == null)
        return;
      var l = cachedOrderComments;
      if (l != null) {
        Comment find = null;
        foreach (var c in l) {
          if (c.GUID == cs.GUID) {
            find = c;
            break;
          }
        }
        if (find != null) {
          l.Remove(find);
          cachedComments = null;
        }
      }
    }

    /// <summary>
    /// Checks if any of the non-automatic comments were changed after the automatic sync of clashes
    /// </summary>
    /// <param name="field"></param>
    /// <returns></returns>
    public bool IsFieldChangedAfterSyncClashes(Field field) {
      // The first pass finds the newest clash-sync DiffComment, and the marker's Created is used
      // if there is none. The second pass returns true if a manual DiffComment touching field is
      // newer than that. Both loops stop at index 1. Example: sync at t=10 and a manual Status
      // diff at t=12 gives true for Field.Status, while a diff at t=8 gives false.
      var ocs = orderComments;
      if (ocs != null) {
        DateTime lastCreatedFromSync = DateTime.MinValue;
        int icount = ocs.Count;
        for (int i = icount - 1; i > 0; i--) {
          var oc = ocs[i];
          var dc = oc as DiffComment;
          if (dc?.IsClashSync ?? false) {
            if (lastCreatedFromSync == DateTime.MinValue) {
              lastCreatedFromSync = dc.Created;
            } else if (lastCreatedFromSync < dc.Created) {
              lastCreatedFromSync = dc.Created;
            }
          }
        }
        if (lastCreatedFromSync == DateTime.MinValue) {
          lastCreatedFromSync = Created;
        }
        for (int i = icount - 1; i > 0; i--) {
          var oc = ocs[i];
          var dc = oc as DiffComment;
          if (dc != null && !dc.IsClashSync && (dc.Fields & field) != 0 && (lastCreatedFromSync < dc.Created))
            return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Checks if a markup needs to be added due to changes in clash data or tags
    /// </summary>
    /// <returns></returns>
    public bool IsTryAddMarkupForUpdateClashes() {
      // Finds the newest MarkupsComment, scanning down to index 1. Returns true when there is none
      // or when it came from a clash sync (IsClashSync or IsRClashSync). Returns false when the
      // newest markups were entered by hand. Also returns true when no ordered comments exist.
      var ocs = orderComments;
      if (ocs != null) {
        var icount = ocs.Count;
        var created = DateTime.MinValue;
        MarkupsComment lc = null;
        for (int i = icount - 1; i > 0; i--) {
          var oc = ocs[i];
          var dc = oc as MarkupsComment;
          if (dc != null) {
            if (created == DateTime.MinValue) {
              created = dc.Created;
              lc = dc;
            } else if (created < dc.Created) {
              created = dc.Created;
              lc = dc;
            }
          }
        }
        if (created == DateTime.MinValue)
          return true;
        return lc.IsClashSync || lc.IsRClashSync;

      }
      return true;
    }
    public bool isPosted { get; protected internal set; }
    /// <summary>
    /// True only when the internal properties hold a value under "BcfGuid" that can be read as a
    /// Guid.
    /// </summary>
    public bool IsBCF {
      get {
        Guid guid;
        return InternalPropertyTryGet("BcfGuid", out guid);
      }
    }
    public int StampColor {
      get {
        return stampColor;
      }
      set {
        // Exact integer compare, so only a different colour value moves t_StampColor.
        if (stampColor != value) {
          stampColor = value;
          t_StampColor = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }
      }
    }
    public DateTime t_StampColor { get; private set; }
    public string StampAbbr {
      get {
        return stampAbbr;
      }
      set {
        // string.Equals is ordinal, and it treats null and "" as different, so switching between
        // them moves t_StampAbbr.
        if (!string.Equals(stampAbbr, value)) {
          stampAbbr = value;
          t_StampAbbr = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }
      }
    }
    public DateTime t_StampAbbr { get; private set; }
    public float StampScale {
      get {
        return stampScale;
      }
      set {
        // Exact float compare: any change in value, however small, moves t_StampScale.
        if (stampScale != value) {
          stampScale = value;
          t_StampScale = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }
      }
    }
    public DateTime t_StampScale { get; private set; }
    public Pin pin {
      get {
        return _pin;
      }
      set {
        // Pin.IsEquals decides what counts as a change, so only a different pin moves t_pin.
        if (!Pin.IsEquals(_pin, value)) {
          _pin = value;
          t_pin = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }
      }
    }
    public DateTime t_pin { get; private set; }
    public CDELinks cde_links {
      get {
        return _cde_links;
      }
      set {
        // No equality test here: every assignment, even of the same object, moves t_cde_links.
        _cde_links = value;
        t_cde_links = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
      }
    }
    public DateTime t_cde_links { get; private set; }
    /// <summary>
    /// Read-only. Only the updateCommentedUpdated overloads move Commented, and they only move it
    /// forward.
    /// </summary>
    public DateTime Commented {
      get {
        return commented;
      }
    }
    public DateTime Updated {
      get {
        return updated;
      }
    }
    /// <summary>
    /// Diff comments move Updated forward and every other kind moves Commented forward. A comment
    /// older than the current value changes nothing.
    /// </summary>
    private void updateCommentedUpdated(Comment c) {
      if (c is DiffComment) {
        if (updated < c.Created)
          updated = c.Created;
      } else {
        if (commented < c.Created)
          commented = c.Created;
      }
    }
    /// <summary>
    /// Same rule for transfer comments, with the Differences type marking a diff.
    /// </summary>
    private void updateCommentedUpdated(SMarker.Comment c) {
      if (c.type == SMarker.Comment.CommentType.Differences) {
        if (updated < c.created)
          updated = c.created;
      } else {
        if (commented < c.created)
          commented = c.created;
      }
    }
    /// <summary>
    /// Both candidates start at the marker's Created. Example: Created t=1 and a list holding only
    /// a text comment at t=4 gives Commented ≥ 4 and Updated ≥ 1.
    /// </summary>
    private void updateCommentedUpdated(List<Comment> list) {
      var _commented = Created;
      var _updated = Created;
      if (list != null) {
        foreach (var c in list) {
          if (c is DiffComment) {
            if (_updated < c.Created)
              _updated = c.Created;
          } else {
            if (_commented < c.Created)
              _commented = c.Created;
          }
        }
      }
      if (commented < _commented)
        commented = _commented;
      if (updated < _updated)
        updated = _updated;
    }
    /// <summary>
    /// Transfer-object form of the list overload. insertComments does not call it; it updates per
    /// comment instead.
    /// </summary>
    internal void updateCommentedUpdated(List<SMarker.Comment> list) {
      var _commented = Created;
      var _updated = Created;
      if (list != null) {
        foreach (var c in list) {
          if (c.type == SMarker.Comment.CommentType.Differences) {
            if (_updated < c.created)
              _updated = c.created;
          } else {
            if (_commented < c.created)
              _commented = c.created;
          }
        }
      }
      if (commented < _commented)
        commented = _commented;
      if (updated < _updated)
        updated = _updated;
    }
    public Procore procore { get; private set; }
    public DateTime t_procore { get; private set; }
    public Prop prop {
      get {
        return _prop;
      }
      set {
        if (!Prop.IsEquals(_prop, value)) {
          _prop = value;
          t_prop = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }
      }
    }
    public DateTime t_prop { get; private set; }
    public Field UploadingFields { get; protected internal set; }
    #endregion
    #region utils

    /// <summary>
    /// Returns true when both lists are null or empty. Otherwise the counts must match and every
    /// item of l1 must be found, ignoring case, in a set built from l0, so order does not matter.
    /// </summary>
    public static bool IsEquals(List<string> l0, List<string> l1) {
      if (l0 == l1)
        return true;
      if (l0 == null || l0.Count == 0) {
        if (l1 == null || l1.Count == 0)
          return true;
        else
          return false;
      }
      if (l1 == null || l1.Count == 0) {
        return false;
      }
      if (l0.Count != l1.Count)
        return false;
      var hl0 = new HashSet<string>(l0, StringComparer.InvariantCultureIgnoreCase);
      foreach (var s in l1)
        if (!hl0.Contains(s))
          return false;
      return true;
    }
    #endregion

    /// <summary>
    /// The checks run in order and the first match returns true: public visibility when public
    /// viewing is enabled, no author, or the current user as author, assignee or watcher. After
    /// that, only owner == false denies; null or true allows.
    /// </summary>
    public bool isAvailable(bool IsEnableViewPublic, bool? owner) {
      if (Visibility == VisibilityEnum.All & IsEnableViewPublic)
        return true;
      if (string.IsNullOrEmpty(Author))
        return true;
      if (UserInfo.IsUserEmailSameAsCurrent(this.Author))
        return true;
      if (UserInfo.IsUserEmailSameAsCurrent(this.Assigned))
        return true;
      if (this.Watchers != null) {
        foreach (var w in this.Watchers) {
          if (UserInfo.IsUserEmailSameAsCurrent(w))
            return true;
        }
      }
      if (owner == false)
        return false;
      return true;
    }
    /// <summary>
    /// Copies only the assignee and its source timestamp. Returns Field.Assigned when it changed
    /// and Field.None otherwise.
    /// </summary>
    public Field fromWebDefaults(SMarker s) {
      var result = Field.None;
      if (!string.Equals(this.assigned, s.assigned)) {
        this.assigned = s.assigned;
        t_Assigned = s.t_assigned;
        result |= Field.Assigned;
      }
      return result;
    }

    #region vSetBind3d
    /// <summary>
    /// Bind3d Меняет координаты всей разметке по биндингу Bind3d
    /// Camera Меняет Камеру.
    /// </summary>
    /// <param name="camera"></param>
    /// <param name="forceFloatCoordinates">ли принудительно вносить изменения в чистые координаты и не менять биндинг</param>
    /// <remarks></remarks>
    public void Set(Bind3d bind3d, CameraTransform camera, List<Plane> sectioncuts, Sheet sheet, bool forceFloatCoordinates = true, Prop prop = null) {
      // The bind transform is resolved first; an invalid bind makes bind3d null before it is
      // compared and stored.
      MarkerAPI.BindTransform bind;
      var isValidBind = api.GetBindTransform(bind3d, out bind);
      if (!isValidBind)
        bind3d = null;
      if (!Bind3d.IsEquals(this.bind3d, bind3d))
        this.bind3d = bind3d;
      CameraTransform c = null;
      if (camera != null) {
        // The camera is copied, so the caller's object is not rebound. forceFloatCoordinates
        // clears its bind flag before makeBind.
        c = new CameraTransform(camera);
        if (forceFloatCoordinates)
          c.IsExistBind = false;
        c.makeBind(bind);
      }
      if (!CameraTransform.IsEquals(Camera, c))
        Camera = c;
      // Section cuts are only considered when either side is non-empty. A null argument leaves the
      // existing cuts in place, because the inner check needs a list.
      if ((Sectioncuts != null && Sectioncuts.Count > 0) || (sectioncuts != null && sectioncuts.Count > 0)) {
        List<Plane> sc = null;
        if (sectioncuts != null) {
          sc = new List<Plane>(sectioncuts.Count);
          foreach (var v in sectioncuts) {
            var plane = new Plane(v);
            if (forceFloatCoordinates)
              plane.ClearBind();
            plane.makeBind(bind);
            sc.Add(plane);
          }
          if (!Plane.IsEquals(Sectioncuts, sc))
            Sectioncuts = sc;
        }
      }
      // Unlike section cuts, a null sheet here clears an existing sheet, since the null copy is
      // compared and stored.
      if (this.sheet != null || sheet != null) {
        Sheet sh = null;
        if (sheet != null) {
          sh = new Sheet(sheet);
          if (forceFloatCoordinates)
            sh.IsExistBind = false;
          sh.makeBind(bind);
        }
        if (!Sheet.IsEquals(this.sheet, sh))
          this.sheet = sh;
      }
      // Prop is only applied when one is given, so a null argument leaves the current prop and
      // t_prop unchanged.
      if (prop != null) {
        this.prop = prop;
      }
    }
    /// <summary>
    /// Обновить биндинг для камеры по актуальному биндингу
    /// </summary>
    /// <param name="bind">Актуальный биндинг</param>
    /// <param name="camera">Камеру без наложенного биндинга</param>
    public Field updateBind3dCamera(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.CameraTransform camera) {
      // Rebuilds the camera from the transfer object with the current bind and stores it in
      // _Camera. Returns Field.Camera only when the result differs, so callers can collect
      // changed-field flags.
      CameraTransform wcam = null;
      if (camera != null)
        wcam = new CameraTransform(isValidBind, bind, camera);
      else
        wcam = null;
      if (!CameraTransform.IsEquals(_Camera, wcam)) {
        _Camera = wcam;
        return Field.Camera;
      }
      return Field.None;
    }

    /// <summary>
    /// Обновить биндинг для сечений по актуальному биндингу
    /// </summary>
    /// <param name="bind">Актуальный биндинг</param>
    /// <param name="sectioncuts">Сечения без наложенного биндинга</param>
    public Field updateBind3dSectioncuts(bool isValidBind, MarkerAPI.BindTransform bind, List<SMarker.Plane> sectioncuts) {
      // Same pattern for section cuts. A null list stores null, and Field.Sectioncuts is returned
      // only on a change.
      List<Plane> wsecs = null;
      if (sectioncuts != null) {
        wsecs = new List<Plane>(sectioncuts.Count);
        foreach (var s in sectioncuts)
          wsecs.Add(new Plane(isValidBind, bind, s));
      }
      if (!Plane.IsEquals(_Sectioncuts, wsecs)) {
        _Sectioncuts = wsecs;
        return Field.Sectioncuts;
      }
      return Field.None;
    }

    /// <summary>
    /// Обновить биндинг для листа по актуальному биндингу
    /// </summary>
    /// <param name="bind">Актуальный биндинг</param>
    /// <param name="sheet">Лист без наложенного биндинга</param>
    public Field updateBind3dSheet(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.Sheet sheet) {
      Sheet wsh = null;
      if (sheet != null)
        wsh = new Sheet(isValidBind, bind, sheet);
      else
        wsh = null;
      // Compares with the sheet property but writes the backing field _sheet.
      if (!Sheet.IsEquals(this.sheet, wsh)) {
        _sheet = wsh;
        return Field.Sheet;
      }
      return Field.None;
    }
    /// <summary>
    /// Always replaces or clears _clash, and returns Field.None whether or not anything changed.
    /// </summary>
    public Field updateBind3dClash(SMarker.Clash clash) {
      if (clash != null) {
        _clash = new Clash(clash);
      } else {
        _clash = null;
      }
      return Field.None;
    }
    #endregion
    #region vSetTransformer
    /// <summary>
    /// Returns true whenever a list is given, even an identical one, or when an existing list is
    /// cleared. Returns false only when both are null.
    /// </summary>
    public bool setSelections(List<SMarker.Selection> selections) {
      if (selections != null) {
        _Selections = new List<Selection>(selections.Count);
        foreach (var s in selections)
          _Selections.Add(new Selection(s));
        return true;
      } else if (_Selections != null) {
        _Selections = null;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Same true/false rule as setSelections. The converted items are wrapped in a new
    /// SelectionNames.
    /// </summary>
    public bool setSelectionNames(List<SMarker.SelectionName> selections) {
      if (selections != null) {
        var _selections = new List<SelectionName>(selections.Count);
        foreach (var s in selections)
          _selections.Add(new SelectionName(s));
        _SelectionNames = new SelectionNames(_selections);
        return true;
      } else if (_SelectionNames != null) {
        _SelectionNames = null;
        return true;
      }
      return false;
    }
    /// <summary>
    /// A non-null argument is copied into a new object, not stored by reference.
    /// </summary>
    public bool setVisualOperations(SMarker.VisualOperations _visual_operations) {
      if (_visual_operations != null) {
        this.visual_operations = new SMarker.VisualOperations(_visual_operations);
        return true;
      } else if (this.visual_operations != null) {
        this.visual_operations = null;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Same true/false rule as setSelections. Each transfer markup is converted to a local Markup.
    /// </summary>
    public bool setMarkups(List<SMarker.Markup> smarkups) {
      if (smarkups != null) {
        markups = new List<Markup>(smarkups.Count);
        foreach (var m in smarkups)
          markups.Add(new Markup(m));
        return true;
      } else if (markups != null) {
        markups = null;
        return true;
      }
      return false;
    }

    protected internal void updateMarkupsCommentGUID(MarkupsComment markupsComment) {
      MarkupsCommentGUID = markupsComment.GUID;
    }
    /// <summary>
    /// Takes both the markups and the GUID of their comment, so MarkupsCommentGUID names the
    /// comment the current markups came from.
    /// </summary>
    protected internal void updateMarkups(MarkupsComment markupsComment) {
      Markups = markupsComment.Markups;
      MarkupsCommentGUID = markupsComment.GUID;
    }

    public void SetVisSelect(int sceneVisibility, VisGroup group, SViewPoint.ViewDiscipline  discipline) {
      // Stores null when all three inputs are at their defaults (0, no group, Architectural), so
      // only a non-default selection is kept.
      if (sceneVisibility != 0 || group != null || discipline != SViewPoint.ViewDiscipline.Architectural)
        visSelect = new VisSelect(sceneVisibility, group, discipline);
      else
        visSelect = null;
    }
    public void SetColorSelect(ColorGroup group) {
      if (group != null)
        colorSelect = new ColorSelect(group);
      else
        colorSelect = null;
    }
    public void SetPhaseSelect(int sceneState, string activeName, int filter) {
      // Only activeName decides. With a null name, sceneState and filter are dropped.
      if (activeName != null)
        phaseSelect = new PhaseSelect(sceneState, activeName, filter);
      else
        phaseSelect = null;
    }
    #endregion
    #region vGetTransformer
    public List<SMarker.Markup> getMarkups() {
      // Each get method returns a new transfer list, or null when there is no data. An empty local
      // list gives an empty result, not null.
      if (markups != null) {
        List<SMarker.Markup> css = new List<SMarker.Markup>(markups.Count);
        foreach (var m in markups)
          css.Add(m.create());
        return css;
      }
      return null;
    }

    public List<SMarker.Selection> getSelections() {
      if (Selections != null) {
        var css = new List<SMarker.Selection>(Selections.Count);
        foreach (var sele in Selections)
          css.Add(sele.create());
        return css;
      }
      return null;
    }

    public List<SMarker.SelectionName> getSelectionNames() {
      if (selectionNames != null && selectionNames.Items != null) {
        var css = new List<SMarker.SelectionName>(selectionNames.Items.Count);
        foreach (var sele in selectionNames.Items)
          css.Add(sele.create());
        return css;
      }
      return null;
    }
    public SMarker.VisualOperations getVisualOperations() {
      if (visual_operations != null) {
        return new SMarker.VisualOperations(visual_operations);
      }
      return null;
    }

    /// <summary>
    /// Возвращает сечения.
    /// </summary>
    /// <returns>если нет сечений, то null</returns>
    public List<SMarker.Plane> getSectioncuts() {
      if (Sectioncuts != null) {
        var css = new List<SMarker.Plane>(Sectioncuts.Count);
        foreach (var s in Sectioncuts)
          css.Add(s.createPlane());
        return css;
      }
      return null;
    }

    /// <summary>
    /// Возвращает сечения относительно биндинга
    /// </summary>
    /// <returns>если нет сечений, то null</returns>
    public List<SMarker.Plane> getSectioncuts(bool isValidBind, MarkerAPI.BindTransform bind) {
      // Same as the plain overload, but each plane is converted relative to the given bind.
      if (Sectioncuts != null) {
        var css = new List<SMarker.Plane>(Sectioncuts.Count);
        foreach (var s in Sectioncuts)
          css.Add(s.createPlane(isValidBind, bind));
        return css;
      }
      return null;
    }
    /// <summary>
    /// Возвращает сечения относительно биндинга
    /// </summary>
    /// <returns>если нет сечений, то null</returns>
    public static List<SMarker.Plane> getSectioncutsWorldBind(List<Plane> Sectioncuts, bool isValidBind, MarkerAPI.BindTransform bind) {
      // Static form that takes the planes as an argument and converts them in world terms of the
      // bind.
      if (Sectioncuts != null) {
        var css = new List<SMarker.Plane>(Sectioncuts.Count);
        foreach (var s in Sectioncuts)
          css.Add(s.createPlaneWorldBind(isValidBind, bind));
        return css;
      }
      return null;
    }


    /// <summary>
    /// Возвращает сечения относительно биндинга
    /// </summary>
    /// <returns>если нет сечений, то null</returns>
    public List<SMarker.Plane> getSectioncutsWorldBind(bool isValidBind, MarkerAPI.BindTransform bind) {
      if (Sectioncuts != null) {
        var css = new List<SMarker.Plane>(Sectioncuts.Count);
        foreach (var s in Sectioncuts)
          css.Add(s.createPlaneWorldBind(isValidBind, bind));
        return css;
      }
      return null;
    }

    #endregion
    #region Properties

    public bool InternalPropertySet(string key, byte[] value) {
      // The bag is created on first use and kept only if set succeeds. A set that empties an
      // existing bag turns it back into null. t_internal_properties moves only on a successful
      // set.
      if (internal_properties == null) {
        SMarker.InternalProperties nip = new SMarker.InternalProperties();
        if (nip.set(key, value)) {
          internal_properties = nip;
          t_internal_properties = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
          return true;
        } else {
          return false;
        }
      } else {
        if (internal_properties.set(key, value)) {
          if (internal_properties.isEmpty())
            internal_properties = null;
          t_internal_properties = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
          return true;
        } else {
          return false;
        }
      }
    }

    public bool InternalPropertySet(string key, string value) {
      if (internal_properties == null) {
        SMarker.InternalProperties nip = new SMarker.InternalProperties();
        if (nip.set(key, value)) {
          internal_properties = nip;
          t_internal_properties = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
          return true;
        } else {
          return false;
        }
      } else {
        if (internal_properties.set(key, value)) {
          if (internal_properties.isEmpty())
            internal_properties = null;
          t_internal_properties = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
          return true;
        } else {
          return false;
        }
      }
    }

    public bool InternalPropertySet(string key, Guid value) {
      if (internal_properties == null) {
        SMarker.InternalProperties nip = new SMarker.InternalProperties();
        if (nip.set(key, value)) {
          internal_properties = nip;
          t_internal_properties = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
          return true;
        } else {
          return false;
        }
      } else {
        if (internal_properties.set(key, value)) {
          if (internal_properties.isEmpty())
            internal_properties = null;
          t_internal_properties = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
          return true;
        } else {
          return false;
        }
      }
    }

    public bool InternalPropertyTryGet(string key, out byte[] value) {
      // The out value is reset before the null check, so callers get null when there is no bag.
      value = null;
      if (internal_properties == null)
        return false;
      return internal_properties.tryGet(key, out value);
    }

    public bool InternalPropertyTryGet(string key, out string value) {
      value = null;
      if (internal_properties == null)
        return false;
      return internal_properties.tryGet(key, out value);
    }


    public bool InternalPropertyTryGet(string key, out Guid value) {
      // Reports Guid.Empty and false when there is no bag. Otherwise the bag's tryGet decides.
      value = Guid.Empty;
      if (internal_properties == null)
        return false;
      return internal_properties.tryGet(key, out value);
    }
    #endregion
  }
}
