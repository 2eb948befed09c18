namespace vim {
  using System;
  using System.Collections.Generic;

  public partial class Marker {
    /// <summary>
    /// The comments as the clash issue sync reads and extends them (the viewer's
    /// ClashesTestResult): a view over Comments and MarkerAPI.AddComments.
    /// </summary>
    public CommentsManager CM {
      get { return new CommentsManager(this); }
    }

    public class CommentsManager {
      readonly Marker marker;

      internal CommentsManager(Marker marker) {
        this.marker = marker;
      }

      public int CommentsCount {
        get { return marker.Comments.Count; }
      }

      /// <summary>
      /// The comments by creation time; of two comments created at the same time the later one in
      /// the list is kept.
      /// </summary>
      public Dictionary<DateTime, Comment> Comments {
        get {
          var byTime = new Dictionary<DateTime, Comment>();
          foreach (var comment in marker.Comments)
            byTime[comment.Created] = comment;
          return byTime;
        }
      }

      /// <summary>
      /// Adds a text comment of the current user. A new comment is created now, so it follows the
      /// existing ones: the callers pass CommentsCount as the index. It is sent with the next
      /// MarkerAPI.SyncMarkersComments.
      /// </summary>
      public void AddCommentByIndex(int index, string text) {
        api.AddComments(marker, new List<Comment> { new TextComment(UserInfo.CurrentUserEMail, text) });
      }

      /// <summary>
      /// The text of the first comment; false when it has none or the first one is not a
      /// text comment.
      /// </summary>
      public bool TryGetComment(out string data) {
        data = null;
        var comments = marker.Comments;
        if (comments.Count == 0 || !(comments[0] is TextComment text))
          return false;
        data = text.Text;
        return true;
      }
    }
  }
}
