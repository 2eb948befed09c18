/*
 * These nested Project classes carry the CAD side of a project. CadPartContent holds a
 * CadPartLocation that it deserializes from a responce. It maps an item index to that item's file
 * name under the location's folder, and writes changed items back to the database. CadPart groups
 * nine such contents, one per scene component. Each content is created the first time its responce
 * setter runs, and their file sizes are summed. VimEnumerator walks a zip archive while holding
 * its update monitor, and SourceNameWriter sets a sheet's source name and filename on import,
 * connect and disconnect, keeping a trailing " (provider)" tag.
 */
using System.Collections.Generic;
using System;
using vim;
using ralveto.db;
using amazon.lib;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace ralveto
{
	public partial class Project : IDisposable
	{
		#region Nested Classes

		#region CadViewpointsAdder

		partial class CadViewpointsAdder
		{
			partial class ViewpointData
			{
				/// <summary>
				/// Copies the path's items list and the viewpoint name.
				/// </summary>
				public ViewpointData( PathLocation path, vim.SViewPoint vp )
				{
					Path = path.items;
					Name = vp.name;
				}
			}
		}

		#endregion

		#region CadPartContent

		public class CadPartContent : Content
		{
			/// <summary>
			/// Null until a responce carrying location bytes is assigned. Every index-based member
			/// treats null as zero items.
			/// </summary>
			CadPartLocation location;
			public      CadPartLocation Location => location;

			/// <summary>
			/// Returns null and logs when the index is out of range, so callers get null rather
			/// than an exception. With three items, index 3 yields null.
			/// </summary>
			ItemLocation getPart( int indx )
			{
				int pa = Pathes();
				if ( indx < 0 || indx >= pa )
				{
					Log.Write( "CadPartContent.getPart : indx {0} not in range [0,{1}]", indx, pa );
					return null;
				}

				return location.items[ indx ];
			}
			public string folder => location != null ? location.folder : null;

			public override int Pathes() => location != null ? location.items.Count : 0;

			/// <summary>
			/// Paths are made relative to the location folder before the base mapping. For example,
			/// folder "parts" and path "a.bin" become base.localPath(Path.Combine("parts",
			/// "a.bin")). A null or empty folder uses the path unchanged.
			/// </summary>
			protected override string localPath( string path, string branchFolder = null )
			{
				if (path == null) return null;
				if (string.IsNullOrEmpty( folder )) return base.localPath( path, branchFolder );
				return base.localPath( System.IO.Path.Combine( folder, path), branchFolder );
			}

			/// <summary>
			/// Null when the index is out of range. Otherwise it is the item's file name, resolved
			/// through localPath.
			/// </summary>
			public override string  LocalPathByIndex     ( int indx, string branchFolder = null )
			{
				var loc = getPart( indx );
				if (loc == null) return null;
				return localPath( loc.file_name, branchFolder );
			}

			public override string FullLocalPathByIndex( int indx, string branchFolder = null ) => fullLocalPath( LocalPathByIndex( indx, branchFolder ) );

			//---------------------------------------------------------------------------------------------------------------

			public override bool IsLocalExistByIndex( int indx, string branchFolder = null ) => isLocalExist( FullLocalPathByIndex( indx, branchFolder ) );

			//---------------------------------------------------------------------------------------------------------------

			public override System.IO.Stream GetStreamByIndex( int indx, string branchFolder = null ) => getStream( FullLocalPathByIndex( indx, branchFolder ) );

			//---------------------------------------------------------------------------------------------------------------

			public override string CloudPathByIndex( int indx )
			{
				// The cloud path is the same relative path, computed without a branch folder.
				return LocalPathByIndex( indx );
			}

			public override ItemLocation GetLocation( int indx ) => getPart( indx );

			public override bool IsEmpty( int indx )
			{
				// An index out of range counts as empty, and so does an item with no file name.
				var loc = GetLocation( indx );
				if (loc == null) return true;
				return string.IsNullOrEmpty( loc.file_name );
			}

			//---------------------------------------------------------------------------------------------------------------

			public override bool UpdateLocation( int indx, ItemLocation location )
			{
				// Returns false for an out-of-range index before touching memory or the database.
				int pa = Pathes();
				if ( indx < 0 || indx >= pa )
					return false;

				// The item is replaced in memory first. The responce getter used inside the
				// transaction serializes the current location, so the commit writes the updated
				// list.
				this.location.items[ indx ] = location;
				var res = project.try_transaction_commit( dbc =>
				{
					var rsp       = responce;
					var p_content = dbc.Find<DocumentPartContent>( content_id );
					Update( dbc, p_content, rsp.location );
					return ResultInfo.Ok;
				} );
				// True only when the transaction committed successfully.
				return res.IsOk;
			}

			public override bool IsLocalEquals( byte[] otherLocation )
			{
				vim.CadPartLocation thisLocation = null;
				// Null bytes are not deserialized; the current location is compared against a null
				// location.
				if (otherLocation != null)
				{
					try
					{
						thisLocation = vim.CadPartLocation.Deserialize( otherLocation );
					}
					catch (Exception exc)
					{
						Log.Write( exc.ToString() );
						// Bytes that fail to deserialize are logged and count as not equal.
						return false;
					}
				}
				return vim.CadPartLocation.IsLocalEquals( location, thisLocation );
			}

			public override long FilesSize => location?.FilesSize ?? 0;
			override public ralveto.db.Responce responce
			{
				get
				{
					// Adds the serialized current location to the base responce, so the location
					// travels with the other fields.
					var r = base.responce;
					if( location != null )
						r.location = vim.CadPartLocation.SerializeToBytes( location );
					return r;
				}
				set
				{
					base.responce = value;
					// A responce without location bytes leaves any previously loaded location in
					// place.
					if( value.location != null )
						location = vim.CadPartLocation.Deserialize( value.location );
				}
			}

			public CadPartContent( Project project, Responce responce ) : this( project )
			{
				// Runs the responce setter, which also loads the location.
				this.responce = responce;
			}

			public CadPartContent( Project project ) : base( project )
			{
			}
		}

		#endregion

		#region CadPart

		public class CadPart : DocumentPart
		{
			public CadPartContent scene_props       { get; private set; }
			public CadPartContent scene_user_props  { get; private set; }
			public CadPartContent scene_definition  { get; private set; }
			public CadPartContent scene_items       { get; private set; }
			public CadPartContent scene_texs        { get; private set; }
			public CadPartContent scene_texs_dxt    { get; private set; }
			public CadPartContent scene_texs_pvrtc  { get; private set; }
			public CadPartContent scene_texs_hires  { get; private set; }
			public CadPartContent scene_texs_dxt_hires{get; private set; }

			/// <summary>
			/// A CAD part has no single body; its data lives in the scene contents below.
			/// </summary>
			public override IContent Body => null;

			public override bool Remove()
			{
				var r  = base.Remove();
				// The viewer scene is notified only when the base removal succeeded.
				if (r) project.opViewerSceneChanged(false, true);
				return r;
			}
			override protected List<int> getContentRevisionIds()
			{
				// Appends the revision ids of these scene contents to the base list, skipping any
				// that were never assigned.
				var crids = base.getContentRevisionIds();
				if (scene_props      != null) crids.Add(scene_props     .revision_id);
				if (scene_user_props != null) crids.Add(scene_user_props.revision_id);
				if (scene_definition != null) crids.Add(scene_definition.revision_id);
				if (scene_items      != null) crids.Add(scene_items	   .revision_id);
				if (scene_texs       != null) crids.Add(scene_texs      .revision_id);
				if (scene_texs_dxt   != null) crids.Add(scene_texs_dxt  .revision_id);
				if (scene_texs_pvrtc != null) crids.Add(scene_texs_pvrtc.revision_id);
				return crids;
			}
			override public IDocument SelectRevision( ProjectRev revision )
			{
				// Revision selection is not supported here: this always returns null, and
				// RestoreRevision always returns false.
				return null;
			}
			override public bool RestoreRevision( ProjectRev revision )
			{
				return false;
			}

			override public long FilesSize
			{
				get
				{
					// Sums all nine contents, and a content never assigned adds zero.
					long r = 0;
					r += scene_props?     .FilesSize ?? 0;
					r += scene_user_props?.FilesSize ?? 0;
					r += scene_definition?.FilesSize ?? 0;
					r += scene_items?     .FilesSize ?? 0;
					r += scene_texs?      .FilesSize ?? 0;
					r += scene_texs_hires?.FilesSize ?? 0;
					r += scene_texs_dxt?  .FilesSize ?? 0;
					r += scene_texs_dxt_hires?  .FilesSize ?? 0;
					r += scene_texs_pvrtc?.FilesSize ?? 0;
					return r;
				}
			}

			public Responce scene_props_responce
			{
				get
				{
					// Null until the setter has run once. Each setter creates its content on first
					// use and then assigns the responce, which deserializes its location.
					return scene_props?.responce;
				}
				set
				{
					if (scene_props == null) scene_props = new CadPartContent( project );
					scene_props.responce = value;
				}
			}
			public Responce scene_user_props_responce
			{
				get
				{
					return scene_user_props?.responce;
				}
				set
				{
					if (scene_user_props == null) scene_user_props = new CadPartContent( project );
					scene_user_props.responce = value;
				}
			}
			public Responce scene_definition_responce
			{
				get
				{
					return scene_definition?.responce;
				}
				set
				{
					if (scene_definition == null) scene_definition = new CadPartContent( project );
					scene_definition.responce = value;
				}
			}
			public Responce scene_items_responce
			{
				get
				{
					return scene_items?.responce;
				}
				set
				{
					if (scene_items == null) scene_items = new CadPartContent( project );
					scene_items.responce = value;
				}
			}
			public Responce scene_texs_responce
			{
				get
				{
					return scene_texs?.responce;
				}
				set
				{
					if (scene_texs == null) scene_texs = new CadPartContent( project );
					scene_texs.responce = value;
				}
			}
			public Responce scene_texs_dxt_responce
			{
				get
				{
					return scene_texs_dxt?.responce;
				}
				set
				{
					if (scene_texs_dxt == null) scene_texs_dxt = new CadPartContent( project );
					scene_texs_dxt.responce = value;
				}
			}
			public Responce scene_texs_pvrtc_responce
			{
				get
				{
					return scene_texs_pvrtc?.responce;
				}
				set
				{
					if (scene_texs_pvrtc == null) scene_texs_pvrtc = new CadPartContent(project);
					scene_texs_pvrtc.responce = value;
				}
			}
			public Responce scene_texs_hires_responce
			{
				get
				{
					return scene_texs_hires?.responce;
				}
				set
				{
					if (scene_texs_hires == null) scene_texs_hires = new CadPartContent( project );
					scene_texs_hires.responce = value;
				}
			}
			public Responce scene_texs_dxt_hires_responce
			{
				get
				{
					return scene_texs_dxt_hires?.responce;
				}
				set
				{
					if (scene_texs_dxt_hires == null) scene_texs_dxt_hires = new CadPartContent( project );
					scene_texs_dxt_hires.responce = value;
				}
			}

			/// <summary>
			/// Assigns the responce after base construction, going through the responce property.
			/// </summary>
			public CadPart( Project project, Responce responce ) : this( project )
			{
				this.responce = responce;
			}

			public CadPart( Project project ) : base( project )
			{
			}
		}

		#endregion

		#region VimEnumerator

		public class VimEnumerator : IEnumerator<string>, IDisposable
		{
			/// <summary>
			/// May be null. Then MoveNext returns false and GetFirst returns null.
			/// </summary>
			ZipFile zf;

			/// <summary>
			/// Returning this lets a foreach loop over the instance directly, and foreach then
			/// disposes it, which releases the zip monitor.
			/// </summary>
			public IEnumerator<string> GetEnumerator()
			{
				return this;
			}

			/// <summary>
			/// Starts at -1, before the first entry; Reset returns it there.
			/// </summary>
			int position = -1;

			public VimEnumerator( ZipFile zf )
			{
				// The update monitor is entered here and exited only in Dispose, so each instance
				// must be disposed.
				if (zf != null)
					zf.UpdateMonitorEnter();
				this.zf = zf;
			}

			public bool MoveNext()
			{
				// Skips entries that IsVimEntry rejects. For example, if only entry 1 of two
				// passes, the first call moves position from -1 through 0 to 1 and returns true.
				// The next call reaches 2, which equals Count, and returns false.
				if (zf == null) return false;

				do
					position++;
				while (position < zf.Count &&
					   !IsVimEntry( zf[ position ].Name ));

				return position < zf.Count;
			}

			/// <returns>null for no result</returns>
			public string GetFirst()
			{
				// Continues from the current position, so it yields the first match only right
				// after construction or Reset.
				if (zf == null) return null;

				do
					position++;
				while (position < zf.Count &&
					   !IsVimEntry( zf[ position ].Name ));

				return position < zf.Count ? Current : null;
			}

			public void Reset()
			{
				position = -1;
			}

			public string Current
			{
				get
				{
					try
					{
						// Yields the entry name without directory or extension, so "dir/model.vim"
						// gives "model".
						return System.IO.Path.GetFileNameWithoutExtension( zf[ position ].Name );
					}
					catch (IndexOutOfRangeException)
					{
						// Reading before the first MoveNext or after the end raises
						// InvalidOperationException, the usual IEnumerator behaviour.
						throw new InvalidOperationException();
					}
				}
			}

			void IDisposable.Dispose()
			{
				if (zf != null)
					zf.UpdateMonitorExit();
			}

			object System.Collections.IEnumerator.Current => Current;
		}

		#endregion

		#region SourceNameWriter

		public class SourceNameWriter
		{
			internal static bool IsCdeSourceName(string old)
			{
				if (old == null) return false;
				// True when the name ends with a space and a provider in parentheses, for example
				// "Plan (X)" when "X" is a listed provider.
				var rez = Project.CDELink.Providers.FirstOrDefault(cde => old.EndsWith(" (" + cde + ")"));
				return rez != null;
			}

			public void UpdateOnConnectToIngegration(SSheet sheet, Project.CDELink cdeLink, Func<Project.CDELink, string> cdeFilenameFactory)
			{
				if (sheet == null)
					return;

				// The factory supplies the name, and the provider is passed alongside it.
				var cde_filename = cdeFilenameFactory(cdeLink);
				sheet.SetSourceName(cde_filename, cdeLink.Provider);
			}

			public void UpdateOnDisconnectFromIntegration(SSheet oldSheet, SSheet newSheet)
			{
				if (oldSheet == null || newSheet == null)
					return;

				var old       = oldSheet.GetSourceName();
				// Used when the old sheet has no source name.
				var good_orig = "n/a";

				if (old != null)
				{
					var cde = Project.CDELink.Providers.FirstOrDefault(cde2 => old.EndsWith(" (" + cde2 + ")"));
					if (cde != null)
						good_orig = old.Substring(0, old.Length - (cde.Length + 3));
					else
						good_orig = oldSheet.GetSourceFilename() ?? good_orig;
				}
				newSheet.SetSourceName( good_orig );
			}

			public void UpdateOnImportFromFile(SSheet sheet, string sheetPath)
			{
				if (sheet == null)
					return;

				string filename = "n/a";
				// Only the file name part is kept, and a null or empty path gives "n/a" for both
				// values.
				if (!string.IsNullOrEmpty(sheetPath)) filename = System.IO.Path.GetFileName(sheetPath);
				sheet.SetSourceFilename(filename);
				sheet.SetSourceName(filename);
			}

			public void UpdateOnImportFromCad(SSheet sheet, string owningFilename)
			{
				if (sheet == null)
					return;

				// always set source filename.
				sheet.SetSourceFilename(owningFilename);

				var sourceName = sheet.GetSourceName();

				// keep a source name that came from a linked CDE.
				var new_one = owningFilename;
				// Any other existing source name is replaced by the owning filename.
				if (IsCdeSourceName(sourceName))
				{
					new_one = sourceName;
				}
				sheet.SetSourceName(new_one);
			}
		}

		#endregion

		#endregion

	}
}
