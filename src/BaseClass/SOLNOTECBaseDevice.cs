using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// An entity of the host's tree. Each kind of device fills its own block of Capabilities and
    /// leaves the others null.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public bool isAvailable { get; set; }

        public SOLNOTECCapabilities Capabilities { get; } = new SOLNOTECCapabilities();
    }
}
