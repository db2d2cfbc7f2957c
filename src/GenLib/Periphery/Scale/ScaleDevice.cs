using System;
using System.Linq;

namespace GenLib.Periphery.Scale
{
    /// <summary>
    /// A reading of a scale.
    /// </summary>
    public class WeightUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a reading.
        /// </summary>
        public WeightUpdatedEventArgs(WeightData weight)
        {
            Weight = weight;
        }

        /// <summary>
        /// The weight read.
        /// </summary>
        public WeightData Weight { get; private set; }
    }

    /// <summary>
    /// A scale, whose indicator hands in its readings.
    /// </summary>
    public class ScaleDevice
    {
        private static readonly string LogSource = "ScaleDevice";

        /// <summary>
        /// Creates a scale with no reading yet.
        /// </summary>
        public ScaleDevice(string id)
        {
            Id = id;
            LatestWeight = new WeightUpdatedEventArgs(WeightData.Zero);
        }

        /// <summary>
        /// Identifier of the scale, as in the settings.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// The last reading; zero at first.
        /// </summary>
        public WeightUpdatedEventArgs LatestWeight { get; private set; }

        /// <summary>
        /// Raised for every reading.
        /// </summary>
        public event EventHandler<WeightUpdatedEventArgs> WeightUpdated;

        /// <summary>
        /// Takes a reading from the indicator.
        /// </summary>
        public void OnWeightReceived(WeightData weight)
        {
            LatestWeight = new WeightUpdatedEventArgs(weight);
            WeightUpdated?.Invoke(this, LatestWeight);
        }

        /// <summary>
        /// Drops the handlers whose target is the subscriber.
        /// </summary>
        public void RemoveAllEventHandlersdSubscribedBySubscriber(object subscriber)
        {
            var handler = WeightUpdated;
            if (handler == null)
            {
                return;
            }
            foreach (EventHandler<WeightUpdatedEventArgs> d in handler.GetInvocationList().Where(x => x.Target == subscriber))
            {
                WeightUpdated -= d;
            }
            Utils.Logger.Debug(LogSource, string.Format("Scale {0}: handlers of {1} removed.", Id, subscriber));
        }
    }
}
