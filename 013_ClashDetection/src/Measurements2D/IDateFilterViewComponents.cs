/*
 * Calibration data for 2D measurements: whether calibration is done and whether it uses a preset
 * scale or a custom page-to-scene scale.
 */
using System;

namespace Measurements2D
{
	public struct CalibrationData
	{
		public bool Done;
		public bool UsePreset;
		public ePresetScale PresetScale;
		public CustomScale CustomScale;
	}

	/// <summary>
	/// Custom scale as a page value in page units set against a scene value in scene units.
	/// </summary>
	public struct CustomScale
	{
		public Double PageValue;
		public ePageUnits PageUnits;
		public Double SceneValue;
		public eSceneUnits SceneUnits;
	}

	public enum ePageUnits
	{
		Millimeters,
		Inches
	}

	public enum eSceneUnits
	{
		Millimeters,
		Meters,
		DecimalFeet,
		Inches,
		FeetAndInches
	}

	/// <summary>
	/// Preset drawing scales, ratio presets first, then inch-based ones; OneTo250 sits last with
	/// value 28, apart from the other ratio presets.
	/// </summary>
	public enum ePresetScale
	{
		OneTo10,
		OneTo20,
		OneTo50,
		OneTo100,
		OneTo200,
		OneTo500,
		OneTo1000,
		One32ndInchToOneFoot,
		One16thInchToOneFoot,
		Three32ndInchToOneFoot,
		One8thInchToOneFoot,
		Three16thInchToOneFoot,
		QuarterInchToOneFoot,
		Three8thInchToOneFoot,
		HalfInchToOneFoot,
		ThreeQuartersInchToOneFoot,
		OneInchToOneFoot,
		OneAndHalfInchToOneFoot,
		OneInchTo10Feet,
		OneInchTo20Feet,
		OneInchTo30Feet,
		OneInchTo40Feet,
		OneInchTo50Feet,
		OneInchTo60Feet,
		OneInchTo70Feet,
		OneInchTo80Feet,
		OneInchTo90Feet,
		OneInchTo100Feet,
		OneTo250
	}
}
