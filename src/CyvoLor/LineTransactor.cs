using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace CyvoLor
{
    /// <summary>
    /// Serializes line-based request/response exchanges on Lock and runs option hooks around each
    /// stage. Derived classes supply the actual I/O.
    /// </summary>
    public abstract class LineTransactor
    {
        public event EventHandler<EventArgs<string>> DataReceived;
        private Stopwatch TransactionTimer { get; } = new Stopwatch();
        public abstract string NewLine { get; set; }
        /// <summary>
        /// Replacing this while a call holds the old object lets another call run concurrently.
        /// </summary>
        public object Lock { get; set; } = new object();

        public abstract int Timeout { get; set; }

        /// <summary>
        /// Write-only: the options get PreWrite, PostWrite and FinishUp, never PreRead or PostRead.
        /// Null entries in the list are skipped.
        /// </summary>
        public void Send(string message, List<ITransactionOptions> transactionOptions = null)
        {
            lock (Lock)
            {
                // Run options
                if (transactionOptions != null)
                {
                    foreach (var option in transactionOptions)
                    {
                        option?.PreWrite();
                    }
                }
                // Send the message
                WriteLine(message);
                // Run options
                if (transactionOptions != null)
                {
                    foreach (var option in transactionOptions)
                    {
                        option?.PostWrite();
                    }
                }
                // Run options
                if (transactionOptions != null)
                {
                    foreach (var option in transactionOptions)
                    {
                        option?.FinishUp();
                    }
                }
                //small pause here to allow the anything that needs to catch up, catch up
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Each attempt resends the message and runs the full hook sequence. retries is the total
        /// number of attempts: 3 allows up to three sends, and 0 or 1 still allows one.
        /// </summary>
        public string Transact(string message, List<ITransactionOptions> transactionOptions = null, int retries = 3)
        {
            lock (Lock)
            {
                int failures = 0;
                while (true)
                {
                    // Reset the read and write streams timer
                    TransactionTimer.Restart();
                    // Run options
                    if (transactionOptions != null)
                    {
                        foreach (var option in transactionOptions)
                        {
                            option?.PreWrite();
                        }
                    }
                    // Send the message
                    WriteLine(message);
                    // Run options
                    if (transactionOptions != null)
                    {
                        foreach (var option in transactionOptions)
                        {
                            option?.PostWrite();
                        }
                    }
                    // Exceptions from WriteLine, PreWrite or PostWrite are outside this block.
                    // They propagate at once, with no retry and no FinishUp.
                    try
                    {
                        // Run options
                        if (transactionOptions != null)
                        {
                            foreach (var option in transactionOptions)
                            {
                                option?.PreRead();
                            }
                        }
                        // Get response
                        var responseLine = ReadLine();
                        // Run options
                        if (transactionOptions != null)
                        {
                            foreach (var option in transactionOptions)
                            {
                                option?.PostRead();
                            }
                        }
                        // Empty or whitespace replies are still returned but do not raise
                        // DataReceived.
                        if (!string.IsNullOrWhiteSpace(responseLine))
                            OnDataReceived(responseLine);
                        //small pause here to allow the anything that needs to catch up, catch up
                        Thread.Sleep(1);
                        // Success... so break the retrying loop
                        return responseLine;
                    }
                    catch (Exception inner)
                    {
                        // Any exception from PreRead, ReadLine or PostRead counts as a failed
                        // attempt.
                        failures++;
                        // Since there was an error... format it nicely and print it
                        var msg = @"Transaction failure... Sent: " + message + @", Received: N/A, Elapsed milliseconds: " + TransactionTimer.ElapsedMilliseconds + ". Failures: " + failures;

                        // Been trying to get a response for the number of retries specified... so give back an exception with the error details
                        if (failures >= retries)
                        {
                            // Wraps the exception from the last attempt.
                            throw new TimeoutException(msg, inner);
                        }
                        // Else go back to the top and try the transaction again
                    }
                    // Run options
                    finally
                    {
                        // Runs after every attempt, so options that change state in PreRead
                        // restore it before the next try.
                        if (transactionOptions != null)
                        {
                            foreach (var option in transactionOptions)
                            {
                                option?.FinishUp();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads lines until an empty line or a read timeout. Any other exception propagates
        /// without PostRead or FinishUp.
        /// </summary>
        public List<string> TransactTable(string message, List<ITransactionOptions> transactionOptions = null, int retries = 0)
        {
            lock (Lock)
            {
                // Reset the read and write streams timer
                TransactionTimer.Restart();
                // Run options
                if (transactionOptions != null)
                {
                    foreach (var option in transactionOptions)
                    {
                        option?.PreWrite();
                    }
                }
                // Send the message
                WriteLine(message);
                // Run options
                if (transactionOptions != null)
                {
                    foreach (var option in transactionOptions)
                    {
                        option?.PostWrite();
                    }
                }
                // Run options
                if (transactionOptions != null)
                {
                    foreach (var option in transactionOptions)
                    {
                        option?.PreRead();
                    }
                }
                var allData = new List<string>();

                while (true)
                {
                    // When no empty line arrives, the table ends only after a read timeout, so the
                    // call takes at least one timeout period.
                    try
                    {
                        // Get response
                        var responseLine = ReadLine();

                        // No response means end of table
                        if (string.IsNullOrEmpty(responseLine))
                            break;
                        allData.Add(responseLine);
                    }
                    catch (TimeoutException)
                    {
                        // End of table
                        break;
                    }
                }
                // Run options
                if (transactionOptions != null)
                {
                    foreach (var option in transactionOptions)
                    {
                        option?.PostRead();
                    }
                }
                // Run options
                if (transactionOptions != null)
                {
                    foreach (var option in transactionOptions)
                    {
                        option?.FinishUp();
                    }
                }
                //small pause here to allow the anything that needs to catch up, catch up
                Thread.Sleep(1);
                // May be empty if the first read returns nothing or times out.
                return allData;
            }
        }

        protected abstract string ReadLine();
        protected abstract string ReadExisting();

        /// <summary>
        /// Raised while Lock is held. A handler on the same thread can re-enter this transactor,
        /// but one on another thread blocks until the current call returns.
        /// </summary>
        protected virtual void OnDataReceived(string e)
        {
            DataReceived?.Invoke(this, new EventArgs<string>(e));
        }

        protected abstract void WriteLine(string data);
    }
}
