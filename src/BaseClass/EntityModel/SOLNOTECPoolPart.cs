/*
 * Holds a pool part's type, values and property names. The two lists can't be replaced, only added
 * to. addValue builds a value, appends it in order and returns it, so the caller can then fill in
 * its readings and setters. Names aren't checked for duplicates, and a lookup by name, like the
 * example's, finds the first one added.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.EntityPropertyAttributes;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECPoolPartPartType { FilterPump, Heater, PoolLights, Relay, OtherPump, Sensor, AirTemperature }

    [SOLNOTECApi("poolPart")]
    public class SOLNOTECPoolPart
    {
        public SOLNOTECPoolPartPartType type { get; set; }
        public List<SOLNOTECPoolPartValue> values { get; } = new List<SOLNOTECPoolPartValue>();
        public List<string> properties { get; } = new List<string>();

        public SOLNOTECPoolPartValue addValue(string name, SOLNOTECPoolValueKind kind,    // make a value, add it and return it
            SOLNOTECPoolPartRenderHint renderHint, string parent, bool settable)
        {
            var value = new SOLNOTECPoolPartValue(name, kind, renderHint, parent, settable);
            values.Add(value);
            return value;
        }
    }
}
