/*
 * Builds, stores and walks a quantized bounding-volume tree whose node boxes are 16-bit integer
 * coordinates inside one margin-expanded scene box, so setQuantizationValues must run before any
 * leaf or node is quantized. buildInternal takes leaves already placed in quantizedLeafNodes,
 * partitions them recursively and lays the tree out depth-first in m_quantizedContiguousNodes,
 * where each internal node stores the negated size of its subtree so a walk can jump past it.
 * Serialize and DeSerialize move that array and the quantization box through a binary stream. Two
 * walkers queue child nodes by distance over box size, cull them, and hand leaf triangles to a
 * callback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ralveto;
using static ralveto.Utils;
using vim;
using UnityEngine;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
  public partial class QuantizedBvh
  {
    /// <summary>
    /// One corner of a box in grid units: each axis is (coordinate - m_bvhAabbMin) times
    /// m_bvhQuantization, truncated to 16 bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct AabbV
    {
      public ushort x;
      public ushort y;
      public ushort z;
    }


    /// <summary>
    /// A 16-byte node: the 32-bit field plus two quantized corners, the same 4 + 12 bytes Serialize
    /// writes per slot. A negative field is an internal node holding its negated escape index; a
    /// non-negative field is a leaf packing triangle index in bits 0-15, extra-triangle count in
    /// bits 16-19 and part id from bit 20 up. For example 0x00312005 decodes to part 3, one extra
    /// triangle and triangle 8197. The slot after a leaf with a nonzero count holds no box: its
    /// eight 16-bit fields are reused as extra triangle indices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct Node
    {
      /// <summary>
      /// A part id below 2^11 placed from bit 20 up fills at most bits 0-30, so a packed leaf keeps
      /// its sign bit clear and isLeafNode stays true.
      /// </summary>
      public const int MAX_NUM_PARTS_IN_BITS = 11;
      public const int MAX_NUM_CLUSTER_IN_BITS = 4;

      //32 bits info
      public int m_escapeIndexOrTriangleIndex;
      public AabbV aabbMin;
      public AabbV aabbMax;
      public bool isLeafNode()
      {
        //skipindex is negative (internal node), triangleindex >=0 (leafnode)
        return (m_escapeIndexOrTriangleIndex >= 0);
      }
      /// <summary>
      /// Only meaningful for internal nodes: the positive number of slots the subtree occupies, so
      /// a node's index plus this value is the slot right after its subtree.
      /// </summary>
      public int getEscapeIndex()
      {
        return (-m_escapeIndexOrTriangleIndex);
      }
      /// <summary>
      /// x is 0xFFFF0000, so ~x keeps only the low 16 bits.
      /// </summary>
      public int getTriangleIndex()
      {
        // Get only the lower bits where the triangle index is stored
        uint x = (~(0u)) << 16;
        return (int)(m_escapeIndexOrTriangleIndex & ~(x));
      }
      /// <summary>
      /// The arithmetic shift by 20 drops triangle index and count; for a leaf the result is
      /// non-negative.
      /// </summary>
      public int getPartId()
      {
        return m_escapeIndexOrTriangleIndex >> (16 + MAX_NUM_CLUSTER_IN_BITS);
      }
      /// <summary>
      /// True when the count in bits 16-19 is nonzero, meaning the next slot is a companion rather
      /// than a node, which is why the walkers step two slots past such a leaf.
      /// </summary>
      public bool isExNode()
      {
        int u = m_escapeIndexOrTriangleIndex >> 16;
        uint x = ((~(0u)) << (MAX_NUM_CLUSTER_IN_BITS));
        return (u & ~(x)) != 0;
      }
      /// <summary>
      /// Decodes all three leaf fields in one pass; only valid for leaves, since part comes from an
      /// arithmetic shift of the raw field.
      /// </summary>
      public void getInfo(out int part, out int triangleIndex, out int exTriangles)
      {
        const uint w = 0;
        uint x = ((~(w)) << 16);
        triangleIndex = (int)(m_escapeIndexOrTriangleIndex & ~(x));
        int u = m_escapeIndexOrTriangleIndex >> 16;
        part = u >> (MAX_NUM_CLUSTER_IN_BITS);
        x = ((~(w)) << (MAX_NUM_CLUSTER_IN_BITS));
        exTriangles = (int)(u & ~(x));
      }
      /// <summary>
      /// Inverse of getInfo. Nothing is masked, so triangleIndex must be below 65536 and
      /// exTriangles below 16 or they spill into the neighbouring fields.
      /// </summary>
      public void setInfo(int part, int triangleIndex, int exTriangles)
      {
        m_escapeIndexOrTriangleIndex = ((part << MAX_NUM_CLUSTER_IN_BITS) | exTriangles) << (16) | triangleIndex;
      }


      /// <summary>
      /// Reads extra triangle i from a companion slot: 0 and 1 are the low and high halves of the
      /// int, 2 to 7 the six box fields, giving room for eight; any other i returns 0.
      /// </summary>
      public int getExTriangleIndex(int i)
      {
        switch (i)
        {
          case 0: return m_escapeIndexOrTriangleIndex & ((1 << 16) - 1);
          case 1: return (m_escapeIndexOrTriangleIndex >> 16) & ((1 << 16) - 1);
          case 2: return aabbMin.x;
          case 3: return aabbMin.y;
          case 4: return aabbMin.z;
          case 5: return aabbMax.x;
          case 6: return aabbMax.y;
          case 7: return aabbMax.z;
          default: return 0;
        }
      }

      /// <summary>
      /// Slots 0 and 1 are ORed into the int rather than assigned, so the node must start zeroed;
      /// every value must fit in 16 bits.
      /// </summary>
      public void setExTriangleIndex(int i, int triangleIndex)
      {
        switch (i)
        {
          case 0:
            m_escapeIndexOrTriangleIndex |= triangleIndex;
            break;
          case 1:
            m_escapeIndexOrTriangleIndex |= triangleIndex << 16;
            break;
          case 2:
            aabbMin.x = (ushort)triangleIndex;
            break;
          case 3:
            aabbMin.y = (ushort)triangleIndex;
            break;
          case 4:
            aabbMin.z = (ushort)triangleIndex;
            break;
          case 5:
            aabbMax.x = (ushort)triangleIndex;
            break;
          case 6:
            aabbMax.y = (ushort)triangleIndex;
            break;
          case 7:
            aabbMax.z = (ushort)triangleIndex;
            break;
        }
      }
    };


    /// <summary>
    /// Maps a world point onto the 16-bit grid relative to m_bvhAabbMin. A min corner is truncated
    /// with bit 0 cleared and a max corner is rounded up by one with bit 0 set, so the integer box
    /// encloses the float box. Example: a scaled x of 11.7 gives min 10 and max 13, and 10.3 gives
    /// min 10 and max 11. The point is not clamped here, so it should lie inside the quantization
    /// box.
    /// </summary>
    public void quantize(ref AabbV res, ref Vector3 point, bool isMax)
    {
      Vector3 v = (point - (m_bvhAabbMin));
      v.x *= m_bvhQuantization.x;
      v.y *= m_bvhQuantization.y;
      v.z *= m_bvhQuantization.z;
      if (isMax)
      {
        // Scaled values reach at most 65533, so v + 1 truncates to at most 65534 and setting bit 0
        // gives at most 65535, which still fits a ushort; this is why the grid has 65533 steps.
        res.x = (ushort)((ushort)(v.x + 1.0f) | 1);
        res.y = (ushort)((ushort)(v.y + 1.0f) | 1);
        res.z = (ushort)((ushort)(v.z + 1.0f) | 1);
      }
      else
      {
        // 0xffff - 1 is 0xFFFE, clearing bit 0 so a min never rounds upward.
        res.x = (ushort)(((ushort)v.x) & (0xffff - 1));
        res.y = (ushort)(((ushort)v.y) & (0xffff - 1));
        res.z = (ushort)(((ushort)v.z) & (0xffff - 1));
      }
    }
    /// <summary>
    /// Clamps the point into the tree box with the max and min helpers before quantizing, for
    /// points that may lie outside it.
    /// </summary>
    void quantizeWithClamp(ref AabbV res, ref Vector3 point2, bool isMax)
    {
      Vector3 clampedPoint = point2;
      clampedPoint = clampedPoint.max(ref m_bvhAabbMin);
      clampedPoint = clampedPoint.min(ref m_bvhAabbMax);

      quantize(ref res, ref clampedPoint, isMax);
    }
    /// <summary>
    /// Inverse of quantize up to grid precision: each 16-bit value is scaled by the reciprocal
    /// factor and m_bvhAabbMin is added back, so 0 maps to the box min and 65533 to the box max.
    /// </summary>
    public Vector3 unQuantize(ref AabbV vecIn)
    {
      Vector3 vecOut = new Vector3(
        (vecIn.x) * (m_bvhQuantizationInv.x),
        (vecIn.y) * (m_bvhQuantizationInv.y),
        (vecIn.z) * (m_bvhQuantizationInv.z));
      vecOut += m_bvhAabbMin;
      return vecOut;
    }

    /// <summary>
    /// Sets the grid shared by quantize and unQuantize. Each side is pushed out by
    /// quantizationMargin so a flat input box still has nonzero size, then each axis is split into
    /// 65533 steps. Example: box (0,0,0)-(10,0,0) with margin 1 becomes (-1,-1,-1)-(11,1,1), size
    /// (12,2,2), giving factors of about 5461.08 on x and 32766.5 on y and z.
    /// </summary>
    public void setQuantizationValues(Vector3 bvhAabbMin, Vector3 bvhAabbMax, float quantizationMargin = 1.0f)
    {
      //enlarge the AABB to avoid division by zero when initializing the quantization values
      Vector3 clampValue = new Vector3(quantizationMargin, quantizationMargin, quantizationMargin);
      m_bvhAabbMin = bvhAabbMin - clampValue;
      m_bvhAabbMax = bvhAabbMax + clampValue;
      Vector3 aabbSize = m_bvhAabbMax - m_bvhAabbMin;
      m_bvhQuantization = new Vector3(65533.0f, 65533.0f, 65533.0f).div(ref aabbSize);
      m_bvhQuantizationInv = new Vector3(
          1.0f / m_bvhQuantization.x,
          1.0f / m_bvhQuantization.y,
          1.0f / m_bvhQuantization.z);
    }



    /// <summary>
    /// Needs at least one quantized leaf in quantizedLeafNodes. 2 * n slots suffice: plain binary
    /// splitting uses 2n - 1, and a two-slot ex leaf replaces a subtree of at least three slots.
    /// m_curNodeIndex ends as the number of slots used, which Serialize writes out.
    /// </summary>
    public void buildInternal()
    {
      ///now we have an array of leafnodes in quantizedLeafNodes
      int numLeafNodes = quantizedLeafNodes.Length;

      m_quantizedContiguousNodes = new Node[2 * numLeafNodes];
      m_curNodeIndex = 0;

      buildTree(0, numLeafNodes);

      // getAabbMin and getAabbMax read this array, so they only work during the build, and
      // buildInternal cannot run again until it is refilled.
      quantizedLeafNodes = null;
    }



    /// <summary>
    /// When true, a range of 2 to 9 leaves sharing one part id becomes an ex leaf: the first leaf's
    /// triangle plus up to eight extras in a companion slot.
    /// </summary>
    public bool useExNode = true;
    /// <summary>
    /// Writes the subtree for leaves [startIndex, endIndex) depth-first at m_curNodeIndex and
    /// advances it past every slot written. An internal node is followed by its left subtree, then
    /// its right one. Example with three leaves whose part ids all differ: root at 0, a leaf at 1,
    /// an internal node at 2 with leaves at 3 and 4, so the root stores -5 and node 2 stores -3.
    /// </summary>
    void buildTree(int startIndex, int endIndex)
    {
      int numIndices = endIndex - startIndex;

      int curIndex = m_curNodeIndex;


      if (numIndices == 1)
      {
        // A single leaf is copied as is; its non-negative field already marks it as a leaf.
        assignInternalNodeFromLeafNode(m_curNodeIndex, startIndex);
        m_curNodeIndex++;
        return;
      }
      // The limit of 9 is one triangle plus the eight companion fields; if the part ids differ
      // nothing is written and the range is split normally.
      if (useExNode && numIndices <= 9
        && assignInternalNodeFromLeafNodeEx(m_curNodeIndex, startIndex, numIndices))
      {
        m_curNodeIndex += 2;
        return;
      }
      //calculate Best Splitting Axis and where to split it. Sort the incoming 'leafNodes' array within range 'startIndex/endIndex'.

      int splitIndex = sortAndCalcSplittingIndex(
          startIndex, endIndex);
        
      //internalNode index 
      int escapeIndex = m_curNodeIndex;


      //set the min aabb to 'inf' or a max value, and set the max aabb to a -inf/minimum value.
      //the aabb will be expanded during buildTree/mergeInternalNodeAabb with actual node values
      setInternalNodeAabbMin(m_curNodeIndex, ref m_bvhAabbMax);
      setInternalNodeAabbMax(m_curNodeIndex, ref m_bvhAabbMin);

      // Merging every leaf in the range gives the node a box enclosing all of them; the sort only
      // reorders leaves, so the covered set is the same.
      for (int i = startIndex; i < endIndex; i++)
      {
        mergeInternalNodeAabb(m_curNodeIndex, getAabbMin(i), getAabbMax(i));
      }

      // The slot is claimed before recursing, so the left subtree starts at curIndex + 1.
      m_curNodeIndex++;


      //recursively subdivide both sides of the sorted range
      buildTree(startIndex, splitIndex);
      buildTree(splitIndex, endIndex);

      // Slots written by this call, the node itself included; stored negated so isLeafNode reports
      // an internal node.
      int internalNodeEscapeIndex = m_curNodeIndex - curIndex;
      setInternalNodeEscapeIndex(escapeIndex, internalNodeEscapeIndex);
    }


    /// sorts the specified range of quantizedLeafNodes
    int sortAndCalcSplittingIndex(int startIndex, int endIndex)
    {
      // Picks the axis via maxAxis from the per-axis variance of the leaf box centres, moves
      // leaves whose centre lies above the mean on that axis to the front, and uses the count
      // moved as the split. The n - 1 divisor scales all axes equally and cannot change the axis;
      // callers pass at least two leaves, so it is nonzero.
      int i;
      int splitIndex = startIndex;
      int numIndices = endIndex - startIndex;

      // average of all the coordinates
      Vector3 means = Vector3.zero;
      for (i = startIndex; i < endIndex; i++)
      {
        Vector3 center = 0.5f * (getAabbMax(i) + getAabbMin(i));
        means += center;
      }
      means *= (1.0f / numIndices);

      // variance of the coordinates
      Vector3 variance = Vector3.zero;
      for (i = startIndex; i < endIndex; i++)
      {
        Vector3 center = 0.5f * (getAabbMax(i) + getAabbMin(i));
        Vector3 diff2 =center- means;
        diff2 = diff2.mul(ref diff2);
        variance += diff2;
      }
      variance *= 1.0f / ((float)numIndices - 1);

      int axis = variance.maxAxis();
      float splitValue = means[axis];

      // sort leafNodes so all values larger than splitValue come first, and smaller values start from 'splitIndex'.
      for (i = startIndex; i < endIndex; i++)
      {
        Vector3 center = 0.5f * (getAabbMax(i) + getAabbMin(i));
        // Strict '>' leaves centres equal to the mean at the back; if all centres coincide nothing
        // moves and the balance check picks the middle.
        if (center[axis] > splitValue)
        {
          // swap
          swapLeafNodes(i, splitIndex);
          splitIndex++;
        }
      }
      // Example: 12 leaves from index 0 give a threshold of 4, so a split of 5 or 6 is kept and
      // anything else is replaced by the middle, 6.
      int unbalanced_count = 0;

      //  Determine a threshold to determine when the partitions are too unbalanced.
      //  Note:  1/3 means that one partition must contain more than 3 times the amount of objects that the other one does to be considered 'too unbalanced'.
      unbalanced_count = (numIndices / 3);

      //if either left-most or right-most partitions contains no objects, or the number of items in either partition are 'unbalanced_count -or- less', 
      //  then just set the split directly on the middle item.
      if ((splitIndex <= startIndex + unbalanced_count) || (splitIndex >= endIndex - 1 - unbalanced_count))
      {
        // For two or more leaves the middle leaves both halves non-empty, which keeps buildTree
        // from recursing on an empty range.
        splitIndex = startIndex + (numIndices >> 1);
      }
      return splitIndex;
    }


    void swapLeafNodes(int i, int splitIndex)
    {
      Node tmp = quantizedLeafNodes[i];
      quantizedLeafNodes[i] = quantizedLeafNodes[splitIndex];
      quantizedLeafNodes[splitIndex] = tmp;
    }

    void assignInternalNodeFromLeafNode(int internalNode, int leafNodeIndex)
    {
      m_quantizedContiguousNodes[internalNode] = quantizedLeafNodes[leafNodeIndex];
    }


    /// <summary>
    /// Returns false without writing if any part id differs from the first leaf's. Otherwise slot
    /// internalNode gets the merged box of all leaves, the first leaf's part and triangle and the
    /// extra count, and slot internalNode + 1 gets the other leaves' triangle indices in order.
    /// </summary>
    bool assignInternalNodeFromLeafNodeEx(int internalNode, int leafNodeIndex, int numIndices)
    {
      // From here numIndices counts only the extra leaves.
      numIndices--;
      int id = quantizedLeafNodes[leafNodeIndex].getPartId();
      for (int i = 0; i < numIndices; i++)
      {
        if (id != quantizedLeafNodes[leafNodeIndex + 1 + i].getPartId())
          return false;
      }
      m_quantizedContiguousNodes[internalNode].aabbMin = quantizedLeafNodes[leafNodeIndex].aabbMin;
      m_quantizedContiguousNodes[internalNode].aabbMax = quantizedLeafNodes[leafNodeIndex].aabbMax;
      for (int i = 0; i < numIndices; i++)
      {
        mergeInternalNodeAabb(internalNode, getAabbMin(leafNodeIndex + 1 + i), getAabbMax(leafNodeIndex + 1 + i));
      }
      m_quantizedContiguousNodes[internalNode].setInfo(id, quantizedLeafNodes[leafNodeIndex].getTriangleIndex(), numIndices);
      Node node = new Node();
      for (int i = 0; i < numIndices; i++)
      {
        int t = quantizedLeafNodes[leafNodeIndex + 1 + i].getTriangleIndex();
        node.setExTriangleIndex(i, t);
      }
      m_quantizedContiguousNodes[internalNode + 1] = node;
      return true;
    }

    /// <summary>
    /// Leaf boxes come back as world coordinates so the split works in floats; merging quantizes
    /// them again.
    /// </summary>
    Vector3 getAabbMin(int nodeIndex)
    {
      return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMin);
    }
    Vector3 getAabbMax(int nodeIndex)
    {
      return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMax);
    }

    void setInternalNodeAabbMin(int nodeIndex, ref Vector3 aabbMin)
    {
      quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMin, ref aabbMin, false);
    }
    void setInternalNodeAabbMax(int nodeIndex, ref Vector3 aabbMax)
    {
      quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMax, ref aabbMax, true);
    }

    void setInternalNodeEscapeIndex(int nodeIndex, int escapeIndex)
    {
      m_quantizedContiguousNodes[nodeIndex].m_escapeIndexOrTriangleIndex = -escapeIndex;
    }

    // Expands the min/max aabb boundaries of the node at nodeIndex by the newly provided min and max values
    void mergeInternalNodeAabb(int nodeIndex, Vector3 newAabbMin, Vector3 newAabbMax)
    {
      // The min is quantized downward and the max upward, so the grown box still encloses the
      // merged one.
      AabbV quantizedAabbMin = new AabbV(), quantizedAabbMax = new AabbV();
      quantize(ref quantizedAabbMin, ref newAabbMin, false);
      quantize(ref quantizedAabbMax, ref newAabbMax, true);
      // Node is a value type, so this is a copy; it is written back to the array at the end.
      var node = m_quantizedContiguousNodes[nodeIndex];
      if (node.aabbMin.x > quantizedAabbMin.x)
        node.aabbMin.x = quantizedAabbMin.x;
      if (node.aabbMax.x < quantizedAabbMax.x)
        node.aabbMax.x = quantizedAabbMax.x;
      if (node.aabbMin.y > quantizedAabbMin.y)
        node.aabbMin.y = quantizedAabbMin.y;
      if (node.aabbMax.y < quantizedAabbMax.y)
        node.aabbMax.y = quantizedAabbMax.y;
      if (node.aabbMin.z > quantizedAabbMin.z)
        node.aabbMin.z = quantizedAabbMin.z;
      if (node.aabbMax.z < quantizedAabbMax.z)
        node.aabbMax.z = quantizedAabbMax.z;
      m_quantizedContiguousNodes[nodeIndex] = node;
    }

    /// <summary>
    /// Layout through BinaryWriter: tree min, tree max and quantization factors as nine floats plus
    /// the slot count, 40 bytes in all, then 16 bytes per used slot (the int field, then min x, y,
    /// z and max x, y, z as ushorts), then 16 zero bytes. The inverse factors are not written;
    /// DeSerialize recomputes them.
    /// </summary>
    public void Serialize(BinaryWriter st)
    {
      st.Write(m_bvhAabbMin.x);
      st.Write(m_bvhAabbMin.y);
      st.Write(m_bvhAabbMin.z);
      st.Write(m_bvhAabbMax.x);
      st.Write(m_bvhAabbMax.y);
      st.Write(m_bvhAabbMax.z);
      st.Write(m_bvhQuantization.x);
      st.Write(m_bvhQuantization.y);
      st.Write(m_bvhQuantization.z);
      // Only the slots the build used are written, not the whole 2n array.
      st.Write(m_curNodeIndex);

      for (int i = 0; i < m_curNodeIndex; i++)
      {
        Node node = m_quantizedContiguousNodes[i];
        st.Write(node.m_escapeIndexOrTriangleIndex);
        st.Write(node.aabbMin.x);
        st.Write(node.aabbMin.y);
        st.Write(node.aabbMin.z);
        st.Write(node.aabbMax.x);
        st.Write(node.aabbMax.y);
        st.Write(node.aabbMax.z);
      }

      // A zero trailer of one node's size, which DeSerialize's length check counts but does not
      // read.
      for (int i = 0; i < 16; i++)
        st.Write((byte)0);
    }

    /// <summary>
    /// Reads the Serialize layout. lenght is the byte size of the whole block; after the 40-byte
    /// header it must hold (count + 1) * 16 bytes, so 100 nodes need at least 1656. The trailer is
    /// left unread, so the reader stops just after the last node.
    /// </summary>
    public void DeSerialize(BinaryReader st, int lenght)
    {
      m_bvhAabbMin = new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
      m_bvhAabbMax = new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
      m_bvhQuantization = new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
      m_bvhQuantizationInv = new Vector3(
        1.0f / m_bvhQuantization.x,
        1.0f / m_bvhQuantization.y,
        1.0f / m_bvhQuantization.z);
      // This check runs after 36 header bytes, before the slot count is read.
      float es = 100000000;
      if (m_bvhAabbMax.MaxAbs() > es && !GlobalConfig.IgnoreSceneError(GlobalConfig.ConfigFile.IgnoreErrors.BVHTreeTooLarge))
        throw new InvalidDataException(string.Format("Error data of QuantizedBvh. Tree is too large: {0}", m_bvhAabbMax));
      m_curNodeIndex = st.ReadInt32();
      lenght -= 40;
      if (m_curNodeIndex < 0 || (m_curNodeIndex+1) * 16 > lenght)
        throw new System.Exception("Error data of QuantizedBvh");

      // One zeroed slot beyond the read nodes, matching the trailer counted in the length check.
      m_quantizedContiguousNodes = new Node[m_curNodeIndex + 1];

      for (int i = 0; i < m_curNodeIndex; i++)
      {
        Node node = new Node();
        node.m_escapeIndexOrTriangleIndex = st.ReadInt32();
        node.aabbMin.x = st.ReadUInt16();
        node.aabbMin.y = st.ReadUInt16();
        node.aabbMin.z = st.ReadUInt16();
        node.aabbMax.x = st.ReadUInt16();
        node.aabbMax.y = st.ReadUInt16();
        node.aabbMax.z = st.ReadUInt16();
        m_quantizedContiguousNodes[i] = node;
      }
    }

    /// <summary>
    /// subPart is a leaf's part id and triangleIndex a triangle within it; the walkers use
    /// NodeOverlapContextFunc, where a false return stops the walk.
    /// </summary>
    public delegate void NodeCallback(int nodeIndex, ref Node node, int subPart,int triangleIndex);
    public delegate bool NodeOverlapContextFunc(object context, int subPart, int triangleIndex);
    public delegate bool NodeOverlapFunc(int subPart, int triangleIndex);
    public delegate void NodeOverlapCallback(int subPart, int triangleIndex);

    /// <summary>
    /// Calls nodeFunc for the leaf's triangle and, for an ex leaf, for each extra triangle held in
    /// the slot after it. A false return from nodeFunc stops at once and is returned.
    /// </summary>
    public bool visitLeafTriangles(int nodeIndex, object context, NodeOverlapContextFunc nodeFunc)
    {
      int part, tri, ex;
      // The part id from getInfo is passed with each extra triangle as well.
      m_quantizedContiguousNodes[nodeIndex].getInfo(out part, out tri, out ex);
      if (!nodeFunc.Invoke(context, part, tri))
        return false;
      for (int i = 0; i < ex; i++)
      {
        if (!nodeFunc.Invoke(context, part, m_quantizedContiguousNodes[nodeIndex + 1].getExTriangleIndex(i)))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Segment-versus-box test by the slab method: the constructor keeps the start point, per-axis
    /// reciprocals of the unit direction, the segment length and which bound is entered first on
    /// each axis.
    /// </summary>
    public struct RayAabb
    {
      Vector3 rayFrom;// @t=0
      Vector3 rayInvDirection;
      float lambda_max;//    = rayDir * (rayTo-rayFrom)
      uint signx;
      uint signy;
      uint signz;

      /// <summary>
      /// True when the t range inside all three slabs overlaps (0, lambda_max). boundAA serves as
      /// the entry bound on axes with a non-negative direction and boundBB on the others.
      /// </summary>
      public bool Test(Vector3 boundAA, Vector3 boundBB)
      {
        System.Func<uint, Vector3> bounds = delegate (uint indx)
        {
          if (indx == 0) return boundAA;
          else return boundBB;
        };
        float lambda_min = 0f;
        float tmin, tmax, tymin, tymax, tzmin, tzmax;
        tmin = (bounds(signx).x - rayFrom.x) * rayInvDirection.x;
        tmax = (bounds(1 - signx).x - rayFrom.x) * rayInvDirection.x;
        tymin = (bounds(signy).y - rayFrom.y) * rayInvDirection.y;
        tymax = (bounds(1 - signy).y - rayFrom.y) * rayInvDirection.y;

        // Disjoint x and y ranges mean the line misses the box; otherwise the range is narrowed to
        // their overlap before z is checked.
        if ((tmin > tymax) || (tymin > tmax))
          return false;

        if (tymin > tmin)
          tmin = tymin;

        if (tymax < tmax)
          tmax = tymax;

        tzmin = (bounds(signz).z - rayFrom.z) * rayInvDirection.z;
        tzmax = (bounds(1 - signz).z - rayFrom.z) * rayInvDirection.z;

        if ((tmin > tzmax) || (tzmin > tmax))
          return false;

        if (tzmin > tmin)
          tmin = tzmin;

        if (tzmax < tmax)
          tmax = tzmax;

        return (tmin < lambda_max) && (tmax > lambda_min);
      }
      /// <summary>
      /// Since the direction is unit length, lambda_max is the segment length. Example: (0,0,0) to
      /// (3,4,0) gives direction (0.6,0.8,0), lambda_max 5, reciprocals (1.667,1.25,1e18) and all
      /// signs 0. A zero component gets 1e18, so a start inside that slab yields a huge range on
      /// that axis and a start outside yields both ends on one side, rejecting the box.
      /// </summary>
      public RayAabb(Vector3 source, Vector3 target)
      {
        rayFrom = source;
        rayInvDirection = target - rayFrom;
        rayInvDirection.Normalize();
        lambda_max = Vector3.Dot(rayInvDirection, target - rayFrom);

        rayInvDirection.x = rayInvDirection.x == 0f ? 1e+18f : 1f / rayInvDirection.x;
        rayInvDirection.y = rayInvDirection.y == 0f ? 1e+18f : 1f / rayInvDirection.y;
        rayInvDirection.z = rayInvDirection.z == 0f ? 1e+18f : 1f / rayInvDirection.z;

        signx = rayInvDirection.x < 0f ? 1u : 0u;
        signy = rayInvDirection.y < 0f ? 1u : 0u;
        signz = rayInvDirection.z < 0f ? 1u : 0u;
      }
    };
    /// <summary>
    /// Priority walk that culls children against planes, drops far or small nodes past
    /// limitPriority, and keeps a box only when the native SceneBuilder_MOC_TestAABB returns zero,
    /// then visits leaf triangles through nodeFunc. Set must be called before PushRoot.
    /// </summary>
    public class WalkerMOCFrontToBackPlanes : Walker
    {
      
      [StructLayout(LayoutKind.Sequential)]
      private struct MOC_AABB_Args
      {
        public float[] floats;
      }
      /// <summary>
      /// Shared by all instances: the six floats (min x, y, z, max x, y, z) are written into the
      /// pinned array before each native call, so its address stays fixed.
      /// </summary>
      private static MOC_AABB_Args _MOC_AABB_Args = new MOC_AABB_Args();
      private static float[] _MOC_AABB_ArgsP = new float[6];
      [DllImport("StreamVIM", EntryPoint = "SceneBuilder_MOC_TestAABB")]
      private static extern int SceneBuilder_MOC_TestAABB(IntPtr args);
      private static bool _MOC_AABB_HandleInited = false;
      private static GCHandle _MOC_AABB_Handle = new GCHandle();

      /// <summary>
      /// The first instance pins the static buffer; later instances reuse the same handle.
      /// </summary>
      public WalkerMOCFrontToBackPlanes()
      {
        if (!_MOC_AABB_HandleInited)
        {
          _MOC_AABB_Args.floats = _MOC_AABB_ArgsP;
          _MOC_AABB_Handle = GCHandle.Alloc(_MOC_AABB_ArgsP, GCHandleType.Pinned);
          _MOC_AABB_HandleInited = true;
        }
      }


      QuantizedBvh bvh;
      public NodeOverlapContextFunc nodeFunc;
      Vector3 camPos;
      Plane[] planes;
      bool perspective;
      float limitPriority;
      public void Set(QuantizedBvh bvh, NodeOverlapContextFunc nodeFunc, Vector3 camPos, Plane[] planes, bool perspective, float limitPriority)
      {
        this.bvh = bvh;
        this.nodeFunc = nodeFunc;
        this.camPos = camPos;
        this.planes = planes;
        this.perspective = perspective;
        this.limitPriority = limitPriority;
      }
      Code code;
      int nodeIndex;
      Node node;

      /// <summary>
      /// The root is queued as slot 0 with the high bit set, so its children are tested against the
      /// planes.
      /// </summary>
      public override void PushRoot(SceneBuilder.PriorityQueueFB stack)
      {
        base.PushRoot(stack);

        stack.Enqueue(new PriorityQueueFB.Item {
          nodeIndex = int.MinValue, priority = 0, walker = this
        });
      }
      /// <summary>
      /// Tests the box of the node field, not of item; a zero native result counts as a pass.
      /// </summary>
      private bool testAABB(SceneBuilder.PriorityQueueFB.Item item)
      {

        Vector3 aabbMin;
        Vector3 aabbMax;
        aabbMin = bvh.unQuantize(ref node.aabbMin);
        aabbMax = bvh.unQuantize(ref node.aabbMax);
        _MOC_AABB_ArgsP[0] = aabbMin.x;
        _MOC_AABB_ArgsP[1] = aabbMin.y;
        _MOC_AABB_ArgsP[2] = aabbMin.z;
        _MOC_AABB_ArgsP[3] = aabbMax.x;
        _MOC_AABB_ArgsP[4] = aabbMax.y;
        _MOC_AABB_ArgsP[5] = aabbMax.z;
        if (SceneBuilder_MOC_TestAABB(_MOC_AABB_Handle.AddrOfPinnedObject()) == 0)
          return true;
        return false;
      }
      /// <summary>
      /// Queues the child in the nodeIndex, node and code fields that Step sets just before the
      /// call. Priority is squared centre-to-camera distance, or 1 when not perspective, over
      /// squared box diagonal; dist2 is computed either way. Example: centre 10 units away with
      /// diagonal 2 gives 100 / 4 = 25, dropped when limitPriority is 20. When dist2 exceeds s2 the
      /// limit and the native test can drop the child; otherwise the camera is close and the
      /// priority is negated, which lets a leaf with negative priority skip testAABB.
      /// </summary>
      void pushItem(SceneBuilder.PriorityQueueFB.Item item)
      {
        Vector3 aabbMin;
        Vector3 aabbMax;
        aabbMin = bvh.unQuantize(ref node.aabbMin);
        aabbMax = bvh.unQuantize(ref node.aabbMax);
        float dist2 = ((aabbMax + aabbMin) * 0.5f - camPos).sqrMagnitude;
        if (perspective)
          item.priority = dist2;
        else
          item.priority = 1f;

        float s2 = (aabbMax - aabbMin).sqrMagnitude;
        item.priority = item.priority / s2;

        if (dist2 > s2)
        {
          if (item.priority > limitPriority)
            return;
          _MOC_AABB_ArgsP[0] = aabbMin.x;
          _MOC_AABB_ArgsP[1] = aabbMin.y;
          _MOC_AABB_ArgsP[2] = aabbMin.z;
          _MOC_AABB_ArgsP[3] = aabbMax.x;
          _MOC_AABB_ArgsP[4] = aabbMax.y;
          _MOC_AABB_ArgsP[5] = aabbMax.z;
          if (SceneBuilder_MOC_TestAABB(_MOC_AABB_Handle.AddrOfPinnedObject()) != 0)
            return;
        }
        else
          item.priority = -item.priority;
        item.nodeIndex = nodeIndex;

        // PARTIAL sets the high bit so the child's own children are tested again; INSIDE leaves it
        // clear and the subtree skips plane tests.
        if (code == Code.PARTIAL)
          item.nodeIndex |= int.MinValue;

        stack.Enqueue(item);
      }

      /// <summary>
      /// The high bit of nodeIndex is the retest flag and is masked off to get the slot. A leaf is
      /// visited when its priority is negative or testAABB passes, and a false callback ends the
      /// walk by returning false; an internal node queues each child not OUTSIDE.
      /// </summary>
      public override bool Step(PriorityQueueFB.Item item)
      {

        nodeIndex = item.nodeIndex & int.MaxValue;
        bool unTested = (item.nodeIndex & int.MinValue) != 0;
        node = bvh.m_quantizedContiguousNodes[nodeIndex];

        if (node.isLeafNode())
        {
          if ((item.priority < 0 || testAABB(item)) && !bvh.visitLeafTriangles(nodeIndex, null, nodeFunc))
            return false;
          return true;
        }
        else
        {
          // The left child is at nodeIndex+1. The right child is one slot further (two for an ex leaf) if the left
          // child is a leaf, otherwise one escape index further.
          nodeIndex++;
          node = bvh.m_quantizedContiguousNodes[nodeIndex];
          // Planes are only tested when the parent was PARTIAL; a child of an INSIDE parent counts
          // as INSIDE.
          if (planes != null && unTested)
            code = bvh.testPlanesCode(ref node, planes);
          else
            code = Code.INSIDE;
          if (code != Code.OUTSIDE)
          {
            pushItem(item);
          }

          if (node.isLeafNode())
            nodeIndex += node.isExNode() ? 2 : 1;
          else
            nodeIndex += node.getEscapeIndex();
          node = bvh.m_quantizedContiguousNodes[nodeIndex];
          if (planes != null && unTested)
            code = bvh.testPlanesCode(ref node, planes);
          else
            code = Code.INSIDE;
          if (code != Code.OUTSIDE)
          {
            pushItem(item);
          }
        }
        return true;
      }
    }
    /// <summary>
    /// Same priority scheme without the native test, but it keeps a private queue and walks many
    /// nodes per Step. A leaf is visited only when it is the item a Step starts with; a leaf found
    /// later goes back to the shared queue.
    /// </summary>
    public class WalkerFrontToBackPlanes : Walker
    {
      QuantizedBvh bvh;
      object context;
      public NodeOverlapContextFunc nodeFunc;
      Vector3 camPos;
      Plane[] planes;
      bool perspective;
      float limitPriority;

      /// <summary>
      /// Holds nodes found during a Step and is cleared by PushRoot. Its peeked flag means the
      /// current item is still at its front, so the next push reuses that entry through ChangeRoot,
      /// or the entry is dequeued before the next Peek.
      /// </summary>
      PriorityQueueFBLocal stackLocal = new PriorityQueueFBLocal();

      public void Set(QuantizedBvh bvh, object context, NodeOverlapContextFunc nodeFunc, Vector3 camPos, Plane[] planes, bool perspective, float limitPriority)
      {
        this.bvh = bvh;
        this.context = context;
        this.nodeFunc = nodeFunc;
        this.camPos = camPos;
        this.planes = planes;
        this.perspective = perspective;
        this.limitPriority = limitPriority;
      }
      Code code;
      int nodeIndex;
      Node node;

      public override void PushRoot(SceneBuilder.PriorityQueueFB stack)
      {
        base.PushRoot(stack);
        stackLocal.Clear();

        stack.Enqueue(new PriorityQueueFB.Item
        {
          nodeIndex = int.MinValue,
          priority = 0,
          walker = this
        });
      }
      /// <summary>
      /// Unlike the other walker, the limitPriority cut applies at every distance and no priority
      /// is negated.
      /// </summary>
      void pushItem(SceneBuilder.PriorityQueueFB.Item item)
      {
        Vector3 aabbMin, aabbMax;
        aabbMin = bvh.unQuantize(ref node.aabbMin);
        aabbMax = bvh.unQuantize(ref node.aabbMax);
        if (perspective)
        {
          Vector3 center = (aabbMax + aabbMin) * 0.5f;
          Vector3 dirObj = center - camPos;
          item.priority = dirObj.sqrMagnitude;
        }
        else
          item.priority = 1f;
        Vector3 spAABB = aabbMax - aabbMin;
        float size2 = spAABB.sqrMagnitude;
        item.priority = item.priority / size2;
        if (item.priority > limitPriority)
          return;

        item.nodeIndex = nodeIndex;

        if (code == Code.PARTIAL)
          item.nodeIndex |= int.MinValue;

        var item2 = new PriorityQueueFBLocal.Item
        {
          nodeIndex = item.nodeIndex, priority = item.priority
        };
        if (stackLocal.peeked)
        {
          stackLocal.peeked = false;
          stackLocal.ChangeRoot(item2);
        }
        else
          stackLocal.Enqueue(item2);
      }
      /// <summary>
      /// count marks the first pass: a leaf seen then is visited at once, while a leaf seen later
      /// is put back on the shared queue, reusing its peeked entry through ChangeRoot when that
      /// flag is set, and the Step ends so the shared queue can order it against its other items.
      /// </summary>
      public override bool Step(PriorityQueueFB.Item item)
      {
        int count = 0;
        while (true)
        {
          count++;
          nodeIndex = item.nodeIndex & int.MaxValue;
          bool unTested = (item.nodeIndex & int.MinValue) != 0;
          node = bvh.m_quantizedContiguousNodes[nodeIndex];

          if (node.isLeafNode())
          {
            if (count != 1)
            {
              if (stack.peeked)
              {
                stack.peeked = false;
                stack.ChangeRoot(item);
              }
              else
                stack.Enqueue(item);
              return true;
            }
            if (!bvh.visitLeafTriangles(nodeIndex, context, nodeFunc))
              return false;
            // After a visited leaf the walk continues with the local front item; if that front is
            // still the peeked one it is removed first.
            if (!stackLocal.IsEmpty)
            {
              if (stackLocal.peeked)
              {
                stackLocal.Dequeue();
                stackLocal.peeked = false;
                if (stackLocal.IsEmpty)
                  return true;
              }
              var minItem = stackLocal.Peek();
              stackLocal.peeked = true;
              item.priority = minItem.priority;
              item.nodeIndex = minItem.nodeIndex;
              continue;
            }
            return true;
          }
          else
          {
            nodeIndex++;
            node = bvh.m_quantizedContiguousNodes[nodeIndex];
            if (planes != null && unTested)
              code = bvh.testPlanesCode(ref node, planes);
            else
              code = Code.INSIDE;
            if (code != Code.OUTSIDE)
            {
              pushItem(item);
            }

            if (node.isLeafNode())
              nodeIndex += node.isExNode() ? 2 : 1;
            else
              nodeIndex += node.getEscapeIndex();
            node = bvh.m_quantizedContiguousNodes[nodeIndex];
            if (planes != null && unTested)
              code = bvh.testPlanesCode(ref node, planes);
            else
              code = Code.INSIDE;
            if (code != Code.OUTSIDE)
            {
              pushItem(item);
            }
          }
          // If neither child was pushed, the peeked parent is still at the front and is dequeued;
          // if one was pushed it already replaced the parent through ChangeRoot and peeked is
          // clear.
          if (stackLocal.IsEmpty)
            return true;
          if (stackLocal.peeked)
          {
            stackLocal.Dequeue();
            stackLocal.peeked = false;
            if (stackLocal.IsEmpty)
              return true;
          }
          var minItem2 = stackLocal.Peek();
          stackLocal.peeked = true;
          item.priority = minItem2.priority;
          item.nodeIndex = minItem2.nodeIndex;
        }
      }
    };
  };

  public partial class PointCloudTree
  {
    /// <summary>
    /// Bounding box of the whole cloud, read from boundingBox as min x, y, z then max x, y, z;
    /// getNodeAABB narrows it per node.
    /// </summary>
    internal Vector3 m_AabbMin;
    internal Vector3 m_AabbMax;
    internal double scale;

    internal Node[] nodes;


    /// <summary>
    /// Bit widths and masks: 3 level bits (7), 24 count bits (0xFFFFFF), 3 address bits (7), 2
    /// fragment-per-node bits (3) and 26 fragment-index bits (0x3FFFFFF).
    /// </summary>
    private const int NODE_LEVELS_BITS = 3;
    private const int NODE_LEVEL_MASK = (1 << NODE_LEVELS_BITS) - 1;
    private const int NODE_COUNT_BITS = 24;
    private const int NODE_COUNT_MASK = (1 << NODE_COUNT_BITS) - 1;
    private const int NODE_ADDRES_BITS = 3;
    private const int NODE_ADDRES_MASK = (1 << NODE_ADDRES_BITS) - 1;
    private const int FRAGMENT_PER_NODE_BITS = 2;
    private const int FRAGMENT_PER_NODE_MASK = (1 << FRAGMENT_PER_NODE_BITS) - 1;
    private const int FRAGMENTS_BITS = 26;
    private const int FRAGMENTS_INDEX_MASK = (1 << FRAGMENTS_BITS) - 1;

    /// <summary>
    /// When convertX is set the x range is mirrored and its ends swapped so min stays below max: x
    /// in [2, 5] becomes [-5, -2].
    /// </summary>
    internal PointCloudTree(vim.PointCloudJS point_cloud_js)
    {
      m_AabbMin = new Vector3((float)point_cloud_js.boundingBox[0], (float)point_cloud_js.boundingBox[1], (float)point_cloud_js.boundingBox[2]);
      m_AabbMax = new Vector3((float)point_cloud_js.boundingBox[3], (float)point_cloud_js.boundingBox[4], (float)point_cloud_js.boundingBox[5]);
      if (convertX)
      {
        float x = m_AabbMax.x;
        m_AabbMax.x = -m_AabbMin.x;
        m_AabbMin.x = -x;
      }
      scale = point_cloud_js.scale;
    }

    /// <summary>
    /// Returns the cloud box for the root; otherwise narrows it Level + 1 times, each time to the
    /// child box Node.childAABB gives for indexAtLevel(i).
    /// </summary>
    internal void getNodeAABB(Node node, out Vector3 min, out Vector3 max)
    {
      min = m_AabbMin;
      max = m_AabbMax;
      if (node.IsRoot)
        return;
      int l = node.Level + 1;
      for (int i = 0; i < l; i++)
      {
        int index = node.indexAtLevel(i);
        Vector3 min2 = min;
        Vector3 max2 = max;
        Vector3 m = max2 - min2;
        Node.childAABB(ref min2, ref max2, ref m, index, out min, out max);
      }
    }


    /// <summary>
    /// The total width of MAX_NODE_LEVEL three-bit address fields plus the three level bits, i.e. 3
    /// * MAX_NODE_LEVEL + 3.
    /// </summary>
    static int ROOT_NODE_BIT
    {
      get
      {
        return (NODE_ADDRES_BITS * MAX_NODE_LEVEL + NODE_LEVELS_BITS);
      }
    }
  }
};
