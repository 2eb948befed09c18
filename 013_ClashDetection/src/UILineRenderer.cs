/*
 * UI graphic holding line points and a thickness. SetVbo packs up to four positions with matching
 * UVs into one quad in the graphic's color, and RotatePointAroundPivot turns a point about a pivot
 * by Euler angles.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class UILineRenderer : Graphic
{
	public Vector2[] Points;
	public float LineThickness = 2;

	UIVertex[] SetVbo(Vector2[] vertices, Vector2[] uvs)
	{
		UIVertex[] vbo = new UIVertex[4];
		for (int i = 0; i < vertices.Length; i++)
		{
			UIVertex vert = UIVertex.simpleVert;
			vert.color = color;
			vert.position = vertices[i];
			vert.uv0 = uvs[i];
			vbo[i] = vert;
		}
		return vbo;
	}

	private Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Vector3 angles)
	{
		Vector3 dir = point - pivot;
		dir = Quaternion.Euler(angles) * dir;
		point = dir + pivot;
		return point;
	}
}
