/*
 * Builds four corner colors for a picker rectangle from Color and the two axis settings, then
 * passes them to GradationUI so the mesh is recolored. Following GradationUI's layout, the X axis
 * turns the left corners black and the right corners the pure channel. The Y axis turns the bottom
 * corners black and the top corners the channel.
 */
using UnityEngine;
namespace uCP
{
	[AddComponentMenu ("uCP/Gradation Rect")]
	public class GradationRect : GradationUI {

		public ColorAxis X_Axis;
		public ColorAxis Y_Axis;
		private Color _color;

		public Color Color
		{
			get{return _color;}
			set 
			{
				_color = value;
				UpdateUIC(_color);
			}
		}
		protected override void Awake()
		{
			// In edit mode the base Awake is skipped.
			if (!Application.isPlaying) return;
			base.Awake ();
		}

		public virtual void UpdateUIC(Color color)
		{

			if (!useAlpha) color.a = 1f;

			Color[] cls = new Color[]{color,color,color,color};
			bool update = false;
			switch (X_Axis) 
			{

			case ColorAxis.Red: 	cls[0] = cls[1] = Color.black; 	cls[2] = cls[3] = Color.red; 	update = true; break;
			case ColorAxis.Green: 	cls[0] = cls[1] = Color.black; 	cls[2] = cls[3] = Color.green; 	update = true; break;
			case ColorAxis.Blue: 	cls[0] = cls[1] = Color.black; 	cls[2] = cls[3] = Color.blue; 	update = true; break;
			case ColorAxis.Value: 	cls[0] = cls[1] = Color.black; 	 								update = true; break;

			}
			// This runs after the X switch and overwrites the corners they share. For example, X
			// Red with Y Green ends as [black, green, green, black].
			switch (Y_Axis) 
			{

			case ColorAxis.Red: 	cls[0] = cls[3] = Color.black; 	cls[2] = cls[1] = Color.red; 	update = true; break;
			case ColorAxis.Green: 	cls[0] = cls[3] = Color.black; 	cls[2] = cls[1] = Color.green; 	update = true; break;
			case ColorAxis.Blue: 	cls[0] = cls[3] = Color.black; 	cls[2] = cls[1] = Color.blue; 	update = true; break;
			case ColorAxis.Value: 	cls[0] = cls[3] = Color.black; 	 								update = true; break;

			}
			// Axis values not listed leave update false, so the current colors stay unchanged.
			if (update) {colors = cls; UpdateColors ();}
		}
	}
}
