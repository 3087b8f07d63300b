using Autodesk.Revit.DB;

namespace SelleLix.RevitPlugin
{
    /// <summary>
    /// ElementId integer-value helpers built on the 64-bit ElementId value.
    /// </summary>
    internal static class ElementIdCompat
    {
        /// <summary>Integer value of the id.</summary>
        public static long IdValue(this ElementId id) => id.Value;

        /// <summary>Build an id from its integer value.</summary>
        public static ElementId ToElementId(this long value) => new ElementId(value);
    }
}
