/*
 * Recolors every vertex of a UI graphic by blending four corner colors: index 0 at bottom-left, 1
 * at top-left, 2 at top-right and 3 at bottom-right.
 */
using UnityEngine;
using UnityEngine.UI;
namespace uCP
{
	[AddComponentMenu ("uCP/Gradation UI")]
	public class GradationUI : BaseMeshEffect {

	    public Color[] colors = new Color[]{Color.black,Color.white,Color.red,Color.black};
	    public bool    useAlpha;

		public override void ModifyMesh(VertexHelper help)
		{
			if(!IsActive()||help==null)return;
			var rect = graphic.GetPixelAdjustedRect();

			UIVertex vertex = UIVertex.simpleVert;
			for(int i = 0; i < help.currentVertCount; i++)
			{
				help.PopulateUIVertex(ref vertex, i);

				// PointToNormalized clamps the position to 0..1 within the rect. The colors are
				// blended along y first and then across x.
				var p = Rect.PointToNormalized(rect,vertex.position);
				vertex.color = Color.Lerp(Color.Lerp(colors[0],colors[1],p.y),Color.Lerp(colors[3],colors[2],p.y),p.x);
				if (!useAlpha)vertex.color.a = 255;
				help.SetUIVertex(vertex, i);
			}
		}

		public virtual void UpdateColors()
		{
			// Marks the vertices dirty so that ModifyMesh runs again with the new colors.
			graphic.SetVerticesDirty ();
		}

	}
}
