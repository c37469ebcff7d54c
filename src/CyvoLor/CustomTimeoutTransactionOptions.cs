/*
 * Temporarily swaps a transactor's read timeout for a single transaction, saving the current value
 * before the read and restoring it when the transaction finishes.
 */
using System;

namespace CyvoLor
{
    public class CustomTimeoutTransactionOptions : BaseTransactionOptions
    {
        public CustomTimeoutTransactionOptions(SerialTransactor serialTransactor, TimeSpan timeout)
        {
            SerialTransactor = serialTransactor;
            Timeout = timeout;
        }

        public SerialTransactor SerialTransactor { get; set; }
        public TimeSpan Timeout { get; set; }
        public TimeSpan ExistingTimeout { get; private set; }

        /// <summary>
        /// Transact calls this before each read attempt and calls FinishUp in its finally block, so
        /// every retry saves and then restores the timeout.
        /// </summary>
        public override void PreRead()
        {
            ExistingTimeout = TimeSpan.FromMilliseconds(SerialTransactor.Timeout);
            SerialTransactor.Timeout = (int)Timeout.TotalMilliseconds;
        }

        public override void FinishUp()
        {
            SerialTransactor.Timeout = (int)ExistingTimeout.TotalMilliseconds;
        }
    }
}
