using System;
using System.Collections.Generic;
using System.Reflection;

namespace BioAssemblyBot.Core.Units
{
    /// <summary>
    /// Abstract class from which individual units are derived.  
    /// </summary>
    public abstract class UnitOfMeasure
    {
        /// <summary>
        /// Defines the different systems of measurement available to units.
        /// </summary>
        public enum SystemOfMeasure
        {
            Unitless,
            Imperial,
            Metric,
            Degree,
            Radian,
        }

        /// <summary>
        /// Defines the types of measurements available to units.
        /// </summary>
        public enum TypeOfMeasure
        {
            Unit,
            Length,
            Mass,
            Force,
            Pressure,
            Angle
        }

        /// <summary>
        /// The abbreviated string representation of this unit.
        /// </summary>
        public abstract String Abbreviation { get; }

        /// <summary>
        /// Returns an array of UnitOfMeasure objects of the specified type.
        /// </summary>
        /// <param name="typeOfMeasure">The TypeOfMeasure to be returned.</param>
        public static UnitOfMeasure[] GetOfType(TypeOfMeasure typeOfMeasure)
        {
            // all unit classes inherit from UnitOfMeasure class
            var assembly = Assembly.GetAssembly(typeof(UnitOfMeasure));
            // get all the types in this assembly
            Type[] uoms = assembly.GetTypes();
            // A type is found only if its immediate base is named UnitOfMeasure, so a unit derived
            // from another unit is skipped. Each unit needs a public parameterless constructor
            // that sets Type, because the filter reads Type from a fresh instance. Each call
            // returns new instances.
            var result = new List<UnitOfMeasure>();
            foreach (Type t in uoms)
            {
                // all unit classes inherit from UnitOfMeasure class
                if (t.BaseType != null && t.BaseType.Name.Equals("UnitOfMeasure"))
                {
                    // instantiate this class
                    if (assembly.CreateInstance(t.FullName) is UnitOfMeasure unit &&
                        unit.Type == typeOfMeasure)
                    {
                        result.Add(unit);
                    }
                }
            }

            return result.ToArray();
        }

        #region Private members

        private SystemOfMeasure _system;
        private TypeOfMeasure type;
        private double _value;
        private double _baseValue;

        #endregion

        #region Public properties

        /// <summary>
        /// Measurement system, I.E Metric or Imperial.
        /// </summary>
        public SystemOfMeasure SystemOfMeasurement
        {
            get => _system;
            protected set => _system = value;
        }

        /// <summary>
        /// Measurement type, I.E length or mass.
        /// </summary>
        public TypeOfMeasure Type
        {
            get => type;
            protected set => type = value;
        }

        /// <summary>
        /// Value is stored based on Unit of Measurement
        /// </summary>
        public double Value
        {
            // Value and BaseMetricValue are kept in step: setting either one recomputes the other
            // through the unit's conversion. Setting Value to 2 on an Inch gives a BaseMetricValue
            // of 50.8.
            get => _value;
            set
            {
                _value = value;
                _baseValue = ToBaseMetric(value);
            }
        }

        /// <summary>
        /// Value is always stored in MilliMeters
        /// </summary>
        public double BaseMetricValue
        {
            get => _baseValue;
            set
            {
                // Setting 25.4 here on an Inch makes Value equal 1.
                _baseValue = value;
                _value = FromBaseMetric(value);
            }
        }

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Convert to millimeter
        /// </summary>
        public abstract double ToBaseMetric(double b);


        /// <summary>
        /// Convert from millimeter to specified value
        /// </summary>
        public abstract double FromBaseMetric(double v);

        #endregion
    }
}
