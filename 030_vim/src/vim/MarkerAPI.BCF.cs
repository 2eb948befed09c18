/*
 * Imports the topics of a parsed BCF file into this project's markers, creating a marker for each
 * topic or extending an existing one that has the same BCF GUID. For each topic it fills a new
 * SMarker from the topic fields. It then interleaves the topic's viewpoints with its date-sorted
 * comments and turns that sequence into markup, difference and text comments whose creation times
 * step forward one tick at a time. For an existing marker it drops the comments already present,
 * checks every permission the change needs, and rejects the topic if any check fails; otherwise it
 * applies the new differences before adding the comments. Uploading is held off for the whole run.
 * The finally block, when the project reference is unchanged, adds newly seen tags, posts the
 * added-marker events for new markers and re-enables uploading.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using amazon.lib;
using MindTouch.IO;
using ICSharpCode.SharpZipLib.Core;

namespace vim
{
	public partial class MarkerAPI
	{
		/// <summary>
		/// Returns Ok with per-topic counters (Created, Updated, Rejected). It returns early with
		/// AccessDenied, UserCancel, or the cancel result of a viewpoint import. Topics whose
		/// folder name is not a GUID, or whose markup or topic is missing, are skipped without
		/// being counted. An exception inside one topic is logged and counted as Rejected, and the
		/// remaining topics still import.
		/// </summary>
		private ImportFromBCFResult bcf_import( IEnvBCF env, string file_name, bcf.BCFFile bcfFile, ralveto.ProgressAsyncInterface progress)
		{
			// The project reference is captured so the finally block can tell whether the project
			// was switched during the import; if it was, tag creation, event posting and
			// re-enabling uploads are skipped.
			ralveto.ProjectReference prjRef=projectReference;

			// hashTags holds the project's current tags; hashTags2 collects, once each, the tags
			// of imported topics that are not yet in the project, for AddTags in the finally
			// block.
			HashSet<string>	hashTags=new HashSet< string>();
			HashSet<string>	hashTags2=new HashSet<string>();
			
			foreach( var tag in tagsList)
				if( hashTags.Contains(tag)==false)
					hashTags.Add( tag);
					
			// Uploading stays disabled while markers are added and changed. The finally block
			// turns it back on when the project is unchanged, and for a cloud project it queues
			// one upload step.
			uploading_disabled=true;
			try
			{
			
				ImportFromBCFResult	rezult=new ImportFromBCFResult{ Result=ResultInfo.Ok};
				// next_create is never changed in this method. So every new marker and every
				// generated comment gets a freshly generated GUID, and the BCF GUIDs survive only
				// in the BcfGuid and BcfViewGuid internal properties.
				bool next_create=true;
			
				// A BCF file without folders is reported as Ok with nothing counted.
				if( bcfFile.folders==null)
					return rezult;
					
				// Without permission to create markers nothing is imported and every topic counts
				// as rejected; e.g. a file with 7 topics returns AccessDenied with Rejected = 7.
				if( IsEnable( null, Marker.OP.CreateMarker)==false)
				{
					rezult.Result=new ResultInfo( amazon.lib.Result.AccessDenied);
					rezult.Stats.Rejected=bcfFile.folders.Count;
					return rezult;
				}

				// Читаю имеющиеся маркеры.
			
				Dictionary< Guid, Marker>	m_old_markers=new Dictionary<Guid, Marker>();
				// Maps each existing marker's BcfGuid internal property to that marker, so a topic
				// imported before can be found again. If two markers carry the same BcfGuid, the
				// first one in markersList wins.
				foreach( var m in markersList)
				{
					if( m.InternalPropertyTryGet( "BcfGuid", out Guid g))
						if( m_old_markers.ContainsKey( g)==false)
							m_old_markers.Add( g, m);
				}

				// Local now in UTC, shifted by the clock offset in seconds. It caps every imported
				// date so that no marker or comment time lands in the future.
				DateTime local_utc_now=DateTime.UtcNow.AddSeconds( ralveto.Utils.LocalClockOffset);

				int markers_count=bcfFile.folders.Count;
				int marker_num=0;
				foreach( var marker in bcfFile.folders)
				{
					// Progress is reported before the topic is processed, so with 4 topics it goes
					// 0, 0.25, 0.5, 0.75, and it reaches 1 only after the loop.
					progress.set(((float)marker_num)/(float)markers_count);
					marker_num++;
					// On cancel the result keeps the counters of the topics already processed.
					// Nothing imported so far is undone here, and the finally block still runs.
					if(progress.isCancelRequest())
					{
						rezult.Result=new amazon.lib.ResultInfo(amazon.lib.Result.UserCancel);
						return rezult;
					}
				
					try
					{
						Guid	ext_guid;
						// The folder name must parse as a GUID; otherwise the error is logged and
						// the topic is skipped without touching the counters.
						try{ ext_guid=new Guid(marker.Name);}catch(Exception e){ Log.Write("{0}", e.ToString());continue;}

						Guid	guid=ext_guid;
						if(next_create)
						{
							guid=Guid.NewGuid();
						}
						
						// A folder without markup, or a markup without a topic, is skipped and not
						// counted.
						if(marker.markup==null)
							continue;
						if( marker.markup.Topic==null)
							continue;

						var m=new SMarker();
						
						// Устанавливаю скрытый GUID.
						
						m.GUID=guid;
						m.update_guid();
						m.version=1;
						
						// Creation date in UTC, capped at local now; a date equal to
						// DateTime.MinValue also becomes now.
						DateTime	creation_utc=marker.markup.Topic.CreationDate.ToUniversalTime();
						if( creation_utc>local_utc_now)
							creation_utc=local_utc_now; // нельзя ставить время в будущее. Считаю маркер созданным сейчас
						if( creation_utc==DateTime.MinValue)
							creation_utc=local_utc_now;

						// Without a modified date the creation date is used instead. The field
						// change times set below all come from these two values or from now.
						DateTime modified_utc;
						if( marker.markup.Topic.ModifiedDateSpecified)
						{
							modified_utc=marker.markup.Topic.ModifiedDate.ToUniversalTime();
							if( modified_utc>local_utc_now)
								modified_utc=local_utc_now; // нельзя ставить время в будущее. Считаю маркер созданным сейчас
							if( modified_utc==DateTime.MinValue)
								modified_utc=local_utc_now;
						}
						else
							modified_utc=creation_utc;
							
						// Устанавливаю данные создавшего.
						m.created=creation_utc;
						// The reporter is the modifying author, with the modified time, when the
						// topic has one; otherwise it is the creation author with the creation
						// time. An empty result falls back to the current user's e-mail.
						m.reporter=marker.markup.Topic.CreationAuthor;
						m.t_reporter=creation_utc;
						if( string.IsNullOrEmpty(marker.markup.Topic.ModifiedAuthor)==false)
						{
							m.reporter=marker.markup.Topic.ModifiedAuthor;
							m.t_reporter=modified_utc;
						}
						if( string.IsNullOrEmpty(m.reporter))
						{
							m.reporter=UserInfo.CurrentUserEMail;
						}
						if( m.t_reporter==DateTime.MinValue)
							m.t_reporter=local_utc_now;
							
						// Устанавливаю заголовок.
						
						m.title=marker.markup.Topic.Title;
						if( m.title==null)
							m.title="";
						// The title is capped at 255 characters, and only a shorter title gets ':
						// ' plus the description, cut so that the total stays within 255. E.g. a
						// 250-character title and a 10-character description give 250+2+10=262 >
						// 255, so desc_len = 3 and the result is exactly 255 long. A title of 253,
						// 254 or 255 characters gives desc_len 0, -1 or -2, so no description is
						// added.
						int title_len=m.title.Length;
						if( title_len>255)
						{
							m.title=m.title.Substring(0, 255);
						}
						else
						if( string.IsNullOrEmpty(marker.markup.Topic.Description)==false)
						{
							var desc=marker.markup.Topic.Description;
							int desc_len=desc.Length;
							if( title_len+2+desc_len>255)
							{
								desc_len=255-title_len-2;
								if(desc_len>0)
									desc=desc.Substring(0, desc_len);
								else
									desc=null;
							}
							if( desc!=null)
							{
								m.title=m.title+": "+desc;
								m.InternalPropertySet( "desc", desc); // короткое описание прийдётся сохранять здесь
							}
						}
						// The title's change time is the topic's modified time, even when the
						// title was not changed.
						m.t_title=modified_utc;
						
						// Информация назначения.
						
						m.assigned=marker.markup.Topic.AssignedTo;
						// t_assigned is set whenever AssignedTo is not null, even when it is
						// empty. An empty or null assignee then becomes the current user, and the
						// time falls back to now only if none was set.
						if(m.assigned!=null)
							m.t_assigned=modified_utc;
						if( string.IsNullOrEmpty(m.assigned))
						{
							m.assigned=UserInfo.CurrentUserEMail;
						}
						if( m.t_assigned==DateTime.MinValue)
							m.t_assigned=local_utc_now;

						// The deadline and its time are set only when the topic flags a due date;
						// otherwise both keep their defaults.
						if( marker.markup.Topic.DueDateSpecified)
						{
							m.deadline=marker.markup.Topic.DueDate.ToUniversalTime();
							m.t_deadline=modified_utc;
						}

						// Оригинальный GUID маркера BCF.
						m.InternalPropertySet( "BcfGuid", new Guid(marker.Name));
						m.t_internal_properties=modified_utc;
						
						// Устанавливаю состояние маркера.

						if( string.IsNullOrEmpty(marker.markup.Topic.TopicStatus)==false)
						{
							try
							{
								// Status names are matched exactly, with case, and some have two
								// spellings. An unknown value leaves both status and t_status
								// unset, so no status is taken from the topic.
								switch( marker.markup.Topic.TopicStatus)
								{
								case "Open":
								case "ReOpened":
									m.status=SMarker.StatusEnum.Open;
									m.t_status=modified_utc;
									break;
								case "InProgress":
								case "In Progress":
								case "Assigned":
									m.status=SMarker.StatusEnum.InProgress;
									m.t_status=modified_utc;
								break;
								case "Solved":
								case "Resolved":
									m.status=SMarker.StatusEnum.Solved;
									m.t_status=modified_utc;
								break;
								case "Closed":
									m.status=SMarker.StatusEnum.Closed;
									m.t_status=modified_utc;
								break;
								}
							}
							catch{}
						}

						// Приоритет.

						if( string.IsNullOrEmpty(marker.markup.Topic.Priority)==false)
						{
							try
							{
								// Priority accepts either the name or its digit from 0 to 5. Any
								// other text leaves priority and t_priority unset.
								switch( marker.markup.Topic.Priority)
								{
								case "None":
								case "0":
									m.priority=SMarker.PriorityEnum.None;
									m.t_priority=modified_utc;
								break;
								case "Trivial":
								case "1":
									m.priority=SMarker.PriorityEnum.Trivial;
									m.t_priority=modified_utc;
								break;
								case "Minor":
								case "2":
									m.priority=SMarker.PriorityEnum.Minor;
									m.t_priority=modified_utc;
								break;
								case "Major":
								case "3":
									m.priority=SMarker.PriorityEnum.Major;
									m.t_priority=modified_utc;
								break;
								case "Critical":
								case "4":
									m.priority=SMarker.PriorityEnum.Critical;
									m.t_priority=modified_utc;
								break;
								case "Blocker":
								case "5":
									m.priority=SMarker.PriorityEnum.Blocker;
									m.t_priority=modified_utc;
								break;
								}
							}
							catch{}
						}
						
						// Устанавливаю тэги.
						
						m.tags=bcf_tags( file_name, marker.markup.Topic);
						m.t_tags=creation_utc;

						// Комментарии.	
						
						List< bcf.Comment>	m_comments=new List<bcf.Comment>();
						if( marker.markup.Comment!=null)
						{
							for( int c=0; c<marker.markup.Comment.Length; c++)
							{
								var comment=marker.markup.Comment[c];
								if( comment!=null)
									m_comments.Add( comment);
							}
						}
						
						// Comments are ordered by date, oldest first. List.Sort is not stable, so
						// comments with equal dates may come out in either order.
						m_comments.Sort( (bcf.Comment a, bcf.Comment b) =>
							{
								return DateTime.Compare(a.Date, b.Date);
							});
								
						// Создаю список видов.
					
						var	m_viewpoints=new Dictionary< string, bcf.ViewPoint>(); // Тут виды, которые не используются в комментариях.						
						var	m_viewpoints1=marker.viewpoints;
						var m_snapshots2=marker.snapshots;
						var m_viewpoints3=new List< object>(); // тут чередование.
						// When the markup lists no viewpoints, one viewpoint with a new GUID is
						// made from the folder's single viewpoint and snapshot, registered under
						// fixed file names in new one-entry maps. It joins the sequence only when
						// both the viewpoint and the snapshot exist.
						if( marker.markup.Viewpoints==null)
						{
							var vp=new bcf.ViewPoint();
							vp.Guid=Guid.NewGuid().ToString();
							if( marker.viewpoint!=null)
							{
								m_viewpoints1=new Dictionary<string, bcf.VisualizationInfo>(1);
								m_viewpoints1.Add( "viewpoint.bcfv", marker.viewpoint);
								vp.Viewpoint="viewpoint.bcfv";
							}
							if( marker.snapshot!=null)
							{
								m_snapshots2=new Dictionary<string, bcf.SnapShot>(1);
								m_snapshots2.Add( "snapshot.png", marker.snapshot);
								vp.Snapshot="snapshot.png";
							}
							if( marker.viewpoint!=null && marker.snapshot!=null)
								m_viewpoints3.Add( vp);
						}
						else
						if( marker.markup.Viewpoints.Length>0)
						{
							// For viewpoints with duplicate GUIDs, the first entry is kept.
							for( int vp=0; vp<marker.markup.Viewpoints.Length; vp++)
							{
								var viewpoint=marker.markup.Viewpoints[vp];
								if(m_viewpoints.ContainsKey( viewpoint.Guid)==false)
									m_viewpoints.Add( viewpoint.Guid, viewpoint);
							}
						}
						
						// Each comment is preceded by the viewpoint it refers to the first time
						// that viewpoint is referenced. The viewpoint is then removed from
						// m_viewpoints, so it appears only once. A reference to an unknown or
						// already placed viewpoint adds just the comment.
						for( int to_c=0; to_c<m_comments.Count; to_c++)
						{
							var comment=m_comments[to_c];
							if( comment.Viewpoint!=null)
							{
								var guid_view=comment.Viewpoint.Guid;
								bcf.ViewPoint view;
								if(m_viewpoints.TryGetValue( guid_view, out view))
								{
									m_viewpoints3.Add( view);
									m_viewpoints.Remove( guid_view);
								}
							}
							m_viewpoints3.Add( comment);
						}
						// Viewpoints that no comment refers to are placed afterwards. One with an
						// Index goes in front of the sequence entry whose Index is the nearest
						// larger one, or at the end if there is none. One without an Index goes at
						// the end. Their order follows the dictionary enumeration.
						if( m_viewpoints.Count>0)
						{
							foreach( var vp in m_viewpoints)
							{
								var viewpoint=vp.Value;
								if( viewpoint.IndexSpecified)
								{
									// insert viewpoint
									int ins_index=-1;
									// vp_n keeps the smallest distance found so far, and on equal
									// distance the earlier position wins. E.g. with sequence
									// viewpoints of Index 2 at position 0 and Index 5 at position
									// 3, a viewpoint with Index 4 gives distance 1 at position 3
									// and is inserted there. A viewpoint with Index 7 finds no
									// larger Index and is appended.
									for( int vp_n=0,vp_c=0; vp_c<m_viewpoints3.Count; vp_c++)
									{
										var vp_cmp=m_viewpoints3[vp_c] as bcf.ViewPoint;
										if(vp_cmp!=null)
										{
											if(vp_cmp.IndexSpecified)
											{
												if( viewpoint.Index<vp_cmp.Index)
												{
													int dist=vp_cmp.Index-viewpoint.Index;
													if( ins_index==-1 || dist<vp_n)
													{
														ins_index=vp_c;
														vp_n=dist;
													}
												}
											}
										}
									}
									if( ins_index!=-1)
										m_viewpoints3.Insert( ins_index, viewpoint);
									else
										m_viewpoints3.Add( viewpoint);
								}
								else
								{
									m_viewpoints3.Add( viewpoint);
								}
							}
						}
						
						// Создаю комментарии.
						
						var m_c=new List< Marker.Comment>();
						// m_c collects the marker comments in creation order. m_prev receives the
						// first viewpoint's view and snapshot, and later serves as the view state
						// that the first new difference for an existing marker is completed
						// against.
						var m_prev=new SMarker();
						
						// Ищу первый вид и просматриваю его и все закомментированные. Создаю комментарии с различиями для них, снимки и концентрирую для них вид в marker.
						if( m_viewpoints3.Count>0)
						{
							var view=m_viewpoints3[0] as bcf.ViewPoint;
							// trying is the creation time given to each generated comment. It
							// advances one tick per comment so that the comments keep their
							// sequence order.
							DateTime	trying=m.created;
							int to_c=0;
							
							if( view!=null)
							{
								// A leading viewpoint is imported straight into m, so it becomes
								// the marker's own view rather than a difference comment. If that
								// import fails without cancelling, to_c stays 0 and the loop below
								// handles the same viewpoint again as a difference.
								var rez=bcf_importViewpoint( env, m, m.created, m_viewpoints1, m_snapshots2, view, true);
								if(rez.res==amazon.lib.Result.UserCancel)
								{
											
									rezult.Result=rez;
									return rezult;
								}
							
								if(rez.IsOk)
								{
									// BcfViewGuid records which BCF viewpoint the marker's view
									// reflects; the matching of existing comments below compares
									// against it.
									m.InternalPropertySet( "BcfViewGuid", new Guid(view.Guid));
									
									bcf_copyViewAndSnapshot( m, m_prev);
									// When the first view has a snapshot, a markups comment is
									// built around a copy of its image streams, and m's markups
									// point at that comment's GUIDs.
									if(m.snapshot!=null)
									{
										var mc=new SMarker.Comment();
										mc.type=SMarker.Comment.CommentType.Markups;
										mc.reporter=m.reporter;
										mc.GUID=Guid.NewGuid();
										mc.created=trying;
										mc.filename="snapshot";
										mc.mime_type=Marker.BaseAttachmentComment.Mime[2];
										mc.size=m.snapshot.data_original.Length;
										mc.sub_markups=m.snapshot.filename;
										mc.sub_markups_type=m.snapshot.sub_markups_type;
										mc.update_guid();
										
										var stream=new MindTouch.IO.ChunkedMemoryStream();
										// The image is copied into a new stream in 64 KB chunks.
										// The source is rewound to 0 so the snapshot's own stream
										// can still be read from the start, and the copy is
										// rewound too.
										StreamUtils.Copy( m.snapshot.data_original, stream, new byte[64*1024]);
										m.snapshot.data_original.Position=0;
										stream.Position=0;
										mc.data_original=stream;
										
										if( m.snapshot.data_small!=null)
										{
											stream=new MindTouch.IO.ChunkedMemoryStream();
											StreamUtils.Copy( m.snapshot.data_small, stream, new byte[64*1024]);
											m.snapshot.data_small.Position=0;
											stream.Position=0;
											mc.data_small=stream;
										}
										
										var mup=new Marker.MarkupsComment();
										mup.from( mc);
										m_c.Add( mup); // от snapshot'а будет подстановка из среды
										m.markups=null; // подстановка из snapshot'а
										m.t_markups=trying;
										m.markups_comment_guid=mc.guid; // подстановка из среды
										m.markups_comment_GUID=mc.GUID; // подстановка из среды
									}
									
									trying=trying.AddTicks(1);
									// Setting to_c to 1 makes the loop start after the view just
									// consumed.
									to_c=1;
								}
							}
						
							for( ; to_c<m_viewpoints3.Count; to_c++)
							{
								view=m_viewpoints3[to_c] as bcf.ViewPoint;
								if(view!=null)
								{
									Guid	c_guid;
									// A viewpoint GUID that does not parse is logged, and that
									// viewpoint produces no comment.
									try{ c_guid=new Guid(view.Guid);}catch(Exception e){ Log.Write("{0}", e.ToString());continue;}
									if(next_create)
									{
										c_guid=Guid.NewGuid();
									}
									// Each later viewpoint becomes a Differences comment. It is
									// imported into a separate SMarker, and each view field that
									// differs from m is recorded as prev and new and copied into
									// m. In this way m always holds the latest view and each
									// difference is relative to the one before.
									SMarker.Comment mc=new SMarker.Comment();
									mc.type=SMarker.Comment.CommentType.Differences;
									mc.differences=Marker.Field.None;
									mc.prev_marker=new SMarker.Diff();
									mc.new_marker=new SMarker.Diff();
									mc.reporter=m.reporter;
									mc.GUID=c_guid;
									mc.created=trying;
									mc.update_guid();
									
									SMarker	m_concrete=new SMarker();
									m_concrete.version=1;
									
									// m_concrete gets the current tick as the time for the fields
									// it imports, so the copied change times follow the comment
									// order.
									var rez=bcf_importViewpoint( env, m_concrete, trying, m_viewpoints1, m_snapshots2, view, false);
									
									if(rez.res==amazon.lib.Result.UserCancel)
									{
										rezult.Result=rez;
										return rezult;
									}
								
									// bind3d
									if( Marker.Bind3d.IsEquals( m.bind3d, m_concrete.bind3d)==false)
									{
										mc.prev_marker.bind3d=m.bind3d;
										mc.new_marker.bind3d=m_concrete.bind3d;
										m.bind3d=m_concrete.bind3d;
										m._t_bind3d=m_concrete._t_bind3d;
										
										mc.differences|=Marker.Field.Bind3d;
									}
									// camera
									if( Marker.CameraTransform.IsEquals( m.camera, m_concrete.camera)==false)
									{
										mc.prev_marker.camera=m.camera;
										mc.new_marker.camera=m_concrete.camera;
										m.camera=m_concrete.camera;
										m._t_camera=m_concrete._t_camera;
										
										mc.differences|=Marker.Field.Camera;
									}
									// lines
									if( Marker.Line.IsEquals( m.lines, m_concrete.lines)==false)
									{
										mc.prev_marker.lines=m.lines;
										mc.new_marker.lines=m_concrete.lines;
										m.lines=m_concrete.lines;
										m.t_lines=m_concrete.t_lines;
										
										mc.differences|=Marker.Field.Lines;
									}
									// visual operations
									if( SMarker.VisualOperations.IsEquals(m.visual_operations, m_concrete.visual_operations)==false)
									{
										mc.prev_marker.visual_operations=m.visual_operations;
										mc.new_marker.visual_operations=m_concrete.visual_operations;
										m.visual_operations=m_concrete.visual_operations;
										m.t_visual_operations=m_concrete.t_visual_operations;
										
										mc.differences|=Marker.Field.VisualOperations;
									}
									// sectioncuts
									if( Marker.Plane.IsEquals( m.sectioncuts, m_concrete.sectioncuts)==false)
									{
										mc.prev_marker.sectioncuts=m.sectioncuts;
										mc.new_marker.sectioncuts=m_concrete.sectioncuts;
										m.sectioncuts=m_concrete.sectioncuts;
										m._t_sectioncuts=m_concrete._t_sectioncuts;
										
										mc.differences|=Marker.Field.Sectioncuts;
									}
									// snapshot
									if( SMarker.Snapshot.IsEquals( m.snapshot, m_concrete.snapshot)==false)
									{
										mc.prev_marker.snapshot=m.snapshot;
										mc.new_marker.snapshot=m_concrete.snapshot;
										m.snapshot=m_concrete.snapshot;
										m._t_snapshot=m_concrete._t_snapshot;
										
										mc.differences|=Marker.Field.Snapshot;
									}
									// internal properties.
									// Тут присутствует только guid комментария BCF.
									mc.prev_marker.internal_properties=new SMarker.InternalProperties( m.internal_properties);
									
									var view_guid=new Guid(view.Guid);
									m.InternalPropertySet( "BcfViewGuid", view_guid);
									
									// запись	
									mc.new_marker.internal_properties=new SMarker.InternalProperties( m.internal_properties);
									mc.differences|=Marker.Field.InternalProperties;
									
									var comment_diff=new Marker.DiffComment();
									comment_diff.from( mc);
									m_c.Add( comment_diff);
									
									// The next comment is one tick later.
									trying=trying.AddTicks(1);
									
									// A snapshot change to a present snapshot also adds a separate
									// markup comment one tick later, which carries a copy of the image streams.
									if((mc.differences&Marker.Field.Snapshot)!=0 && m.snapshot!=null)
									{
										// Вставляю дополнительный комментарий с markups Snapshot'a
										SMarker.Comment mc2=new SMarker.Comment();
										mc2.type=SMarker.Comment.CommentType.Markups;
										mc2.reporter=m.reporter;
										mc2.GUID=Guid.NewGuid();
										mc2.created=trying;
										mc2.filename="snapshot";
										mc2.mime_type=Marker.BaseAttachmentComment.Mime[2];
										mc2.size=m.snapshot.data_original.Length;
										mc2.sub_markups=m.snapshot.filename;
										mc2.sub_markups_type=m.snapshot.sub_markups_type;
										mc2.update_guid();
										
										var stream=new MindTouch.IO.ChunkedMemoryStream();
										StreamUtils.Copy( m.snapshot.data_original, stream, new byte[64*1024]);
										m.snapshot.data_original.Position=0;
										stream.Position=0;
										mc2.data_original=stream;
										
										if( m.snapshot.data_small!=null)
										{
											stream=new MindTouch.IO.ChunkedMemoryStream();
											StreamUtils.Copy( m.snapshot.data_small, stream, new byte[64*1024]);
											m.snapshot.data_small.Position=0;
											stream.Position=0;
											mc2.data_small=stream;
										}
										
										// m's markups now point at this newer markups comment
										// instead of the earlier one.
										m.markups=null; // подстановка из snapshot'а
										m.t_markups=trying;
										m.markups_comment_guid=mc2.guid; // подстановка из среды
										m.markups_comment_GUID=mc2.GUID; // подстановка из среды
										
										var mup=new Marker.MarkupsComment();
										mup.from( mc2);
										m_c.Add( mup); // от snapshot'а будет подстановка из среды
										
										trying=trying.AddTicks(1);
									}
								}
								else
								{
									// Anything that is not a viewpoint is a bcf.Comment. One with
									// empty text produces no marker comment.
									var comment=m_viewpoints3[to_c] as bcf.Comment;
									if( string.IsNullOrEmpty(comment.Comment1))
										continue; // нет текста
										
									// Создаю комментарий на основе bcf комментария.
									trying=comment.Date.ToUniversalTime();
									// A text comment takes its own BCF date, capped at now. That
									// date also becomes the base time for the generated comments
									// that follow it.
									if( trying>local_utc_now)
										trying=local_utc_now; // нельзя ставить время в будущее. Считаю маркер созданным сейчас

									Guid	c_guid;
									// A comment GUID that does not parse is logged, and the
									// comment is skipped.
									try{ c_guid=new Guid(comment.Guid);}catch(Exception e){ Log.Write("{0}", e.ToString());continue;}
									if(next_create)
									{
										c_guid=Guid.NewGuid();
									}
									var mc=new SMarker.Comment();
									mc.type=SMarker.Comment.CommentType.Text;
									mc.created=trying;
									mc.reporter=comment.Author;
									mc.text=comment.Comment1;
									mc.GUID=c_guid;
									if( mc.reporter==null)
										mc.reporter=string.Empty;
									mc.update_guid();
									
									var c=new Marker.TextComment("");
									c.from( mc);
									// The original BCF comment GUID and its viewpoint GUID are
									// kept as internal properties. A viewpoint GUID that does not
									// parse is only logged, and the comment is still added.
									c.InternalPropertySet( "BcfGuid", new Guid(comment.Guid));
									if( comment.Viewpoint!=null && comment.Viewpoint.Guid!=null)
									{
										try
										{
											c.InternalPropertySet( "BcfViewGuid", new Guid(comment.Viewpoint.Guid));
										}
										catch( Exception e)
										{
											Log.Write("{0}", e.ToString());
										}
									}
									
									m_c.Add( c);
									
									// устанавливаю затиски на времена создания комментариев.
									if( m_c.Count>1)
									{
										// Generated comments placed since the previous text
										// comment are pulled back to end one tick apart just
										// before this text comment. E.g. a difference and then a
										// markups comment before a text comment dated T become T-2
										// and T-1 ticks. The first markups comment met while
										// walking back, the latest one, also sets m.t_markups to
										// its new time.
										bool unset=true;
										var prev=trying;
										for( int pc=m_c.Count-2; pc>=0; pc--)
										{
											Marker.Comment m_pc=m_c[pc];
											if( m_pc is Marker.TextComment)
												break; // текст не двигаю
											prev=prev.Subtract( new TimeSpan(1)); // на минимальный интервал назад.
											m_pc.SetCreated( prev);
											if( m_pc is Marker.MarkupsComment)
												if( unset)
												{
													// устанавливаю модификацию маркапа коммениатрия на правильное место, чтобы оно сработало, так как она устанавливается до добавления всех таких комментариев
													unset=false;
													m.t_markups=prev;
												}
										}
									}
							
									// The next comment is one tick later.
									trying=trying.AddTicks(1);
								}
							}
						}

						// Новые тэги проекта.
						if( cache.IsEnable( null, Marker.OP.CreateTag, false))
						{
							if( m.tags!=null)
							{
								foreach( var tag in m.tags)
									if( hashTags.Contains( tag)==false && hashTags2.Contains( tag)==false)
										hashTags2.Add( tag);
							}
						}

						// Создаю или добавляю маркер по полученнным данным.
						
						Marker	mark=GetLoaded( ext_guid);
						if( mark==null)
							m_old_markers.TryGetValue( new Guid(marker.Name), out mark);
						if( mark!=null)
						{
							// Нашёл, ищу различия и отмечаюсь как обновлённый.
							m.GUID=mark.GUID;
							// From here on, m carries the existing marker's GUID for everything it
							// is passed to.
							m.update_guid();
						
							var old=mark.orderComments;
							bool found=false;
							// The while(true) runs once and serves as a block. A failed permission
							// check breaks out with found still false, so the topic counts as
							// rejected before the marker itself is changed. Reaching the end sets
							// found and counts the topic as updated.
							while( true)
							{
								/*
								В BCF один маркер имеет одну дату изменения.
								*/
								
								// найти с какого indx'a можно добавлять комментарии. Он должен быть новее всего, что есть.
	
								bool diff_added=false;
								bool markups_added=false;

								if( m_c.Count>0)
								{
									if(old.Count>0)
									{
										// i_first ends as the index in m_c just after the newest
										// comment that the existing marker already has, so
										// everything before it was imported earlier. It stays 0
										// when nothing matches, and then every comment counts as
										// new.
										int i_first=0;
										int c_index;
										int o_index;
										
										// Различия.
										for( c_index=m_c.Count-1; c_index>=0; c_index--)
										{
											var c_comment=m_c[c_index];
											if(c_comment is Marker.DiffComment)
											{
												var c_comment_d=c_comment as Marker.DiffComment;

												// exist BcfViewGuid?
												if( c_comment_d.New.InternalPropertyTryGet( "BcfViewGuid", out Guid c_view))
												{
													// exist BcfViewGuid in Marker?
													if( mark.InternalPropertyTryGet( "BcfViewGuid", out Guid mark_view))
													{
														// compare BcfGuid
														if(c_view==mark_view)
														{
															// нашёл вид
															o_index=old.Count;
															i_first=c_index+1;
															break;
														}
													}
													
													// search
													for( o_index=old.Count-1; o_index>=0; o_index--)
													{
														var o_comment=old[o_index];

														if(c_view == o_comment.GUID)
														{
															// нашёл вид
															i_first=c_index+1;
															break;
														}

														// comment diff compare markup from b_comment.new_marker
														// OR
														// markup compare prevision viewguid
														if(o_comment is Marker.DiffComment)
														{
															var o_comment_d=o_comment as Marker.DiffComment;
															if(o_comment_d.New.InternalPropertyTryGet( "BcfViewGuid", out Guid o_view))
															{
																if(c_view==o_view)
																{
																	// нашёл вид
																	i_first=c_index+1;
																	break;
																}
															}
														}
														else
														if(o_comment is Marker.MarkupsComment)
														{
															if(c_view == o_comment.GUID)
															{
																// нашёл вид
																i_first=c_index+1;
																break;
															}
														}
													}
													
													if(o_index>=0)
													{
														// нашёл и закончил.
														break;
													}
												}
											}
											else
											if(c_comment is Marker.TextComment)
											{
												var c_comment_d=c_comment as Marker.TextComment;

												// exist BcfGuid?
												if( c_comment_d.InternalPropertyTryGet( "BcfGuid", out Guid c_guid))
												{
													// search
													for( o_index=old.Count-1; o_index>=0; o_index--)
													{
														var o_comment=old[o_index];

														if(c_guid == o_comment.GUID)
														{
															// нашёл коммент
															i_first=c_index+1;
															break;
														}

														// comment text with internal BcfGuid?
														if(o_comment.InternalPropertyTryGet( "BcfGuid", out Guid o_guid))
														{
															if(c_guid==o_guid)
															{
																// нашёл коммент
																i_first=c_index+1;
																break;
															}
														}
													}
													
													if(o_index>=0)
													{
														// нашёл и закончил.
														break;
													}
												}
											}
											else
											if( c_comment is Marker.MarkupsComment)
											{
												var c_comment_d=c_comment as Marker.MarkupsComment;
												
												// найти комментарий с таким же markup
												Guid markupGuid=Guid.Empty;
												try
												{
													// The markups file name is expected to start with a
													// GUID before its first dot. With no dot, or with
													// text that is not a GUID, the exception is
													// swallowed and markupGuid stays Guid.Empty.
													markupGuid=new Guid(c_comment_d.sub_markups.Substring(0, c_comment_d.sub_markups.IndexOf('.')));
												}
												catch{}
												// A markups comment matches an old markups comment
												// with the same file name or the file's GUID. It
												// also matches an old difference whose own GUID, or
												// whose new or previous BcfViewGuid, equals the
												// file's GUID.
												for( o_index=old.Count-1; o_index>=0; o_index--)
												{
													var o_comment=old[o_index];
													
													if( o_comment is Marker.MarkupsComment)
													{
														var o_comment_d=o_comment as Marker.MarkupsComment;
														if( string.Equals(c_comment_d.sub_markups, o_comment_d.sub_markups) || o_comment_d.GUID==markupGuid)
														{
															// нашёл коммент
															i_first=c_index+1;
															break;
														}
													}
													else
													if(o_comment is Marker.DiffComment)
													{
														// have BcfGuid?
														var o_comment_d=o_comment as Marker.DiffComment;
														if(o_comment_d.GUID==markupGuid)
														{
															// нашёл
															i_first=c_index+1;
															break;
														}
														
														// exist BcfViewGuid in Marker?
														if(o_comment_d.New.InternalPropertyTryGet( "BcfViewGuid", out Guid o_view))
														{
															// compare BcfViewGuid
															if(markupGuid==o_view)
															{
																// нашёл
																i_first=c_index+1;
																break;
															}
														}

														if(o_comment_d.Prev.InternalPropertyTryGet( "BcfViewGuid", out o_view))
														{
															// compare BcfViewGuid
															if(markupGuid==o_view)
															{
																// нашёл
																i_first=c_index+1;
																break;
															}
														}
													}
												}
												// The comment also matches when the file GUID equals
												// bcf_nextGuid of the marker's GUID; this check runs
												// after the search.
												if(bcf_nextGuid(mark.GUID)==markupGuid)
												{
													// нашёл
													i_first=c_index+1;
													break;
												}
												if(o_index>=0)
												{
													// нашёл и закончил.
													break;
												}
											}
										}
										
										// Nothing matched, and the first new comment is a markups
										// comment whose file differs from the marker's current
										// snapshot. So a Snapshot and InternalProperties
										// difference is put in front of it, one tick earlier. It
										// moves the marker from its current snapshot and
										// properties to those of the first view.
										if(i_first==0 && m_c[0] is Marker.MarkupsComment)
										{
											// Проверяю совпадает ли snapshot.
											// Если нет, то добавляем из новых комментариев.
											var markup_comment=m_c[0] as Marker.MarkupsComment;
											if( mark.snapshot==null || string.Equals( mark.snapshot.Filename, markup_comment.sub_markups)==false)
											{
												var mc=new SMarker.Comment();
												mc.type=SMarker.Comment.CommentType.Differences;
												mc.differences=Marker.Field.None;
												mc.prev_marker=new SMarker.Diff();
												mc.new_marker=new SMarker.Diff();
												mc.reporter=m.reporter;
												mc.GUID=Guid.NewGuid();
												mc.created=markup_comment.Created.Subtract( new TimeSpan(1));
												mc.update_guid();
												
												// запись
												if( mark.snapshot!=null)
													mc.prev_marker.snapshot=mark.snapshot.create();
												mc.new_marker.snapshot=m_prev.snapshot;
												mc.differences|=Marker.Field.Snapshot;
												
												// запись
												if(mark.internal_properties!=null)
													mc.prev_marker.internal_properties=new SMarker.InternalProperties( mark.internal_properties);
												mc.new_marker.internal_properties=new SMarker.InternalProperties( m_prev.internal_properties);
												mc.differences|=Marker.Field.InternalProperties;
												
												var comment_diff=new Marker.DiffComment();
												comment_diff.from( mc);
												m_c.Insert( 0, comment_diff);
											}
										}
										
										// Update marker
										diff_added=false;
										// diff_added and markups_added look only at the comments
										// that will actually be added.
										for( int cu=i_first; cu<m_c.Count; cu++)
											if(m_c[cu] is Marker.DiffComment)
												diff_added=true;
											else
											if(m_c[cu] is Marker.MarkupsComment)
												markups_added=true;

										// Если новые комментарии не были добавлены, то m не нужно менять.													
										if( diff_added)
										{
											// Differences already on the marker are replayed into
											// m_prev in order, so m_prev ends at the view state of
											// the last comment imported earlier. Each field's time
											// becomes the creation time of that difference. This
											// runs only when new differences follow.
											for( int cu=0; cu<i_first; cu++)
											{
												var diff=m_c[cu] as Marker.DiffComment;
												if( diff!=null)
												{
													var md=diff.create();

													if( (md.differences&Marker.Field.Bind3d)!=0)
													{
														m_prev.bind3d=md.new_marker.bind3d;
														m_prev._t_bind3d=md.created;
													}
													if( (md.differences&Marker.Field.Camera)!=0)
													{
														m_prev.camera=md.new_marker.camera;
														m_prev.t_camera=md.created;
													}
													if( (md.differences&Marker.Field.Lines)!=0)
													{
														m_prev.lines=md.new_marker.lines;
														m_prev.t_lines=md.created;
													}
													if( (md.differences&Marker.Field.VisualOperations)!=0)
													{
														m_prev.visual_operations=md.new_marker.visual_operations;
														m_prev.t_visual_operations=md.created;
													}
													if( (md.differences&Marker.Field.Sectioncuts)!=0)
													{
														m_prev.sectioncuts=md.new_marker.sectioncuts;
														m_prev.t_sectioncuts=md.created;
													}
													if( (md.differences&Marker.Field.InternalProperties)!=0)
													{
														m_prev.internal_properties=md.new_marker.internal_properties;
														m_prev.t_internal_properties=md.created;
													}
													if( (md.differences&Marker.Field.Snapshot)!=0)
													{
														m_prev.snapshot=md.new_marker.snapshot;
														m_prev.t_snapshot=md.created;
													}
													diff.from( md);
												}
											}
										}
										
										// Удаляю добавленные.
										m_c.RemoveRange( 0, i_first);
									}
									else
									{
										// Проверяю есть ли комментарии.
										
										for( int cc=0; cc<m_c.Count; cc++)
										{
											// The marker has no comments yet, so all of m_c is
											// new.
											if( m_c[cc] is Marker.DiffComment)
												diff_added=true;
											else
											if( m_c[cc] is Marker.MarkupsComment)
												markups_added=true;
										}

									}
								}
												
								// дата модификации пользователя по данным
								m.t_reporter=DateTime.MinValue;
								// For an existing marker, reporter, title, assignee, deadline and
								// priority are not taken from the BCF. Their MinValue times mark
								// them as not to update, as the status branch below does.
								m.t_title=DateTime.MinValue;
								m.t_assigned=DateTime.MinValue;
								m.t_deadline=DateTime.MinValue;
								m.t_priority=DateTime.MinValue;
								
								// setting and permissions.
								if( m.t_status!=DateTime.MinValue && IsEnable( mark, Marker.OP.EditStatus)==false)
									break;
								// A status that came with the topic needs EditStatus, or the topic
								// is rejected. It is applied only if its time is later than the
								// marker's, the values differ by number and the marker is not
								// InProgress; closing also needs CloseIssue. Otherwise t_status is
								// set to MinValue and the marker keeps its status.
								if( m.t_status>mark.t_Status && (int)m.status!=(int)mark.Status && mark.Status!=Marker.StatusEnum.InProgress)
								{
									if(m.status==SMarker.StatusEnum.Closed)
										if( IsEnable( mark, Marker.OP.CloseIssue)==false)
											break;
									m.t_status=modified_utc;
								}
								else
									m.t_status=DateTime.MinValue; // не обновлять
									
								m.tags=null; // не обновлять
								m.t_tags=DateTime.MinValue;
								var tags=bcf_tags( file_name, marker.markup.Topic);
								// The EditTags check applies only when the imported tags would
								// change the issue. _addTags merges them once every check has passed.
								if( mark.tagsSet!=null && tags.Exists( tag=> mark.tagsSet.Contains( tag)==false))
								{
									if( IsEnable( mark, Marker.OP.EditTags)==false)
										break;
								}
								
								// Маркап.
								// отослать markup и приконсолидировать маркапы в нём, а остальное слать с комментариями.
								
								if( markups_added)
								{
									// New markups comments need EditMarkup and take the topic's
									// modified time. Without them, markups are marked as not to
									// update.
									if( IsEnable( mark, Marker.OP.EditMarkup)==false)
										break;
									m.t_markups=modified_utc;
								}
								else
									m.t_markups=DateTime.MinValue;
								

								
								// New comments may not predate the marker's creation or its newest
								// existing comment, and any that would are moved to now. E.g. with
								// the newest old comment at 10:00, new ones at 09:00 and 09:05
								// both become now, because last_dt is now after the first move.
								var last_dt=mark.Created;
								foreach( var c in old)
									if( last_dt<c.Created)
										last_dt=c.Created;
								for( int cc=0; cc<m_c.Count; cc++)
								{
									var cm=m_c[cc];
									if(cm.Created<last_dt)
									{
										cm.SetCreated( local_utc_now);
										last_dt=local_utc_now;
									}
								}
									
								// Добавить комментарии.
								if(	diff_added)
								{
									// Adding differences needs CreateComment and
									// ChangeInternalProperties. It also needs the permission for
									// each view field that m carries a time for. Any refusal
									// rejects the topic.
									if( IsEnable( mark, Marker.OP.CreateComment)==false)
										break;
									if( IsEnable( mark, Marker.OP.ChangeInternalProperties)==false)
										break;
									if( (m._t_bind3d!=DateTime.MinValue || m.t_camera!=DateTime.MinValue) && IsEnable( mark, Marker.OP.ChangeCamera)==false)
										break;
									if( m.t_snapshot!=DateTime.MinValue && IsEnable( mark, Marker.OP.EditMarkup)==false)
										break;
									if( m.t_selections!=DateTime.MinValue && IsEnable( mark, Marker.OP.ChangeSelection)==false)
										break;
									if( m.t_sectioncuts!=DateTime.MinValue && IsEnable( mark, Marker.OP.ChangeSectioncuts)==false)
										break;
									if( m.t_sheet!=DateTime.MinValue && IsEnable( mark, Marker.OP.ChangeSheet)==false)
										break;
									if( m.t_clash!=DateTime.MinValue && IsEnable( mark, Marker.OP.ChangeClash)==false)
										break;
									if( m.t_vis_select!=DateTime.MinValue && IsEnable( mark, Marker.OP.ChangeVisibilitySelection)==false)
										break;
									if( m.t_color_select!=DateTime.MinValue && IsEnable( mark, Marker.OP.ChangeColorSelection)==false)
										break;
									if( m.t_phase_select!=DateTime.MinValue && IsEnable( mark, Marker.OP.ChangePhaseSelection)==false)
										break;
									
									// body is the marker's stored state, and only the first
									// difference in m_c is completed against it, since the loop
									// breaks after it. A field that this difference changes gets
									// body's value as prev. A field it does not change, but that
									// m_prev or body has set, is added with body as prev and
									// m_prev as new. So this difference leads from the stored view
									// into the imported one.
									var body=cache.GetBody( mark.GUID, mark.db_id);
									
									for( int cm=0; cm<m_c.Count; cm++)
									{
										var diff_comment=m_c[cm] as Marker.DiffComment;
										if( diff_comment!=null)
										{
											var diff=diff_comment.create();
											
											if( (diff.differences&Marker.Field.Bind3d)!=0)
											{
												diff.prev_marker.bind3d=body.bind3d;
											}
											else
											if( m_prev._t_bind3d!=DateTime.MinValue || body._t_bind3d!=DateTime.MinValue)
											{
												diff.prev_marker.bind3d=body.bind3d;
												diff.new_marker.bind3d=m_prev.bind3d;
												diff.differences|=Marker.Field.Bind3d;
											}
											
											if( (diff.differences&Marker.Field.Camera)!=0)
											{
												diff.prev_marker.camera=body.camera;
											}
											else
											if( m_prev.t_camera!=DateTime.MinValue || body.t_camera!=DateTime.MinValue)
											{
												diff.prev_marker.camera=body.camera;
												diff.new_marker.camera=m_prev.camera;
												diff.differences|=Marker.Field.Camera;
											}
											
											if( (diff.differences&Marker.Field.Lines)!=0)
											{
												diff.prev_marker.lines=body.lines;
											}
											else
											if( m_prev.t_lines!=DateTime.MinValue || body.t_lines!=DateTime.MinValue)
											{
												diff.prev_marker.lines=body.lines;
												diff.new_marker.lines=m_prev.lines;
												diff.differences|=Marker.Field.Lines;
											}
											
							                if( (diff.differences&Marker.Field.VisualOperations)!=0)
							                {
							                    diff.prev_marker.visual_operations=body.visual_operations;
							                }
							                else
							                if( m_prev.t_visual_operations!=DateTime.MinValue || body.t_visual_operations!=DateTime.MinValue)
							                {
							                    diff.prev_marker.visual_operations=body.visual_operations;
							                    diff.new_marker.visual_operations=m_prev.visual_operations;
							                    diff.differences|=Marker.Field.VisualOperations;
							                }
											
											if( (diff.differences&Marker.Field.Sectioncuts)!=0)
											{
												diff.prev_marker.sectioncuts=body.sectioncuts;
											}
											else
											if( m_prev.t_sectioncuts!=DateTime.MinValue || body.t_sectioncuts!=DateTime.MinValue)
											{
												diff.prev_marker.sectioncuts=body.sectioncuts;
												diff.new_marker.sectioncuts=m_prev.sectioncuts;
												diff.differences|=Marker.Field.Sectioncuts;
											}
											
											if( (diff.differences&Marker.Field.Snapshot)!=0)
											{
												diff.prev_marker.snapshot=body.snapshot;
											}
											else
											if( m_prev.t_snapshot!=DateTime.MinValue || body.t_snapshot!=DateTime.MinValue)
											{
												diff.prev_marker.snapshot=body.snapshot;
												diff.new_marker.snapshot=m_prev.snapshot;
												diff.differences|=Marker.Field.Snapshot;
											}
											
											if( (diff.differences&Marker.Field.InternalProperties)!=0)
											{
												if( body.internal_properties!=null)
													diff.prev_marker.internal_properties=new SMarker.InternalProperties(body.internal_properties);
												else
													diff.prev_marker.internal_properties=null;
											}
											else
											if( m_prev.t_internal_properties!=DateTime.MinValue || body.t_internal_properties!=DateTime.MinValue)
											{
												diff.prev_marker.internal_properties=body.internal_properties;
												diff.new_marker.internal_properties=m_prev.internal_properties;
												diff.differences|=Marker.Field.InternalProperties;
											}
											
											// Комментария не может не быть зафиксировано - удалить его.
											if( body.t_sheet!=DateTime.MinValue)
											{
												// Sheet, clash and the visibility, color and phase
												// selections are not compared for the imported
												// views. So any of them the stored marker has are
												// cleared in the new state of this difference.
												diff.prev_marker.sheet=body.sheet;
												diff.new_marker.sheet=null;
												diff.differences|=Marker.Field.Sheet;
											}
											if( body.t_clash!=DateTime.MinValue)
											{
												diff.prev_marker.clash=body.clash;
												diff.new_marker.clash=null;
												diff.differences|=Marker.Field.Clash;
											}
											if( body.t_vis_select!=DateTime.MinValue)
											{
												diff.prev_marker.vis_select=body.vis_select;
												diff.new_marker.vis_select=null;
												diff.differences|=Marker.Field.VisSelect;
											}
											if( body.t_color_select!=DateTime.MinValue)
											{
												diff.prev_marker.color_select=body.color_select;
												diff.new_marker.color_select=null;
												diff.differences|=Marker.Field.ColorSelect;
											}
											if( body.t_phase_select!=DateTime.MinValue)
											{
												diff.prev_marker.phase_select=body.phase_select;
												diff.new_marker.phase_select=null;
												diff.differences|=Marker.Field.PhaseSelect;
											}
											diff_comment.from( diff);
											break;
										}
										else
										{
											// Markups comments ahead of the first difference are
											// pointed at the stored snapshot's file name.
											var markup=m_c[cm] as Marker.MarkupsComment;
											if( markup!=null)
											{
												// Так как маркапы фиксируются сразу, то нужно его установить в соответствии с снэпшотом.
												if( body.snapshot!=null)
												{
													var mc=markup.create();
													mc.sub_markups=body.snapshot.filename;
													markup.from( mc);
												}
											}
										}
									}
									
									// комментарии и различия влезают для текущего значения.
								}
								else
								{
									// Обнулить позможные различия m.
									m.markups=null;
									// Without new differences, the view, markup, snapshot and
									// internal property fields of m are emptied, with MinValue
									// times.
									m.t_markups=DateTime.MinValue;
									m.markups_comment_guid=null;
									m.bind3d=null;
									m._t_bind3d=DateTime.MinValue;
									m.camera=null;
									m._t_camera=DateTime.MinValue;
									m.lines=null;
									m.t_lines=DateTime.MinValue;
									m.selections=null;
									m._t_selections=DateTime.MinValue;
									m.sectioncuts=null;
									m._t_sectioncuts=DateTime.MinValue;
                  
                  m.snapshot=null;
                  m.t_snapshot=DateTime.MinValue;
                  
                  // internal properties.
                  // Тут присутствует только guid.
                  m.internal_properties=null;
                  m.t_internal_properties=DateTime.MinValue;
								}
								
								mark._addTags( tags, modified_utc);
								
								// Метрики проекта из маркера перекрываются диффами комментариев, поэтому их корректировать не нужно.
								
								DateTime	m_modified_last=m.created;
								string		m_modified_last_user=m.reporter;
								foreach( var cm in m_c)
								{
									var diff=cm as Marker.DiffComment;
									if(diff!=null)
									{
										// Обновить для маркера.
										bool upd=false;
										// Each difference is applied field by field with its own
										// creation time, and Change is raised once for each
										// difference that changed something.
										if( (diff.Fields&Marker.Field.Bind3d)!=0)
										{
											mark._setBind3d( diff.New.bind3d, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.Camera)!=0)
										{
											mark._setCamera( diff.New.Camera, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.Lines)!=0)
										{
											mark._setLines( diff.New.Lines, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.Selections)!=0)
										{
											mark._setSelections( diff.New.Selections, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.SelectionNames)!=0)
										{
											mark._setSelectionNames( diff.New.selectionNames, diff.Created);
											upd=true;
										}
										if((diff.Fields&Marker.Field.VisualOperations)!=0)
										{
										    mark._set_visual_operations( diff.New.visual_operations, diff.Created);
										    upd=true;
										}
										if( (diff.Fields&Marker.Field.Sectioncuts)!=0)
										{
											mark._setSectioncuts( diff.New.Sectioncuts, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.InternalProperties)!=0)
										{
											mark.internal_properties=diff.New.internal_properties;
											mark.t_internal_properties=diff.Created;
											upd=true;
										}
										if( (diff.Fields&Marker.Field.Snapshot)!=0)
										{
											if( diff.New.snapshot!=null)
											{
												// A new snapshot goes to the cache as a copy made by
												// create() before it is set on the marker.
												cache.addSnapshot( m, diff.New.snapshot.create(), false);
											}
											mark._setSnapshot( diff.New.snapshot, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.Sheet)!=0)
										{
											mark._setSheet( diff.New.sheet, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.Clash)!=0)
										{
											mark._setClash( diff.New.clash, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.VisSelect)!=0)
										{
											mark._setVisSelect( diff.New.visSelect, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.ColorSelect)!=0)
										{
											mark._setColorSelect( diff.New.colorSelect, diff.Created);
											upd=true;
										}
										if( (diff.Fields&Marker.Field.PhaseSelect)!=0)
										{
											mark._setPhaseSelect( diff.New.phaseSelect, diff.Created);
											upd=true;
										}
										if( upd)
											Change( mark, false, src: SMarkerOperation.Src.Import);
									}
									m_modified_last=cm.Created;
									m_modified_last_user=cm.Reporter;
								}
								
								// добавляю комментарии и триггерю событие.
								if( m_c.Count>0)
								{
									// All remaining comments are added to the marker in one call.
									addCommentsSplit( mark, m_c, false, src: SMarkerOperation.Src.Import);
								}
								
								// transfer own flags from marker
								mark.@from( m, true, false, false, true, false, true);
								
								if( m_modified_last<modified_utc)
									m_modified_last=modified_utc;
								// The final Change carries the time and user of the latest new
								// comment, or of the topic when no comment is newer.
								Change( mark, true, src: SMarkerOperation.Src.Import, date_changes:m_modified_last, user:m_modified_last_user);
								
								found=true;
								break;
							}
							// Only a pass through the whole block counts as updated; any break
							// from a permission check counts as rejected.
							if(found)
								rezult.Stats.Updated++;
							else
								rezult.Stats.Rejected++;
						}
						else
						{
							// Не нашёл, создаю как новый.

							// Устанавливаем признак не прочитанности.
							m.unread=false;
							
							// Устанавливаем следующий snapshot, далее будут коррективаться.
							m.snapshot=m_prev.snapshot;
							// A new marker starts with the first view's snapshot; later snapshot
							// differences are applied to it after it is added.
							m.t_snapshot=m_prev.t_snapshot;

							mark=new Marker( m, false, true);
							// New markers are collected in ignoreEvents before add. The finally
							// block posts them together as one added-markers event when events are
							// enabled.
							ignoreEvents.TryAdd( mark.GUID, mark);
							add( mark, src:SMarkerOperation.Src.Import);

							foreach( var cm in m_c)
							{
								var diff=cm as Marker.DiffComment;
								if(diff!=null)
								{
									// Обновить snapshot для маркера.
									if( (diff.Fields&Marker.Field.Snapshot)!=0)
									{
										if( diff.New.snapshot!=null)
										{
											cache.addSnapshot( m, diff.New.snapshot.create(), false);
										}
										// Each snapshot time is kept strictly after the marker's
										// current snapshot time. E.g. with t_snapshot T, a
										// difference created at T-5 or at T is set at T plus one
										// tick.
										var diff_dt=diff.Created;
										if (diff_dt<=mark.t_snapshot)
											diff_dt=mark.t_snapshot.Add( new TimeSpan(1));
										mark._setSnapshot( diff.New.snapshot, diff_dt);
										Change( mark, false, src: SMarkerOperation.Src.Import);
									}
								}
							}
							
							if( m_c.Count>0)
							{
								addCommentsSplit( mark, m_c, false, src: SMarkerOperation.Src.Import);
							}
							
							rezult.Stats.Created++;
						}
						
						// Runs for every topic that reaches this point, whether its marker was
						// created, updated or rejected by a permission check.
						checkIAmWathcher( mark, src: SMarkerOperation.Src.Import);
					}
					catch( Exception e)
					{
						// An exception in one topic is logged and counts the topic as rejected.
						// Changes already made for it stay, and the loop moves on.
						Log.Write("{0}", e.ToString());
						rezult.Stats.Rejected++;
					}
				}
				
				// Progress is set to 1 only when the loop completes; an early return leaves it at
				// its last value.
				progress.set( 1);
				return rezult;
			}
			finally
			{
				// Follow-up work runs only if the project was not switched during the import.
				// ignoreEvents is cleared in every case, so the collected markers of a switched
				// project get no added event.
				if(prjRef==projectReference)
				{
					// New tags are added in one call, again only with permission to create tags.
					if(cache.IsEnable(null, Marker.OP.CreateTag, false))
						if( hashTags2.Count>0)
						{
							var files=hashTags2.ToList();
							AddTags( files);
						}
		
					// Markers created in this run are posted in one event only when events are
					// enabled; otherwise the list is cleared below without posting.
					if( enable_events)
					{
						var list=ignoreEvents.Values.ToList();
						ignoreEvents.Clear();
						postOnMarkersAdded( list);
					}
					
					// Uploading is on again. For a cloud project, one upload step is queued on the
					// main thread, and that step checks again that the project is still the same.
					uploading_disabled=false;
					
					// Если нужно, то залить всё сразу
					if( projectReference.IsCloudProject())
						MainThreadActions.Add( () =>
						{
							if(prjRef==projectReference)
								uploadStep( false);
						});
				}

				// Выбросить всю информацию.
				ignoreEvents.Clear();
			}
		}
	}
}
