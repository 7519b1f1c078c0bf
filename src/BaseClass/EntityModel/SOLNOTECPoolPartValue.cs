using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.EntityPropertyAttributes;
using Newtonsoft.Json;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECPoolValueKind { OnOff, Number, Text }

    public enum SOLNOTECPoolPartRenderHint { OnOff, Slider, Status, SetpointTarget, SetpointActual }

    /// <summary>
    /// One value of a pool part: its readings, and the setters the host calls when a user changes it.
    /// </summary>
    [SOLNOTECApi("poolPartValue")]
    public class SOLNOTECPoolPartValue
    {
        public SOLNOTECPoolPartValue(string name, SOLNOTECPoolValueKind kind, SOLNOTECPoolPartRenderHint renderHint,
            string parent, bool settable)
        {
            this.name = name;
            this.kind = kind;
            this.renderHint = renderHint;
            this.parent = parent;
            this.settable = settable;
        }

        public string name { get; }
        public SOLNOTECPoolValueKind kind { get; }
        public SOLNOTECPoolPartRenderHint renderHint { get; }
        public string parent { get; }                                                     // the name of the value this one belongs to, if any
        public bool settable { get; }
        public string units { get; set; }
        public SOLNOTECRange range { get; set; }
        public List<string> available { get; set; }                                       // the options of a text value
        public bool isAvailable { get; set; } = true;

        public bool isOn { get; set; }
        public double number { get; set; }
        public string text { get; set; }

        public Action<bool> onSetOn;                                                      // called by the host when a user changes the value
        public Action<double> onSetNumber;
        public Action<string> onSetText;

        public string toJson() =>                                                         // the value's state, every reading included
            JsonConvert.SerializeObject(new { name, kind = kind.ToString(), isOn, number, text, units, range, available });
    }
}
