/*
 * An integer minimum, maximum and step, included in a value's toJson state.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRange
    {
        public int min { get; set; }
        public int max { get; set; }
        public int step { get; set; }
    }
}
