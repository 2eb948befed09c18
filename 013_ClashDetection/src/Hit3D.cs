/*
 * One raycast hit. When sorted, fall-through hits come before solid ones, then nearer before
 * farther.
 */
using UnityEngine;

public class Hit3D: System.IComparable<Hit3D>
{
	public float distance;
	public bool fallThrough;
	public Vector3 normal;
	public Color color;
	public Hit3DType hitType;

	public object sceneObj;

	public SceneBuilder.Obj clashObj;

	public SceneIssueBase issueObj;

	public int CompareTo(Hit3D other)
	{
		if (fallThrough != other.fallThrough)
		{
			if (!fallThrough)
				return 1;
			
			return -1;
		}
		
		return distance.CompareTo(other.distance);			
	}
}
