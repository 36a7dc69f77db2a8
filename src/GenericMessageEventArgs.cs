using System;
using System.Runtime.Remoting.Lifetime;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Class holding the output message
    /// </summary>
    /// <include file='Doc/GenericMessageEventArgs.xml' path='doc/members/member[@name="T:GenericMessageEventArgs"]/*' />
    public class GenericMessageEventArgs
        : MarshalByRefObject
    {
        /// <summary>
        /// Derives from MarshalByRefObject rather than EventArgs, so a remoting handler receives a
        /// proxy and each read of Message is a remote call.
        /// </summary>
        private string _message;

        /// <summary>
        /// Output message from target
        /// </summary>
        /// <include file='Doc/GenericMessageEventArgs.xml' path='doc/members/member[@name="P:GenericMessageEventArgs.Message"]/*' />
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        /// <summary>
        ///Default constructor
        /// </summary>
      	/// <include file='Doc/GenericMessageEventArgs.xml' path='doc/members/member[@name="M:GenericMessageEventArgs.#ctor"]/*' />
        public GenericMessageEventArgs()
        {
        }

        /// <summary>
        /// Constructor that sets msg
        /// </summary>
        /// <include file='Doc/GenericMessageEventArgs.xml' path='doc/members/member[@name="M:GenericMessageEventArgs.#ctor(System.String)"]/*' />
        public GenericMessageEventArgs (string message):base()
        {
            this.Message=message;
        }

        /// <summary><para>In .NET Remoting, this method allows otherwise MBR objects to take part in a lease-based lifetime management backend.</para></summary>
		/// <include file='Doc/GenericMessageEventArgs.xml' path='doc/members/member[@name="M:GenericMessageEventArgs.InitializeLifetimeService"]/*' />
        public override object InitializeLifetimeService()
        {
            ILease ourLease = (ILease)base.InitializeLifetimeService();
            // Lease settings can only be changed while the lease is still Initial, so later calls
            // return the existing lease unchanged.
            if (ourLease.CurrentState == LeaseState.Initial)
            {
                // An uncalled instance lives 10 seconds; each remote call extends the remaining
                // time to at least 20 seconds, and sponsors get 20 seconds to answer a renewal.
                ourLease.InitialLeaseTime = TimeSpan.FromSeconds(10);
                ourLease.SponsorshipTimeout = TimeSpan.FromSeconds(20);
                ourLease.RenewOnCallTime = TimeSpan.FromSeconds(20);
            }
            return ourLease;
        }
        
    }
}
