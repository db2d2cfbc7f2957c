// Stand-in for a scale's weight indicator, which this machine lacks: reads the current reading from the text file named by the scale's IndicatorConnection.
using System;
using System.IO;
using System.Threading;
using GenLib.Periphery.Scale;
using GenLib.Utils;

namespace WeighbridgeModule
{
    /// <summary>
    /// Polls the reading file of a scale and hands each new reading (a weight text such as "12340 kg") to the scale.
    /// </summary>
    internal class ScaleIndicator
    {
        private static readonly string LogSource = "ScaleIndicator";
        private static readonly int PollIntervalMs = 200;

        private readonly ScaleDevice m_scale;
        private readonly string m_file;
        private readonly Timer m_timer;
        private readonly object m_pollLock = new object();
        private string m_lastText;

        /// <summary>
        /// Starts polling the file for the scale.
        /// </summary>
        public ScaleIndicator(ScaleDevice scale, string file)
        {
            m_scale = scale;
            m_file = file;
            m_timer = new Timer(Poll, null, 0, PollIntervalMs);
        }

        /// <summary>
        /// Stops polling.
        /// </summary>
        public void Stop()
        {
            m_timer.Dispose();
        }

        private void Poll(object state)
        {
            if (!Monitor.TryEnter(m_pollLock))
            {
                return;
            }
            try
            {
                if (!File.Exists(m_file))
                {
                    return;
                }
                var text = File.ReadAllText(m_file).Trim();
                if (text == m_lastText)
                {
                    return;
                }
                m_lastText = text;
                WeightData weight;
                if (!WeightData.TryParse(text, out weight))
                {
                    Logger.Warn(LogSource, string.Format("Scale {0}: unreadable reading \"{1}\".", m_scale.Id, text));
                    return;
                }
                m_scale.OnWeightReceived(weight);
            }
            catch (Exception ex)
            {
                Logger.Error(LogSource, string.Format("Scale {0}: {1}", m_scale.Id, ex.Message));
            }
            finally
            {
                Monitor.Exit(m_pollLock);
            }
        }
    }
}
