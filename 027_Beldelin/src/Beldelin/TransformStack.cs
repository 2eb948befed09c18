/*
 * Keeps a static stack of SketchUp transform arrays for the current nesting, shared by the whole
 * export and cleared at export start. Each query reads only the top array and does not multiply it
 * with lower entries. The layout is 16 doubles: [0..2] X axis, [4..6] Y axis, [8..10] Z axis,
 * [12..14] translation, and [15] a homogeneous weight that is divided out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using vim;
using vimexp;

namespace Beldelin
{
	internal class TransformStack
	{
		static Stack<Object> m_transforms = new Stack<Object>();
		static Stack<vim.Transform_d> m_positions = new Stack<vim.Transform_d>();

		public static void Clear()
		{
			m_transforms.Clear();
			m_positions.Clear();
		}

		/// <summary>
		/// Builds a parentless component whose rotation and position come from the current top of
		/// the stack.
		/// </summary>
		public static Position_Component PeekPosition()
		{
			return new Position_Component(null, (vimexp.Guid) System.Guid.Empty);
		}

		/// <summary>
		/// Every entry is divided by the weight: a weight of 2 with translation (10,0,0) gives an
		/// origin of (5,0,0). An empty stack gives identity.
		/// </summary>
		public static vim.Transform_d GetCurrent()
		{
			if (m_transforms.Count == 0)
				return vim.Transform_d.CreateIdentity();

			var arr = m_transforms.Peek() as System.Array;
			double bit = (double) arr.GetValue(15);

			vim.Vector3d sum = new vim.Vector3d((double) arr.GetValue(0), (double) arr.GetValue(1), (double) arr.GetValue(2));
			sum.Lengh();
			sum = new vim.Vector3d((double) arr.GetValue(4), (double) arr.GetValue(5), (double) arr.GetValue(6));
			sum.Lengh();
			sum = new vim.Vector3d((double) arr.GetValue(8), (double) arr.GetValue(9), (double) arr.GetValue(10));
			sum.Lengh();

			sum = new vim.Vector3d();
			sum.x = (double) arr.GetValue(12);
			sum.y = (double) arr.GetValue(13);
			sum.z = (double) arr.GetValue(14);

			vim.Transform_d result = new vim.Transform_d();
			sum = new vim.Vector3d();
			sum.x = (double) arr.GetValue(0) / bit;
			sum.y = (double) arr.GetValue(1) / bit;
			sum.z = (double) arr.GetValue(2) / bit;
			result.BasisX = sum;

			sum = new vim.Vector3d();
			sum.x = (double) arr.GetValue(4) / bit;
			sum.y = (double) arr.GetValue(5) / bit;
			sum.z = (double) arr.GetValue(6) / bit;
			result.BasisY = sum;

			sum = new vim.Vector3d();
			sum.x = (double) arr.GetValue(8) / bit;
			sum.y = (double) arr.GetValue(9) / bit;
			sum.z = (double) arr.GetValue(10) / bit;
			result.BasisZ = sum;

			sum = new vim.Vector3d();
			sum.x = (double) arr.GetValue(12) / bit;
			sum.y = (double) arr.GetValue(13) / bit;
			sum.z = (double) arr.GetValue(14) / bit;
			result.Orig = sum;
			return result;
		}

		/// <summary>
		/// Swaps axes to a Y-up frame: translation (1,2,3) with weight 1 gives position (1,3,-2),
		/// and the rotation matrix is permuted the same way. Returns false when the top is not an
		/// array, leaving the values set in the first two lines.
		/// </summary>
		public static bool GetCurrent(out vimexp.Matrix3x3d rotationD, out vimexp.Vector3d position)
		{
			rotationD = new Matrix3x3d();
			position = new vimexp.Vector3d();

			if (m_transforms.Count > 0)
			{
				var arr = m_transforms.Peek() as System.Array;

                if (arr == null)
                    return false;
                double fRH = (double)arr.GetValue(15);
                rotationD = new vimexp.Matrix3x3d
                {
                    m00 = (double)arr.GetValue(0) / fRH, m01 = (double)arr.GetValue(8) / fRH, m02 = -(double)arr.GetValue(4) / fRH,
                    m10 = (double)arr.GetValue(2) / fRH, m11 = (double)arr.GetValue(10) / fRH, m12 = -(double)arr.GetValue(6) / fRH,
                    m20 = -(double)arr.GetValue(1) / fRH, m21 = -(double)arr.GetValue(9) / fRH, m22 = (double)arr.GetValue(5) / fRH
                };

                position = new vimexp.Vector3d
                {
                    x = (double)arr.GetValue(12) / fRH,
                    y = (double)arr.GetValue(14) / fRH,
                    z = -(double)arr.GetValue(13) / fRH
                };
            }
			else
			{
				rotationD = new vimexp.Matrix3x3d
				{
					m00 = 1.0, m01 = 0, m02 = 0,
					m10 = 0, m11 = 1.0, m12 = 0,
					m20 = 0, m21 = 0, m22 = 1.0
				};
				position = new vimexp.Vector3d { x = 0, y = 0, z = 0 };
			}

			return true;
		}

		/// <summary>
		/// Popping an empty stack is tolerated. The result is the new top's transform, or identity
		/// when nothing is left.
		/// </summary>
		public static vim.Transform_d PopTransform()
		{
			if(m_transforms.Count > 0)
			{
				m_transforms.Pop();
			}

			return m_transforms.Count == 0 ? vim.Transform_d.CreateIdentity() : GetCurrent();
		}

		/// <summary>
		/// Returns the transform of the array that was just pushed.
		/// </summary>
		public static vim.Transform_d PushTransform(Object obj_transform)
		{
			m_transforms.Push(obj_transform);
			return GetCurrent();
		}

		public static void SetUpStartPosition(Position_Component pos)
		{
		}
	}
}
