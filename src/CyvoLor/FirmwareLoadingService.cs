/*
 * Drives a device firmware update over a SerialTransactor. Load puts the device into bootloader
 * mode, moves the device and the port to a programming baud rate, erases the device and streams
 * the file's lines through LoadFirmware. It then resets the device and compares the version the
 * device reports with one parsed from the file path. Progress, status and outcome messages go out
 * through events. Load does not hold the transactor's Lock across its steps, so other callers'
 * transactions can run between them and see the changed baud rate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CyvoLor
{
    public class FirmwareLoadingService
    {
        private readonly SerialTransactor _serialTransactor;
        /// <summary>
        /// Turns a port baud rate into the digit sent in the device's B command; for example,
        /// 115200 becomes 5, giving **B5 when no identifier is given.
        /// </summary>
        public Dictionary<int, int> BaudMap = new Dictionary<int, int>()
        {
            { 2400, 0 },
            { 9600, 1 },
            { 19200, 2 },
            { 38400, 3 },
            { 57600, 4 },
            { 115200, 5 },
            { 230400, 6 }
        };

        public event EventHandler Completed;
        public event EventHandler<string> NotificationRequested;
        public event EventHandler<int> ProgressUpdate;
        public event EventHandler<string> StatusUpdate;
        public event EventHandler PauseMonitoringRequested;
        public event EventHandler ResumeMonitoringRequested;

        public FirmwareLoadingService(SerialTransactor serialTransactor)
        {
            _serialTransactor = serialTransactor;
        }

        protected virtual void OnPauseMonitoringRequested()
        {
            PauseMonitoringRequested?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnResumeMonitoringRequested()
        {
            ResumeMonitoringRequested?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnStatusUpdate(string e)
        {
            StatusUpdate?.Invoke(this, e);
        }

        private void UpdateStatus(string text)
        {
            OnStatusUpdate(text);
        }

        protected virtual void OnProgressUpdate(int e)
        {
            ProgressUpdate?.Invoke(this, e);
        }

        protected virtual void OnNotificationRequested(string e)
        {
            NotificationRequested?.Invoke(this, e);
        }

        protected virtual void OnCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs synchronously on the calling thread and returns a task that has already completed,
        /// so exceptions reach the caller directly rather than through the task.
        /// </summary>
        public Task<bool> Load(FileInfo fileInfo, int toProgramBaudRate, string identifier)
        {
            // This return comes before the try block, so Completed is not raised here.
            if (_serialTransactor == null)
            {
                UpdateStatus("Unable to load firmware... communication provider not set.");
                return Task.FromResult(false);
            }

            //store away these things
            int originalBaudRate = _serialTransactor.BaudRate;
            int originalTimeout = _serialTransactor.Timeout;
            // With no identifier, "**" prefixes every command, and the two reply queries that need
            // a specific device are skipped.
            string tempIdentifier = identifier ?? "**";

            try
            {
                UpdateStatus($"Starting with serial port at a baud rate of: {_serialTransactor.BaudRate}.");
                _serialTransactor.Timeout = 3000;
                //send device "enter boot loader" message
                UpdateStatus("Setting device(s) to enter into bootloader mode...");
                _serialTransactor.Send("*FIRMWARE UPDATE");
                Thread.Sleep(100);
                //set device's boot loader baud rate
                UpdateStatus($"Setting device(s) temporary baud rate to: {toProgramBaudRate}...");
                // The device is told its new rate while the port is still at the old rate, and
                // only then is the port switched to match.
                _serialTransactor.Send($"{tempIdentifier}B{BaudMap[toProgramBaudRate]}");
                Thread.Sleep(20);
                //change the serial port baud rate
                UpdateStatus($"Changing baud rate of serial port to: {toProgramBaudRate}...");
                _serialTransactor.BaudRate = toProgramBaudRate;
                //erase any old firmware data on the device
                UpdateStatus("Erasing existing firmware from device(s)...");
                _serialTransactor.Send($"{tempIdentifier}E");
                // Gives the erase five seconds before any data is written.
                Thread.Sleep(5000);
                //read the memory map data from the firmware file
                UpdateStatus($"Reading data from {fileInfo.FullName}...");
                // Blank lines are dropped, so they never reach the device or count toward
                // progress.
                string[] loadData = File.ReadAllLines(fileInfo.FullName).Where(x => !string.IsNullOrEmpty(x)).ToArray();
                //load the memory map data to the device
                UpdateStatus($"Loading firmware {fileInfo.Name} into device(s)...");
                var watch = Stopwatch.StartNew();
                LoadFirmware(loadData, tempIdentifier);
                // Shows milliseconds as seconds to two decimal places, so 12345 ms reads as 12.35.
                UpdateStatus($"Finished loading firmware into device(s). Elapsed time: {(Math.Round(watch.ElapsedMilliseconds / 1000.0, 2))} seconds...");
                if (tempIdentifier != "**")
                    UpdateStatus($"Reply from device @ {toProgramBaudRate} baud: {_serialTransactor.Transact(tempIdentifier)}");
                Thread.Sleep(1000);
                //reset the device
                UpdateStatus("Reseting device(s)...");
                _serialTransactor.Send($"{tempIdentifier}R");
                Thread.Sleep(1000);
                //set the serial port baud rate back to original
                UpdateStatus($"Setting serial port baud rate back to {originalBaudRate} baud...");
                _serialTransactor.BaudRate = originalBaudRate;
                Thread.Sleep(100);
                if (tempIdentifier != "**")
                    UpdateStatus($"Reply from device @ {originalBaudRate} baud: {_serialTransactor.Transact(tempIdentifier)}");
                //attempt to read the firmware version from the device
                var deviceVersion = _serialTransactor.Transact("*VE", null);
                //attempt to parse out our firmware version from the file name
                MatchCollection matches = Regex.Matches(fileInfo.FullName, @"\dv\d+.?\d");
                if (matches.Count > 0)
                {
                    //if a match, compare our firmware version to the version just read off the device
                    var firmwareVersion = matches[matches.Count - 1].Value;
                    // A plain substring test: the parsed text only needs to appear somewhere in
                    // the device's reply.
                    if (deviceVersion.Contains(firmwareVersion)) // success
                    {
                        OnNotificationRequested("The firmware successfully loaded onto the device. Device version #: " + deviceVersion);
                        return Task.FromResult(true);
                    }
                    OnNotificationRequested(
                        "There was an error loading the firmware on the device. Unable to verify the success of the firmware loading process...");
                    return Task.FromResult(false);
                }
                //if no match, then assume true
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                // fail
                OnNotificationRequested(
                    "There was an error loading the firmware on the device. Unable to verify the success of the firmware loading process...");
                // After the notification, the exception leaves Load, still passing through
                // finally.
                throw ex;
            }
            finally
            {
                // Runs on success, on failure and on exception, so Load does not leave the port at
                // the programming rate or the 3000 ms timeout.
                _serialTransactor.BaudRate = originalBaudRate;
                _serialTransactor.Timeout = originalTimeout;
                OnCompleted();
            }
        }

        /// <summary>
        /// Sends each line with the identifier in front and four carriage returns after it, raising
        /// a rounded-up percentage after each one; three lines give 34, 67 and 100, and an empty
        /// list raises no progress.
        /// </summary>
        private void LoadFirmware(IReadOnlyList<string> data, string identifier)
        {
            for (int i = 0; i < data.Count; i++)
            {
                //send the data to the device
                _serialTransactor.Send(identifier + data[i] + "\r\r\r\r");
                int currentPercentage = (int)Math.Ceiling((float)(i + 1) / data.Count * 100);
                OnProgressUpdate(currentPercentage);
            }
        }
    }
}
