/*
 * Event data naming a plugin proxy ID and the field that changed; deriving from MarshalByRefObject
 * makes it cross AppDomain or remoting boundaries by reference, with a short lease so the remote
 * object is not kept alive for long.
 */
using System;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using Common.FileSystemUtilities;
using SimTargetManagement.Core;
using System.Security.Permissions;


namespace SimTargetManagement.Core
{
    #region Delegates and EventArgs Class
    /// <summary>
    /// Sim Plugin Property Changed Event Args class
    /// </summary>
    public class PluginPropertyChangedEventArgs : System.MarshalByRefObject
    {
        private int _proxyId;
        public int ProxyID
        {
            get { return _proxyId; }
            set { _proxyId = value; }
        }

        private string _field;
        public string Field
        {
            get { return _field; }
            set { _field = value; }
        }

        public PluginPropertyChangedEventArgs()
        {
        }

        public PluginPropertyChangedEventArgs(int proxyId, string field)
        {
            ProxyID = proxyId;
            Field = field;
        }

        public override object InitializeLifetimeService()
        {
            System.Runtime.Remoting.Lifetime.ILease lease =
                (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();

            // Lease settings may only be changed while the lease is Initial; with these values the
            // object lives 10 seconds, each remote call extends it to at least 20, and sponsors
            // get 20 seconds to answer.
            if (lease.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.FromSeconds(10);
                lease.SponsorshipTimeout = TimeSpan.FromSeconds(20);
                lease.RenewOnCallTime = TimeSpan.FromSeconds(20);
            }
            return lease;
        }
    }
    #endregion
}
