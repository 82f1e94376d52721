// Stand-in for the native unit library (EUM), which no registry serves here: the few items and
// units the program uses, with real conversion factors. Each item's user unit is its SI unit.
using System.Collections.Generic;

namespace DHI.Generic.MikeZero
{
    public enum eumItem
    {
        eumIItemUndefined,
        eumIBathymetry,
        eumISurfaceElevation,
        eumIWaterDepth,
        eumIFlowFlux,
    }

    public enum eumUnit
    {
        eumUUnitUndefined,
        eumUsec,
        eumUmeter,
        eumUfeet,
        eumUm3PerSecPerM,
        eumUft3PerSecPerFt,
    }

    public class eumQuantity
    {
        public static readonly eumQuantity UnDefined = new eumQuantity(eumItem.eumIItemUndefined, eumUnit.eumUUnitUndefined);

        public eumQuantity(eumItem item, eumUnit unit)
        {
            Item = item;
            Unit = unit;
        }

        public eumItem Item { get; }
        public eumUnit Unit { get; }
        public int UnitInt => (int)Unit;

        public static eumQuantity Create(eumItem item, eumUnit unit)
        {
            return new eumQuantity(item, unit);
        }
    }

    public static class EUMWrapper
    {
        /// <summary>
        /// Each unit with the SI unit of its kind and the factor that takes a value to it.
        /// </summary>
        private static readonly Dictionary<eumUnit, (eumUnit SIUnit, double Factor)> _toSI = new Dictionary<eumUnit, (eumUnit, double)>
        {
            { eumUnit.eumUmeter, (eumUnit.eumUmeter, 1.0) },
            { eumUnit.eumUfeet, (eumUnit.eumUmeter, 0.3048) },
            { eumUnit.eumUm3PerSecPerM, (eumUnit.eumUm3PerSecPerM, 1.0) },
            { eumUnit.eumUft3PerSecPerFt, (eumUnit.eumUm3PerSecPerM, 0.3048 * 0.3048) },
        };

        /// <summary>
        /// The units each item may be given in, its SI unit first.
        /// </summary>
        private static readonly Dictionary<eumItem, eumUnit[]> _itemUnits = new Dictionary<eumItem, eumUnit[]>
        {
            { eumItem.eumIBathymetry, new[] { eumUnit.eumUmeter, eumUnit.eumUfeet } },
            { eumItem.eumISurfaceElevation, new[] { eumUnit.eumUmeter, eumUnit.eumUfeet } },
            { eumItem.eumIWaterDepth, new[] { eumUnit.eumUmeter, eumUnit.eumUfeet } },
            { eumItem.eumIFlowFlux, new[] { eumUnit.eumUm3PerSecPerM, eumUnit.eumUft3PerSecPerFt } },
        };

        public static bool eumGetItemUserUnit(int item, out int unit)
        {
            return eumGetItemUnitSeq(item, 1, out unit, out _);
        }

        /// <summary>
        /// The seq-th unit of the item, from 1; seq 1 is its SI unit.
        /// </summary>
        public static bool eumGetItemUnitSeq(int item, int seq, out int unit, out string description)
        {
            unit = -1;
            description = null;
            if (!_itemUnits.TryGetValue((eumItem)item, out eumUnit[] units) || seq < 1 || seq > units.Length)
                return false;
            unit = (int)units[seq - 1];
            description = units[seq - 1].ToString();
            return true;
        }

        /// <summary>
        /// Converts in place; values equal to deleteValue stay as they are. False, with the data
        /// untouched, for a unit outside the table or units of different kinds.
        /// </summary>
        public static bool eumConvertItemArrayF(int fromUnit, int toUnit, float[] data, int count, float deleteValue)
        {
            if (!_toSI.TryGetValue((eumUnit)fromUnit, out var from) || !_toSI.TryGetValue((eumUnit)toUnit, out var to) || from.SIUnit != to.SIUnit)
                return false;
            double factor = from.Factor / to.Factor;
            for (int i = 0; i < count; i++)
            {
                if (data[i] != deleteValue)
                    data[i] = (float)(data[i] * factor);
            }
            return true;
        }

        public static bool eumConvertItemArrayToUserUnitF(int item, int fromUnit, float[] data, int count, float deleteValue)
        {
            return eumGetItemUserUnit(item, out int userUnit) && eumConvertItemArrayF(fromUnit, userUnit, data, count, deleteValue);
        }
    }
}
