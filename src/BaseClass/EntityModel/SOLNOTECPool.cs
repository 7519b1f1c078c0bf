/*
 * Describes one body of water, a pool or a spa, for a pool device's block. Its parts list starts
 * empty, so parts can be added without a null check.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.EntityPropertyAttributes;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECPoolType { Pool, Spa }

    [SOLNOTECApi("pool")]
    public class SOLNOTECPool
    {
        public SOLNOTECPoolType type { get; set; }
        public bool isEnabled { get; set; }
        public bool hasSections { get; set; }
        public List<SOLNOTECBaseDevice> parts { get; set; } = new List<SOLNOTECBaseDevice>();   // the parts of this body of water
    }
}
