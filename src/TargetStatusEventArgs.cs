using System;
using System.Runtime.Remoting.Lifetime;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Carries a target's new status to TargetStatusReceived subscribers.
    /// </summary>
    public class TargetStatusEventArgs : MarshalByRefObject
    {
        private TargetStatus _status;
        public TargetStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public TargetStatusEventArgs(int status)
        {
            _status = (TargetStatus)status;
        }

        /// <summary>
        /// Same short remoting lease as the other event args.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.FromSeconds(10);
                lease.SponsorshipTimeout = TimeSpan.FromSeconds(20);
                lease.RenewOnCallTime = TimeSpan.FromSeconds(20);
            }
            return lease;
        }
    }
}
