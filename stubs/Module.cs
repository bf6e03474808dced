// Stand-in for the controller host's module base (Ixvera.IFace.Pri2): the host runs a module's phases
// in order, and a phase that does not confirm stops the run.
using System;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Pri2
{
    public abstract class Module
    {
        private string mConfirmedPhase;

        protected abstract void Register();
        protected abstract void Init();
        protected abstract void Connect();
        protected abstract void RecoverInternal();
        protected abstract void Start();
        protected abstract void Stop();
        protected abstract void Disconnect();
        protected abstract void Terminate();

        protected virtual void InfraStop()
        {
            mConfirmedPhase = "InfraStop";
        }

        protected void ConfirmRegister() { mConfirmedPhase = "Register"; }
        protected void ConfirmInit() { mConfirmedPhase = "Init"; }
        protected void ConfirmConnect() { mConfirmedPhase = "Connect"; }
        protected void ConfirmRecoverInternal() { mConfirmedPhase = "RecoverInternal"; }
        protected void ConfirmStart() { mConfirmedPhase = "Start"; }
        protected void ConfirmStop() { mConfirmedPhase = "Stop"; }
        protected void ConfirmDisconnect() { mConfirmedPhase = "Disconnect"; }
        protected void ConfirmTerminate() { mConfirmedPhase = "Terminate"; }

        /// <summary>
        /// The host's start-up: Register, Init, Connect, RecoverInternal, Start.
        /// </summary>
        public void StartUp()
        {
            RunPhase("Register", Register);
            RunPhase("Init", Init);
            RunPhase("Connect", Connect);
            RunPhase("RecoverInternal", RecoverInternal);
            RunPhase("Start", Start);
        }

        /// <summary>
        /// The host's shut-down: Stop, InfraStop, Disconnect, Terminate.
        /// </summary>
        public void ShutDown()
        {
            RunPhase("Stop", Stop);
            RunPhase("InfraStop", InfraStop);
            RunPhase("Disconnect", Disconnect);
            RunPhase("Terminate", Terminate);
        }

        private void RunPhase(string phase, Action run)
        {
            Dus.Trace2("Host phase " + phase, "PRI2");
            mConfirmedPhase = null;
            run();
            if (mConfirmedPhase != phase)
            {
                throw new InvalidOperationException("Module did not confirm phase " + phase);
            }
        }
    }
}
