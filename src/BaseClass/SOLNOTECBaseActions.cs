using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The events and link state that a device driver offers to the host.
    /// </summary>
    public class SOLNOTECBaseActions : SOLNOTECBaseObject, IDisposable
    {
        public Action onBegin;                                                            // an operation begins
        public Action onEnd;                                                              // an operation ends
        public Action onInvalidIP;                                                        // the address given can't be used
        public Action<string> onError;                                                    // an error for the user
        public Action<SOLNOTECBaseDevice> onAdd;                                          // a device for the host's entity handler
        public Action<SOLNOTECBaseDevice> onUpdate;                                       // that device has changed

        public string Address { get; protected set; }                                     // the remote address
        public bool isLinked { get; protected set; }                                      // a link has been made
        public bool isOnline { get; protected set; }                                      // the remote end answers

        public virtual void Dispose() { }
    }
}
