/*
 * Supports scene traversal: object identifiers, per-object and material records read from stored
 * scene data, bit helpers for per-object visibility and colour words, two binary-heap priority
 * queues, and queries over a quantized bounding-volume tree. The tree lives in one flat array in
 * depth-first order: a node's first child is the next slot, and an escape index jumps past a whole
 * subtree, so each query walks it with a single index and no stack. Box, point, segment and plane
 * queries report leaf triangles through callbacks. The front-to-back walk instead orders children
 * in a PriorityQueueFB, and WalkerRoot lets several walkers share one such queue, so Set must
 * precede Reset, PushRoot or Process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using vim;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
	/* ObjID */
	public struct ObjID : IEquatable<ObjID>
	{
		private int indxInstanceCadPart;
		private int indxObj;
		public int IndxInstanceCadPart { get { return indxInstanceCadPart; } }
		public int IndxObj { get { return indxObj; } }
		/// <summary>
		/// A part index of zero counts as invalid, while an object index of zero is valid.
		/// </summary>
		public bool IsValid { get { return indxInstanceCadPart > 0 && indxObj >= 0; } }

		/// <summary>
		/// Both fields must match; this pairs with GetHashCode so the struct can key hash sets and
		/// dictionaries.
		/// </summary>
		public bool Equals(ObjID other) { return other.indxInstanceCadPart == indxInstanceCadPart && other.indxObj == indxObj; }
		public override int GetHashCode()
		{
			const uint fnv_prime_32 = 16777619U;
			const uint fnv_basis_32 = 2166136261U;
			// Applies FNV-1 steps (multiply by the prime, then xor) to each whole int rather than
			// to each byte; the uint multiplications wrap in the default unchecked context, and
			// the final cast keeps all 32 bits.
			uint hash = fnv_basis_32; hash *= fnv_prime_32; hash ^= (uint)indxInstanceCadPart;
			hash *= fnv_prime_32; hash ^= (uint)indxObj;
			return (int)hash;
		}

		public ObjID(int indxInstanceCadPart, int indxObj)
		{
			this.indxInstanceCadPart = indxInstanceCadPart;
			this.indxObj = indxObj;
		}

		/// <summary>
		/// Prints part then object with a dot between them, e.g. new ObjID(3, 17) gives "3.17".
		/// </summary>
		public override string ToString() { return string.Format("{0}.{1}", IndxInstanceCadPart, indxObj); }
	}

	/* ObjRender */
	private class ObjRender : Obj
	{
		public ObjID ObjId { get; private set; }
		/// <summary>
		/// Holds only the identifier on top of Obj, so a rendered object can be traced back to its
		/// part and object index.
		/// </summary>
		public ObjRender(ObjID ObjId) { this.ObjId = ObjId; }
	};

	/* ObjectMem */
	private struct ObjectMem
	{
		public Matrix4x4 matrix;
		public int tree_index;
		public int bits;

		public int fragment_index;
		public int fragment_count;

		public ObjectMem(vim.Object3Def def)
		{
			// Copies the three stored rows and forces the bottom row to 0,0,0,1, so the result is
			// always an affine transform whatever the source holds there.
			matrix = new UnityEngine.Matrix4x4
			{
				m00 = def.matrix.m00, m01 = def.matrix.m01, m02 = def.matrix.m02, m03 = def.matrix.m03,
				m10 = def.matrix.m10, m11 = def.matrix.m11, m12 = def.matrix.m12, m13 = def.matrix.m13,
				m20 = def.matrix.m20, m21 = def.matrix.m21, m22 = def.matrix.m22, m23 = def.matrix.m23,
				m30 = 0, m31 = 0, m32 = 0, m33 = 1
			};
			tree_index = def.tree_index;
			bits = def.bits;
			fragment_index = def.fragment_index;
			fragment_count = def.fragment_count;
		}
	};

	/* MaterialMem */
	private partial class MaterialMem
	{
		private static int _SIZEOF = 0;
		/// <summary>
		/// Builds one array covering every material of the part: the total comes from
		/// getStorageItemsCount, then each storage block is mapped from its file and read record by
		/// record into consecutive slots.
		/// </summary>
		public static unsafe MaterialMem[] CreateAll(SceneBuilder.CadPart cadPart)
		{
			var items = cadPart.sceneDef.materials;
			var length = cadPart.getStorageItemsCount(items);
			var mems = new MaterialMem[length];
			if (length > 0)
			{
				// i is the running slot across all blocks and only advances in the inner loop,
				// while ims walks the storage blocks; the array length must equal the sum of the
				// items_count values or the writes overrun or leave trailing nulls.
				for(int i = 0, ims=0; ims < items.Count; ims++)
				{
					var storageDef = items[ims];
					var fullFileName = cadPart.getEntryFullFileName(storageDef.blob_index);
					// Each Use is matched by the UnUse after the block's records are read.
					var fileMap = SceneBuilder.THIS.fileMapManager.Use(fullFileName);
					vim.Material3Def def = default(vim.Material3Def);
					var sizeOf = Marshal.SizeOf(typeof(vim.Material3Def));
					for (int j = 0; j < storageDef.items_count; ++j, ++i)
					{
						// Record j of a block starts at the block offset plus j whole struct
						// sizes, e.g. offset 256 with a 40-byte record puts j = 2 at 336; the
						// bytes go straight into the local struct through its address.
						fileMap.Read(storageDef.offset + j * sizeOf, (IntPtr)(&def), sizeOf);
						mems[i] = NewMaterialMem(def);
					}
					fileMap.UnUse();
				}
			}

			return mems;
		}
		static byte[] def_hash_array = new byte[14];
		public static int globalUniqueIndex = 0;
		public static int globalCount = 0;
	}

	public static class VisibleColor
	{
		/// the Bit of iVisibleColor
		/// int visible_colors;
		/// // 0-1 transparency : 2 bits
		/// // 2   hide         : bit
		/// // 3   colored      : bit
		/// // 4   selected     : bit
		/// // 5   solid        : bit
		/// // 6   required     : bit
		/// // 7   clashing     : bit

		[FlagsAttribute]
		public enum Bit
		{
			/// <summary>
			/// Two bits, so Transparent covers three nonzero levels; TransparentFloat passes the
			/// raw two-bit value to TransparencyV5.
			/// </summary>
			Transparent = (1 << 1) | (1 << 0),
			Hide = 1 << 2,
			Colored = (1 << 3),
			Selected = (1 << 4),
			Solid = (1 << 5),
			Required = (1 << 6),
			Clash = (1 << 7),
			/// <summary>
			/// Covers the low byte only; the colour itself sits in the upper three bytes.
			/// </summary>
			Mask = 0xFF
		}

		/// <summary>
		/// The solid flag of a clash colour: the low bit of the red byte (bit 24 of visible_colors),
		/// which Color32 drops and ClashOpaque tests.
		/// </summary>
		public const byte C8_SolidFlagBit = 1;

		/// <summary>
		/// Red comes from bits 24 to 31 with its lowest bit cleared, green from bits 16 to 23 and
		/// blue from bits 8 to 15, with alpha fixed at 1; e.g. 0xFF804000 gives (0xFE, 0x80, 0x40,
		/// 1).
		/// </summary>
		public static Color32 Color32(int visible_colors)
		{
			return new Color32((byte)((visible_colors >> 24) & 0xFE), (byte)((visible_colors >> 16) & 0xFF), (byte)((visible_colors >> 8) & 0xFF), 1);
		}

		public static bool Hide(int visible_colors) { return (visible_colors & (int)Bit.Hide) != 0; }
		/// <summary>
		/// True if either of the two transparency bits is set.
		/// </summary>
		public static bool Transparent(int visible_colors) { return (visible_colors & (int)Bit.Transparent) != 0; }
		public static float TransparentFloat(int visible_colors) { return TransparencyV5.Bit2Transparency(visible_colors & (int)Bit.Transparent); }
		public static bool Colored(int visible_colors) { return (visible_colors & (int)Bit.Colored) != 0; }
		public static bool Solid(int visible_colors) { return (visible_colors & (int)Bit.Solid) != 0; }
		public static bool Selected(int visible_colors) { return (visible_colors & (int)Bit.Selected) != 0; }
		public static bool Required(int visible_colors) { return (visible_colors & (int)Bit.Required) != 0; }
		public static bool Clash(int visible_colors) { return (visible_colors & (int)Bit.Clash) != 0; }
		/// <summary>
		/// Both the Clash bit and bit 24 must be set; either one alone returns false.
		/// </summary>
		public static bool ClashOpaque(int visible_colors) { var ClashOpaque = (int)Bit.Clash | (1 << 24); return (visible_colors & ClashOpaque) == ClashOpaque; }
	};

	/// <summary>
	/// Walker
	/// </summary>
	public class Walker
	{
		/// <summary>
		/// Shared counter giving each walker a distinct creation-order index, which the queue uses
		/// to break priority ties between walkers.
		/// </summary>
		private static int global_index = 0;
		public PriorityQueueFB stack;
		public int index;
		/// <summary>
		/// Only stores the queue here; subclasses decide what to enqueue.
		/// </summary>
		public virtual void PushRoot(PriorityQueueFB stack) { this.stack = stack; }
		public virtual bool Step(PriorityQueueFB.Item item) { return false; }
		public Walker() { this.index = global_index++; }
	}
	public class WalkerRoot
	{
		PriorityQueueFB stack;
		public int stackMaxCount;//just for info
		public void Set(PriorityQueueFB stack) { this.stack = stack; }
		/// <summary>
		/// Clear also resets the peeked flag, so a stopped walk cannot leave a stale item to be
		/// dropped later.
		/// </summary>
		public void Reset() { stackMaxCount = 0; stack.Clear(); }
		public void PushRoot(Walker walker) { walker.PushRoot(stack); }
		/// <summary>
		/// Repeatedly hands the lowest-priority item to its walker's Step while leaving it in the
		/// queue; the item is removed only at the start of the next pass, so Step sees the queue
		/// with its own item still at the root.
		/// </summary>
		public void Process()
		{
			while (!stack.IsEmpty)
			{
				if (stackMaxCount < stack.Count) { stackMaxCount = stack.Count; }
				// Drops the item stepped on the previous pass, and stops at once if that emptied
				// the queue.
				if (stack.peeked) { stack.Dequeue(); stack.peeked = false; if (stack.IsEmpty) { break; } }
				var item = stack.Peek();
				stack.peeked = true;
				// When Step returns false, Process returns with the item still queued and peeked
				// set, so the next call first discards that item and then continues.
				if (!item.walker.Step(item)) { return; }
			}
		}
	}

	/// <summary>
	///  float priority queue
	/// </summary>
	public class PriorityQueueFB
	{
		/// <summary>
		/// nodeIndex keeps the node slot in its low 31 bits and uses the top bit to mark a node
		/// whose box was cut by the clipping planes.
		/// </summary>
		public struct Item
		{
			public const int INDEX_MASK = 0x7FFFFFFF;
			public const int INDEX_PARTIAL = unchecked((int)0x80000000);
			public int nodeIndex;
			public float priority;
			public Walker walker;
		};

		private List<Item> _baseHeap;
		public bool peeked = false;
		public PriorityQueueFB() { _baseHeap = new List<Item>(); }
		public PriorityQueueFB(int capacity) { _baseHeap = new List<Item>(capacity); }
		/// <summary>
		/// Orders by priority, smallest first; equal priorities fall back to walker index and then
		/// to the slot without its flag bit, so equal items always come out in the same order
		/// regardless of heap layout.
		/// </summary>
		private int compare(Item x, Item y)
		{
			double val = x.priority - y.priority;
			// E.g. two items both at 2.0 from walkers 3 and 5 compare as -2, so walker 3's item
			// comes first.
			if(val == 0) // wanted fast search order to be independent of sorting algorithm arrangement of equal elements
			{
				if(x.walker.index != y.walker.index) { return x.walker.index - y.walker.index; }
				return (x.nodeIndex & Item.INDEX_MASK) - (y.nodeIndex & Item.INDEX_MASK);
			}
			// Returns only -1 or 1 here, because the priority difference is a double and cannot be
			// returned as an int directly.
			return val < 0 ? -1 : 1;
		}
		public Item Dequeue()
		{
			if (_baseHeap.Count > 0){ Item root = _baseHeap[0]; deleteRoot(); return root; }
			throw new InvalidOperationException("Priority queue is empty");
		}
		public Item Peek()
		{
			if(_baseHeap.Count > 0) { return _baseHeap[0]; }
			throw new InvalidOperationException("Priority queue is empty");
		}
		/// <summary>
		/// Replaces the root and sifts it down, which keeps heap order for any new priority, larger
		/// or smaller than the old one.
		/// </summary>
		public void ChangeRoot(Item item)
		{
			if (_baseHeap.Count > 0) { _baseHeap[0] = item; heapifyFromBeginningToEnd(0); return; }
			throw new InvalidOperationException("Priority queue is empty");
		}
		public bool IsEmpty { get { return (_baseHeap.Count == 0); } }
		public void Clear() { _baseHeap.Clear(); peeked = false; }
		public int Count { get { return _baseHeap.Count; } }
		public int Capacity { get { return _baseHeap.Capacity; } }
		/// <summary>
		/// Appends at the end and swaps upward while the parent compares greater; e.g. priorities
		/// [1,4,5] plus 2 at slot 3: parent slot 1 holds 4, so they swap, then parent slot 0 holds
		/// 1, so it stops at slot 1.
		/// </summary>
		public void Enqueue(Item item)
		{
			_baseHeap.Add(item);
			int n = _baseHeap.Count - 1;
			while (n > 0) //maintain heap order property
			{
				int parentIndex = (n - 1) / 2;
				if (compare(_baseHeap[parentIndex], _baseHeap[n]) > 0)
				{
					Item tmpNode = _baseHeap[parentIndex];
					_baseHeap[parentIndex] = _baseHeap[n];
					_baseHeap[n] = tmpNode;
					n = parentIndex;
				}
				else{break;}
			}
		}
		/// <summary>
		/// Moves the last item to the root and sifts it down; with one item left the list is simply
		/// cleared.
		/// </summary>
		private void deleteRoot()
		{
			if(_baseHeap.Count > 1)
			{
				_baseHeap[0] = _baseHeap[_baseHeap.Count - 1];
				_baseHeap.RemoveAt(_baseHeap.Count - 1);
				heapifyFromBeginningToEnd(0);
			}
			else
			{
				_baseHeap.Clear();
			}
		}
		/// <summary>
		/// Swaps the item at pos with its smaller child until neither child is smaller, the
		/// children of slot k being 2k+1 and 2k+2.
		/// </summary>
		private void heapifyFromBeginningToEnd(int pos)
		{
			if(pos >= _baseHeap.Count) { return; }
			while(true)
			{
				int minIndex = pos;
				int iLeft = 2 * pos + 1;
				int iRight = 2 * pos + 2;
				if(iLeft < _baseHeap.Count && compare(_baseHeap[minIndex], _baseHeap[iLeft]) > 0)
				{
					minIndex = iLeft;
				}
				if(iRight < _baseHeap.Count && compare(_baseHeap[minIndex], _baseHeap[iRight]) > 0)
				{
					minIndex = iRight;
				}
				if(minIndex == pos) { break; }
				Item tmp = _baseHeap[minIndex];
				_baseHeap[minIndex] = _baseHeap[pos];
				_baseHeap[pos] = tmp;
				pos = minIndex;
			}
		}
	};

	/// <summary>
	///  float priority queue without walker
	/// </summary>
	public class PriorityQueueFBLocal
	{
		/// <summary>
		/// Same heap as PriorityQueueFB but without a walker, so ties are broken by slot alone.
		/// </summary>
		public struct Item
		{
			public const int INDEX_MASK = 0x7FFFFFFF;
			public const int INDEX_PARTIAL = unchecked((int)0x80000000);
			public int nodeIndex;
			public float priority;
		};

		private List<Item> _baseHeap;
		public bool peeked = false;
		public PriorityQueueFBLocal() { _baseHeap = new List<Item>(); }
		public PriorityQueueFBLocal(int capacity) { _baseHeap = new List<Item>(capacity); }
		/// <summary>
		/// Equal priorities are ordered by the slot with its flag bit masked off.
		/// </summary>
		private int compare(Item x, Item y)
		{
			double val = x.priority - y.priority;
			if (val == 0) // wanted fast search order to be independent of sorting algorithm arrangement of equal elements
			{
				return (x.nodeIndex & Item.INDEX_MASK) - (y.nodeIndex & Item.INDEX_MASK);
			}
			return val < 0 ? -1 : 1;
		}
		public Item Dequeue()
		{
			if (_baseHeap.Count > 0) { Item root = _baseHeap[0]; deleteRoot(); return root; }
			throw new InvalidOperationException("Priority queue is empty");
		}
		public Item Peek()
		{
			if (_baseHeap.Count > 0) { return _baseHeap[0]; }
			throw new InvalidOperationException("Priority queue is empty");
		}
		public void ChangeRoot(Item item)
		{
			if (_baseHeap.Count > 0) { _baseHeap[0] = item; heapifyFromBeginningToEnd(0); return; }
			throw new InvalidOperationException("Priority queue is empty");
		}
		public bool IsEmpty { get { return (_baseHeap.Count == 0); } }
		public void Clear() { _baseHeap.Clear(); peeked = false; }
		public int Count { get { return _baseHeap.Count; } }
		public int Capacity { get { return _baseHeap.Capacity; } }
		public void Enqueue(Item item)
		{
			_baseHeap.Add(item);
			int n = _baseHeap.Count - 1;
			while (n > 0) //maintain heap order property
			{
				int parentIndex = (n - 1) / 2;
				if (compare(_baseHeap[parentIndex], _baseHeap[n]) > 0)
				{
					Item tmpNode = _baseHeap[parentIndex];
					_baseHeap[parentIndex] = _baseHeap[n];
					_baseHeap[n] = tmpNode;
					n = parentIndex;
				}
				else { break; }
			}
		}
		private void deleteRoot()
		{
			if (_baseHeap.Count > 1)
			{
				_baseHeap[0] = _baseHeap[_baseHeap.Count - 1];
				_baseHeap.RemoveAt(_baseHeap.Count - 1);
				heapifyFromBeginningToEnd(0);
			}
			else
			{
				_baseHeap.Clear();
			}
		}
		private void heapifyFromBeginningToEnd(int pos)
		{
			if (pos >= _baseHeap.Count) { return; }
			while (true)
			{
				int minIndex = pos;
				int iLeft = 2 * pos + 1;
				int iRight = 2 * pos + 2;
				if (iLeft < _baseHeap.Count && compare(_baseHeap[minIndex], _baseHeap[iLeft]) > 0)
				{
					minIndex = iLeft;
				}
				if (iRight < _baseHeap.Count && compare(_baseHeap[minIndex], _baseHeap[iRight]) > 0)
				{
					minIndex = iRight;
				}
				if (minIndex == pos) { break; }
				Item tmp = _baseHeap[minIndex];
				_baseHeap[minIndex] = _baseHeap[pos];
				_baseHeap[pos] = tmp;
				pos = minIndex;
			}
		}
	};

	/// <summary>
	///  QuantizedBvh
	/// </summary>
	public partial class QuantizedBvh
	{
		internal Vector3 m_bvhAabbMin;
		internal Vector3 m_bvhAabbMax;
		/// <summary>
		/// With m_bvhQuantizationInv, the scale between world coordinates and the integer node
		/// boxes used by quantize and unQuantize.
		/// </summary>
		internal Vector3 m_bvhQuantization;
		internal Vector3 m_bvhQuantizationInv;
		/// <summary>
		/// Count of used node slots; each walk runs from slot 0 up to this index.
		/// </summary>
		internal int m_curNodeIndex;
		internal Node[] m_quantizedContiguousNodes;

		public int stackMaxCount;//just for info
		public Node[] quantizedLeafNodes;

		public bool isLeafNode(int nodeIndex) { return m_quantizedContiguousNodes[nodeIndex].isLeafNode(); }
		public void getNodeInfo(int nodeIndex, out int part, out int triangleIndex, out int exTriangles) { m_quantizedContiguousNodes[nodeIndex].getInfo(out part, out triangleIndex, out exTriangles); }
		/// <summary>
		/// In depth-first order the first child always sits right after its parent.
		/// </summary>
		public int getLeftNode(int nodeIndex) { return nodeIndex + 1; }
		/// <summary>
		/// The second child follows the whole first subtree: one slot if the first child is a leaf,
		/// otherwise the first child's escape index, e.g. parent 10 with a first child of escape 7
		/// gives 18.
		/// </summary>
		public int getRightNode(int nodeIndex)
		{
			if (m_quantizedContiguousNodes[nodeIndex + 1].isLeafNode()) { return nodeIndex + 2; }
			return nodeIndex + 1 + m_quantizedContiguousNodes[nodeIndex + 1].getEscapeIndex();
		}
		/// <summary>
		/// Like getRightNode, but a leaf with extra triangles uses two slots, so its sibling is one
		/// slot further on.
		/// </summary>
		public int getRightNodeEx(int nodeIndex)
		{
			var node = m_quantizedContiguousNodes[nodeIndex + 1];
			if (node.isLeafNode()) { if (node.isExNode()) { return nodeIndex + 3; } return nodeIndex + 2; }
			return nodeIndex + 1 + node.getEscapeIndex();
		}

		public void reportNodex(NodeCallback nodeCallback) { walkStacklessQuantizedTree(nodeCallback, 0, m_curNodeIndex); }
		/// <summary>
		/// Visits every slot in order with no culling, reporting each leaf's triangle along with
		/// the slot index and the node.
		/// </summary>
		private void walkStacklessQuantizedTree(NodeCallback nodeCallback, int startNodeIndex, int endNodeIndex)
		{
			int curIndex = startNodeIndex;
			while (curIndex < endNodeIndex)
			{
				var node = m_quantizedContiguousNodes[curIndex];
				bool isLeafNode = node.isLeafNode();
				bool isExNode = isLeafNode && node.isExNode();

				if (isLeafNode)
				{
					if (isExNode)
					{
						int part; int triangleIndex; int exTriangles; node.getInfo(out part, out triangleIndex, out exTriangles);
						nodeCallback.Invoke(curIndex, ref node, part, triangleIndex);
						var exNode = m_quantizedContiguousNodes[curIndex + 1];
						// The slot after an extended leaf holds up to exTriangles more triangle
						// indices, each reported with the same part.
						for (int i = 0; i < exTriangles; i++) { nodeCallback.Invoke(curIndex, ref node, part, exNode.getExTriangleIndex(i)); }
					}
					else { nodeCallback.Invoke(curIndex, ref node, node.getPartId(), node.getTriangleIndex()); }
				}

				curIndex++;
				// Steps over the slot of extra indices so it is never read as a node.
				if (isExNode) { curIndex++; }
			}
		}

		public void reportAabbOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 aabbMin, Vector3 aabbMax)
		{
			// Clips the query box to the tree's bounds first; if that leaves nothing, no node can
			// overlap and the walk is skipped.
			aabbMin = aabbMin.max(ref m_bvhAabbMin);
			aabbMax = aabbMax.min(ref m_bvhAabbMax);
			if (aabbMin.x > aabbMax.x || aabbMin.y > aabbMax.y || aabbMin.z > aabbMax.z) { return; }
			AabbV quantizedQueryAabbMin = new AabbV(); AabbV quantizedQueryAabbMax = new AabbV();
			quantize(ref quantizedQueryAabbMin, ref aabbMin, false); quantize(ref quantizedQueryAabbMax, ref aabbMax, true);
			walkStacklessQuantizedTree(nodeCallback, ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, 0, m_curNodeIndex);
		}

		/// <summary>
		/// Treats the point as a zero-size box; a point outside the tree bounds on any axis gives
		/// min above max, e.g. bounds x 0..10 and point x 12 gives 12 &gt; 10 and returns.
		/// </summary>
		public void reportAabbOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 point)
		{
			Vector3 aabbMin = point.max(ref m_bvhAabbMin);
			Vector3 aabbMax = point.min(ref m_bvhAabbMax);
			if (aabbMin.x > aabbMax.x || aabbMin.y > aabbMax.y || aabbMin.z > aabbMax.z) { return; }
			AabbV quantizedQueryAabbMin = new AabbV(); AabbV quantizedQueryAabbMax = new AabbV();
			quantize(ref quantizedQueryAabbMin, ref aabbMin, false); quantize(ref quantizedQueryAabbMax, ref aabbMax, true);
			walkStacklessQuantizedTree(nodeCallback, ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, 0, m_curNodeIndex);
		}

		/// <summary>
		/// Stackless culling: an overlapping internal node steps to its first child, a leaf steps
		/// to the next slot, and a missed internal node skips its whole subtree by its escape
		/// index.
		/// </summary>
		private void walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback, ref AabbV quantizedQueryAabbMin, ref AabbV quantizedQueryAabbMax, int startNodeIndex, int endNodeIndex)
		{
			int curIndex = startNodeIndex;
			while (curIndex < endNodeIndex)
			{
				var node = m_quantizedContiguousNodes[curIndex];
				bool isOverlap = testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref node.aabbMin, ref node.aabbMax);
				bool isLeafNode = node.isLeafNode();
				bool isExNode = isLeafNode && node.isExNode();
				if (isLeafNode && isOverlap)
				{
					if (isExNode)
					{
						int part; int triangleIndex; int exTriangles; node.getInfo(out part, out triangleIndex, out exTriangles); nodeCallback.Invoke(part, triangleIndex);
						var exNode = m_quantizedContiguousNodes[curIndex + 1];
						for (int i = 0; i < exTriangles; i++) { nodeCallback.Invoke(part, exNode.getExTriangleIndex(i)); }
					}
					else { nodeCallback.Invoke(node.getPartId(), node.getTriangleIndex()); }
				}

				// Leaves always advance by one slot (two for an extended leaf) whether or not they
				// overlap, since they have no subtree to skip.
				if (isOverlap | isLeafNode) { curIndex++; if (isExNode) { curIndex++;} }
				else { int escapeIndex = node.getEscapeIndex(); curIndex += escapeIndex; }
			}
		}

		public void reportBoxCastOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 raySource, Vector3 rayTarget) { walkStacklessQuantizedTreeAgainstRay(nodeCallback, raySource, rayTarget, 0, m_curNodeIndex); }
		/// <summary>
		/// Culls with the quantized box around the segment first, then tests the dequantized node
		/// box against the segment itself.
		/// </summary>
		private void walkStacklessQuantizedTreeAgainstRay(NodeOverlapCallback nodeCallback, Vector3 raySource, Vector3 rayTarget, int startNodeIndex, int endNodeIndex)
		{
			RayAabb rayAabb = new RayAabb(raySource, rayTarget);
			Vector3 aabbMin = raySource; Vector3 aabbMax = raySource; aabbMin = aabbMin.min(ref rayTarget); aabbMax = aabbMax.max(ref rayTarget);
			aabbMin = aabbMin.max(ref m_bvhAabbMin); aabbMax = aabbMax.min(ref m_bvhAabbMax);
			if (aabbMin.x > aabbMax.x || aabbMin.y > aabbMax.y || aabbMin.z > aabbMax.z) { return; }
			AabbV quantizedQueryAabbMin = new AabbV(); AabbV quantizedQueryAabbMax = new AabbV();
			quantize(ref quantizedQueryAabbMin, ref aabbMin, false); quantize(ref quantizedQueryAabbMax, ref aabbMax, true);

			int curIndex = startNodeIndex;
			while (curIndex < endNodeIndex)
			{
				var node = m_quantizedContiguousNodes[curIndex];
				bool isOverlap = false;
				bool isOverlap2 = testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref node.aabbMin, ref node.aabbMax);
				bool isLeafNode = node.isLeafNode();
				bool isExNode = isLeafNode && node.isExNode();
				// The exact segment test runs only when the cheap quantized box test passed, so
				// isOverlap stays false otherwise and the subtree is skipped.
				if (isOverlap2) { isOverlap = rayAabb.Test(unQuantize(ref node.aabbMin), unQuantize(ref node.aabbMax)); }
				if (isLeafNode && isOverlap)
				{
					if (isExNode)
					{
						int part; int triangleIndex; int exTriangles; node.getInfo(out part, out triangleIndex, out exTriangles); nodeCallback.Invoke(part, triangleIndex);
						var exNode = m_quantizedContiguousNodes[curIndex + 1];
						for (int i = 0; i < exTriangles; i++) { nodeCallback.Invoke(part, exNode.getExTriangleIndex(i)); }
					}
					else { nodeCallback.Invoke(node.getPartId(), node.getTriangleIndex()); }
				}

				if (isOverlap || isLeafNode) { curIndex++; if (isExNode) { curIndex++; } }
				else { int escapeIndex = node.getEscapeIndex(); curIndex += escapeIndex; }
			}
		}

		/// <summary>
		/// Uses the three-way plane walk that reads only each leaf's own triangle.
		/// </summary>
		public void reportPlanesOverlappingNodex(NodeOverlapCallback nodeCallback, Plane[] planes) { walkStacklessQuantizedTreeNoEx(nodeCallback, planes, 0, m_curNodeIndex); }
		/// <summary>
		/// Plane walk that also reports the extra triangles of extended leaves, using only an in or
		/// out test for each node.
		/// </summary>
		private void walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback, Plane[] planes, int startNodeIndex, int endNodeIndex)
		{
			int curIndex = startNodeIndex;
			while (curIndex < endNodeIndex)
			{
				var node = m_quantizedContiguousNodes[curIndex];
				bool isOverlap = testPlanes(ref node, planes);
				bool isLeafNode = node.isLeafNode();
				bool isExNode = isLeafNode && node.isExNode();

				if (isLeafNode && isOverlap)
				{
					if (isExNode)
					{
						int part; int triangleIndex; int exTriangles; node.getInfo(out part, out triangleIndex, out exTriangles); nodeCallback.Invoke(part, triangleIndex);
						var exNode = m_quantizedContiguousNodes[curIndex + 1];
						for (int i = 0; i < exTriangles; i++) { nodeCallback.Invoke(part, exNode.getExTriangleIndex(i)); }
					}
					else { nodeCallback.Invoke(node.getPartId(), node.getTriangleIndex()); }
				}

				if (isOverlap || isLeafNode) { curIndex++; if (isExNode) { curIndex++; } }
				else { int escapeIndex = node.getEscapeIndex(); curIndex += escapeIndex; }
			}
		}
		/// <summary>
		/// Returns false as soon as one plane has the whole box on its negative side.
		/// </summary>
		private bool testPlanes(ref Node node, Plane[] planes)
		{
			Vector3 mn = unQuantize(ref node.aabbMin); Vector3 mx = unQuantize(ref node.aabbMax);
			for(int p = 0; p < planes.Length; p++)
			{
				// Picks the box corner farthest along the plane normal; if even that corner is not
				// on the positive side, no point of the box is.
				var plane = planes[p]; var n = plane.normal; Vector3 l = new Vector3(n.x > 0f ? mx.x : mn.x, n.y > 0f ? mx.y : mn.y, n.z > 0f ? mx.z : mn.z);
				if (!plane.GetSide(l)) { return false; }
			}
			return true;
		}
		/// <summary>
		/// When a node's box is entirely inside all planes, every leaf in its subtree is reported
		/// without further plane tests.
		/// </summary>
		private void walkStacklessQuantizedTreeNoEx(NodeOverlapCallback nodeCallback, Plane[] planes,int startNodeIndex, int endNodeIndex)
		{
			int curIndex = startNodeIndex;
			Code code = Code.PARTIAL;
			while (curIndex < endNodeIndex)
			{
				var node = m_quantizedContiguousNodes[curIndex];
				code = testPlanesCode(ref node, planes);
				bool isLeafNode = node.isLeafNode();
				// An inside internal node is handled by scanning each slot up to its escape index
				// and reporting every leaf found; curIndex ends just past the subtree.
				if (code==Code.INSIDE && !isLeafNode)
				{
					int escapeIndex = node.getEscapeIndex();
					int end = curIndex + escapeIndex; curIndex++;
					for (; curIndex < end; curIndex++)
					{
						node = m_quantizedContiguousNodes[curIndex];
						if (node.isLeafNode()) { nodeCallback.Invoke(node.getPartId(), node.getTriangleIndex()); }
					}
				}
				else
				{
					// Partial counts as overlap, so partial internal nodes are descended and
					// partial leaves reported.
					bool isOverlap = !(code == Code.OUTSIDE);
					if (isLeafNode && isOverlap) { nodeCallback.Invoke(node.getPartId(), node.getTriangleIndex()); }
					if (isOverlap || isLeafNode) { curIndex++; }
					else { int escapeIndex = node.getEscapeIndex(); curIndex += escapeIndex; }
				}
			}
		}

		public void reportFrontToBack(NodeOverlapFunc nodeFunc, PriorityQueueFB stack, Vector3 camPos, Plane[] planes) { walkFrontToBack(nodeFunc, stack, camPos, planes, 0); }
		/// <summary>
		/// Best-first walk: children go into the queue, so the node popped next has the smallest
		/// camera distance relative to its size; nodeFunc returning false ends the walk.
		/// </summary>
		private void walkFrontToBack(NodeOverlapFunc nodeFunc, PriorityQueueFB stack, Vector3 camPos, Plane[] planes, int startNodeIndex)
		{
			Node node; PriorityQueueFB.Item item; Code code = Code.INSIDE;
			item = new PriorityQueueFB.Item();
			int nodeIndex = startNodeIndex; node = new Node(); stackMaxCount = 0;
			// Reads node, nodeIndex and code from the enclosing method, so it must run after they
			// are set for the child being queued.
			Action trySt = ()=> { Vector3 mn = unQuantize(ref node.aabbMin); Vector3 mx = unQuantize(ref node.aabbMax); Vector3 c = (mx + mn) * 0.5f;
				// Priority is squared distance to the box centre over squared box diagonal, e.g.
				// 100/4 = 25 for a small box versus 100/25 = 4 for a larger one at the same
				// distance, which is popped first.
				item.priority = (c - camPos).sqrMagnitude; float size = (mx - mn).sqrMagnitude; item.priority /= size;
				// Only a partial child is marked, so the subtree of a child fully inside the
				// planes is never plane-tested again.
				item.nodeIndex = nodeIndex; if (code == Code.PARTIAL) { item.nodeIndex |= PriorityQueueFB.Item.INDEX_PARTIAL; } stack.Enqueue(item); };

			stack.Clear();
			// The root starts marked as partial so it gets plane-tested; its priority 0 makes it
			// the first item popped.
			stack.Enqueue(new PriorityQueueFB.Item() { nodeIndex = (nodeIndex | PriorityQueueFB.Item.INDEX_PARTIAL), priority = 0f});
			while(!stack.IsEmpty)
			{
				if (stackMaxCount < stack.Count) { stackMaxCount = stack.Count; }
				item = stack.Dequeue(); nodeIndex = item.nodeIndex & PriorityQueueFB.Item.INDEX_MASK;
				bool isCOllide = (item.nodeIndex & PriorityQueueFB.Item.INDEX_PARTIAL) != 0;
				node = m_quantizedContiguousNodes[nodeIndex];
				// A leaf reports its own triangle only; the extra triangles of extended leaves are
				// not read here.
				if (node.isLeafNode()) { if (!nodeFunc(node.getPartId(), node.getTriangleIndex())) { return; } continue; }
				// First child is the next slot; the second is found after it, one slot on for a
				// leaf or by the first child's escape index.
				nodeIndex += 1; node = m_quantizedContiguousNodes[nodeIndex];
				// Children are plane-tested only when the parent was partial and planes exist;
				// otherwise they count as inside.
				if(planes != null & isCOllide) { code = testPlanesCode(ref node, planes); } else { code = Code.INSIDE; }
				if (code != Code.OUTSIDE) { trySt(); } if (node.isLeafNode()) { nodeIndex += 1; } else { nodeIndex += node.getEscapeIndex(); }
				node = m_quantizedContiguousNodes[nodeIndex];
				if (planes != null & isCOllide) { code = testPlanesCode(ref node, planes); } else { code = Code.INSIDE; }
				if (code != Code.OUTSIDE) { trySt(); }
			}
		}

		/// <summary>
		/// Three-way test: OUTSIDE if any plane excludes the corner farthest along its normal,
		/// PARTIAL if some plane cuts off the opposite corner, INSIDE if neither happens.
		/// </summary>
		public Code testPlanesCode(ref Node node, Plane[] planes)
		{
			Vector3 mn = unQuantize(ref node.aabbMin); Vector3 mx = unQuantize(ref node.aabbMax); bool pc = false;
			for (int p = 0; p < planes.Length; p++)
			{
				var plane = planes[p]; var n = plane.normal; Vector3 l = new Vector3(n.x > 0f ? mx.x : mn.x, n.y > 0f ? mx.y : mn.y, n.z > 0f ? mx.z : mn.z);
				if (!plane.GetSide(l))
				{
					return Code.OUTSIDE;
				}
				// E.g. box 0..1 on x and a plane along +x through x = 0.5: the far corner x = 1 is
				// on the positive side, but this near corner x = 0 is not, so the result is
				// PARTIAL.
				var l2 = new Vector3(-n.x > 0f ? mx.x : mn.x, -n.y > 0f ? mx.y : mn.y, -n.z > 0f ? mx.z : mn.z);
				if (!plane.GetSide(l2)) { pc = true; }
			}
			if (pc) { return Code.PARTIAL; }
			return Code.INSIDE;
		}

		/// <summary>
		/// Boxes are disjoint only if they are separated on some axis; boxes that merely touch,
		/// such as max x equal to the other's min x, count as overlapping.
		/// </summary>
		internal bool testQuantizedAabbAgainstQuantizedAabb(ref AabbV aabbMin1, ref AabbV aabbMax1, ref AabbV aabbMin2, ref AabbV aabbMax2)
		{
			if (aabbMin1.x > aabbMax2.x) { return false; }
			if (aabbMax1.x < aabbMin2.x) { return false; }
			if (aabbMin1.y > aabbMax2.y) { return false; }
			if (aabbMax1.y < aabbMin2.y) { return false; }
			if (aabbMin1.z > aabbMax2.z) { return false; }
			if (aabbMax1.z < aabbMin2.z) { return false; }
			return true;
		}
	};
};
