using System;
using System.Globalization;

namespace GenLib.Periphery.Scale
{
    /// <summary>
    /// Unit of a weight.
    /// </summary>
    public enum UnitOfMessure
    {
        Kg,
        Tonne,
        TonNZ
    }

    /// <summary>
    /// A weight in a unit.
    /// </summary>
    [Serializable]
    public struct WeightData
    {
        private float m_amount;
        private UnitOfMessure m_unit;

        /// <summary>
        /// A weight in kilograms.
        /// </summary>
        public WeightData(float amountInKg) : this(amountInKg, UnitOfMessure.Kg)
        {
        }

        /// <summary>
        /// A weight in the given unit.
        /// </summary>
        public WeightData(float amount, UnitOfMessure unit)
        {
            m_amount = amount;
            m_unit = unit;
        }

        /// <summary>
        /// No weight.
        /// </summary>
        public static WeightData Zero
        {
            get { return new WeightData(0f); }
        }

        /// <summary>
        /// The amount in <see cref="Unit"/>.
        /// </summary>
        public float Amount
        {
            get { return m_amount; }
            set { m_amount = value; }
        }

        /// <summary>
        /// The unit of <see cref="Amount"/>.
        /// </summary>
        public UnitOfMessure Unit
        {
            get { return m_unit; }
        }

        /// <summary>
        /// The amount in kilograms.
        /// </summary>
        public float AmountInKg
        {
            get { return m_amount * KgPerUnit(m_unit); }
        }

        /// <summary>
        /// True when there is no weight.
        /// </summary>
        public bool IsZero
        {
            get { return m_amount == 0f; }
        }

        /// <summary>
        /// The same weight in another unit.
        /// </summary>
        public WeightData ConvertTo(UnitOfMessure unit)
        {
            return new WeightData(AmountInKg / KgPerUnit(unit), unit);
        }

        private static float KgPerUnit(UnitOfMessure unit)
        {
            return unit == UnitOfMessure.Kg ? 1f : 1000f;
        }

        public static WeightData operator +(WeightData a, WeightData b)
        {
            return new WeightData(a.Amount + b.ConvertTo(a.Unit).Amount, a.Unit);
        }

        public static WeightData operator -(WeightData a, WeightData b)
        {
            return new WeightData(a.Amount - b.ConvertTo(a.Unit).Amount, a.Unit);
        }

        public static bool operator ==(WeightData a, WeightData b)
        {
            return a.AmountInKg == b.AmountInKg;
        }

        public static bool operator !=(WeightData a, WeightData b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is WeightData && this == (WeightData)obj;
        }

        public override int GetHashCode()
        {
            return AmountInKg.GetHashCode();
        }

        /// <summary>
        /// Invariant "amount unit" text, read back by <see cref="TryParse(string, out WeightData)"/>.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:R} {1}", m_amount, GetStandardUomText(m_unit));
        }

        /// <summary>
        /// Reads the text that <see cref="ToString"/> gives; a missing unit is kg.
        /// </summary>
        public static bool TryParse(string text, out WeightData weight)
        {
            weight = Zero;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            var parts = text.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            return TryParse(parts[0], parts.Length > 1 ? parts[1] : null, CultureInfo.InvariantCulture, out weight);
        }

        /// <summary>
        /// Reads an amount in the current culture and a unit; an empty unit is kg.
        /// </summary>
        public static bool TryParse(string amount, string uom, out WeightData weight)
        {
            return TryParse(amount, uom, CultureInfo.CurrentCulture, out weight);
        }

        private static bool TryParse(string amount, string uom, IFormatProvider culture, out WeightData weight)
        {
            weight = Zero;
            float value;
            UnitOfMessure unit = UnitOfMessure.Kg;
            if (!float.TryParse(amount, NumberStyles.Float | NumberStyles.AllowThousands, culture, out value))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(uom) && !TryParseUnitOfMeasurement(uom, out unit))
            {
                return false;
            }
            weight = new WeightData(value, unit);
            return true;
        }

        /// <summary>
        /// Reads a weight unit: kg, or t, tonne, tonnes. Anything else fails, leaving kg.
        /// </summary>
        public static bool TryParseUnitOfMeasurement(string text, out UnitOfMessure unit)
        {
            unit = UnitOfMessure.Kg;
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "kg":
                    return true;
                case "t":
                case "tonne":
                case "tonnes":
                    unit = UnitOfMessure.Tonne;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The standard text of a unit.
        /// </summary>
        public static string GetStandardUomText(UnitOfMessure unit)
        {
            return unit == UnitOfMessure.Kg ? "kg" : "t";
        }

        /// <summary>
        /// Display text of a weight.
        /// </summary>
        public static string GetStandardWeightText(WeightData weight, bool includeUom)
        {
            var text = weight.Amount.ToString(weight.Unit == UnitOfMessure.Kg ? "#,##0" : "#,##0.00#");
            return includeUom ? text + " " + GetStandardUomText(weight.Unit) : text;
        }
    }
}
