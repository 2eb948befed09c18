/*
 * Keeps one static stack of AutoCAD matrices that is shared across the whole process, and converts
 * the top one into the exporter's Transform_d. Push and Pop calls must pair up around nested
 * content. When the stack is empty, GetCurrentTransform returns identity.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using vim;

namespace Evvirel
{
  class TransformStack
  {
    private static Stack<Matrix3d> m_transforms = new Stack<Matrix3d>();

    public static void Clear()
    {
      m_transforms.Clear();
    }

    public static void PushTransform(Matrix3d m)
    {
      m_transforms.Push(m);
    }

    public static void PopTransform()
    {
      // Popping an empty stack is ignored instead of throwing.
      if(m_transforms.Count > 0)
        m_transforms.Pop();
    }

    public static void PushPositionIdentity()
    {
      m_transforms.Push(Matrix3d.Identity);
    }

    public static Transform_d GetCurrentTransform()
    {
      Transform_d tr = Transform_d.CreateIdentity();
      if (m_transforms.Count > 0)
      {
        Matrix3d m = m_transforms.Peek();
        // Each column of the top matrix becomes one basis vector; for example, column 0 (m[0,0],
        // m[1,0], m[2,0]) is BasisX. The matrix translation becomes Orig.
        tr.BasisX = new vim.Vector3d { x = m[0, 0], y = m[1, 0], z = m[2, 0] };
        tr.BasisY = new vim.Vector3d { x = m[0, 1], y = m[1, 1], z = m[2, 1] };
        tr.BasisZ = new vim.Vector3d { x = m[0, 2], y = m[1, 2], z = m[2, 2] };
        tr.Orig = new vim.Vector3d { x = m.Translation.X, y = m.Translation.Y, z = m.Translation.Z };
      }
      return tr;
    }
  }
}
