using SOLNOTEC.BaseClass;
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every so many seconds until disposed.
    /// </summary>
    public class SOLNOTECPolling : SOLNOTECBaseObject, IDisposable
    {
        private Timer _timer;

        public Action onTimedout;                                                         // the work done each period

        public void Start(int seconds) =>
            _timer = new Timer(_ => Tick(), null, seconds * 1000, seconds * 1000);

        private void Tick()
        {
            try { onTimedout?.Invoke(); }
            catch (Exception e) { onException?.Invoke("while polling", e); }
        }

        public void Dispose() => _timer?.Dispose();
    }
}
