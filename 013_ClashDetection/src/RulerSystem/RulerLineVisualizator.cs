/*
 * Draws the ruler in the scene: two endpoint markers, two middle-point markers, a direction gizmo,
 * one solid line and three dotted lines, plus plane, line and point snap helpers, of which at most
 * one is shown. Awake syncs to the ruler's current data and then follows RulerChangedEvent. Each
 * change goes through RulerChangedHandler, which picks the lines to show from the point count and
 * mode, places them with SetLine, and then updates the middle points, the direction and the
 * endpoints. Colors come from BaseColor with optional per-sphere overrides, and endpoint placement
 * is handed to TwoStateStrategy assets.
 */
using aux;
using settings;
using UnityEngine;
using static aux.UnityHelpers;

namespace RulerSystem {
	public sealed class RulerLineVisualizator : MonoBehaviour {
		[SerializeField] private Ruler _ruler;
		[SerializeField] public EndpointGO _firstPointData;
		[SerializeField] public EndpointGO _secondPointData;
		[SerializeField] public MiddlePointGO middlePoint1Data;
		[SerializeField] public MiddlePointGO middlePoint2Data;
		[SerializeField] public GameObject direction;
		[SerializeField] private LineVisual _lineData;
		[SerializeField] private LineVisual _dottedLine1;
		[SerializeField] private LineVisual _dottedLine2;
		[SerializeField] private LineVisual _dottedLine3;
		[SerializeField] private Material defaultMaterial = null;
		[SerializeField] private TwoStateStrategy _firstEndpointStrategy;
		[SerializeField] private TwoStateStrategy _secondEndpointStrategy;

		private GameObject middlePoint1 => middlePoint1Data.go;
		private GameObject middlePoint2 => middlePoint2Data.go;

		private GameObject planeHelper;
		[SerializeField] private GameObject lineSnapHelper;
		[SerializeField] private MeshRenderer lineSnapHelperMRInner;
		[SerializeField] private MeshRenderer lineSnapHelperMROuter;
		[SerializeField] private GameObject pointSnapHelper;
		[SerializeField] private MeshRenderer pointSnapMRInner1;
		[SerializeField] private MeshRenderer pointSnapMROuter1;
		[SerializeField] private MeshRenderer pointSnapMRInner2;
		[SerializeField] private MeshRenderer pointSnapMROuter2;

		[Header("direction gizmo")]
		[SerializeField] private LineVisual _directionLineData;
		[SerializeField] private EndpointGO _directionEndpoint;

		/// <summary>
		/// The strategies are assigned through their property setters so both endpoints are placed
		/// before the first sync. The handler is then run once by hand with the current data, since
		/// the event only reports later changes.
		/// </summary>
		private void Awake() {
			FirstEndpointStrategy = _firstEndpointStrategy;
			SecondEndpointStrategy = _secondEndpointStrategy;
			RulerChangedHandler(null, _ruler.RulerData);
			_ruler.RulerChangedEvent += RulerChangedHandler;

			var pColor = ColorsDef.FromInt(0, 225, 255);
			planeHelper = CreatePlaneWithBorder(pColor);
			planeHelper.transform.parent = transform;
			planeHelper.SetActive(false);

			// The inner queue is one above the outer, so Unity draws the inner fill after the
			// black border within the transparent range.
			var pFarPlaneInnerRenderQueue = 3006;
			var pFarPlaneOuterRenderQueue = 3005;
			var pBorderColor = Color.black;

			lineSnapHelperMRInner.material.color = pColor;
			lineSnapHelperMRInner.material.renderQueue = pFarPlaneInnerRenderQueue;
			lineSnapHelperMROuter.material.color = pBorderColor;
			lineSnapHelperMROuter.material.renderQueue = pFarPlaneOuterRenderQueue;

			pointSnapMRInner1.material.color = pColor;
			pointSnapMRInner1.material.renderQueue = pFarPlaneInnerRenderQueue;
			pointSnapMRInner2.material.color = pColor;
			pointSnapMRInner2.material.renderQueue = pFarPlaneInnerRenderQueue;
			pointSnapMROuter1.material.color = pBorderColor;
			pointSnapMROuter1.material.renderQueue = pFarPlaneOuterRenderQueue;
			pointSnapMROuter2.material.color = pBorderColor;
			pointSnapMROuter2.material.renderQueue = pFarPlaneOuterRenderQueue;
		}

		/// <summary>
		/// Builds the plane snap helper from SectionPlaneModel's plane mesh, keeping its four
		/// corner vertices but replacing the triangles and adding a border submesh.
		/// </summary>
		private GameObject CreatePlaneWithBorder(Color color) {
			var planeCapsule = new GameObject("plane");
			var filter = planeCapsule.AddComponent<MeshFilter>();
			filter.mesh = SectionPlaneModel.CreatePlane();
			//Текущая SectionPlane делает две карантинки, и пробрасывает свет себе за спину (взять SectionPlane_0)
			//чтобы это исправить сделаем просто лист с каруселью по двум сторонам
			filter.mesh.triangles = new[] { 
				0,1,2, 0,2,3, 
				3,2,0, 2,1,0
			};
			// Submesh 1 becomes a closed line strip 0-1-2-3-0 over the four corners, which draws
			// the border.
			filter.mesh.subMeshCount = 2;
			filter.mesh.SetIndices(new[] { 0, 1, 2, 3, 0 }, MeshTopology.LineStrip, 1);

			var render = planeCapsule.AddComponent<MeshRenderer>();
			render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			render.receiveShadows = false;
			render.material.shader = Shader.Find("Daltalia/SectionPlane");

			var pColor = color;
			// Alpha is forced to 1 whatever alpha the given color carries.
			pColor.a = 1;
			render.material.color = pColor;
			// Both submeshes, the faces and the border, share one material instance, so the border
			// gets the same color as the faces.
			render.materials = new[] { render.material, render.material };

			var scaler = planeCapsule.AddComponent<CameraScaler>();
			scaler._gizmoSize = 2.5f;
			scaler.linear = true;
			return planeCapsule;
		}

		private Color baseColor;
		private Color handleColor = ColorsDef.FromInt(236, 207, 30);

		/// <summary>
		/// Setting BaseColor recolors every line and marker at once through RefreshColors.
		/// </summary>
		public Color BaseColor {
			get => baseColor;
			set {
				baseColor = value;
				RefreshColors();
			}
		}

		private void RefreshColors() {
			_lineData.Color = baseColor;
			_directionLineData.Color = baseColor;
			_dottedLine1.Color = baseColor;
			_dottedLine2.Color = baseColor;
			_dottedLine3.Color = baseColor;

			// Outer shells use the base color darkened by 0.25 at half alpha; inner spheres
			// default to the fixed handle color.
			var darkerCol = baseColor.Darker(.25f).WithAlpha(0.5f);

			// A null override falls back to these defaults; for example, with no overrides the
			// first endpoint gets darkerCol outside and handleColor inside.
			middlePoint1Data.SetColor(middle1InnerColorOverride ?? handleColor, middle1OuterColorOverride ?? darkerCol);
			middlePoint2Data.SetColor(middle2InnerColorOverride ?? handleColor, middle2OuterColorOverride ?? darkerCol);
			_firstPointData.Color = firstOuterColorOverride ?? darkerCol;
			_firstPointData.SecondColor = firstInnerColorOverride ?? handleColor;
			_directionEndpoint.Color = handleColor;
			// The direction endpoint's second color is fully transparent black and takes no
			// override.
			_directionEndpoint.SecondColor = Color.black.WithAlpha(0);
			_secondPointData.Color = secondOuterColorOverride ?? darkerCol;
			_secondPointData.SecondColor = secondInnerColorOverride ?? handleColor;

			// The full ruler handler is rerun after recoloring so every visual is refreshed
			// together.
			RulerChangedHandler(_ruler, _ruler.RulerData);
		}

		private Color? firstInnerColorOverride;
		private Color? firstOuterColorOverride;
		private Color? secondInnerColorOverride;
		private Color? secondOuterColorOverride;

		private Color? middle1InnerColorOverride;
		private Color? middle1OuterColorOverride;
		private Color? middle2InnerColorOverride;
		private Color? middle2OuterColorOverride;

		/// <summary>Переопределить цвет хотя бы 1 сфер рулетки.</summary>
		public void SetColorOverrides(Color? firstInner = null, Color? firstOuter = null, Color? secondInner = null, Color? secondOuter = null,
			Color? middle1Inner = null, Color? middle1Outer = null, Color? middle2Inner = null, Color? middle2Outer = null
		) {
			// All eight overrides are replaced on each call, so any argument left out resets that
			// sphere to its default color rather than keeping an earlier override.
			firstInnerColorOverride = firstInner;
			firstOuterColorOverride = firstOuter;
			secondInnerColorOverride = secondInner;
			secondOuterColorOverride = secondOuter;

			middle1InnerColorOverride = middle1Inner;
			middle1OuterColorOverride = middle1Outer;
			middle2InnerColorOverride = middle2Inner;
			middle2OuterColorOverride = middle2Outer;

			RefreshColors();
		}

		/// <summary>
		/// Setting a strategy repositions that endpoint at once; a null strategy is allowed and
		/// then only the marker's visibility is set.
		/// </summary>
		public TwoStateStrategy FirstEndpointStrategy {
			get => _firstEndpointStrategy;
			set {
				_firstEndpointStrategy = value;
				UpdateFirstPoint();
				DisableScreenshot.Call();
			}
		}

		public TwoStateStrategy SecondEndpointStrategy {
			get => _secondEndpointStrategy;
			set {
				_secondEndpointStrategy = value;
				UpdateSecondPoint();
				DisableScreenshot.Call();
			}
		}

		public void ShowPlaneHelper(Vector3 pos, Vector3 norm) {
			// The plane is lifted 0.01 along the normal so it sits just in front of the surface
			// rather than in it, and is turned to face against the normal.
			planeHelper.transform.position = pos + norm * 0.01f;
			planeHelper.transform.forward = -norm;
			ToggleHelper(HelperType.PLANE);
		}
		public void ShowLineSnapHelper(Vector3 pos, Vector3 dir) {
			lineSnapHelper.transform.position = pos;
			lineSnapHelper.transform.forward = dir;
			ToggleHelper(HelperType.LINE);
		}
		public void ShowPointSnapHelper(Vector3 pos) {
			pointSnapHelper.transform.position = pos;
			// The point helper always faces along the camera's forward, so it stays turned toward
			// the view.
			pointSnapHelper.transform.forward = UnityHelpers.CameraTransform.forward;
			ToggleHelper(HelperType.POINT);
		}
		public void HideHelpers() {
			ToggleHelper(null);
		}

		private enum HelperType { PLANE, LINE, POINT }
		/// <summary>
		/// Activates at most one helper; null hides all three.
		/// </summary>
		private void ToggleHelper(HelperType? type) {
			planeHelper.SetActive(type.HasValue && type.Value == HelperType.PLANE);
			lineSnapHelper.SetActive(type.HasValue && type.Value == HelperType.LINE);
			pointSnapHelper.SetActive(type.HasValue && type.Value == HelperType.POINT);
		}

		private void UpdateFirstPoint() {
			// The first marker shows with one or two points, the second only with two.
			_firstPointData.go.SetActive(_ruler.pointsCount == PointsCount.ONE || _ruler.pointsCount == PointsCount.TWO);
			_firstEndpointStrategy?.UpdateEndpoint(_ruler.first, _firstPointData);
		}
		private void UpdateSecondPoint() {
			_secondPointData.go.SetActive(_ruler.pointsCount == PointsCount.TWO);
			_secondEndpointStrategy?.UpdateEndpoint(_ruler.second, _secondPointData);
		}

		/// <summary>
		/// The direction line shares the main line's material, and the direction endpoint shares
		/// the first endpoint's material.
		/// </summary>
		public Material LineMaterial {
			get => _lineData.Material;
			set {
				_lineData.Material = value;
				_directionLineData.Material = value;
			}
		}

		public Material FirstEndpointMaterial {
			get => _firstPointData.Material;
			set {
				_firstPointData.Material = value;
				_directionEndpoint.Material = value;
			}
		}

		public Material SecondEndpointMaterial {
			get => _secondPointData.Material;
			set => _secondPointData.Material = value;
		}

		/// <summary>
		/// Сброс состояния кастомных параметров отображения рулетки, таких, как точки, расстояние между которыми может показываться.
		/// </summary>
		public void Reset() {
			// Restores defaultMaterial on both endpoints, the direction gizmo and the main line;
			// defaultMaterial is null unless set in the inspector.
			FirstEndpointMaterial = defaultMaterial;
			SecondEndpointMaterial = defaultMaterial;
			LineMaterial = defaultMaterial;
		}

		public bool Show {
			// activeInHierarchy reports false while any parent is inactive. SetActive and
			// DisableScreenshot run only when the requested value differs.
			get => gameObject.activeInHierarchy;
			set {
				if (value != Show) {
					gameObject.SetActive(value);
					DisableScreenshot.Call();
				}
			}
		}

		/// <summary>
		/// The sender is not used, which lets Awake and RefreshColors call this directly. Every
		/// line starts hidden; with fewer than two points no line is shown and only the markers
		/// update.
		/// </summary>
		private void RulerChangedHandler(object sender, RulerEventData data) {
			var pFirstData = data.first;
			var pSecondData = data.second;
			var lineActive = false;
			var dottedLine1Active = false;
			var dottedLine2Active = false;
			var dottedLine3Active = false;

			if (_ruler.pointsCount == PointsCount.TWO) {
				// REGULAR mode draws only the solid line between the endpoints. Other modes route
				// lines through middle points: with both visible it uses three lines plus an
				// optional fourth, otherwise the solid line plus one dotted line.
				if (data.modePoint.mode == MODE.REGULAR) {
					lineActive = true;
					SetLine(_lineData, pFirstData.pos, pSecondData.pos);
				} else {
					lineActive = true;

					if (_ruler.middle1.visible && _ruler.middle2.visible) {
						dottedLine1Active = dottedLine2Active = true;
						dottedLine3Active = ShowLineBetweenTwoMiddle(data, pFirstData, pSecondData);
					} else {
						ShowLineFromMiddleToOne(data, pFirstData, pSecondData);
						dottedLine1Active = true;
					}
				}
			}

			// Active states are applied after all placement, so lines not chosen this time are
			// hidden even if they were shown before.
			_lineData.go.SetActive(lineActive);
			_dottedLine1.go.SetActive(dottedLine1Active);
			_dottedLine2.go.SetActive(dottedLine2Active);
			_dottedLine3.go.SetActive(dottedLine3Active);

			UpdateMiddlePoint(middlePoint1, _ruler.middle1);
			UpdateMiddlePoint(middlePoint2, _ruler.middle2);

			UpdateDirection();
			// Endpoints are updated last, after the middle points and the direction, using the
			// ruler's point count.
			UpdateFirstPoint();
			UpdateSecondPoint();

			DisableScreenshot.Call();
		}

		//режим рулетки, когда срабатывает среднее расстояние то пунктир идет в левый или правый угол
		private void ShowLineFromMiddleToOne(RulerEventData data, Endpoint firstData, Endpoint secondData) {
			// showDistanceFromFirst picks the endpoint for the solid line; for example, when true
			// the solid line runs first→modePoint and the dotted one second→modePoint.
			var pPos1 = data.modePoint.showDistanceFromFirst ? firstData.pos : secondData.pos;
			var pPos2 = data.modePoint.showDistanceFromFirst ? secondData.pos : firstData.pos;
			SetLine(_lineData, pPos1, data.modePoint.pos);
			SetLine(_dottedLine1, pPos2, data.modePoint.pos);
		}
		
		//режим, когда срабатывают оба подсказчика, то есть есть сразу две точки под курсором
		private bool ShowLineBetweenTwoMiddle(RulerEventData data, Endpoint firstData, Endpoint secondData) {
			var lineDrawn = false;
			// The solid line joins the two middle points, and each endpoint is tied to its own
			// middle point by a dotted line.
			SetLine(_lineData, _ruler.middle1.pos, _ruler.middle2.pos);
			SetLine(_dottedLine1, firstData.pos, _ruler.middle1.pos);
			SetLine(_dottedLine2, secondData.pos, _ruler.middle2.pos);
			// The third dotted line needs PERPENDUCULAR mode and a positive dot product, meaning
			// both middle points lie on the same side of hitPos. For example, with hitPos (0,0,0),
			// middle1 (1,0,0) and middle2 (2,0,0) the dot is 2, and squared distances 1 and 4 pick
			// middle1; with middle2 at (-2,0,0) the dot is -2 and no line is drawn.
			if (data.modePoint.mode == MODE.PERPENDUCULAR && Vector3.Dot(_ruler.middle1.pos - _ruler.hitPos, _ruler.middle2.pos - _ruler.hitPos) > .001f) {
				var pMiddlePos = _ruler.middle1.pos;
				// Ties keep middle1 because the comparison is strict.
				if ((_ruler.middle1.pos - _ruler.hitPos).sqrMagnitude > (_ruler.middle2.pos - _ruler.hitPos).sqrMagnitude) {
					pMiddlePos = _ruler.middle2.pos;
				}
				lineDrawn = true;
				SetLine(_dottedLine3, _ruler.hitPos, pMiddlePos);
			}
			return lineDrawn;
		}

		private void UpdateDirection() {
			// The gizmo sits at the first point and is hidden when the ruler has no direction.
			direction.SetActive(_ruler.direction.HasValue);
			if (_ruler.direction.HasValue) {
				direction.transform.position = _ruler.first.pos;
				direction.transform.forward = _ruler.direction.Value;
			}
		}

		private void UpdateMiddlePoint(GameObject middle, MiddlePoint data) {
			// A hidden middle marker keeps its last transform; only its visibility changes.
			if (data.visible) {
				middle.transform.position = data.pos;
				middle.transform.forward = data.forward;
			}
			middle.SetActive(data.visible);
		}

		private void SetLine(LineVisual line, Vector3 pos1, Vector3 pos2) {
			line.go.transform.position = pos1;
			// LookAt turns the line's local z axis toward pos2, which SetLineLength then
			// stretches.
			line.go.transform.LookAt(pos2);
			SetLineLength(line, pos1, pos2);
		}

		/// <summary>Устанавливает скейл линии по направлению</summary>
		private void SetLineLength(LineVisual line, Vector3 pos1, Vector3 pos2) {
			// Only the z scale changes, set to the distance; for example, (0,0,0) to (3,4,0) gives
			// 5, and equal points give 0.
			var pDist = (pos2 - pos1).magnitude;
			var pScale = line.go.transform.localScale;
			pScale.z = pDist;
			line.go.transform.localScale = pScale;
		}
	}
}
