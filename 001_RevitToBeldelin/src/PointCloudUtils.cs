/*
 * Exports Revit point clouds into the current scene as point-cloud meshes. Process finds each
 * point cloud instance in the 3D view, pushes it onto DocumentStack with its combined transform,
 * and opens one scene entity for it through CreatePointCloudObject. TraverseBox then splits the
 * cloud's bounding box into octants recursively and asks IteratePciUnsafe to read the points
 * inside each box through a six-plane filter. Each box that yields points becomes one mesh stored
 * by AddMesh, and DonePointCloudObject closes the entity. All of this runs through static
 * per-cloud state, so clouds must be handled one at a time, in this order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using amazon.lib;
using static ralveto.Utils;
using vim.Vimexp2;
using vimexp;
using BoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;

namespace RevitToBeldelin
{
	/// <summary>
	/// working with PointCloud 
	/// </summary>
	static class PointCloudUtils
	{
		/// <summary>
		/// Caps the points requested per box query. A value below 64,000 also switches on
		/// small-object mode (SmallObjects); with the default of 999999 that mode is off.
		/// </summary>
		static int MaxPcPoints { get; set; } = 999999;
		//предельное число точек в облаке
		static int PcPointsThreshold { get; set; } = 1_000;
		//пороговое значение кол-ва точек в PC
		const int CONTINUE_TRAVERSE = -2;
		//Продолжение разбиения
		const int MaxDepth = 30;
		//максимальная глубина входа в облако
		const int Cx = 4, Cy = 4;
		//Индексация разбиения облака точек
		static float PointsPerFeetX { get; set; } = 10;
		static float PointsPerFeetY { get; set; } = 10;

		/// <summary>
		/// Per-cloud state shared by CreatePointCloudObject, AddMesh and DonePointCloudObject; it
		/// is replaced for every cloud, so those calls must finish for one cloud before the next
		/// starts.
		/// </summary>
		static ElementInfo CurrentElemInfo { get; set; }
		static NodeData CurrentNodeData { get; set; }
		static string PcName { get; set; }
		/// <summary>
		/// Grid of Cx*Cy cell lists over the cloud's XY extent, used only in small-object mode to
		/// thin points.
		/// </summary>
		static List<CloudPoint>[] PointMap { get; set; }
		static float DeltaX { get; set; }
		static float DeltaY { get; set; }
		static float MinX { get; set; }
		static float MinY { get; set; }
		//параметры разбиения облака

		static bool SmallObjects { get => MaxPcPoints < 64_000; }
		//Облако слишком малок?

		[Conditional("POINT_CLOUD")]
		//Процесс облака точек
		internal static void Process(Document document, Transform parentTransform)
		{
			try
			{
				//предельное значение кол-ва точек больше заявленного в MaxPcPoints
				if (PcPointsThreshold > MaxPcPoints)
				{
					Log.WarningOnce(1, string.Format("pcPointsThreshold ({0}) > maxPCPoints ({1})", PcPointsThreshold, MaxPcPoints));
					// Example: MaxPcPoints 50000 and threshold 60000 give a new threshold of 500.
					PcPointsThreshold = MaxPcPoints / 100;
				}
				//получаем объект 3D вида
				var view = CommonUtils.Get3DView(document);
				// Collecting with the view's id limits the elements to those visible in that view;
				// with no 3D view the whole document is searched.
				using (var pointClouds = view != null ? new FilteredElementCollector(document, view.Id) : new FilteredElementCollector(document))
				{
					//создаем фильтр по категории
					pointClouds.OfCategory(BuiltInCategory.OST_PointClouds);
					foreach (var element in pointClouds)
					{
						//получаем текущее облако точек
						if (element is PointCloudInstance pointCloudInstance)
						{
							//получем тип облака
							if (!(document.GetElement(pointCloudInstance.GetTypeId()) is PointCloudType pointCloudType))
							{
								Log.Warning("pointCloudType is null");
								continue;
							}

							// Set only when the push succeeds, so the finally block pops only what
							// was pushed, including on the continue and return paths below.
							var pushed = false;
							try
							{
								//получем положение трансформации
								var transform = pointCloudInstance.GetTotalTransform();
								//пересчитываем трансформацию
								if (parentTransform != null)
									transform = parentTransform.Multiply(transform);
								//добавляем объект облака в стэк документов
								if (!(pushed = DocumentStack.PushWithHierarchyCreating(document, transform, pointCloudInstance)))
									continue;
								
								PcName = pointCloudType.Name;
								//обработка облака точек 
								using (var log = LogStopwatch.New("processing point cloud : " + PcName))
								{
									var scene = DocumentStack.GetCurrentScene();
									var numberCreated = 0;
									var numPoints = 0;
									// The box is taken for the same view used for collecting and
									// may be null; that cloud is then skipped.
									var boundingBox = pointCloudInstance.get_BoundingBox(view);
									if (boundingBox == null)
									{
										Log.Write("boundingBox is null for view : '{0}'", view?.Name ?? "null");
										continue;
									}

									//формируем карту облака точек
									if (SmallObjects)
										InitPointMap(boundingBox);
									//создаем объект облака точек
									CreatePointCloudObject(pointCloudType);
									//проводим рекурсивную обработку точек
									if (TraverseBox(boundingBox, pointCloudInstance, 0, ref numberCreated, ref numPoints)) return;
									// Reached only when TraverseBox returns false; a true result
									// returns from Process at once and skips this call.
									DonePointCloudObject();
									log.ExtInfo = $"PointCloud '{PcName}' : {numberCreated} objects created, numPoints:{numPoints:0,0}";
								}
							}
							finally {
								if (pushed)
									DocumentStack.PopWithHierarchyCreating();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("ProceesPointCloud", ex);
			}
		}
		//создание объекта облака точек
		static void CreatePointCloudObject(PointCloudType pointCloudType)
		{
			// Registers the type's level and category, starts the point cloud entity and keeps its
			// id, then links one material that every mesh of this cloud uses.
			var scene = DocumentStack.GetCurrentScene();
			CurrentElemInfo = new ElementInfo(ElementInfo.Flags.Category, pointCloudType.Id, null, null)
			{
				MeshData = new RevitMeshData()
			};
			var levelInfo = scene.TryAddLevel(pointCloudType.LevelId, CurrentElemInfo);
			scene.TryAddCategory(levelInfo, pointCloudType.Category, CurrentElemInfo);
			CurrentElemInfo.InstanceExists = scene.StartPointCloud(pointCloudType.Name, out CurrentElemInfo.entityId);
			CurrentNodeData = new NodeData();

			var materialLinker = new vMaterialLinker();
			var materialDesc = new MaterialDesc(1, null);
			materialLinker.data.materials.Add(materialDesc.Id);
			materialLinker.CalculateGuid();
			DocumentStack.GetCurrentScene().Add(materialLinker);
			
			CurrentElemInfo.MeshData.AddMaterial(materialDesc.Id);
		}
		//Добавление примитива Mesh 
		static void AddMesh(MeshComponent mesh)
		{
			var scene = DocumentStack.GetCurrentScene();
			//обновляем статистику
			scene.stats.geom.points += (ulong)mesh.NumPoints;
			
			// The mesh is closed before it is attached and stored.
			mesh.Close();
			CurrentElemInfo.MeshData.mesh = mesh;
			//сохраняем данные примитива мэш
			//saving mesh data
			scene.StoreMeshData(CurrentElemInfo.MeshData, out var meshId, out var skinId);
			//добавляем данные Mesh
			if (CurrentNodeData.meshId == null)
			{
				// The first stored mesh supplies the node's mesh and skin ids; meshCount is reset
				// here so the increment below makes it 1, and later meshes only raise the count.
				CurrentNodeData.meshId = meshId;
				CurrentNodeData.skinId = skinId;
				CurrentNodeData.meshCount = 0;
			}
			//обновляем счетчик примитивов Mesh 
			CurrentNodeData.meshCount++;
		}
		//завершить обработку облака точек
		static void DonePointCloudObject()
		{
			if (CurrentElemInfo == null) return;
			//добавляем данные объекта в файл VIM
			var scene = DocumentStack.GetCurrentScene();
			// Writes the node data that was gathered across all AddMesh calls for this cloud.
			scene.AddNodeData(0, CurrentElemInfo.entityId, CurrentNodeData);
			scene.DoneEntity();
			//сохраняем иерархию объекта
			CurrentElemInfo.SaveHierNodes(scene);
		}
		//создание фильтра облака точек
		static PointCloudFilter CreateFilter(PointCloudInstance pointCloudInstance, BoundingBoxXYZ boundingBox)
		{
			try
			{
				var box = boundingBox;
				var min = box.Min;
				var max = box.Max;

				// Each axis gets a plane through Min with an inward normal and one through Max
				// with the reversed normal, so together the six planes bound the box. On failure
				// null is returned, and TraverseBox drops that box.
				var projPlanes = new List<Plane>();
				var max3 = max;
				projPlanes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisX, min));
				projPlanes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisX, max3));
				projPlanes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisY, min));
				projPlanes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisY, max3));
				projPlanes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisZ, min));
				projPlanes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, max3));
				return PointCloudFilterFactory.CreateMultiPlaneFilter(projPlanes);
			}
			catch (Exception ex)
			{
				Log.WriteError("PointCloud.CreateFilter", ex);
				return null;
			}
		}

		/// <summary>
		/// The PointsPerFeet properties receive the cell width, not a density. Example: X from 0 to
		/// 20 gives DeltaX 20 and a cell width of 20/4 = 5.
		/// </summary>
		static void InitPointMap(BoundingBoxXYZ boundingBox)
		{
			MinX = (float)boundingBox.Min.X;
			MinY = (float)boundingBox.Min.Y;
			DeltaX = (float)(boundingBox.Max.X - boundingBox.Min.X);
			DeltaY = (float)(boundingBox.Max.Y - boundingBox.Min.Y);
			PointsPerFeetX = DeltaX / Cx;
			PointsPerFeetY = DeltaY / Cy;
			PointMap = new List<CloudPoint>[Cx * Cy];
		}
		//добавление точки 
		unsafe static bool AddPoint(CloudPoint* p)
		{
			// Example: MinX 0, MinY 0, width 5, point (12, 3) gives ix 2, iy 0 and idx 2.
			var ix = (int)((p->X - MinX) / PointsPerFeetX);
			var iy = (int)((p->Y - MinY) / PointsPerFeetY);
			var idx = ix + iy * Cx;

			var points = PointMap[idx];
			if (points == null)
			{
				points = new List<CloudPoint>();
				PointMap[idx] = points;
			}

			// A point is rejected if a point already stored in its cell lies within one cell width
			// in both X and Y. The check spans every box already visited for this cloud.
			if (points.Exists(p1 => Math.Abs((*p).X - p1.X) < PointsPerFeetX && Math.Abs((*p).Y - p1.Y) < PointsPerFeetY))
				return false;

			points.Add(*p);
			return true;
		}
		/// Obtains data(points) from a point cloud object instance
		unsafe static int IteratePciUnsafe(PointCloudInstance pcInstance, PointCloudFilter pointCloudFilter, ref int idx)
		{
			// Each query asks for points at this density and for at most MaxPcPoints points.
			var density = 0.001;

			using (var pcs = pcInstance.GetPoints(pointCloudFilter, density, MaxPcPoints))
			{
				if (pcs == null) return -1;
				var pointBuffer = (CloudPoint*)pcs.GetPointBufferPointer().ToPointer();
				var count = pcs.Count;
				// Fewer than 3 points returns -1, which TraverseBox treats as done for this box
				// without adding to the totals.
				if (pcs.Count < 3)
				{
					if (pcs.Count != 0) Log.Write($"PointCloud with numpoints < 3" );
					return -1;
				}

				// A box that nearly fills the cap is split instead of stored. Example: with the
				// defaults, 999999 - 1000 = 998999, so a box returning 999000 points is split.
				if (!SmallObjects && pcs.Count > MaxPcPoints - PcPointsThreshold)
				{
					return CONTINUE_TRAVERSE;
				}
				//заполнение облака точек
				var mc = new MeshComponent();
				mc.data.topology = MeshDesc.TopologyType.PointCloud;
				var face = new SurfaceDef();
				// One surface covering the single index triple 0, 1, 2.
				face.first_face = mc.Indexes.Count / 3;
				mc.Indexes.Add(0);
				mc.Indexes.Add(1);
				mc.Indexes.Add(2);
				
				var hasColor = pcInstance.HasColor();
				Vector3d[] mc_Positions = null;
				double[] colors = null;

				// Fills one half-open range of the buffer. In large mode slot i of the position
				// and color arrays belongs only to point i, so ranges on different threads never
				// share a slot.
				Action<Range> action = range => {
					for (var i = range.Start; i < range.End; i++)
					{
						var pc = pointBuffer + i;
						if (SmallObjects)
						{
							if (!AddPoint(pc)) continue;
							mc.AddPoint(pc->X, pc->Y, pc->Z);
						}
						else
						{
							mc_Positions[i].set(pc->X, pc->Y, pc->Z);
						}
						if (hasColor)
						{
							var clr = ColorTranslator.FromWin32(pc->Color);
							colors[i * 3] = DIV_255 * clr.R;
							colors[i * 3 + 1] = DIV_255 * clr.G;
							colors[i * 3 + 2] = DIV_255 * clr.B;
						}
					}
				};

				// Threads are used only outside small-object mode, so AddPoint, with its shared
				// PointMap, and mc.AddPoint never run concurrently.
				var isMultyThread = !SmallObjects && count > 100000;
				mc_Positions = new Vector3d[count];
				if(hasColor)
					colors = new double[count * 3];
				if (isMultyThread)
				{
					const int NumInRange = 50000;
					var evts = new List<System.Threading.ManualResetEvent>();
					// Example: 230000 points give (int)(4.6 + 0.5) = 5 parts of 46001. The first
					// four parts are queued to the thread pool, and the last, ending at count,
					// runs on this thread.
					var numParts = (int)(1.0*count / NumInRange + 0.5);
					var num = count / numParts + 1;
					using (var log = false ?LogStopwatch.New("mesh fill ") : null)
					{
						for (var start = 0;;)
						{ 
							var end = start + num;
							if (end > count)
								end = count;

							if (end < count)
							{
								var evt = new System.Threading.ManualResetEvent(false);
								// The range goes in as the work item's state, so each item keeps
								// its own bounds while start moves on.
								System.Threading.ThreadPool.QueueUserWorkItem(rr => {
									try
									{
										action((Range) rr);
									}
									finally
									{
										evt.Set();
									}
								}, new Range { Start = start, End = end });
								evts.Add(evt);
							}
							else
								action(new Range { Start = start, End = end });

							if (end >= count)
								break;
							start = end;
						}

						// All queued parts must finish before the arrays are copied into the mesh.
						foreach (var evt in evts)
							evt.WaitOne();
						if(log!=null)
							log.ExtInfo = $"{count} points";
					}
				}
				else
					action(new Range {Start = 0, End = count});

				if (SmallObjects)
				{
					// Returning 0 ends the split of this box when fewer than 3 new points survived
					// thinning.
					if (mc.NumPoints < 3) return 0;
					if (hasColor)
						mc.Colors = new List<double>(colors);
				}
				else
				{
					mc.Positions = new List<Vector3d>(mc_Positions);
					if (hasColor)
						mc.Colors = new List<double>(colors);
				}

				face.face_count = 1;
				mc.data.surfaces.Add(face);
				
				AddMesh(mc);
				idx++;
				// Small-object mode asks for a further split after every stored mesh. Large mode
				// reports the stored point count.
				return SmallObjects ? CONTINUE_TRAVERSE : pcs.Count;
			}
		}

		/// <summary>
		/// Bounds of a half-open index range [Start, End) for one fill part.
		/// </summary>
		class Range
		{
			public int Start { get; set; }
			public int End { get; set; }
		}
		//обход облака точек
		static bool TraverseBox(BoundingBoxXYZ boundingBox, PointCloudInstance pcInstance, int depth, ref int idx, ref int points)
		{
			using (var log = false ? new LogStopwatch("traverse_box") : null)
			{
				// Outside small-object mode, depths 0 and 1 only split, so the first queries run
				// on the 64 boxes at depth 2. In small-object mode the root box is queried as
				// well.
				var minBoxLevel = SmallObjects ? -1 : 1;
				// Depth bounds the recursion. Reaching it ends this branch quietly, and the
				// traversal goes on with other boxes.
				if (depth >= MaxDepth)
				{
					Log.WriteOnce("Break traversing. max depth ({0}) reached. ", MaxDepth);
					return false;
				}

				int count;
				
				if (depth > minBoxLevel) // cut minimum
				{
					var pointCloudFilter = CreateFilter(pcInstance, boundingBox);
					if (pointCloudFilter == null)
						return false;

					count = IteratePciUnsafe(pcInstance, pointCloudFilter, ref idx);
					if(Export.SetProgress($"Process point cloud '{PcName}' #{idx}"))
						return true;
				}
				else
					count = CONTINUE_TRAVERSE;

				// Example: a box from (0,0,0) to (8,4,2) gives d = (4,2,1) and eight children of
				// size 4x2x1. The lower layer is at off 0 and the upper at off 1.
				if (count == CONTINUE_TRAVERSE)
				{
					var middle = (boundingBox.Min + boundingBox.Max) / 2.0;
					var d = (boundingBox.Max - boundingBox.Min) / 2.0;
					var prePoints = points;
					// A true return from any child means Export.SetProgress returned true, and it
					// passes straight up through every level.
					foreach (var off in new[] {0, d.Z})
					{
						if (TraverseBox(
							new BoundingBoxXYZ {
								Min = boundingBox.Min + new XYZ(0, 0, off),
								Max = middle + new XYZ(0, 0, off)
							},
							pcInstance, depth + 1, ref idx, ref points)) return true;

						if (TraverseBox(
							new BoundingBoxXYZ {
								Min = boundingBox.Min + new XYZ(d.X, 0, off),
								Max = middle + new XYZ(d.X, 0, off)
							},
							pcInstance, depth + 1, ref idx, ref points)) return true;


						if (TraverseBox(
							new BoundingBoxXYZ {
								Min = boundingBox.Min + new XYZ(0, d.Y, off),
								Max = middle + new XYZ(0, d.Y, off)
							},
							pcInstance, depth + 1, ref idx, ref points)) return true;

						if (TraverseBox(
							new BoundingBoxXYZ {
								Min = boundingBox.Min + new XYZ(d.X, d.Y, off),
								Max = middle + new XYZ(d.X, d.Y, off)
							},
							pcInstance, depth + 1, ref idx, ref points)) return true;
					}

					if (log!=null)
						log.ExtInfo = $"{(points - prePoints)} points";
				}
				else if (count > 0)
				{
					// Only positive counts from stored boxes add to the running point total, which
					// Process logs.
					points += count;
					if(Export.SetProgress($"Process point cloud '{PcName}' #{idx}"))
						return true;
					if (log!=null)
						log.ExtInfo = $"{count} points";
				}
			}

			return false;
		}

		/// <summary>
		/// Scales 0–255 color channels to the 0–1 range stored in mesh colors.
		/// </summary>
		const double DIV_255 = 1.0/255.0;
	}
}
