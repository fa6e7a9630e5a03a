using System.ServiceProcess;
using System.Threading;

namespace SelbeRia
{
    /// <summary>
    /// The agent as a Windows service: OnStart starts a Scheduler, OnStop stops it, which sets the
    /// event that Main waits on.
    /// </summary>
    public class SelbeRia : ServiceBase
    {
        private AutoResetEvent mServiceEvent;
        private Scheduler mScheduler;

        public SelbeRia(AutoResetEvent serviceEvent)
        {
            mServiceEvent = serviceEvent;
        }

        protected override void OnStart(string[] args)
        {
            mScheduler = new Scheduler(mServiceEvent, true);
            mScheduler.Start();
        }

        protected override void OnStop()
        {
            if (mScheduler != null)
            {
                mScheduler.Stop();
            }
        }
    }
}
