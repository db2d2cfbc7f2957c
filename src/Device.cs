using System;
using System.Collections.Generic;
using GenLib.Periphery.Scale;
using WeighbridgeModule.Config.Scale;

namespace WeighbridgeModule
{
    internal class Device
    {
        public static Device Instance { get { throw new NotImplementedException(); } }
        public List<ScaleDevice> Scales { get { throw new NotImplementedException(); } }
        public ScaleDevice FindScale(string id) { throw new NotImplementedException(); }
        public void UpdateTrafficLightWhenTicketIsSaved(string scaleId, ScaleDirection direction) { throw new NotImplementedException(); }
    }
}
