/*
 * Builds position nodes for the exported hierarchy, each with a fresh random id, an identity
 * rotation, a zero position and a link into its parent's child list. Two static helpers give the
 * default coordinate system: a quarter turn about X when there is no active camera or the Z-up
 * setting is enabled, identity otherwise.
 */
using System;
using Inventor;
using vimexp;

namespace Evvirel
{
    internal class Position : vim.Vimexp2.vPos_component
    {
        public Position(Position parent)
        {
            Id = vimexp.Guid.NewGuid();
            SetParent(parent);

            data.prop_id = vimexp.Guid.Empty;

            data.rotationD = new vimexp.Matrix3x3d() { m00 = 1, m01 = 0, m02 = 0, m10 = 0, m11 = 1, m12 = 0, m20 = 0, m21 = 0, m22 = 1 };
            data.position = new vimexp.Vector3d() { x = 0, y = 0, z = 0 };
        }


        public static Inventor.Matrix GetDefaultInventorCoordinateSystemInventor(ApplicationAddInSite appSite)
        {
            // Camera is null when there is no active view or the view has no camera, and that case
            // takes the rotated branch.
            var camera = appSite.Application.ActiveView != null && appSite.Application.ActiveView.Camera != null ? appSite.Application.ActiveView.Camera : null;

            Inventor.Matrix m = appSite.Application.TransientGeometry.CreateMatrix();
            Vector v = appSite.Application.TransientGeometry.CreateVector(1, 0, 0);
            Point p = appSite.Application.TransientGeometry.CreatePoint(0, 0, 0);
            if (camera == null || SceneDesc.m_inv_coordinate_System == SceneDesc.InventorZ_up.Enabled)
            {
                // PI/2 radians about the X axis through the origin.
                m.SetToRotation(Math.PI / 2, v, p);
            }

            return m;
        }
        public static vim.Transform_d GetDefaultInventorCoordinateSystem(ApplicationAddInSite appSite)
        {
            var camera = appSite.Application.ActiveView != null && appSite.Application.ActiveView.Camera != null ? appSite.Application.ActiveView.Camera : null;

            if (camera == null || SceneDesc.m_inv_coordinate_System == SceneDesc.InventorZ_up.Enabled) {
                // Same quarter turn as the matrix helper, given as basis vectors: X stays, Y maps
                // to Z, Z maps to -Y.
                return new vim.Transform_d() { BasisX = new vim.Vector3d() { x = 1, y = 0, z = 0 }, BasisY = new vim.Vector3d() { x = 0, y = 0, z = 1 }, BasisZ = new vim.Vector3d() { x = 0, y = -1, z = 0 } };
            } else {
                return vim.Transform_d.CreateIdentity();
            }

        }

        private void SetUp_Y_Up()
        {
            data.rotationD = new vimexp.Matrix3x3d()
            {
                m00 = 1,
                m01 = 0,
                m02 = 0,
                m10 = 0,
                m11 = 0,
                m12 = -1,
                m20 = 0,
                m21 = 1,
                m22 = 0
            };
        }

        private void SetParent(Position parent)
        {
            // Setting the same parent again does nothing, so a node is not added twice to one
            // child list; the list is created on first use.
            if (Parent == parent)
                return;
            Parent = parent;
            if (parent != null)
            {
                if (parent.Childs == null)
                    parent.Childs = new System.Collections.Generic.List<vim.Vimexp2.vPos_component>();
                parent.Childs.Add(this);
            }
        }

    }
}
