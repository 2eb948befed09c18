/*
 * Defines the enums for user and display settings: units and accuracy, angles and slopes, UI
 * scale, language, grids, navigation, toolbar state, quality, resolution and background. Several
 * of them use None = -1, which sits below real members that start at 0.
 */
using ui;
using vim;
using System;
using markup;
using ralveto;
using ui6;
using RightLevel = project.settings.RightLevel;
using @async;


namespace settings
{
  /// <summary>
  /// No values are given explicitly, so FEET_1 is 0 and each entry counts up by one, ending with
  /// FEET_INCH_256 at 9.
  /// </summary>
  public enum FeetAccuracyEnum  { FEET_1, FEET_INCH_1, FEET_INCH_2, FEET_INCH_4, FEET_INCH_8, FEET_INCH_16, FEET_INCH_32, FEET_INCH_64, FEET_INCH_128, FEET_INCH_256 }
  
  /// <summary>
  /// Radians follows None at -1 implicitly, so Radians is 0 and Degrees is 1.
  /// </summary>
  public enum AngularUnitsEnum  { None = -1, Radians, Degrees  }
  
  public enum SlopeUnitsEnum    
  { 
    None = -1,
    OneToRatio    = 0, 
    RatioTo10     = 1,  
    Rise1000      = 2,    
    Degrees       = 3,      
    Percentage    = 4,
  }

  /// <summary>
  /// The values run 0 to 6 in the listed order, one per decimal step.
  /// </summary>
  public enum MeterAccuracyEnum   {
    METER_1       = 0, 
    METER_01      = 1, 
    METER_001     = 2, 
    METER_0001    = 3, 
    METER_00001   = 4, 
    METER_000001  = 5, 
    METER_0000001 = 6, 
  }
  
  public enum UIScaleEnum       { 
    None     = -1, 
    Auto     = 0,
    Standard = 1,
    Large    = 2,
  }

  /// <summary>
  /// The language values are not consecutive, so casting arbitrary ints or looping over a numeric
  /// range will reach undefined members.
  /// </summary>
  public enum SupportedLanguageEnum {
    None       = -1,
    Chinese    = 6,
    English    = 10,
    French     = 14,
    German     = 15,
    Japanese   = 22,
    Portuguese = 28,
    Spanish    = 34,
    /// <summary>
    /// Russian is listed after Spanish but has the lower value, 30 against 34, so source order does
    /// not match value order.
    /// </summary>
    Russian    = 30,
  }

  public enum GridsIn3DMode {
    AboveBelow = 0,
    Above      = 1,
    Below      = 2,
    Fixed      = 3, 
    /// <summary>
    /// Fixed and ByCameraAndPoint carry explicit values 3 and 4, continuing the run from AboveBelow
    /// at 0.
    /// </summary>
    ByCameraAndPoint = 4, 
  }

  public enum NavigationModeEnum     { 
    None   = -1,
    Game   = 0,
    Revit  = 1,
    SketchUp = 2,
    Hybrid = 3,
    Naviswork = 4,
    // VR keeps this mode instead of switching to Game (VRManager); nothing else sets it.
    Basic = 5,
  }

  public enum UnitsEnum              
  {
    None           = -1, 
    Feet_And_Inches= 0, 
    Meters         = 1, 
    Millimeters    = 2, 
    Decimal_Feet   = 3 
  }

  /// <summary>
  /// NO_SAVED_VALUE is 0, which is the default of any unset field of this type.
  /// </summary>
  public enum LAST_3D_TOOLBAR_STATE 
  {
    NO_SAVED_VALUE = 0,
    FULL  = 1,
    SHORT = 2,
  }

  /// <summary>
  /// No explicit None here; Standard is 0, so an unset field reads as Standard.
  /// </summary>
  public enum IglooFOV                { Standard = 0, Wide = 1, SuperWide = 2 };

  public enum QualityLevel     
  {
    None     = -1,
    Fastest  = 0,  
    Fast     = 1,
    Simple   = 2,
    Good     = 3,
    Beautiful= 4,
    Fantastic= 5,
  };
  
  public enum RenderResolutionEnum { None = -1, Native = 0, DownScale2x = 1, DownScale4x = 2 };
  public enum Navigation3dConnexionModeEnum { Object = 0, Camera = 1, Target = 2, Helicopter = 3 };
  public enum BackgroundTypeEnum    { 
    /// <summary>
    /// Default and HorizonDay share the value 0. Enum.ToString on 0 can return either name, and a
    /// switch cannot list both as separate cases.
    /// </summary>
    Default = 0, 
    HorizonDay   = 0, 
    HorizonNight = 1, 
    SolidColor   = 2, 
  };
}
