/*
 * Declares nested Project types for team members, thumbnail and track content, track documents,
 * per-user property files, typed property values and a printer for search-condition trees.
 * TeamUser is filled from one of two JSON shapes or from a vim.SProjectTeamUser, and can be copied
 * back into that struct. The content classes each hold a deserialized location and turn it back
 * into bytes through their responce property. Their UpdateLocation methods write that property's
 * output to the SQLite content row inside a transaction. Track wraps a TrackContent body and
 * restores a revision by adding content rows that point at the revision's locations. Value
 * compares and hashes by its Type tag, and ConditionTraceWriter is driven by the enter, leave and
 * token callbacks of Condition.Traverse.
 */
using amazon.lib;
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using vim;
using ralveto.db;
namespace ralveto
{
	public partial class Project : IDisposable
	{
		/// <summary>
		/// Member record of a project team. Every setter is private, so values come only from the
		/// constructors or from set().
		/// </summary>
		public class TeamUser
		{
			public string AvatarUrl { get; private set; }
			public string FirstName { get; private set; }
			public string LastName { get; private set; }
			public int UserId { get; private set; }
			public int MemberId { get; private set; }
			public string EMail { get; private set; }
			/// <summary>
			/// Joins the names with one space and leaves out a missing side: FirstName "Ann" with
			/// LastName null gives "Ann", and both empty give an empty string.
			/// </summary>
			public string FullName
			{
				get
				{
					if (string.IsNullOrEmpty(FirstName) && string.IsNullOrEmpty(LastName))
						return string.Empty;
					if (string.IsNullOrEmpty(FirstName))
						return LastName;
					if (string.IsNullOrEmpty(LastName))
						return FirstName;
					return FirstName + " " + LastName;
				}
			}
			public int AccessLevel { get; private set; }
			public bool Invited { get; private set; }
			/// <summary>
			/// Another name for Invited; it holds no state of its own.
			/// </summary>
			public bool Pending => Invited;

			public bool Suspended { get; private set; }
			public UserInfo.UserRole Role { get; private set; }
			public int AccessRoleId { get; private set; }
			/// <summary>
			/// True only when AccessLevel is exactly 4; no other level counts.
			/// </summary>
			public bool IsOwner => AccessLevel == 4;
			/// <summary>
			/// AccessRoleId is set only by set() and by the JSON constructor's wrapped shape, so
			/// users built any other way report false.
			/// </summary>
			public bool InProjectTeam => AccessRoleId != 0;
			/// <summary>
			/// The JSON constructor starts UserId at -1, so a user whose JSON had no id fails this
			/// check. A user built from an e-mail alone keeps the default 0 and passes it.
			/// </summary>
			public bool IsValid()
			{
				return UserId != -1 && !Invited;
			}

			public string Company { get; private set; }
			public string Department { get; private set; }
			public string Location { get; private set; }
			/// <summary>
			/// Stored as a raw int, so it can hold values that StatusEnum does not name.
			/// </summary>
			public int Status { get; private set; }
			public int SuspendedReason { get; private set; }




			/// <summary>
			/// Numbering starts at 1 and jumps from PENDING (6) to PENDING_APPROVAL (8), so 7 has
			/// no name.
			/// </summary>
			public enum StatusEnum
			{
				ACTIVE = 1,
				OUTER,
				INACTIVE,
				FROZEN,
				DEACTIVATED,
				PENDING,
				PENDING_APPROVAL = 8
			}

			/// <summary>
			/// Names for the raw SuspendedReason int. Zero means not suspended.
			/// </summary>
			public enum SuspendedReasonEnum
			{
				NOT_SUSPENDED = 0,
				LICENSE_EXPIRED = 1,
				LICENSE_OVERFLOW = 2,
				GUEST = 3,
				DOMAIN_NAME = 4,
				AUTH_METHOD = 5
			}

			/// <summary>
			/// Writes the fields into the caller's struct and returns it. Suspended, Role and
			/// AccessRoleId are not written.
			/// </summary>
			public vim.SProjectTeamUser to(SProjectTeamUser u)
			{
				u.avatar = AvatarUrl;
				u.firstname = FirstName;
				u.lastname = LastName;
				u.id = UserId;
				u.email = EMail;
				u.accesslevel = AccessLevel;
				u.invited = Invited;
				u.member_id = MemberId;
				u.company = Company;
				u.department = Department;
				u.location = Location;
				u.status = Status;
				u.suspendedReason = SuspendedReason;
				return u;
			}

			/// <summary>
			/// Copies every property from u, including Role and AccessRoleId, which the vim struct
			/// constructor leaves at their defaults. The copy constructor uses it.
			/// </summary>
			public void set(TeamUser u)
			{
				AvatarUrl = u.AvatarUrl;
				FirstName = u.FirstName;
				LastName = u.LastName;
				UserId = u.UserId;
				EMail = u.EMail;
				AccessLevel = u.AccessLevel;
				Invited = u.Invited;
				MemberId = u.MemberId;
				Suspended = u.Suspended;
				Role = u.Role;
				AccessRoleId = u.AccessRoleId;
				Company = u.Company;
				Department = u.Department;
				Location = u.Location;
				Status = u.Status;
				SuspendedReason = u.SuspendedReason;
			}

			public TeamUser(string EMail)
			{
				this.EMail = EMail;
			}

			public TeamUser(TeamUser u)
			{
				set(u);
			}
			/// <summary>
			/// Role and AccessRoleId are not set here, so they stay 0 and InProjectTeam reads
			/// false.
			/// </summary>
			public TeamUser(vim.SProjectTeamUser u)
			{
				AvatarUrl = u.avatar;
				FirstName = u.firstname;
				LastName = u.lastname;
				UserId = u.id;
				EMail = u.email;
				AccessLevel = u.accesslevel;
				Invited = u.invited;
				MemberId = u.member_id;
				Suspended = u.suspended;

				Company = u.company;
				Department = u.department;
				Location = u.location;
				Status = u.status;
				SuspendedReason = u.suspendedReason;
			}

			/// <summary>
			/// Accepts two shapes. One is a wrapped member record whose "user" object holds the
			/// person and whose outer object holds membership data. The other is a flat user
			/// object. A null input leaves only the two -1 ids.
			/// </summary>
			public TeamUser(JsonData data)
			{
				// -1 marks an id that was absent from the JSON; IsValid depends on this default.
				UserId = -1;
				MemberId = -1;
				if (data != null)
				{
					string res;
					JsonData j;
					if (data.TryGetValue("user", out j))
					{
						if (j.TryGetValue("id", out int i)) UserId = i;
						// Lowercasing makes e-mails from different sources compare equal in
						// Equals.
						if (j.TryGetValue("email", out res)) EMail = res.ToLowerInvariant();

						if (j.TryGetValue("firstname", out res)) FirstName = res;

						if (j.TryGetValue("lastname", out res)) LastName = res;

						if (j.TryGetValue("avatar", out res)) AvatarUrl = res;
						// The wrapped shape reports "activated", so Invited is its inverse:
						// activated false gives Invited true.
						if (j.TryGetValue("activated", out bool b)) Invited = !b;
						if (j.TryGetValue("frozen", out b)) Suspended = b;
						// In the wrapped shape the outer "id" is the membership id, while the
						// inner user "id" above is the user id.
						if (data.TryGetValue("id", out i)) MemberId = i;
						if (data.TryGetValue("role", out i))
						{
							// Any role number above 5 becomes 0 before the cast to UserRole.
							if (i > 5)
								i = 0;
							Role = (UserInfo.UserRole)i;
						}
						if (data.TryGetValue("access", out i))
							AccessLevel = i;

						JsonData a;
						// The access role is a nested object; only its "id" is kept.
						if (data.TryGetValue("accessRole", out a))
						{
							if (a.TryGetValue("id", out i))
								AccessRoleId = i;
						}

						if (data.TryGetValue("status", out i))
							Status = i;
						if (data.TryGetValue("suspendReason", out i))
							SuspendedReason = i;

					}
					else
					{
						// The flat shape uses different key names ("member_id", "accesslevel",
						// "invited") and carries no role, access role or frozen flag.
						if (data.TryGetValue("id", out int i))
							UserId = i;
						if (data.TryGetValue("email", out res))
							EMail = res.ToLowerInvariant();

						if (data.TryGetValue("firstname", out res))
							FirstName = res;

						if (data.TryGetValue("lastname", out res))
							LastName = res;

						if (data.TryGetValue("avatar", out res))
							AvatarUrl = res;

						if (data.TryGetValue("member_id", out i))
							MemberId = i;

						if (data.TryGetValue("accesslevel", out i))
							AccessLevel = i;
						if (data.TryGetValue("invited", out bool b))
							Invited = b;

						if (data.TryGetValue("company", out res))
							Company = res;
						if (data.TryGetValue("department", out res))
							Department = res;
						if (data.TryGetValue("location", out res))
							Location = res;

						if (data.TryGetValue("status", out i))
							Status = i;
						if (data.TryGetValue("suspendReason", out i))
							SuspendedReason = i;
					}
				}
			}

			/// <summary>
			/// Compares every stored property except Suspended, using ordinal string equality.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == this)
					return true;
				if (!(obj is TeamUser))
					return false;
				var tui = (TeamUser)obj;
				if (!string.Equals(AvatarUrl, tui.AvatarUrl))
					return false;
				if (!string.Equals(FirstName, tui.FirstName))
					return false;
				if (!string.Equals(LastName, tui.LastName))
					return false;
				if (!string.Equals(EMail, tui.EMail))
					return false;
				if (UserId != tui.UserId)
					return false;
				if (AccessLevel != tui.AccessLevel)
					return false;
				if (Invited != tui.Invited)
					return false;
				if (MemberId != tui.MemberId)
					return false;
				if (Role != tui.Role)
					return false;
				if (AccessRoleId != tui.AccessRoleId)
					return false;
				if (!string.Equals(Company, tui.Company))
					return false;
				if (!string.Equals(Department, tui.Department))
					return false;
				if (!string.Equals(Location, tui.Location))
					return false;
				if (Status != tui.Status)
					return false;
				if (SuspendedReason != tui.SuspendedReason)
					return false;
				return true;
			}

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}
		}

		/// <summary>
		/// Thumbnail content with exactly one path, a preview, whose file name comes from the first
		/// item of its location.
		/// </summary>
		public class Trumb : Content
		{
			ItemsLocation location;

			protected override string commonPath(ContentSubtype subtype)
			{
				switch (subtype)
				{
					// The preview lives under the ".thumb/" folder and takes the first location
					// item's file name.
					case ContentSubtype.Preview: return Utils.PathNormalise(".thumb/" + location.items[0].file_name);
				}
				return null;
			}

			protected override ContentSubtype contentSubtypeByIndx(int indx)
			{
				switch (indx)
				{
					case 0: return ContentSubtype.Preview;
				}
				// NumElems is returned for every index other than 0.
				return ContentSubtype.NumElems;
			}

			public override int Pathes()
			{
				return 1;
			}

			override public ItemLocation GetLocation(int indx)
			{
				// Only index 0 is accepted.
				if (indx < 0 || indx > 0)
					return null;
				return location.items[indx];
			}

			/// <summary>
			/// Stores the new item, then writes the re-serialized location to the content row. An
			/// open transaction on the shared connection is joined rather than nested. Errors are
			/// logged and give false.
			/// </summary>
			override public bool UpdateLocation(int indx, ItemLocation location)
			{
				if (indx < 0 || indx > 0)
					return false;
				this.location.items[indx] = location;
				var conn = project.sqliteConnection;
				// The connection is locked so that the transaction check and the begin, commit or
				// rollback steps happen together.
				lock (conn)
				{
					var inTransaction = conn.IsInTransaction;
					try
					{
						// Begins, commits or rolls back only when this call owns the transaction,
						// so a caller's outer transaction stays under the caller's control.
						if (!inTransaction)
							conn.BeginTransaction();
						// Reading responce runs the getter below, which serializes the location
						// that was just updated.
						var rsp = responce;
						var con = conn.Find<db.Content>(content_id);
						Project.Update(conn, con, rsp.location);
						if (!inTransaction)
							conn.Commit();
						return true;
					}
					catch (Exception e)
					{
						if (!inTransaction)
						{
							try
							{
								conn.Rollback();
							}
							catch { }
						}
						Log.Write(e.ToString());
					}
				}
				return false;
			}

			/// <summary>
			/// A null argument compares the current location against null. Bytes that fail to
			/// deserialize are logged and count as not equal.
			/// </summary>
			override public bool IsLocalEquals(byte[] otherLocation)
			{
				vim.ItemsLocation l2 = null;
				if (otherLocation != null)
				{
					try
					{
						l2 = vim.ItemsLocation.Deserialize(otherLocation);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						return false;
					}
				}
				return ItemsLocation.IsLocalEquals(location, l2);
			}

			public override long FilesSize => location?.FilesSize ?? 0;

			/// <summary>
			/// The getter puts the current location into the base response as bytes. The setter
			/// parses them back and keeps the old location when the incoming response has none.
			/// </summary>
			override public ralveto.db.Responce responce
			{
				get
				{
					var r = base.responce;
					if (location != null)
						r.location = ItemsLocation.SerializeToBytes(location);
					return r;
				}
				set
				{
					base.responce = value;
					if (value.location != null)
					{
						location = ItemsLocation.Deserialize(value.location);
					}
				}
			}

			public Trumb(Project project, Responce responce) : this(project)
			{
				this.responce = responce;
			}
			public Trumb(Project project) : base(project) { }
		};

		/// <summary>
		/// Track content with up to three paths: preview, track and sound, in that index order.
		/// </summary>
		public class TrackContent : Content
		{
			TrackLocation location;
			public int DurationMS { get; set; }
			public string FirstFrame { get; set; }

			protected override string commonPath(ContentSubtype subtype)
			{
				switch (subtype)
				{
					// Preview and track files share the location's file name and differ only in
					// folder.
					case ContentSubtype.Preview: return Utils.PathNormalise(Path.Combine(".tracks/.thumbnails", location.file_name));
					case ContentSubtype.Track: return Utils.PathNormalise(Path.Combine(".tracks", location.file_name));
					case ContentSubtype.Sound:
						// A track with only two items has no sound path.
						if (location.items.Count == 2)
							return null;
						return Utils.PathNormalise(Path.Combine(".sounds", location.file_name));
				}
				return null;
			}

			/// <summary>
			/// Unlike Trumb, the path count follows the location's items, so it is 2 or 3 for
			/// tracks handled by commonPath.
			/// </summary>
			public override int Pathes()
			{
				return location.items.Count;
			}

			protected override ContentSubtype contentSubtypeByIndx(int indx)
			{
				switch (indx)
				{
					case 0: return ContentSubtype.Preview;
					case 1: return ContentSubtype.Track;
					case 2: return ContentSubtype.Sound;
				}
				return ContentSubtype.NumElems;
			}

			override public ItemLocation GetLocation(int indx)
			{
				if (indx < 0 || indx >= location.items.Count)
					return null;
				return location.items[indx];
			}

			override public bool UpdateLocation(int indx, ItemLocation location)
			{
				// Indices past the track's items give false too, so a track with only two items
				// refuses index 2.
				if (indx < 0 || indx > 2 || indx >= this.location.items.Count)
					return false;
				this.location.items[indx] = location;
				// try_transaction_commit runs the lambda in a transaction, and IsOk turns its
				// result into the bool that callers get.
				return project.try_transaction_commit((dbc) =>
				{
					var rsp = responce;
					var con = dbc.Find<DocumentContent>(content_id);
					Project.Update(dbc, con, rsp.location);
					return ResultInfo.Ok;
				}).IsOk;
			}

			override public bool IsLocalEquals(byte[] otherLocation)
			{
				vim.TrackLocation l2 = null;
				if (otherLocation != null)
				{
					try
					{
						l2 = vim.TrackLocation.Deserialize(otherLocation);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						return false;
					}
				}
				return vim.TrackLocation.IsLocalEquals(location, l2);
			}

			/// <summary>
			/// An index with no item, including one out of range, counts as empty.
			/// </summary>
			public override bool IsEmpty(int indx)
			{
				var it = GetLocation(indx);
				if (it == null)
					return true;
				return false;
			}

			public override long FilesSize => location?.FilesSize ?? 0;

			override public ralveto.db.Responce responce
			{
				get
				{
					// DurationMS and FirstFrame are copied into the location before serializing,
					// so changes made through the properties are saved with it.
					var r = base.responce;
					if (location != null)
					{
						location.durationMS = DurationMS;
						location.firstFrame = FirstFrame;
						r.location = TrackLocation.SerializeToBytes(location);
					}
					return r;
				}
				set
				{
					base.responce = value;
					if (value.location != null)
					{
						// The properties are refreshed from the parsed bytes, so they match what
						// was stored.
						location = TrackLocation.Deserialize(value.location);
						DurationMS = location.durationMS;
						FirstFrame = location.firstFrame;
					}
				}
			}

			public TrackContent(Project project, Responce responce) : this(project)
			{
				this.responce = responce;
			}
			public TrackContent(Project project) : base(project) { }
		}

		/// <summary>
		/// Document whose only content is a TrackContent body, created in the constructor.
		/// </summary>
		public class Track : Document
		{
			public TrackContent body { get; private set; } = null;
			override public IContent Body
			{
				get
				{
					return body;
				}
			}

			/// <summary>
			/// Adds the body's revision id to the base list so the body's revision is counted with
			/// the document's.
			/// </summary>
			override protected List<int> getContentRevisionIds()
			{
				var ci = base.getContentRevisionIds();
				if (Body != null)
					ci.Add(Body.revision_id);
				return ci;
			}

			/// <summary>
			/// Loads the track as it was at the given revision through the project rather than
			/// changing this object.
			/// </summary>
			override public IDocument SelectRevision(ProjectRev revision)
			{
				return project.Prj4_GetTrack(external_uuid, revision);
			}

			/// <summary>
			/// Runs the base restore first, then copies the revision's path and body locations into
			/// new content rows of the current revision. Returns false when the base restore fails,
			/// when either content is missing at that revision, or when the transaction fails.
			/// </summary>
			override public bool RestoreRevision(ProjectRev revision)
			{
				if (!base.RestoreRevision(revision))
					return false;
				var res = true;
				var ri = project.try_transaction_commit((dbc) =>
				{
					// The revision slice is created before the queries that take a revision and
					// dropped after the inserts.
					project.revisionSliceCreate(dbc, revision);
					var rev_purl = project.queryDocumentContent(this.id, DocumentContentType.path, revision);
					if (rev_purl == null || rev_purl.location == null)
					{
						// res is set to false but the lambda still returns Ok, so the transaction
						// commits and the method returns false.
						res = false;
						return ResultInfo.Ok;
					}
					var rev_burl = project.queryDocumentContent(this.id, DocumentContentType.body, revision);
					if (rev_burl == null || rev_burl.location == null)
					{
						res = false;
						return ResultInfo.Ok;
					}
					var purl = project.queryDocumentContent(this.id, DocumentContentType.path);
					// A new row is added only when the current content differs from the
					// revision's. It gets a fresh GUID in "N" form (32 hex digits, no hyphens) and
					// a copy of the old location.
					if (rev_purl.content_id != purl.content_id)
					{
						Insert(dbc, new DocumentContent { document_id = this.id, project_revision_id = project.currentProjectRev.id, type = DocumentContentType.path }, Guid.NewGuid().ToString("N"), rev_purl.location);
					}
					var burl = project.queryDocumentContent(this.id, DocumentContentType.body);
					if (rev_burl.content_id != burl.content_id)
					{
						Insert(dbc, new DocumentContent { document_id = this.id, project_revision_id = project.currentProjectRev.id, type = DocumentContentType.body }, Guid.NewGuid().ToString("N"), rev_burl.location);
					}
					project.revisionSliceDrop(dbc, revision);
					return ResultInfo.Ok;
				});
				res = res && ri.IsOk;
				// SelectRevision is called only after a successful restore.
				if (res)
					SelectRevision(revision);
				return res;
			}


			/// <summary>
			/// Runs a check inside a transaction that is rolled back. A track whose path content
			/// has no location after sync is removed from the documents cache.
			/// </summary>
			override public void UpdateAfterSynk()
			{
				project.try_transaction_rollback((dbc) =>
				{
					var tc = project.queryDocumentContent(this.id, DocumentContentType.path);
					if (tc == null || tc.location == null)
					{
						project.documentsCacheRemove(external_uuid, this);
					}
					return ResultInfo.Ok;
				});
			}

			public override long FilesSize
			{
				get
				{
					// Only the body adds to the size; a null body counts as 0.
					var res = 0L;
					res += body?.FilesSize ?? 0;
					return res;
				}
			}

			/// <summary>
			/// Forwards to the body's response, so reading or writing it serializes or parses the
			/// track location.
			/// </summary>
			public Responce body_responce
			{
				get { return body.responce; }
				set { body.responce = value; }
			}

			public Track(Project project, Responce responce) : this(project)
			{
				this.responce = responce;
			}
			/// <summary>
			/// The body is created here, and the (project, responce) constructor chains to this
			/// one, so body exists before responce is assigned.
			/// </summary>
			public Track(Project project) : base(project)
			{
				body = new Project.TrackContent(project);
			}
		}
		private partial class UserPropsContent : Content
		{
			/// <summary>
			/// Every local path of this content is placed under this folder.
			/// </summary>
			public const string sub_folder = ".user";

			private vim.ItemsLocation location;

			/// <summary>
			/// Checks the index against the current item count; an index out of range is logged and
			/// gives null.
			/// </summary>
			private vim.ItemLocation getPart(int indx)
			{
				var pc = Pathes();
				if (indx < 0 || indx >= pc)
				{
					Log.Write($"UserPropsContent.getPart : indx {indx} not in range [0,{pc}]");
					return null;
				}
				return location.items[indx];
			}

			public override int Pathes()
			{
				// A missing location counts as zero paths, so every index is then out of range.
				return location != null ? location.items.Count : 0;
			}

			/// <summary>
			/// Puts the ".user" folder in front before the base class resolves the path, and passes
			/// a null path through as null.
			/// </summary>
			override protected string localPath(string path, string branchFolder = null)
			{
				if (path == null)
					return null;
				return base.localPath(System.IO.Path.Combine(sub_folder, path), branchFolder);
			}

			/// <summary>
			/// The other index-based accessors below build on this method, so a bad index gives
			/// null all the way down the chain.
			/// </summary>
			override public string LocalPathByIndex(int indx, string branchFolder = null)
			{
				var itl = getPart(indx);
				if (itl == null)
					return null;
				return localPath(itl.file_name, branchFolder);
			}

			override public string FullLocalPathByIndex(int indx, string branchFolder = null)
			{
				return fullLocalPath(LocalPathByIndex(indx, branchFolder));
			}

			override public bool IsLocalExistByIndex(int indx, string branchFolder = null)
			{
				return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
			}

			override public Stream GetStreamByIndex(int indx, string branchFolder = null)
			{
				return getStream(FullLocalPathByIndex(indx, branchFolder));
			}

			/// <summary>
			/// The cloud path is the local relative path without a branch folder, so it also starts
			/// with ".user".
			/// </summary>
			override public string CloudPathByIndex(int indx)
			{
				return LocalPathByIndex(indx);
			}

			override public ItemLocation GetLocation(int indx)
			{
				return getPart(indx);
			}
		}
		public partial class Props5
		{
			public partial class Search
			{
				public enum ConditionEnum
				{
					Set,
					Property,
					SectionBox,
					SmartSelection,
					Selection,
					Current,
					Empty,
				}
				public enum UnitsEnum
				{
					M,
					CM,
					MM,
					FT,
					IN,
					YRD,
					KM,
					MI,
					UM,
					MILS,
					UIN
				}
				public enum ResultExecStep : int
				{
					PruneBelow,
					Below,
					End,
				}
				public enum LinkFoundStatusEnum
				{
					Ok,
					Broken,
					Recursive,
					SharedToPersonal,
					NotFound,
				}
				/// <summary>
				/// Node of a search-condition tree. The first Traverse overload passes the value
				/// returned by enter back to leave for the same node and reports set tokens through
				/// token.
				/// </summary>
				public interface Condition
				{
					ConditionEnum ConditionType { get; }
					void Traverse(Func<Condition, object> enter, Action<Condition, object> leave, Action<Set.TokenEnum> token);
					void Traverse(Func<Condition, bool> action);
					void TraverseStorages(Action<SelectionCondition> action);
					long AmountParrots { get; }
					bool Equals(Condition other, ConditionEqualsContext context);
					void FillEqualsContext(ConditionEqualsContext context);
				}
			}
			/// <summary>
			/// Tagged value: Type picks which of Long, Double, String or Blob holds the data.
			/// Int64, Bool and DateTime share Long, and every Double* kind shares Double.
			/// </summary>
			public class Value : IComparable
			{
				public db.AttribBase.ValueType Type { get; internal set; }
				public long Long { get; internal set; }
				public double Double { get; internal set; }
				public string String { get; internal set; }
				public byte[] Blob { get; internal set; }
				public object AsObject
				{
					get
					{
						switch (Type)
						{
							case db.AttribBase.ValueType.Int64:
							case db.AttribBase.ValueType.Bool:
							case db.AttribBase.ValueType.DateTime:
								return Long;
							case db.AttribBase.ValueType.Double:
							case db.AttribBase.ValueType.DoubleLength:
							case db.AttribBase.ValueType.DoubleAngle:
							case db.AttribBase.ValueType.DoubleArea:
							case db.AttribBase.ValueType.DoubleVolume:
								return Double;
							case db.AttribBase.ValueType.IdentifierString:
							case db.AttribBase.ValueType.DisplayString:
								return String;
							case db.AttribBase.ValueType.SceneNode:
							case db.AttribBase.ValueType.Binary:
								return Blob;
							default:
								// An unlisted type gives a boxed int 0, not null.
								return 0;
						}
					}
				}
				/// <summary>
				/// Compares using this value's Type and reads the matching field of the other value
				/// without checking its Type. A non-Value argument, or a blob, compares as 0
				/// (equal).
				/// </summary>
				public int CompareTo(object _other)
				{
					var other = _other as Value;
					if (other == null)
						return 0;
					switch (Type)
					{
						case db.AttribBase.ValueType.Int64:
						case db.AttribBase.ValueType.Bool:
						case db.AttribBase.ValueType.DateTime:
							return Long.CompareTo(other.Long);
						case db.AttribBase.ValueType.Double:
						case db.AttribBase.ValueType.DoubleLength:
						case db.AttribBase.ValueType.DoubleAngle:
						case db.AttribBase.ValueType.DoubleArea:
						case db.AttribBase.ValueType.DoubleVolume:
							return Double.CompareTo(other.Double);
						case db.AttribBase.ValueType.IdentifierString:
						case db.AttribBase.ValueType.DisplayString:
							return string.Compare(String, other.String);
						case db.AttribBase.ValueType.SceneNode:
						case db.AttribBase.ValueType.Binary:
							return 0;
					}
					return 0;
				}
				/// <summary>
				/// Two nulls are equal and a single null is not. Values of different Type are never
				/// equal, even when their stored numbers match.
				/// </summary>
				public static bool IsEquals(Value o0, Value o1)
				{
					if (o0 == null)
					{
						return o1 == null;
					}
					else if (o1 == null)
						return o0 == null;
					if (o0.Type != o1.Type)
						return false;
					switch (o0.Type)
					{
						case db.AttribBase.ValueType.Int64:
						case db.AttribBase.ValueType.Bool:
						case db.AttribBase.ValueType.DateTime:
							return o0.Long == o1.Long;
						case db.AttribBase.ValueType.Double:
						case db.AttribBase.ValueType.DoubleLength:
						case db.AttribBase.ValueType.DoubleAngle:
						case db.AttribBase.ValueType.DoubleArea:
						case db.AttribBase.ValueType.DoubleVolume:
							// Doubles match within an absolute tolerance of 2.22044604925032e-16,
							// so 1.0 and 1.0 + 1e-16 are equal while 1.0 and 1.0001 are not.
							return o0.Double >= o1.Double - 2.22044604925032e-16 && o0.Double <= o1.Double + 2.22044604925032e-16;
						case db.AttribBase.ValueType.IdentifierString:
						case db.AttribBase.ValueType.DisplayString:
							return string.Equals(o0.String, o1.String);
						case db.AttribBase.ValueType.SceneNode:
						case db.AttribBase.ValueType.Binary:
							{
								// Blobs are equal when both are null, or when they have the same
								// length and the same bytes in order.
								if (o0.Blob == null)
									return o1.Blob == null;
								else if (o1.Blob == null)
									return o0.Blob == null;
								var cnt = o0.Blob.Length;
								if (cnt != o1.Blob.Length)
									return false;
								for (var i = 0; i < cnt; i++)
									if (o0.Blob[i] != o1.Blob[i])
										return false;
								return true;
							}
					}
					return false;
				}
				public override string ToString()
				{
					switch (Type)
					{
						case db.AttribBase.ValueType.Int64: return Long.ToString();
						// Any nonzero Long prints as True.
						case db.AttribBase.ValueType.Bool: return (Long != 0).ToString();
						case db.AttribBase.ValueType.Double:
						case db.AttribBase.ValueType.DoubleLength:
						case db.AttribBase.ValueType.DoubleAngle:
						case db.AttribBase.ValueType.DoubleArea:
						case db.AttribBase.ValueType.DoubleVolume:
							return Double.ToString();
						case db.AttribBase.ValueType.IdentifierString:
						case db.AttribBase.ValueType.DisplayString:
							return String ?? "Null";
						case db.AttribBase.ValueType.DateTime:
							// DateTime values keep UTC ticks in Long.
							return new DateTime(Long, DateTimeKind.Utc).ToString();
						case db.AttribBase.ValueType.SceneNode:
							return "SceneNodeBlob";
						case db.AttribBase.ValueType.Binary:
							return "Binary";
					}
					return Type.ToString();
				}
				/// <summary>
				/// Int-like types hash to their raw Long. The other kinds go through vim.Hash.Long
				/// with seed 0, and a null string hashes like the text "Null".
				/// </summary>
				public long Hash
				{
					get
					{
						switch (Type)
						{
							case db.AttribBase.ValueType.Int64:
							case db.AttribBase.ValueType.Bool:
							case db.AttribBase.ValueType.DateTime:
								return Long;
							case db.AttribBase.ValueType.Double:
							case db.AttribBase.ValueType.DoubleLength:
							case db.AttribBase.ValueType.DoubleAngle:
							case db.AttribBase.ValueType.DoubleArea:
							case db.AttribBase.ValueType.DoubleVolume:
								return (long)vim.Hash.Long(Double, 0ul);
							case db.AttribBase.ValueType.IdentifierString:
							case db.AttribBase.ValueType.DisplayString:
								return (long)vim.Hash.Long(String ?? "Null", 0ul);
							case db.AttribBase.ValueType.SceneNode:
							case db.AttribBase.ValueType.Binary:
								return (long)vim.Hash.Long(Blob, 0ul);
							default:
								return 0;
						}
					}
				}
				public Value(db.AttribBase.ValueType valueType, long value)
				{
					Type = valueType;
					Long = value;
				}
				public Value(db.AttribBase.ValueType valueType, double value)
				{
					Type = valueType;
					Double = value;
				}
				public Value(db.AttribBase.ValueType valueType, string value)
				{
					Type = valueType;
					String = value;
				}
				public Value(db.AttribBase.ValueType valueType, byte[] value)
				{
					Type = valueType;
					Blob = value;
				}
			}
			/// <summary>
			/// Pairs an attribute definition with one of its values.
			/// </summary>
			public class AttribValue
			{
				public db.AttribBase Attrib { get; internal set; }
				public Value Value { get; internal set; }
				public AttribValue(db.AttribBase Attrib, Value Value)
				{
					this.Attrib = Attrib;
					this.Value = Value;
				}

			}
			/// <summary>
			/// Entity tree and visibility operations keyed by EntityID. Each hidden, selected and
			/// required flag has its own set and get methods, plus "InHierarchy" getters.
			/// </summary>
			public interface IEntitiesFactory
			{
				int EntitiesFactoryId { get; }
				string EntityEvvirelName(Project.Props5.EntityID entity);
				string EntityATID(Project.Props5.EntityID entity);
				bool EntityChildrenEvvirelNameTheSame(Project.Props5.EntityID entity, out string name);
				db.HierarchyNodeType EntityNodeType(Project.Props5.EntityID entity);
				bool EntityChildrenNodeTypeTheSame(Project.Props5.EntityID entity, out db.HierarchyNodeType nodeType);
				IEnumerable<Project.Props5.EntityID> EntityChildren(Project.Props5.EntityID entity);
				bool EntityHasChildren(Project.Props5.EntityID entity);
				int EntityCountChildren(Project.Props5.EntityID entity);
				Project.Props5.EntityID EntityParent(Project.Props5.EntityID entity);
				List<Project.Props5.EntityID> EntityPath(Project.Props5.EntityID entity);
				void EntitySetIsSelected(Project.Props5.EntityID entity, bool value);
				bool EntityGetIsSelected(Project.Props5.EntityID entity);
				bool EntityGetIsSelectedInHierarchy(Project.Props5.EntityID entity);
				void EntitySetIsPostSelected(Project.Props5.EntityID entity, bool value);
				bool EntityGetIsPostSelected(Project.Props5.EntityID entity);
				bool EntityIsAnyChildsSelected(Project.Props5.EntityID entity);
				int EntityGetAllSelectedChildrenCount(Project.Props5.EntityID entity);
				IEnumerable<Project.Props5.EntityID> EntityChildrenIsSelectedOrIsAnyChildsSelected(Project.Props5.EntityID entity);
				void EntitiesSelectedHide(bool isParentHidden);
				void EntitiesSelectedUnhide(bool isParentHidden);
				void EntitiesSelectedIsolate(bool isParentHidden);
				void EntitiesUnhideAll();
				void EntitySetIsHidden(Project.Props5.EntityID entity, bool value);
				bool EntityGetIsHidden(Project.Props5.EntityID entity);
				bool EntityGetIsHiddenInHierarchy(Project.Props5.EntityID entity);

				void EntitiesSelectedRequire(bool isParentRequire);
				void EntitiesSelectedUnrequire(bool isParentRequire);
				void EntitiesUnrequireAll();

				bool EntityGetIsRequired(Project.Props5.EntityID entity);
				bool EntityGetIsRequiredInHierarchy(Project.Props5.EntityID entity);
			}
			public partial class Search
			{
				internal sealed partial class ConditionTraceWriter
				{
					/// <summary>
					/// Current depth. Condition lines are indented by level*2+1 spaces and tokens
					/// by level*2, so at depth 2 a condition gets 5 spaces and a token 4.
					/// </summary>
					internal int level;
					internal Action<string> writeLine;
					internal bool asSmart;
					internal bool exit;
					/// <summary>
					/// GUIDs of the set references on the path from the root to the current node;
					/// LeaveCondition removes each one again.
					/// </summary>
					internal HashSet<Guid> map = new HashSet<Guid>();

					/// <summary>
					/// Returns the context that LeaveCondition gets back: the previous asSmart flag
					/// for smart selections, the condition itself for other nodes, and null once a
					/// loop has been found.
					/// </summary>
					internal object EnterCondition(Project.Props5.Search.Condition cond)
					{
						// After a loop is found, no more lines are written and level is no longer
						// raised.
						if (exit)
							return null;
						var r = (object)cond;
						var ct = cond.ConditionType;
						switch (ct)
						{
							case Project.Props5.Search.ConditionEnum.SmartSelection:
								writeLine(new string(' ', level * 2 + 1) + (cond as Project.Props5.Search.SmartSelectionCondition).Mode.ToString() + " " + ct.ToString());
								// Saves the outer flag as context and sets asSmart, so references
								// under a smart selection are not checked for loops.
								r = asSmart;
								asSmart = true;
								break;
							case Project.Props5.Search.ConditionEnum.Set:
								var csc = cond as Project.Props5.Search.SetCondition;
								writeLine(new string(' ', level * 2 + 1) + (csc.set != null ? (csc.set.IsPruneBelow ? "PruneBelow  " : "") : "") + ct.ToString());
								if (csc.Ref != null)
								{
									writeLine(new string(' ', level * 2 + 2) + csc.Ref.ToString());
									if (!asSmart)
									{
										// Meeting a GUID that is already on the current path is a
										// loop: with A referring to B and B to A, the second visit
										// to A writes "recurses loop" and stops the output.
										if (map.Contains(csc.Ref.GUID))
										{
											writeLine(new string(' ', level * 2 + 1) + "recurses loop");
											exit = true;
											r = null;
										}
										else
										{
											map.Add(csc.Ref.GUID);
										}
									}
								}
								break;
							case Project.Props5.Search.ConditionEnum.Selection:
								var csc2 = cond as Project.Props5.Search.SelectionCondition;
								var cnt = csc2.Count;
								// A storage slot's count takes the place of the condition's own
								// Count.
								if (csc2.storage_slot != null)
									cnt = csc2.storage_slot.count;
								writeLine(new string(' ', level * 2 + 1) + csc2.Operation.ToString() + " " + ct.ToString() + " " + cnt);
								break;
							default:
								writeLine(new string(' ', level * 2 + 1) + ct.ToString());
								break;
						}
						level++;
						return r;
					}
					/// <summary>
					/// Undoes what EnterCondition did for this node. It restores asSmart from the
					/// saved context and takes the set's GUID off the path, so sibling branches may
					/// refer to the same set.
					/// </summary>
					internal void LeaveCondition(Project.Props5.Search.Condition cond, object context)
					{
						switch (cond.ConditionType)
						{
							case Project.Props5.Search.ConditionEnum.SmartSelection:
								asSmart = (bool)context;
								break;
							case Project.Props5.Search.ConditionEnum.Set:
								var csc = cond as Project.Props5.Search.SetCondition;
								if (csc.Ref != null && !asSmart)
									map.Remove(csc.Ref.GUID);
								break;
						}
						level--;
					}
					internal void WriteToken(Project.Props5.Search.Set.TokenEnum token)
					{
						writeLine(new string(' ', level * 2) + token.ToString());
					}
				}
			}
		}
	}
}
