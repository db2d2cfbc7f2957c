using System;

namespace WeighbridgeModule.Config.Scale
{
    /// <summary>
    /// Directions a truck may cross a scale in.
    /// </summary>
    [Flags]
    public enum ScaleDirection
    {
        None = 0,
        Inbound = 1,
        Outbound = 2
    }

    /// <summary>
    /// Settings of a scale.
    /// </summary>
    public class ScaleSettings
    {
        /// <summary>Identifier of the scale.</summary>
        public string Id { get; set; }

        /// <summary>Name shown to the user.</summary>
        public string Name { get; set; }

        /// <summary>Directions the scale weighs.</summary>
        public ScaleDirection ValidDirections { get; set; } = ScaleDirection.Inbound | ScaleDirection.Outbound;

        /// <summary>Printer of the scale; "None": no printer.</summary>
        public string LinkedPrinter { get; set; } = "None";

        /// <summary>Connection of the scale's indicator.</summary>
        public string IndicatorConnection { get; set; }
    }
}
