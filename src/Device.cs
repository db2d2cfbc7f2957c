using System.Collections.Generic;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using WeighbridgeModule.Config.Scale;

namespace WeighbridgeModule
{
    /// <summary>
    /// The devices of the weighbridge: its scales, each connected to its indicator, and the traffic lights.
    /// </summary>
    internal class Device
    {
        private static readonly string LogSource = "Device";

        private readonly List<ScaleIndicator> m_indicators = new List<ScaleIndicator>();

        /// <summary>
        /// The devices in use; no scales until <see cref="Open"/> is called.
        /// </summary>
        public static Device Instance { get; private set; } = new Device();

        /// <summary>
        /// Stops the indicators in use and makes the scales anew from the current settings, each connected to its indicator.
        /// </summary>
        public static void Open()
        {
            foreach (var indicator in Instance.m_indicators)
            {
                indicator.Stop();
            }
            var device = new Device();
            foreach (var settings in Program.Settings.Scales)
            {
                var scale = new ScaleDevice(settings.Id);
                device.Scales.Add(scale);
                device.m_indicators.Add(new ScaleIndicator(scale, settings.IndicatorConnection));
            }
            Instance = device;
            Logger.Info(LogSource, string.Format("Opened {0} scale(s).", device.Scales.Count));
        }

        /// <summary>
        /// The scales, in the order of the settings.
        /// </summary>
        public List<ScaleDevice> Scales { get; } = new List<ScaleDevice>();

        /// <summary>
        /// The controller of the scales' traffic lights.
        /// </summary>
        public TrafficLightController TrafficLights { get; } = new TrafficLightController();

        /// <summary>
        /// The scale with the id; null for a null or unknown id.
        /// </summary>
        public ScaleDevice FindScale(string id)
        {
            if (id == null)
            {
                return null;
            }
            return Scales.Find(x => x.Id == id);
        }

        /// <summary>
        /// Turns the scale's light for the direction green; for an unknown scale logs a warning and switches none.
        /// </summary>
        public void UpdateTrafficLightWhenTicketIsSaved(string scaleId, ScaleDirection direction)
        {
            if (FindScale(scaleId) == null)
            {
                Logger.Warn(LogSource, string.Format("Unknown scale \"{0}\": no traffic light switched.", scaleId));
                return;
            }
            TrafficLights.TurnGreen(scaleId, direction);
        }
    }
}
