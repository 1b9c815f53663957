/*
 * Holds the selectable display units and turns kilogram readings into rounded text with a unit
 * label for the chosen unit. Each DisplayUnit has a multiplier from kilograms and two ascending
 * lists of format bands. The band whose threshold is the largest one the reference value reaches
 * gives the rounding step for the converted value and the pattern that formats it. The chosen unit
 * sits in a static cache: GetDisplayUnit fills it from the application settings on first use,
 * SetDisplayUnit clears it, and all the static conversion helpers read through it.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace BaseStationNet
{
  public class DisplayUnit
  {
    /// <summary>
    /// Key stored in the settings and matched by GetDisplayUnit; in the table it equals the entry's
    /// position.
    /// </summary>
    public int Index { get; set; }
    public string UnitLabel { get; set; }
    /// <summary>
    /// Factor that turns a kilogram value into this unit; the static helpers divide by it to go
    /// back to kilograms.
    /// </summary>
    public double UnitMultiplier { get; set; }
    public string DistanceLabel { get; set; }
    public double DistanceMultiplier { get; set; }
    public string SpeedLabel { get; set; }
    public double SpeedMultiplier { get; set; }

    /// <summary>
    /// One rounding rule: when the reference value reaches MinKg, values round to multiples of
    /// RoundToNearest and print with FormatString.
    /// </summary>
    public class FormatBand
    {
      public FormatBand(double minKg, double roundToNearest, string formatString)
      {
        MinKg = minKg;
        RoundToNearest = roundToNearest;
        FormatString = formatString;
      }
      public double MinKg { get; set; }
      public double RoundToNearest { get; set; }
      public string FormatString { get; set; }
    }

    /// <summary>
    /// Bands must stay in ascending MinKg order, because callers take the last band whose threshold
    /// is met; the first band has MinKg 0, so any non-negative reference finds one.
    /// </summary>
    public FormatBand[] FormatBands { get; set; }
    /// <summary>
    /// Used by ValueToString when thousandths is set; the thresholds here are 55 and 200 instead of
    /// 55000 and 200000, and each band's step is one hundredth of the matching FormatBands step.
    /// </summary>
    public FormatBand[] ThousandthFormatBands { get; set; }

    /// <summary>
    /// Returns only the label, so a unit shows as its label wherever it is turned into text.
    /// </summary>
    public override string ToString()
    {
      return UnitLabel;
    }

    /// <summary>
    /// Rounds half away from zero to a multiple of factor: 12345 with factor 10 gives 1234.5, which
    /// rounds to 1235 and becomes 12350. If both Shift keys are held at the time of the call,
    /// rounding is skipped and the value comes back unchanged.
    /// </summary>
    public double RoundToNearest(double value, double factor)
    {
      if (Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.RightShift)) return value;
      return Math.Round( value / factor,MidpointRounding.AwayFromZero) * factor;
    } 

    /// <summary>
    /// Table of every selectable unit; GetDisplayUnit looks entries up by Index, and entry 0
    /// (kilograms) is the fallback for an unknown key. The distance and speed multipliers convert
    /// metres and metres per second to the labels shown. Every entry uses the same band thresholds,
    /// so the band picked for a value does not depend on the unit.
    /// </summary>
    public static DisplayUnit[] DisplayUnits = new DisplayUnit[6] 
      { new DisplayUnit { Index = 0, 
                          UnitLabel = Properties.Resources.Kg,
                          UnitMultiplier = 1.0,
                          DistanceLabel = "m",
                          DistanceMultiplier = 1.0,
                          SpeedLabel = "m/s",
                          SpeedMultiplier = 1.0,
                          FormatBands = new FormatBand[] {new FormatBand(0,1,"#,##0"), 
                          new FormatBand(55000,10,"#,##0"),
                          new FormatBand(200000,100,"#,##0")},
                          ThousandthFormatBands = new FormatBand[] {new FormatBand(0,0.01,"#,##0.00"), 
                          new FormatBand(55,0.1,"#,##0.0"),
                          new FormatBand(200,1,"#,##0")}   
                        },
        
        new DisplayUnit { Index = 1, 
                          UnitLabel = Properties.Resources.Te,
                          UnitMultiplier = 0.001,
                          DistanceLabel = "m",
                          DistanceMultiplier = 1.0,
                          SpeedLabel = "m/s",
                          SpeedMultiplier = 1.0,
                          FormatBands = new FormatBand[] {new FormatBand(0,0.001, "#,##0.000"), 
                          new FormatBand(55000,0.01, "#,##0.00"),
                          new FormatBand(200000, 0.1, "#,##0.0")},
                          ThousandthFormatBands = new FormatBand[] {new FormatBand(0,0.00001,"#,##0.00000"), 
                          new FormatBand(55,0.0001,"#,##0.0000"),
                          new FormatBand(200,0.001,"#,##0.000")} 
                        },
        
        new DisplayUnit { Index = 2, 
                          UnitLabel = Properties.Resources.Kip,
			                    UnitMultiplier = 2.20462262185/1000.0,
                          DistanceLabel = "ft",
                          DistanceMultiplier = 3.28084,
                          SpeedLabel = "fpm",
                          SpeedMultiplier = 196.850394,
                          FormatBands = new FormatBand[] {new FormatBand(0,0.001, "#,##0.000"), 
                          new FormatBand(55000,0.01, "#,##0.00"),
                          new FormatBand(200000, 0.1, "#,##0.0")},
                          ThousandthFormatBands = new FormatBand[] {new FormatBand(0,0.00001,"#,##0.00000"), 
                          new FormatBand(55,0.0001,"#,##0.0000"),
                          new FormatBand(200,0.001,"#,##0.000")} 
                        },
        
        new DisplayUnit { Index = 3, 
                          UnitLabel = Properties.Resources.KN,
                          UnitMultiplier = 9.81 / 1000.0,
                          DistanceLabel = "m",
                          DistanceMultiplier = 1.0,
                          SpeedLabel = "m/s",
                          SpeedMultiplier = 1.0,
                          FormatBands = new FormatBand[] {new FormatBand(0,0.01, "#,##0.00"), 
                          new FormatBand(55000,0.1, "#,##0.0"),
                          new FormatBand(200000, 1, "#,##0")}, 
                          ThousandthFormatBands = new FormatBand[] {new FormatBand(0,0.0001,"#,##0.0000"), 
                          new FormatBand(55,0.001,"#,##0.000"),
                          new FormatBand(200,0.01,"#,##0.00")}
                        },

        new DisplayUnit { Index = 4, 
                          UnitLabel = Properties.Resources.Lbs,
                          UnitMultiplier = 2.20462262185,
                          DistanceLabel = "ft",
                          DistanceMultiplier = 3.28084,
                          SpeedLabel = "fpm",
                          SpeedMultiplier = 196.850394,
                          FormatBands = new FormatBand[] {new FormatBand(0,1,"#,##0"), 
                          new FormatBand(55000,10,"#,##0"),
                          new FormatBand(200000,100,"#,##0")},
                          ThousandthFormatBands = new FormatBand[] {new FormatBand(0,0.01,"#,##0.00"), 
                          new FormatBand(55,0.1,"#,##0.0"),
                          new FormatBand(200,1,"#,##0")}   
                        },

        new DisplayUnit { Index = 5, 
                          UnitLabel = " US t",
			    UnitMultiplier = 2.20462262185/2000.0,
                          DistanceLabel = "ft",
                          DistanceMultiplier = 3.28084,
                          SpeedLabel = "fpm",
                          SpeedMultiplier = 196.850394,
                          FormatBands = new FormatBand[] {new FormatBand(0,0.001, "#,##0.000"), 
                          new FormatBand(55000,0.01, "#,##0.00"),
                          new FormatBand(200000, 0.1, "#,##0.0")},
                          ThousandthFormatBands = new FormatBand[] {new FormatBand(0,0.00001,"#,##0.00000"), 
                          new FormatBand(55,0.0001,"#,##0.0000"),
                          new FormatBand(200,0.001,"#,##0.000")} 
                        }
      };

    /// <summary>
    /// Three transmitter types skip units and bands: a psi reading prints as a whole number, a
    /// millimetre reading is divided by 1000 and shown in metres with two decimals, and a
    /// tenths-of-a-degree reading is scaled by 0.1 and shown with one decimal. Every other type is
    /// converted with UnitMultiplier and rounded by the band chosen from maxValue, not from the
    /// value itself, so all readings on one scale share the same precision.
    /// </summary>
    public string ValueToString(Device.TransmitterTypes TransmitterType, double valueInKg, double maxValue, bool thousandths)
    {
      switch( TransmitterType )
      {
        case (Device.TransmitterTypes.Pressure_Sensor_Psi):
          return valueInKg.ToString("0") + " psi";

        case (Device.TransmitterTypes.DockAlertLaser_Mm):
          return (valueInKg / 1000.0).ToString("0.00") + "m";

        case (Device.TransmitterTypes.Inclinometer_TenthDegrees):
          return (valueInKg * 0.1f).ToString("0.0") + "°";
      }

      // maxValue must be at least 0, because a negative value meets no threshold and Last throws
      // InvalidOperationException. With the kilogram unit and a maxValue of 60000, the 55000 band
      // applies, so 12345 prints as 12,350 (with comma grouping) followed by the label.
      FormatBand fb;
      if (thousandths)
        fb = ThousandthFormatBands.Last(f => maxValue >= f.MinKg);
      else
        fb = FormatBands.Last(f => maxValue >= f.MinKg);
      return RoundToNearest(valueInKg * UnitMultiplier, fb.RoundToNearest).ToString(fb.FormatString) + UnitLabel; 
    }
    /// <summary>
    /// Picks the band from the magnitude of the value itself, so negative values also find a band,
    /// and returns the number without a unit label. In kilograms, -56789 falls in the 55000 band,
    /// rounds to -56790 and prints as -56,790.
    /// </summary>
    public string KilosToString(double valueInKg)
    {
      FormatBand fb = FormatBands.Last(f => Math.Abs(valueInKg) >= f.MinKg);
      return RoundToNearest(valueInKg * UnitMultiplier, fb.RoundToNearest).ToString(fb.FormatString);
    }


    /// <summary>
    /// Divides by the current unit's multiplier: 2 shown in tonnes (multiplier 0.001) gives 2000
    /// kg. This is the same formula as ExactValueFromCurrentDisplayUnits.
    /// </summary>
    public static double ValueInKg(double valueInCurrentDisplayUnits)
    {
      return valueInCurrentDisplayUnits / DisplayUnit.GetDisplayUnit().UnitMultiplier;
    }

    /// <summary>
    /// Multiplies without rounding, unlike ValueToString and KilosToString, so the result keeps the
    /// full precision of the conversion.
    /// </summary>
    public static double ExactValueInCurrentDisplayUnits(double valueInKg)
    {
      return valueInKg * DisplayUnit.GetDisplayUnit().UnitMultiplier;
    }

    public static double ExactValueFromCurrentDisplayUnits(double valueInDisplayUnit)
    {
      return valueInDisplayUnit / DisplayUnit.GetDisplayUnit().UnitMultiplier;
    }

    /// <summary>
    /// Clearing the cache makes the next GetDisplayUnit call read the new key; the key is not
    /// checked here, so an unknown key later falls back to kilograms.
    /// </summary>
    public static void SetDisplayUnit( int key )
    {
      Properties.Settings.Default.DisplayUnitKey = key;      
      CurrentUnit = null;
    }

    /// <summary>
    /// Cached current unit; null means it must be looked up again from the settings.
    /// </summary>
    private static DisplayUnit CurrentUnit = null;

    /// <summary>
    /// Fills the cache on the first call, or after SetDisplayUnit, with the entry whose Index
    /// equals the stored key, or with the first entry when none matches.
    /// </summary>
    public static DisplayUnit GetDisplayUnit()
    {
      if( CurrentUnit == null )
      {
        CurrentUnit = DisplayUnits.FirstOrDefault(u => u.Index == Properties.Settings.Default.DisplayUnitKey) ?? DisplayUnits[0];
      }
      return CurrentUnit;
    }
  }
}
