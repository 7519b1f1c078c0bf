using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What every SOLNOTEC object reports to whoever holds it: console lines, and exceptions with
    /// what was being done when they were thrown.
    /// </summary>
    public class SOLNOTECBaseObject
    {
        public Action<string> onConsole;                                                  // diagnostic lines
        public Action<string, Exception> onException;                                     // what was being done, and what was thrown
    }
}
