/*
 * Base for ruler edit modes. RulerEditor calls Activate with a ruler and later calls Deactivate.
 * GetSelectPointType lets subclasses map a picked object to the handle it belongs to.
 */
using UnityEngine;

namespace RulerSystem {
    public abstract class RulerEditStrategy : MonoBehaviour {
        protected enum HandleType {
            NONE,
            First,
            Second,
            Middle
        }

        public abstract bool IsDragging();
        public abstract void Activate(EditorRulerData ruler);
        public abstract void Deactivate();

        /// <summary>
        /// Either middle-handle collider maps to Middle; any other object, including none, maps to
        /// NONE.
        /// </summary>
        protected static HandleType GetSelectPointType(EditorRulerData data, GameObject objectRef) {
            if (objectRef == data._rulerVisualizator._firstPointData.colliderGo.gameObject) {
                return HandleType.First;
            }

            if (objectRef == data._rulerVisualizator._secondPointData.colliderGo.gameObject) {
                return HandleType.Second;
            }

            if (objectRef == data._rulerVisualizator.middlePoint1Data.colliderGo.gameObject ||
                objectRef == data._rulerVisualizator.middlePoint2Data.colliderGo.gameObject) {
                return HandleType.Middle;
            }

            return HandleType.NONE;
        }
    }
}
