// Stand-in for the host SDK's entity property attribute, which can't be had here: it only keeps
// the name under which the host would show a capability block.
using System;

namespace Crestron.DeviceDrivers.EntityModel.EntityPropertyAttributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SOLNOTECApiAttribute : Attribute
    {
        public SOLNOTECApiAttribute(string name) => Name = name;

        public string Name { get; }                                                       // the name the host shows
    }
}
