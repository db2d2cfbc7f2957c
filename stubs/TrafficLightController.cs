// Stand-in for the traffic light controller of the scales, which this machine lacks: keeps each light's state in memory and logs each change.
using System.Collections.Generic;
using GenLib.Utils;
using WeighbridgeModule.Config.Scale;

namespace WeighbridgeModule
{
    /// <summary>
    /// The traffic lights, one per scale and direction; red until turned green.
    /// </summary>
    internal class TrafficLightController
    {
        private static readonly string LogSource = "TrafficLightController";

        private readonly HashSet<string> m_greenLights = new HashSet<string>();

        /// <summary>
        /// Whether the light of the scale for the direction is green.
        /// </summary>
        public bool IsGreen(string scaleId, ScaleDirection direction)
        {
            return m_greenLights.Contains(GetKey(scaleId, direction));
        }

        /// <summary>
        /// Turns the light of the scale for the direction green.
        /// </summary>
        public void TurnGreen(string scaleId, ScaleDirection direction)
        {
            if (m_greenLights.Add(GetKey(scaleId, direction)))
            {
                Logger.Info(LogSource, string.Format("Light of scale {0} ({1}): red -> green.", scaleId, direction));
            }
        }

        private static string GetKey(string scaleId, ScaleDirection direction)
        {
            return scaleId + "/" + direction;
        }
    }
}
