// Stand-in for Revit's API (Autodesk.Revit.DB parameters and units), written for this add-in:
// parameters hold their value in Revit's internal units (feet, square and cubic feet, radians),
// and UnitUtils converts them to a display unit.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public enum ParameterType
    {
        Invalid,
        Text,
        Integer,
        Number,
        Length,
        Area,
        Volume,
        Angle,
        YesNo,
        Material
    }

    public enum UnitType
    {
        UT_Undefined = -2,
        UT_Custom = -1,
        UT_Length = 0,
        UT_Area,
        UT_Volume,
        UT_Angle,
        UT_Number
    }

    public enum DisplayUnitType
    {
        DUT_UNDEFINED = -2,
        DUT_CUSTOM = -1,
        DUT_METERS = 0,
        DUT_CENTIMETERS,
        DUT_MILLIMETERS,
        DUT_DECIMAL_FEET,
        DUT_DECIMAL_INCHES,
        DUT_SQUARE_FEET,
        DUT_SQUARE_METERS,
        DUT_CUBIC_FEET,
        DUT_CUBIC_METERS,
        DUT_DECIMAL_DEGREES,
        DUT_RADIANS,
        DUT_GENERAL
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ELEM_FAMILY_PARAM = -1002001,
        PART_ORIG_CATEGORY_NAME = -1002002,
        PART_ORIG_FAMILY_NAME = -1002003,
        PART_ORIG_TYPE_NAME = -1002004,
        BASEPOINT_ANGLETON_PARAM = -1002005,
        BASEPOINT_EASTWEST_PARAM = -1002006,
        BASEPOINT_NORTHSOUTH_PARAM = -1002007,
        BASEPOINT_ELEVATION_PARAM = -1002008
    }

    public class Definition
    {
        public Definition(string name, ParameterType parameterType = ParameterType.Text, UnitType unitType = UnitType.UT_Undefined)
        {
            Name = name;
            ParameterType = parameterType;
            UnitType = unitType;
        }

        public string Name { get; }
        public ParameterType ParameterType { get; }
        public UnitType UnitType { get; }
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
    }

    public class Parameter
    {
        private readonly object m_value;

        public Parameter(Definition definition, StorageType storageType, object value)
        {
            Definition = definition;
            StorageType = storageType;
            m_value = value;
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }

        public double AsDouble()
        {
            return StorageType == StorageType.Double ? (double)m_value : 0;
        }

        public int AsInteger()
        {
            return StorageType == StorageType.Integer ? (int)m_value : 0;
        }

        public string AsString()
        {
            return StorageType == StorageType.String ? (string)m_value : null;
        }

        public ElementId AsElementId()
        {
            return StorageType == StorageType.ElementId ? (ElementId)m_value : ElementId.InvalidElementId;
        }
    }

    public class FormatOptions
    {
        public FormatOptions(DisplayUnitType displayUnits)
        {
            DisplayUnits = displayUnits;
        }

        public DisplayUnitType DisplayUnits { get; }
    }

    /// <summary>
    /// A document's display units, by default those of a metric project.
    /// </summary>
    public class Units
    {
        private readonly Dictionary<UnitType, FormatOptions> m_options = new Dictionary<UnitType, FormatOptions>
        {
            { UnitType.UT_Length, new FormatOptions(DisplayUnitType.DUT_MILLIMETERS) },
            { UnitType.UT_Area, new FormatOptions(DisplayUnitType.DUT_SQUARE_METERS) },
            { UnitType.UT_Volume, new FormatOptions(DisplayUnitType.DUT_CUBIC_METERS) },
            { UnitType.UT_Angle, new FormatOptions(DisplayUnitType.DUT_DECIMAL_DEGREES) },
            { UnitType.UT_Number, new FormatOptions(DisplayUnitType.DUT_GENERAL) }
        };

        public FormatOptions GetFormatOptions(UnitType unitType)
        {
            FormatOptions options;
            if (!m_options.TryGetValue(unitType, out options))
            {
                throw new ArgumentException("The unit type is not a valid unit type.", "unitType");
            }
            return options;
        }

        public void SetFormatOptions(UnitType unitType, FormatOptions options)
        {
            // Any unit type and options are stored here without a check, while Revit throws when
            // the display unit in the options does not fit the unit type.
            m_options[unitType] = options;
        }
    }

    public static class UnitUtils
    {
        private static readonly Dictionary<DisplayUnitType, double> s_perInternalUnit = new Dictionary<DisplayUnitType, double>
        {
            { DisplayUnitType.DUT_METERS, 0.3048 },
            { DisplayUnitType.DUT_CENTIMETERS, 30.48 },
            { DisplayUnitType.DUT_MILLIMETERS, 304.8 },
            { DisplayUnitType.DUT_DECIMAL_FEET, 1 },
            { DisplayUnitType.DUT_DECIMAL_INCHES, 12 },
            { DisplayUnitType.DUT_SQUARE_FEET, 1 },
            { DisplayUnitType.DUT_SQUARE_METERS, 0.3048 * 0.3048 },
            { DisplayUnitType.DUT_CUBIC_FEET, 1 },
            { DisplayUnitType.DUT_CUBIC_METERS, 0.3048 * 0.3048 * 0.3048 },
            { DisplayUnitType.DUT_DECIMAL_DEGREES, 180 / Math.PI },
            { DisplayUnitType.DUT_RADIANS, 1 },
            { DisplayUnitType.DUT_GENERAL, 1 }
        };

        public static double ConvertFromInternalUnits(double value, DisplayUnitType displayUnit)
        {
            double factor;
            if (!s_perInternalUnit.TryGetValue(displayUnit, out factor))
            {
                throw new ArgumentException("The display unit cannot be converted.", "displayUnit");
            }
            return value * factor;
        }
    }
}
