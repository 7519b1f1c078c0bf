using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.EntityPropertyAttributes;

namespace SOLNOTEC.BaseClass.EntityModel
{
    [SOLNOTECApi("poolController")]
    public class SOLNOTECPoolController
    {
        public bool isPoolController { get; set; }
        public List<SOLNOTECBaseDevice> pools { get; set; } = new List<SOLNOTECBaseDevice>();   // the bodies of water
        public List<SOLNOTECBaseDevice> parts { get; set; } = new List<SOLNOTECBaseDevice>();   // parts that belong to no body of water
    }
}
