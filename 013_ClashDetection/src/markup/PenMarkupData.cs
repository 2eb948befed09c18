/*
 * Holds a freehand pen stroke as a list of vertices, its running bounds and a box polygon around
 * them. SetPosition replaces the vertices and rebuilds the box, along with a coarse grid that
 * lists the edges passing through each cell. AddVertex and ReplaceLastVertex only extend the
 * bounds and the vertex list. Clicks test just the edges in the cells around the mouse when the
 * grid exists and the box is at least one threshold wide and high; otherwise they test the
 * distance to the box diagonal.
 */
using System.Collections.Generic;
using static ObjectPool;
using UnityEngine;
using vim;
using static vim.Marker;
using aux;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
	public class PenMarkupData : SingleShapeData
	{
		public float xMin { get; private set; }
		public float yMin { get; private set; }
		public float xMax { get; private set; }
		public float yMax { get; private set; }

		public Vector2 position { get; private set; }
		public Vector2 size { get; private set; }
		public Polygon polygonAABB { get; private set; }
		public List<Vector2> vertices { get; private set; }
		private float threshold { get { return lineThreshold; } }

		public static PenMarkupData CreateDummy()
        {
			return new PenMarkupData(new List<Vector2>(), null);
		}

		#region Indexers
		/// <summary>
		/// Start offset of each cell's run in edgesByGrid, in row-major order (cell index x +
		/// cellsInRowCount * y); null whenever no grid is built.
		/// </summary>
		private int[] cellIndexInEdgesArray;

		private float cellWidth, cellHeight;
		private int cellsInRowCount;

		/// <summary>
		/// Scratch state for one grid rebuild, held in a static list that is shared by every
		/// instance and reused across calls. For each cell, it holds the lowest and highest index
		/// of the edges that touch that cell.
		/// </summary>
		private static class RecalculateHelper
		{
			public struct MinMaxPair
			{
				public int min { get; private set; }

				public int max { get; private set; }

				/// <summary>
				/// int.MaxValue and -1 mark an untouched cell, so any real edge index lowers min
				/// and raises max, and max &gt;= 0 means the cell has edges.
				/// </summary>
				public static MinMaxPair Default { get { return new MinMaxPair(int.MaxValue, -1); } }

				/// <summary>
				/// Updates this copy and returns it; callers must store the result back, because
				/// the list holds values rather than references.
				/// </summary>
				public MinMaxPair SetValue(int value)
				{
					min = Mathf.Min(value, min);
					max = Mathf.Max(value, max);
					return new MinMaxPair(min, max);
				}

				public MinMaxPair(int _min, int _max)
				{
					min = _min;
					max = _max;
				}
			}

			private static List<MinMaxPair> edgeIndexes;

			public static void Start(int capacity)
			{
				if (edgeIndexes == null)
				{
					edgeIndexes = new List<MinMaxPair>(capacity);
				}
				else
				{
					edgeIndexes.Clear();

					if (edgeIndexes.Capacity < capacity)
						edgeIndexes.Capacity = capacity;
				}

				for (int i = 0; i < capacity; ++i)
				{
					edgeIndexes.Add(MinMaxPair.Default);
				}
			}

			public static void Clear()
			{
				if (edgeIndexes == null)
					return;
				edgeIndexes.Clear();
			}

			public static void SetValue(int index, int value)
			{
				edgeIndexes[index] = edgeIndexes[index].SetValue(value);
			}

			public static MinMaxPair GetValue(int index)
			{
				if (IsIndexValid(index))
				{
					return edgeIndexes[index];
				}
				Debug.LogError("Index out of bounds");
				return MinMaxPair.Default;
			}

			public static bool IsIndexValid(int index)
			{
				if (index >= edgeIndexes.Count || index < 0)
				{
					return false;
				}
				return true;
			}
		}
		#endregion

		public PenMarkupData(List<Vector2> vertices, RawVimMarkupData rawMarkup = null)
			: base(rawMarkup)
			{
				xMin = Mathf.Infinity;
				yMin = Mathf.Infinity;
				xMax = -Mathf.Infinity;
				yMax = -Mathf.Infinity;
				eOpacity = OpacityTypeEnum.None;
				eStrokeType = LineTypeEnum.Type1;
				SetPosition(vertices);
			}

		/// <summary>
		/// Edge indices grouped by cell; each cell's run starts at its cellIndexInEdgesArray entry
		/// and ends where the next cell's run starts.
		/// </summary>
		List<int> edgesByGrid = new List<int>();

		/// <summary>
		/// Stores the given list itself rather than a copy, so later AddVertex calls append to the
		/// caller's list.
		/// </summary>
		public void SetPosition(List<Vector2> vertices)
		{
			xMin = float.PositiveInfinity;
			yMin = float.PositiveInfinity;
			xMax = float.NegativeInfinity;
			yMax = float.NegativeInfinity;

			this.vertices = vertices;
			foreach (Vector2 v in vertices)
			{
				AddVertexToAABB(v);
			}

			// The polygon and grid are rebuilt from the new vertices on every call.
			cellIndexInEdgesArray = null;
			CallRebuildPolygon();

			renderShapeChanged = true;
		}

		protected override vim.Marker.Markup Convert2Vim()
		{
			MarkupArrow arrow = null;

			MarkupStroke stroke = GetVimStroke();

			MarkupFill fill = null;

			MarkupRect rect = null;

			MarkupText text = null;

			var vertices = new List<vim.Marker.Vector2>();
			for (int i = 0; i < this.vertices.Count; ++i)
			{
				vertices.Add(new vim.Marker.Vector2() { x = this.vertices[i].x, y = this.vertices[i].y });
			}
			// The Pen markup carries only the stroke and the vertices; arrow, fill, rect and text
			// are null.
			var markup = new Markup(MarkupType.Pen, rect, fill, stroke, text, arrow, vertices);

			return markup;
		}

        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            data.markupType = VectorDocumentProcessor.EMarkupType.Pen;
            data.fillColor = FillColorBGRA();
            FillStrokeData(ref data);

            if (NotifyPer != 0)
            {
				if (vertices.Count / NotifyPer > lastPointsCountDiv)
				{
					lastPointsCountDiv = vertices.Count / NotifyPer;
				}
			}

            // Points are interleaved as x then y, so three vertices give six floats: [x0, y0, x1,
            // y1, x2, y2].
            data.points = new float[vertices.Count * 2];

            for (int i = 0; i < vertices.Count; i++)
            {
                data.points[(i * 2)] = vertices[i].x;
                data.points[(i * 2) + 1] = vertices[i].y;
            }
        }

        public void CallRebuildPolygon()
		{
			CreateAABBPolygon();
		}

		private void CreateAABBPolygon()
		{
			Vector2[] quad = new[]
			{
				new Vector2(xMin, yMin),
				new Vector2(xMin, yMax),
				new Vector2(xMax, yMax),
				new Vector2(xMax, yMin)
			};
			polygonAABB = new Polygon(quad);
			RecalculateEdges();
		}

		int lastPointsCountDiv = 0;

		private int NotifyPer = 20; 

		private void RecalculateEdges()
		{
			// With no vertices, or with a flat box as checked below, the grid is not rebuilt.
			// After SetPosition this leaves cellIndexInEdgesArray null and turns the grid click
			// test off.
			if (vertices.Count == 0)
                return;

			#region
			// The grid is n by n cells, where n is the cube root of half the vertex count, kept
			// within 2 to 10. For example, 300 vertices give 150, whose root is about 5.31, so the
			// grid is 5 by 5; 10 vertices give 1, which is raised to 2.
			cellsInRowCount = Mathf.FloorToInt(Mathf.Pow((float)vertices.Count / 2, 1.0f / 3));
			cellsInRowCount = Mathf.Clamp(cellsInRowCount, 2, 10);
			cellWidth = polygonAABB.AABB.width / cellsInRowCount;
			cellHeight = polygonAABB.AABB.height / cellsInRowCount;

			// A box with zero width or height, as for a single point or a perfectly horizontal or
			// vertical stroke, leaves the grid off.
			if (cellWidth == 0 || cellHeight == 0)
				return;

			int cellsCount = cellsInRowCount * cellsInRowCount;
			RecalculateHelper.Start(cellsCount);
			edgesByGrid.Clear();
			cellIndexInEdgesArray = new int[cellsCount];

			// First pass: each edge from vertex i to vertex i+1 marks with i every cell its
			// bounding box covers, widening that cell's min and max edge index.
			for (int i = 0; i < vertices.Count - 1; i++)
			{
				int minX, maxX, minY, maxY;
				GetEdgeBounds(i, out minX, out maxX, out minY, out maxY);
				for (int x = minX; x <= maxX; x++)
				{
					for (int y = minY; y <= maxY; y++)
					{
						int index = x + cellsInRowCount * y;
						if (RecalculateHelper.IsIndexValid(index))
						{
							RecalculateHelper.SetValue(index, i);
						}
					}
				}
			}

			// Second pass: walks the cells row by row, recording each cell's start offset. It then
			// adds the cell's min edge, its max edge if different, and any edge between them whose
			// box covers the cell.
			int lastIndex = 0;
			for (int y = 0; y < cellsInRowCount; y++)
			{
				for (int x = 0; x < cellsInRowCount; x++)
				{
					int index = x + cellsInRowCount * y;
					cellIndexInEdgesArray[index] = lastIndex;
					var pair = RecalculateHelper.GetValue(index);
					if (pair.max >= 0)
					{
						edgesByGrid.Add(pair.min);
						lastIndex++;
						if (pair.min != pair.max)
						{
							edgesByGrid.Add(pair.max);
							lastIndex++;
						}
						for (int i = pair.min + 1; i <= pair.max - 1; i++)
						{
							int minX, maxX, minY, maxY;
							GetEdgeBounds(i, out minX, out maxX, out minY, out maxY);
							if (x >= minX && x <= maxX && y >= minY && y <= maxY)
							{
								edgesByGrid.Add(i);
								lastIndex++;
							}
						}
					}
				}
			}
			#endregion
		}

		/// <summary>
		/// Gives the range of cells covered by the bounding box of the edge from vertex index to
		/// vertex index+1, counted in cells from the box's min corner.
		/// </summary>
		private void GetEdgeBounds(int index, out int minX, out int maxX, out int minY, out int maxY)
		{
			var from = vertices[index];
			var to = vertices[index + 1];

			minX = Mathf.FloorToInt(((Mathf.Min(from.x, to.x) - polygonAABB.AABB.xMin) / cellWidth));
			maxX = Mathf.FloorToInt(((Mathf.Max(from.x, to.x) - polygonAABB.AABB.xMin) / cellWidth));
			minY = Mathf.FloorToInt(((Mathf.Min(from.y, to.y) - polygonAABB.AABB.yMin) / cellHeight));
			maxY = Mathf.FloorToInt(((Mathf.Max(from.y, to.y) - polygonAABB.AABB.yMin) / cellHeight));
		}

		public void AddVertex(Vector2 vert)
		{
			if (vertices.Count > 0)
			{
				Vector2 point = vertices[vertices.Count - 1];
				if (Mathf.Approximately(point.x, vert.x) && Mathf.Approximately(point.y, vert.y))
				{
					return;
				}
			}
			// Only the bounds and vertices change here; the box polygon and grid keep their
			// earlier state until SetPosition or CallRebuildPolygon runs.
			AddVertexToAABB(vert);
			vertices.Add(vert);
			renderShapeChanged = true;
		}

		private void AddVertexToAABB(Vector2 v)
		{
			if (v.x < xMin)
				xMin = v.x;

			if (v.y < yMin)
				yMin = v.y;

			if (v.x > xMax)
				xMax = v.x;

			if (v.y > yMax)
				yMax = v.y;
		}

		protected override bool IsClickedInternal(Vector2 pos)
		{
			if (CanUseSmartClick())
			{
				return IsSmartClicked(pos);
			}
			return IsSimpleClicked(pos);
		}

		private bool CanUseSmartClick()
		{
			float threshold = this.threshold;
			// Needs a built grid and a box at least one threshold in both width and height.
			if (cellIndexInEdgesArray == null || polygonAABB.AABB.width < threshold || polygonAABB.AABB.height < threshold)
			{
				return false;
			}
			return true;
		}

		private bool IsSmartClicked(Vector2 pos)
		{
			var indexes = GetIndexesUnderMouse(pos);
			var count = cellsInRowCount * cellsInRowCount;
			var threshold = this.threshold;
			foreach (var index in indexes)
			{
				// Corner cells outside the grid are skipped; the four corners may repeat the same
				// cell.
				if (index < 0 || index >= count)
					continue;
				int start = cellIndexInEdgesArray[index];
				// The next cell's start ends this run; the last cell's run goes to the end of
				// edgesByGrid.
				int end = GetCellStartIndex(index + 1);
				for (int i = start; i < end; ++i)
				{
					int edge = edgesByGrid[i];
					if (MarkupHelper.Math2d.IsPointNearLine(new Edge(vertices[edge], vertices[edge + 1]), pos, threshold))
					{
						return true;
					}
					
				}
			}
			return false;
		}

		private bool IsSimpleClicked(Vector2 pos)
		{
			var min = new Vector2(polygonAABB.AABB.xMin, polygonAABB.AABB.yMin);
			var max = new Vector2(polygonAABB.AABB.xMax, polygonAABB.AABB.yMax);
			return MarkupHelper.Math2d.IsPointNearLine(new Edge(min, max), pos, threshold);
		}

		private int GetCellStartIndex(int index)
		{
			if (index >= cellIndexInEdgesArray.Length)
			{
				return edgesByGrid.Count;
			}
			return cellIndexInEdgesArray[index];
		}
		private int[] GetIndexesUnderMouse(Vector2 point)
		{
			var convertedCoordinates = point - polygonAABB.AABB.min;
			// The mouse is widened by half the threshold each way. For example, with threshold 4,
			// cell width 10 and x at 19 from the box's left side, columns 1 and 2 are both
			// checked.
			var indexOfOffset = threshold / 2;

			var cellMinX = Mathf.FloorToInt((convertedCoordinates.x - indexOfOffset) / cellWidth);
			var cellMaxX = Mathf.FloorToInt((convertedCoordinates.x + indexOfOffset) / cellWidth);

			var cellMinY = Mathf.FloorToInt((convertedCoordinates.y - indexOfOffset) / cellHeight);
			var cellMaxY = Mathf.FloorToInt((convertedCoordinates.y + indexOfOffset) / cellHeight);

			return new int[] { cellMinX + cellsInRowCount * cellMinY, cellMinX + cellsInRowCount * cellMaxY, cellMaxX + cellsInRowCount * cellMinY, cellMaxX + cellsInRowCount * cellMaxY };
		}

		public bool IsRectOrBoundsClicked(Vector2 pos)
		{
			// With a grid, a click anywhere inside the box counts, not just one near a line.
			if (CanUseSmartClick())
				return polygonAABB.IsPointInside(pos);
            else
            {
				return IsSimpleClicked(pos);
            }
		}

		public void ReplaceLastVertex(Vector2 vert)
		{
			if (vertices.Count > 0)
				vertices[vertices.Count - 1] = vert;
			// Bounds only widen: the replaced vertex's extent stays in them, and they widen even
			// when the list was empty.
			AddVertexToAABB(vert);
			renderShapeChanged = true;
		}

		public override UnityEngine.Rect GetBounds()
		{
			return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
		}
	}
}
