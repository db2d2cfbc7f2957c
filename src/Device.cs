using System;
using System.Collections.Generic;
using GenLib.Periphery.Scale;
using WeighbridgeModule.Config.Scale;

namespace WeighbridgeModule
{
    internal class Device
    {
        public static Device Instance { get; } = new Device();
        public static void Open() { }
        public List<ScaleDevice> Scales { get; } = new List<ScaleDevice>();
        public ScaleDevice FindScale(string id) { return Scales.Find(x => x.Id == id); }
        public void UpdateTrafficLightWhenTicketIsSaved(string scaleId, ScaleDirection direction) { throw new NotImplementedException(); }
    }
}
