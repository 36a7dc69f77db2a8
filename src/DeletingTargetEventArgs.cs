/*
 * Event data and handler delegate for a pending target deletion; handlers receive the same mutable
 * args object, so values they set on Cancel and Message are visible to the code that raised the
 * event.
 */
namespace SimTargetManagement.Core
{
    using System;

    public delegate void DeletingTargetEventHandler(object sender, DeletingTargetEventArgs e);

    public class DeletingTargetEventArgs : EventArgs
    {
        private bool _cancel;
        private string _message;

        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        /// <summary>
        /// Leaves Cancel false and Message null.
        /// </summary>
        public DeletingTargetEventArgs()
        { }

        public DeletingTargetEventArgs(bool cancel, string message)
        {
            _cancel = cancel;
            _message = message;
        }
    }
}
