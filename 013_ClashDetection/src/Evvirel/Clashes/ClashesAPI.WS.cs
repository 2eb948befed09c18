/*
 * Talks to a web service about clash tests and moves test result files to and from cloud storage.
 * Each WebApi request builds a flat array of name/value strings that starts with the project uuid
 * tag and value, sends it through RequestTryAsync, and parses the returned JSON into the nested
 * result structs. Parse exceptions become INTERNAL_ERROR. Removed tests are read page by page:
 * page 0 first, to learn total and limit, then the remaining pages in parallel behind a semaphore.
 * Result files are hashed, optionally compressed into a "_tmp_" copy and uploaded. Downloads are
 * checked against the cloud size and hash, then unpacked and checked against the original size and
 * hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LitJson;
using amazon.lib;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ralveto;
using vim;
using Web = amazon.lib.Web;

namespace Evvirel.Clashes
{
	public partial class ClashesAPI
	{
		private partial class WebApi
		{
			/// <summary>
			/// Input to RequestCommitTestAsync: Test.body.ToJson merges Revision, Customization and
			/// Result into one entity JSON, and OverRevisionGUID is sent only for non-local tests
			/// and only when it is not Guid.Empty.
			/// </summary>
			public struct RequestCommitTestArg
			{
				public ClashesTest Test;
				public Guid OverRevisionGUID;
				public SClashesTestRevision Revision;
				public ClashesTestCustomization Customization;
				public ClashesTestResult Result;
			}
			public struct RequestCustomizationItemArg
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
				public Guid CustomizationGUID;
			}
			public struct RequestCustomizationItemResult
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
				public SClashesTestCustomization Customization;
			}
			public struct RequestCustomizationResult
			{
				public ResultInfo resInfo;
				public List<RequestCustomizationItemResult> Items;
			}
			/// <summary>
			/// Input to RequestHeadCommitTestAsync; Prms are appended verbatim after the project
			/// uuid pair and the test id pair.
			/// </summary>
			public struct RequestHeadCommitTestArg
			{
				public ClashesTest Test;
				public List<string> Prms;
			}
			public struct RequestHistoryTestItemResult
			{
				public SClashesTest Test;
				public SClashesTestRevision Revision;
				/// <summary>
				/// Filled from the entity's revision "createdAt" string.
				/// </summary>
				public string StampSync;
			}
			/// <summary>
			/// limit, total and page are copied from the service response; the history request asks
			/// for a single response, so Items holds only that response's entities.
			/// </summary>
			public struct RequestHistoryTestsResult
			{
				public ResultInfo resInfo;
				public int limit;
				public int total;
				public int page;
				public List<RequestHistoryTestItemResult> Items;
			}
			public struct RequestRemovedTestItemResult
			{
				public SClashesTest Test;
				public SClashesTestRevision Revision;
			}
			/// <summary>
			/// After RequestRemovedTestsAsync merges several pages, limit, total and page still
			/// hold the values from page 0.
			/// </summary>
			public struct RequestRemovedTestsResult
			{
				public ResultInfo resInfo;
				public int limit;
				public int total;
				public int page;
				public List<RequestRemovedTestItemResult> Items;
			}
			public struct RequestResultItemArg
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
				public Guid ResultGUID;
			}
			public struct RequestResultItemResult
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
				public SClashesTestResult Result;
			}
			public struct RequestResultResult
			{
				public ResultInfo resInfo;
				public List<RequestResultItemResult> Items;
			}
			public struct RequestRevisionItemArg
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
			}
			public struct RequestRevisionItemResult
			{
				public Guid TestGUID;
				public SClashesTestRevision Revision;
			}
			public struct RequestRevisionsResult
			{
				public ResultInfo resInfo;
				public List<RequestRevisionItemResult> Items;
			}
			public struct UpdateTestItemResult
			{
				public SClashesTest Test;
				public Guid RevisionGUID;
				public bool IsRemoved;
			}
			public struct UpdateTestsResult
			{
				public ResultInfo resInfo;
				public string LastStampSync;
				public int limit;
				public int total;
				public int page;
				public List<UpdateTestItemResult> Items;
			}

			/// <summary>
			/// Fetches one page of removed tests. The semaphore slot is held only for the web call,
			/// so JSON parsing never blocks the other pages. The result starts as _ERROR with an
			/// empty list.
			/// </summary>
			private async Task<RequestRemovedTestsResult> RequestPageRemovedTestsAsync(CancellationToken cancellationToken, SemaphoreSlim semaphoreLimit, int page)
			{
				var result = new RequestRemovedTestsResult {
					resInfo = new ResultInfo(Result._ERROR),
					Items = new List<RequestRemovedTestItemResult>()
				};

				// Wait for semaphore
				await semaphoreLimit.WaitAsync();

				// Parameters go as name/value pairs: the project uuid tag with the project uuid,
				// then "page" with the page number.
				var (resultInfo, ws_result) = await RequestTryAsync(cancellationToken, Web.Methods.GET, new string[] { Web.PROJECT_UUID_TAG, Instance.project.Params.uuid, "page", page.ToString() });
				semaphoreLimit.Release();

				// On a failed call the service's ResultInfo is returned with an empty Items list.
				result.resInfo = resultInfo;
				if (!resultInfo.IsOk)
					return result;
				
				try
				{
					result.limit = ws_result["limit"].GetInt();
					result.total = ws_result["total"].GetInt();
					result.page  = ws_result["page"].GetInt();

					var jsonEntities = ws_result["entities"];
					if (jsonEntities != null)
					{
						// ai caches the entity count once before the loop.
						for (int ai = jsonEntities.Count, i = 0; i < ai; i++)
						{
							var jsonEntity = jsonEntities[i];
							var item = default(RequestRemovedTestItemResult);
							// The same entity object yields the test, and its nested "revision"
							// object yields the revision; Test_GUID is then taken from the parsed
							// test so the revision points back at it.
							item.Test.FromJson(jsonEntity);
							item.Revision.FromJson(jsonEntity["revision"]);
							item.Revision.Test_GUID = item.Test.GUID;
							result.Items.Add(item);
						}
					}
				}
				catch (Exception e)
				{
					Log.Write(e.ToString());
					// Items already parsed before the exception stay in the list, so an
					// INTERNAL_ERROR result can still carry a partial page.
					result.resInfo = new ResultInfo(Result.INTERNAL_ERROR, e.Message, e);
				}
				return result;
			}

			/// <summary>
			/// Loads every page of removed tests. Page 0 is awaited alone to learn total and limit,
			/// and the other pages are then requested together, at most five web calls at a time.
			/// </summary>
			public async Task<RequestRemovedTestsResult> RequestRemovedTestsAsync(CancellationToken cancellationToken)
			{
				// Maximum 5 paralell
				var semaphoreLimit = new SemaphoreSlim(5, 5);

				var result = new RequestRemovedTestsResult {
					resInfo = new ResultInfo(Result._ERROR),
					Items = new List<RequestRemovedTestItemResult>()
				};

				#region INIT: Check first result
				var firstResult = await RequestPageRemovedTestsAsync(cancellationToken, semaphoreLimit, 0);
				if (!firstResult.resInfo.IsOk)
				{
					result.resInfo = firstResult.resInfo;
					return result;
				}

				// The merged result reuses page 0's list, so its items come first.
				result = firstResult;

				// Ceiling division: total 23, limit 10 gives 2 with remainder 3, so 3 pages, and
				// pages 1 and 2 are requested below; total 0 gives 0 pages and returns page 0
				// alone.
				int pagesCount = result.total / result.limit;
				if (result.total % result.limit > 0)
					pagesCount++;

				// Check for count
				if (pagesCount <= 1)
				{
					return result;
				}
				#endregion

				// All page tasks start at once; the shared semaphore created above is what caps
				// the concurrent requests.
				var tasks = new List<Task<RequestRemovedTestsResult>>();
				int fpages = pagesCount;
				for (int page = 1; page < fpages; page++)
				{
					tasks.Add(RequestPageRemovedTestsAsync(cancellationToken, semaphoreLimit, page));
				}

				// Task.WhenAll returns results in task order, so items are appended in page order.
				var all = await Task.WhenAll(tasks);
				foreach (var resWebRequestRemovedTestsResult in all)
				{
					if (resWebRequestRemovedTestsResult.resInfo.IsOk)
					{
						result.Items.AddRange(resWebRequestRemovedTestsResult.Items);
					}
					else if (result.resInfo.IsOk)
					{
						result.resInfo = resWebRequestRemovedTestsResult.resInfo;
					}
				}

				return result;
			}

			/// <summary>
			/// Asks for the revision history of the given tests since stampSync. The GUID list is
			/// sent as a JSON array string in the "entities" parameter.
			/// </summary>
			public async Task<RequestHistoryTestsResult> RequestHistoryTestsAsync(CancellationToken cancellationToken, List<Guid> testGUIDs, string stampSync)
			{
				var result = new RequestHistoryTestsResult {
					resInfo = new ResultInfo(Result._ERROR),
					Items = new List<RequestHistoryTestItemResult>()
				};

				// The list is copied so the caller's list is left unchanged; with more than 32
				// GUIDs the copy is cleared, so for example 33 GUIDs send an empty array.
				var newTestGUIDs = new List<Guid>(testGUIDs);
				if(newTestGUIDs.Count > 32)
					newTestGUIDs.Clear();

				var writer = new JsonWriter();
				writer.WriteArrayStart();
				foreach (var guid in newTestGUIDs)
				{
					writer.Write(guid.ToString());
				}
				writer.WriteArrayEnd();
				// Produces a JSON array of GUID strings, one element per entry left in
				// newTestGUIDs.
				string syncTestGUIDsJson = writer.ToString();

				// stampSync goes to the service under the "synchronized" name.
				var (resultInfo, ws_result) = await RequestTryAsync(cancellationToken, Web.Methods.GET_HISTORY, new string[] { Web.PROJECT_UUID_TAG, Instance.project.Params.uuid, "entities", syncTestGUIDsJson, "synchronized", stampSync });
				result.resInfo = resultInfo;

				if (resultInfo.IsOk)
				{
					try
					{
						result.limit = ws_result["limit"].GetInt();
						result.total = ws_result["total"].GetInt();
						result.page = ws_result["page"].GetInt();
						
						var jsonEntities = ws_result["entities"];
						// Unlike the removed-tests parser, this loop also requires "entities" to
						// be a JSON array.
						if (jsonEntities != null && jsonEntities.IsArray)
						{
							for (int ai = jsonEntities.Count, i = 0; i < ai; i++)
							{
								var jsonEntity = jsonEntities[i];
								var item = default(RequestHistoryTestItemResult);
								item.Test.FromJson(jsonEntity);
								item.Revision.FromJson(jsonEntity["revision"]);
								item.Revision.Test_GUID = item.Test.GUID;
								item.StampSync = jsonEntity["revision"]["createdAt"].GetString();

								result.Items.Add(item);
							}
						}
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
						result.resInfo = new ResultInfo(Result.INTERNAL_ERROR, e.Message, e);
					}
				}
				return result;
			}

			/// <summary>
			/// Sends a test with its revision, customization and result. Local tests are POSTed as
			/// a new entity; other tests are PUT against their GUID, with the optional
			/// latestRevisionUuid pair placed before the id pair.
			/// </summary>
			public async Task<ResultInfo> RequestCommitTestAsync(CancellationToken cancellationToken, RequestCommitTestArg arg)
			{
				var prms = new List<string> { Web.PROJECT_UUID_TAG, Instance.project.Params.uuid, "entity", arg.Test.body.ToJson(arg.Revision, arg.Customization, arg.Result) };
				if (arg.Test.IsLocal)
				{
					var (resInfo, _) = await RequestTryAsync(cancellationToken, Web.Methods.POST, prms.ToArray());
					return resInfo;
				}
				else
				{
					if(arg.OverRevisionGUID != Guid.Empty)
					{
						prms.Add("latestRevisionUuid");
						prms.Add(arg.OverRevisionGUID.ToString());
					}
					// The test GUID is passed with PROJECT_ID_TAG, which makes this request
					// address an existing entity.
					prms.Add(Web.PROJECT_ID_TAG);
					prms.Add(arg.Test.GUID.ToString());
					var (resInfo, _) = await RequestTryAsync(cancellationToken, Web.Methods.PUT, prms.ToArray());
					return resInfo;
				}
			}

			/// <summary>
			/// Sends a HEADENTITY request for one test. It carries the project uuid pair, then the
			/// test id pair, then the caller's extra parameters.
			/// </summary>
			public async Task<ResultInfo> RequestHeadCommitTestAsync(CancellationToken cancellationToken, RequestHeadCommitTestArg arg)
			{
				var prms = new List<string> { Web.PROJECT_UUID_TAG, Instance.project.Params.uuid, Web.PROJECT_ID_TAG, arg.Test.GUID.ToString() };
				foreach (var prm in arg.Prms)
				{
					prms.Add(prm);
				}
				var (resInfo, _) = await RequestTryAsync(cancellationToken, Web.Methods.HEADENTITY, prms.ToArray());
				return resInfo;
			}

			/// <summary>
			/// Prepares and uploads a test result file. Vacuum runs first, then the original is
			/// hashed and sized, and an upload copy is made per the compression flag. The cloud
			/// hash and size of that copy are recorded, the copy is uploaded and deleted, and only
			/// then is the Uploaded flag set.
			/// </summary>
			public async Task<ResultInfo> UploadTaskResultAsync(CancellationToken cancellationToken, ralveto.Project project, ClashesTestResult TestResult)
			{
				var resInfo = TestResult.Vacuum(project);
				if (!resInfo.IsOk) return resInfo;

				string localPath = TestResult.body.FileLocation.FullLocalPath(Instance.project);
				// The upload always reads from this "_tmp_" sibling, even when no compression is
				// used, so the None case makes a plain byte copy.
				string uploadPath = localPath + "_tmp_";

				resInfo = await Task.Run(() => {
					try {
						var loc = TestResult.body.FileLocation;
						byte[] buf = new byte[16384];
						// The 16 KB buffer is shared by the hashing calls and the copy loops
						// below; hash and size describe the uncompressed file, which the download
						// side checks last.
						loc.hash = vim.Hash.file(localPath, -1, buf, true);
						loc.size = (new FileInfo(localPath)).Length;

						// Masking keeps only the compression bits of cloud_flags; any value that
						// matches no single case falls to default and fails with INTERNAL_ERROR.
						switch (loc.cloud_flags & (SFileLocation.CloudCompress.Gzip | SFileLocation.CloudCompress.LzmaPack))
						{
							case SFileLocation.CloudCompress.None:
								using (var fup = new FileStream(uploadPath, FileMode.Create, FileAccess.Write))
								using (var fin = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read))
								{
									var keepRunning = true;
									while (keepRunning)
									{
										var read = fin.Read(buf, 0, buf.Length);
										if (read > 0)
											fup.Write(buf, 0, read);
										else
											keepRunning = false;
									}
								}
								break;
							case SFileLocation.CloudCompress.Gzip:
								// Writes a SharpZipLib deflate stream; disposing it finishes the
								// compressed data and closes the underlying file.
								using (var fup = new DeflaterOutputStream(new FileStream(uploadPath, FileMode.Create, FileAccess.Write)))
								using (var fin = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read))
								{
									var keepRunning = true;
									while (keepRunning)
									{
										var read = fin.Read(buf, 0, buf.Length);
										if (read > 0)
											fup.Write(buf, 0, read);
										else
											keepRunning = false;
									}
								}
								break;
							case SFileLocation.CloudCompress.LzmaPack:
								// LZMA compression reads localPath and writes uploadPath itself;
								// its failure ResultInfo is returned as is.
								var compressResult = LZMA.Lzma2Compress(localPath, uploadPath);
								if (!compressResult.IsOk)
									return compressResult;
								break;
							default:
								Log.Write("UploadTaskResultAsync: unknown compress method : '{0}'", loc.cloud_flags & (SFileLocation.CloudCompress.Gzip | SFileLocation.CloudCompress.LzmaPack));
								return new ResultInfo(Result.INTERNAL_ERROR, "unknown compress method");
						}
						// Cancellation is checked only once, after the upload copy is complete;
						// the copy is then deleted and CANCEL returned.
						if(cancellationToken.IsCancellationRequested)
						{
							try
							{
								File.Delete(uploadPath);
							}
							catch { /* ignored */ }
							return new ResultInfo(Result.CANCEL);
						}

						// cloud_hash and cloud_size describe the file as stored in the cloud; the
						// download checks them before unpacking.
						loc.cloud_hash = vim.Hash.file(uploadPath, -1, buf, true);
						loc.cloud_size = (new FileInfo(uploadPath)).Length;

						// The updated descriptor is written to internal_body; the Uploaded flag is
						// later added by reading back from the same place.
						TestResult.internal_body.FileLocation = loc;
						return ResultInfo.Ok;
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
						return new ResultInfo(Result.EXCEPTION, e.Message, e);
					}
				});
				if (!resInfo.IsOk) return resInfo;

				var fileName = TestResult.body.FileLocation.file_name;
				// The temporary file is deleted whether or not the upload succeeded.
				resInfo = await Web.UploadProjectStorageAsync(cancellationToken, Instance.project, uploadPath, fileName, true);
				try {
					File.Delete(uploadPath);
				} catch { /* ignored */ }
				if (!resInfo.IsOk) return resInfo;

				var chLoc = TestResult.internal_body.FileLocation;
				// Uploaded is set only after a successful upload, and DownloadTaskResultAsync
				// refuses descriptors without it.
				chLoc.cloud_flags |= SFileLocation.CloudFlags.Uploaded;
				TestResult.internal_body.FileLocation = chLoc;
				return ResultInfo.Ok;
			}

			/// <summary>
			/// Downloads a result file and verifies it in two stages: the stored form against
			/// cloud_size and cloud_hash, then the unpacked file against size and hash. On any
			/// failure or cancellation both local paths are removed.
			/// </summary>
			public async Task<ResultInfo> DownloadTaskResultAsync(CancellationToken cancellationToken, ralveto.Project project, SClashesTestResult TestResult)
			{
				var loc = TestResult.FileLocation;
				if ((loc.cloud_flags & SFileLocation.CloudFlags.Uploaded) == 0)
				{
					Log.Write("DownloadTaskResultAsync: Cloud file NOT exists");
					return new ResultInfo(Result.INTERNAL_ERROR, "Cloud file NOT exists");
				}

				var localPath = loc.FullLocalPath(Instance.project);
				var fileName = loc.file_name;

				// Compressed files land in a "_tmp_" sibling and are unpacked into localPath;
				// uncompressed files download straight to localPath.
				var downloadPath = (loc.cloud_flags & (SFileLocation.CloudCompress.Gzip | SFileLocation.CloudCompress.LzmaPack)) != 0 ?
					localPath + "_tmp_" : localPath;
				var resInfo = await Web.DownloadProjectStorageAsync(cancellationToken, Instance.project, fileName, downloadPath, true);
				if (!resInfo.IsOk) return resInfo;

				// The lambda is async so it can await the callback-based LZMA decompression.
				resInfo =  await Task.Run(async () => {
					try {
						byte[] buf = new byte[16384];
						// For an uncompressed file downloadPath equals localPath, so both check
						// stages read the same file.
						if (loc.cloud_size != (new FileInfo(downloadPath)).Length)
						{
							Log.Write("DownloadTaskResultAsync: downloaded cloud file size mismatch in descriptor");
							return new ResultInfo(Result.INTERNAL_ERROR, "downloaded cloud file size mismatch in descriptor");
						}

						if (loc.cloud_hash != vim.Hash.file(downloadPath, -1, buf, true))
						{
							Log.Write("DownloadTaskResultAsync: downloaded cloud file crc mismatch in descriptor");
							return new ResultInfo(Result.INTERNAL_ERROR, "downloaded cloud file crc mismatch in descriptor");
						}

						var cloud_method = loc.cloud_flags & (SFileLocation.CloudCompress.Gzip | SFileLocation.CloudCompress.LzmaPack);
						switch (cloud_method)
						{
							case SFileLocation.CloudCompress.None:
								break;
							case SFileLocation.CloudCompress.Gzip:
								using (var fin = File.OpenRead(downloadPath))
								using (var fup = File.Create(localPath))
								{
									ralveto.Utils.Decompress2Stream(fin, null, fup);
								}
								break;
							case SFileLocation.CloudCompress.LzmaPack:
								// The LZMA call reports through a callback, so a
								// TaskCompletionSource turns it into an awaitable result.
								var tcs = new TaskCompletionSource<ResultInfo>();
								LZMA.RequestLzma2Uncompress(downloadPath, localPath, (ResultInfo res) => {
									tcs.SetResult(res);
								});
								var downloadLzmaResult = await tcs.Task;

								if (!downloadLzmaResult.IsOk)
									return downloadLzmaResult;
								break;
							default:
								Log.Write("DownloadTaskResultAsync: unknown compress method : '{0}'", cloud_method);
								return new ResultInfo(Result.INTERNAL_ERROR, "unknown compress method");
						}

						// The unpacked file must match the size and hash recorded from the
						// original before upload.
						if (loc.size != (new FileInfo(localPath)).Length)
						{
							Log.Write("DownloadTaskResultAsync: downloaded file size mismatch in descriptor");
							return new ResultInfo(Result.INTERNAL_ERROR, "downloaded file size mismatch in descriptor");
						}

						if (loc.hash != vim.Hash.file(localPath, -1, buf, true))
						{
							Log.Write("DownloadTaskResultAsync: downloaded file crc mismatch in descriptor");
							return new ResultInfo(Result.INTERNAL_ERROR, "downloaded file crc mismatch in descriptor");
						}

						// The temporary file is removed here only on success; the failure path
						// below handles it otherwise.
						if (cloud_method != SFileLocation.CloudCompress.None)
						{
							File.Delete(downloadPath);
						}

						return ResultInfo.Ok;
					} catch (Exception e) {
						Log.Write(e.ToString());
						return new ResultInfo(Result.EXCEPTION, e.Message, e);
					}
				});
				if(resInfo.IsOk)
				{
					// Cancellation is checked after all work is done, so a complete, verified
					// download is still reported as CANCEL and its files deleted.
					if(cancellationToken.IsCancellationRequested)
						resInfo = new ResultInfo(Result.CANCEL);
				}
				// When nothing is compressed, localPath and downloadPath are the same path, and
				// the second delete finds nothing.
				if (!resInfo.IsOk)
				{
					// remove partially downloaded local file
					try { if (File.Exists(localPath)) File.Delete(localPath); } catch { /* ignored */ } 
					try { if (File.Exists(downloadPath)) File.Delete(downloadPath); } catch { /* ignored */ }
				}
				return resInfo;
			}
		}
		public struct ClashesTestLevelModel
		{
			public ralveto.Project.Props5.EntityIdNamed? LinkIdNamed { get; set; }
			public bool IsUseLevelAboveClash { get; set; }
		}

		public struct ClashesTestGridModels
		{
			public List<ralveto.Project.Props5.EntityIdNamed> LinkIdNameds { get; set; }
			public bool IsStoreGridIntersectionsInProximity { get; set; }
			public float ProximityOfGridIntersections { get; set; }
		} 

		/// <summary>
		/// Base for grouping entries. The public constructor rejects the four types that carry
		/// extra settings, so those types are made only through the subclasses below, which pass
		/// through the protected parameterless constructor and set type themselves.
		/// </summary>
		public class GroupingItem 
		{
			public SClashesTestGrouping.TypeEnum type { get; protected set;  }

			protected GroupingItem()
			{
			}

			public GroupingItem(SClashesTestGrouping.TypeEnum type)
			{
				if (type == SClashesTestGrouping.TypeEnum.BySelection || type == SClashesTestGrouping.TypeEnum.ByProximity ||
				    type == SClashesTestGrouping.TypeEnum.ByChainedProximity || type == SClashesTestGrouping.TypeEnum.ByProperty)
					throw new ArgumentException();
				this.type = type;
			}
		}

		public class GroupingBySelection : GroupingItem
		{
			public SGroupingBySelection Selection { get; }

			public GroupingBySelection(SGroupingBySelection Selection)
			{
				type = SClashesTestGrouping.TypeEnum.BySelection;
				this.Selection = Selection;
			}
		}

		public class GroupingByProximity : GroupingItem
		{
			public SGroupingByProximity Proximity { get; }

			public GroupingByProximity(SGroupingByProximity Proximity)
			{
				type = SClashesTestGrouping.TypeEnum.ByProximity;
				this.Proximity = Proximity;
			}
		}

		public class GroupingByChainedProximity : GroupingItem
		{
			public SGroupingByChainedProximity ChainedProximity { get; }

			public GroupingByChainedProximity(SGroupingByChainedProximity ChainedProximity)
			{
				type = SClashesTestGrouping.TypeEnum.ByChainedProximity;
				this.ChainedProximity = ChainedProximity;
			}
		}

		public class GroupingByProperty : GroupingItem
		{
			public SGroupingByProperty Property { get; }				

			public GroupingByProperty(SGroupingByProperty Property)
			{
				type = SClashesTestGrouping.TypeEnum.ByProperty;
				this.Property = Property;
			}
		}
		/// <summary>
		/// Items lists the grouping steps and NameFormat the parts of a group name.
		/// </summary>
		public struct ClashesGrouping
		{
			public List<GroupingItem> Items { get; set; }
			public List<SClashesNameFormatItem> NameFormat { get; set; }
		}

		public struct ClashTestIgnoreRule
		{
			/// <summary>RuleType values of the rules that are not search sets ignored as a whole (SceneBuilder: 3 same property, 4 same set, 5 set pair).</summary>
			public static class eType
			{
				public const int SameProperties = 3;
				public const int SameSet = 4;
				public const int SpecifiedSets = 5;
			}
			public int RuleType { get; set; }
			public List<ralveto.Project.Props5.Search.SetRef> SearchSets { get; set; }
			public List<ralveto.Project.Props5.Search.SetRef> SearchSetsB { get; set; }
			public ralveto.Project.Props5.Search.PropertyCondition Condition { get; set; }
		}

		/// <summary>
		/// Progress state of one clash test run; clashing and stats are created once in the
		/// constructor and never replaced.
		/// </summary>
		public class ProgressData
		{
			public bool RunningAdvancedAutomation { get; internal set; }
			public string clashTestName;
			public ProgressState state;
			public readonly Progress clashing;
			public long progressClashesFound;
			public long progressNewClashesFound;
			/// <summary>The most clashes the run takes (the test's ClashesLimit, 1000 when unset); RunTestScope.AddFoundPair takes no pair past it.</summary>
			public int testing_ClashesLimit;
			public float grouping_Progress;
			public float changeExistingIssuesInIT_Progress;
			public int toCreateNewIssues;
			public int createdNewIssues;
			public readonly RunTestStat stats;

			public ProgressData(string clashTestName)
			{
				this.clashTestName = clashTestName;
				clashing = new Progress();
				stats = new RunTestStat(clashTestName);
			}
		}

		public partial class Progress
		{
			public double Value { get { return value; } }
			public double StepScale { get { return stepScale; } }

			private double value = 0;

			/// <summary>
			/// Scales nest by multiplication: from 1.0, pushing 0.5 gives 0.5, and pushing 0.2 then
			/// gives 0.1, so step(1) adds 0.1. Each pop restores the scale saved by the matching
			/// push, and a pop on an empty stack leaves the scale unchanged.
			/// </summary>
			public void PushStepScale(double newStepScale) 
			{
				stackScale.Push(StepScale);
				stepScale = newStepScale * stepScale;
			}
			public void PopStepScale()
			{
				if (stackScale.Count > 0)
					stepScale = stackScale.Pop();
			}

			/// <summary>
			/// Adds inc times the current scale without a lock: Interlocked has no Add for double,
			/// so the loop retries CompareExchange until no other thread has changed value between
			/// the read and the write.
			/// </summary>
			public void step(double inc)
			{
				var s = inc * StepScale;
				double expected, newVal;
				do
				{
					expected = value;
					newVal = expected + s;
				}
				while (expected != Interlocked.CompareExchange (ref value, newVal, expected));
			}
		}
	}
}
