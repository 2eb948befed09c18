/*
 * Asset that places an endpoint marker from an Endpoint using the single _standard mesh settings:
 * position, direction, scales, offset and mesh.
 */
using UnityEngine;
using UnityEngine.Serialization;
using static aux.UnityHelpers;

namespace RulerSystem {
	[CreateAssetMenu(menuName = "Scriptable Objects/RulerSystem/Visualization/TwoStateStrategy")]
	public class TwoStateStrategy : ScriptableObject {
		[SerializeField] [FormerlySerializedAs("standard")]
		private MeshSettings _standard;

		public void UpdateEndpoint(Endpoint endpoint, EndpointGO pointData) {
			pointData.go.transform.position = endpoint.pos;
			var pSettings = _standard;
			pointData.meshGo.transform.localScale = pSettings.MeshScale;
			pointData.innerMeshGo.transform.localScale = pSettings.InnerObjScale;
			pointData.offsetGo.transform.localPosition = pSettings.Offset;
			pointData.go.transform.forward = endpoint.forward;
			// The shared mesh is reassigned only when it differs.
			if (!Equals(pSettings.Mesh, pointData.SharedMesh)) {
				pointData.SharedMesh = pSettings.Mesh;
			}
		}
	}
}
