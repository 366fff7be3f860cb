/*
 * Finds a USB serial device by its VID and PID in the Windows registry, then runs a background
 * thread that talks to its COM port. ReadProperties must run before Start, because it fills
 * comPort, which IsConnected and the thread both use. Start launches portThread, which writes
 * queued commands one at a time and reads whatever the device sends. In Record mode the thread
 * counts the incoming bytes as recorded data and can also write them to a numbered file. In
 * trace-enabled modes it splits the bytes into framed trace text and command replies. State,
 * progress and errors are reported through events raised on the device thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using Microsoft.Win32;

using FensaZa.Controls;
using FensaZa.Properties;

namespace FensaZa.UsbDevice
{
    /// <summary>
    /// Holds one device identity and one upload thread at a time; the queue, the trace buffer and
    /// curState are shared between caller threads and the device thread.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Receives the running total of record bytes read since the thread started, not the size
        /// of the latest read.
        /// </summary>
        public delegate void DelProgress(int nbrBytes);
        public delegate void DelStateChange(State from, State to, string info);
        public delegate void DelError(ErrorCode errorCode, object data);

        // -------------------------------------------------- 
        // Events
        public event DelProgress EventProgress;
        /// <summary>
        /// Raised with the old and new state before curState is updated; it is not raised when a
        /// path assigns curState directly.
        /// </summary>
        public event DelStateChange EventStateChange;
        /// <summary>
        /// Raised before the error is written to the log, with the same data object that logError
        /// receives.
        /// </summary>
        public event DelError EventError;


        // -------------------------------------------------- 
        // Constructor
        public Device(string vid, string pid)
        {
            this.vid = vid;
            this.pid = pid;
        }


        // -------------------------------------------------- 
        // Properties
        public string ComPort { get { return comPort; } }
        public string DriverDescrName { get { return driverDescr; } }
        /// <summary>
        /// True from Start to thread end, not only while raw data flows.
        /// </summary>
        public bool IsUploading { get { return isRunning; } }
        /// <summary>
        /// A directory, not a file; portThread numbers its record file inside it and ends at once
        /// if the directory does not exist, even when writeToFile is false.
        /// </summary>
        public string PathRecord { set { pathRecord = value; } }
        /// <summary>
        /// ReadProperties never resets it, so it keeps an earlier value when the current HardwareID
        /// has no usable REV_ part.
        /// </summary>
        public Version Revision { get; private set; }
        /// <summary>
        /// Decides how portThread treats incoming bytes: counted as record data in Record mode,
        /// parsed as trace and replies in Idle, Factory and DolbyCert, and otherwise only read.
        /// </summary>
        public Mode DeviceMode { get; set; }


        // -------------------------------------------------- 
        // Public functions
        public void ReadProperties()
        {
            RegistryKey rkUsbEnum = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB");

            // Cleared first so that a device that is no longer listed leaves both values null
            // instead of stale ones.
            comPort = null;
            driverDescr = null;

            string vidpid = string.Format("VID_{0}&PID_{1}", vid, pid);

            foreach (string keyStr in rkUsbEnum.GetSubKeyNames())
            {
                // Contains is used, so a key with extra parts after the PID, such as an interface
                // suffix, also matches.
                if (keyStr.Contains(vidpid))
                {
                    RegistryKey rkVidPid = rkUsbEnum.OpenSubKey(keyStr);

                    foreach (string devKeyStr in rkVidPid.GetSubKeyNames())
                    {
                        RegistryKey rkDev = rkVidPid.OpenSubKey(devKeyStr);

                        if (rkDev != null)
                        {
                            // Instances without "Device Parameters" are skipped; the first
                            // instance that has one decides every result.
                            RegistryKey rkParam = rkDev.OpenSubKey("Device Parameters");

                            if (rkParam != null)
                            {
                                comPort = rkParam.GetValue("PortName") as string;

                                // Driver string looks somehting like this:
                                //     {4D36E978-E325-11CE-BFC1-08002BE10318}\\0000
                                string driver = rkDev.GetValue("Driver") as string;

                                if (driver != null)
                                {
                                    // The Driver value is a class GUID plus an instance index,
                                    // which names that instance's key under the Class tree where
                                    // DriverDesc lives.
                                    RegistryKey rkDrv = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\" + driver);
                                    if (rkDrv != null)
                                    {
                                        driverDescr = rkDrv.GetValue("DriverDesc") as string;
                                    }
                                }

                                // HardwareID is a multi-string value, so it comes back as a string
                                // array; any other kind yields null and is skipped.
                                string[] hwId = rkDev.GetValue("HardwareID") as string[];

                                if (hwId != null)
                                {
                                    foreach (string hw in hwId)
                                    {
                                        int startIndex = hw.IndexOf("REV_");
                                        if (startIndex >= 0)
                                        {
                                            // Everything after "REV_" is taken, so the value is
                                            // used only when REV_ ends the entry. For example
                                            // "USB\VID_1234&PID_ABCD&REV_0200" gives "0200", then
                                            // major 2 and minor 0, so Revision becomes 2.0.
                                            string strRev = hw.Substring(startIndex + 4);
                                            if (strRev.Length == 4)
                                            {
                                                string major = strRev.Substring(0, 2);
                                                string minor = strRev.Substring(2);

                                                int nbrMajor = int.Parse(major);
                                                int nbrMinor = int.Parse(minor);

                                                Revision = new Version(nbrMajor, nbrMinor);
                                                break;
                                            }
                                        }
                                    }
                                }

                                // Ends the search after this first instance even if PortName or
                                // DriverDesc was missing, so a later instance is never examined.
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the live SERIALCOMM map, which lists only ports that currently exist, for a
        /// string value equal to comPort; without a prior ReadProperties it returns false.
        /// </summary>
        public bool IsConnected()
        {
            bool ret = false;

            if (comPort != null)
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");

                if (rk != null)
                {
                    foreach (string keyStr in rk.GetValueNames())
                    {
                        if (rk.GetValueKind(keyStr) == RegistryValueKind.String)
                        {
                            string port = rk.GetValue(keyStr) as string;

                            if (port == comPort)
                            {
                                ret = true;
                                break;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        public bool IsDriverInstalled()
        {
            bool ret = false;

            // Scans every driver instance of the Ports device class for an exact DriverDesc match;
            // it says nothing about whether this particular device is plugged in.
            RegistryKey rkClass = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E978-E325-11CE-BFC1-08002BE10318}");

            if (rkClass != null)
            {
                foreach (string keyStr in rkClass.GetSubKeyNames())
                {
                    // The class key can hold a "Properties" subkey that is not a driver instance,
                    // so it is skipped, ignoring case.
                    if (keyStr.ToLower() != "properties")
                    {
                        RegistryKey rkSub = rkClass.OpenSubKey(keyStr);

                        if (rkSub != null)
                        {
                            string driver = rkSub.GetValue("DriverDesc") as string;

                            if (driver == "STMicroelectronics Virtual COM Port")
                            {
                                ret = true;
                                break;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// For example, with vid "1234" and pid "ABCD", a hardware string containing
        /// "VID_1234&amp;PID_ABCD" returns true; a null or empty string returns false.
        /// </summary>
        public bool IsThisDevice(string hardwareInfo)
        {
            if (!string.IsNullOrEmpty(hardwareInfo))
            {
                string info = String.Format("VID_{0}&PID_{1}", vid, pid);
                return hardwareInfo.Contains(info);
            }
            return false;
        }

        public void Start(bool writeToFile)
        {
            if (!isRunning)
            {
                // Commands left from an earlier run are dropped, so only commands added after this
                // Start are sent.
                cmds.Clear();
                // Set here, not in the thread, so a second Start is refused at once and a Stop
                // that comes before the thread runs is kept.
                isRunning = true;
                stopUpload = false;
                // writeToFile is passed as a boxed bool, which portThread unboxes from its object
                // parameter.
                uploadThread = new Thread(portThread);
                // A background thread does not keep the process alive, so the application can exit
                // while an upload runs.
                uploadThread.IsBackground = true;
                uploadThread.Name = "DeviceThread";
                uploadThread.Start(writeToFile);
            }
        }

        /// <summary>
        /// Only sets a flag; the thread sees it at the end of its current loop pass, which can take
        /// up to about half a second after an error. isRunning stays true until the thread
        /// finishes.
        /// </summary>
        public void Stop() { stopUpload = true; }

        /// <summary>
        /// The thread sends the command once every command ahead of it has been answered or has
        /// timed out.
        /// </summary>
        public void AddCommand(Command cmd) { lock (cmds) cmds.Enqueue(cmd); }


        // ------------------------------
        // Internal functions
        private void stateChange(State state, string info)
        {
            // The event is raised only on an actual change, and before curState is updated. It
            // runs on the device thread, so WPF handlers must marshal to the UI thread.
            if (state != curState)
            {
                Log.Info("StateChange: {0} -> {1}", curState, state);

                if (EventStateChange != null)
                {
                    EventStateChange(curState, state, info);
                }
                curState = state;
            }
        }

        /// <summary>
        /// An exception from Dispose is logged and swallowed, so portThread still clears its flags
        /// and reports Idle afterwards.
        /// </summary>
        private void closeSerialPort(SerialPortIo sp)
        {
            try
            {
                if (sp != null)
                {
                    sp.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception while closing serial port: {0}", ex.Message);
            }
        }

        /// <summary>
        /// data must match the code: a string for IllegalExportPath and CommandError, an Exception
        /// for UnexpectedError, and null for NoResponseFromDevice. NoError has no case, so it is
        /// raised but not logged.
        /// </summary>
        private void logError(ErrorCode errorCode, object data)
        {
            if (EventError != null)
            {
                EventError(errorCode, data);
            }

            switch (errorCode)
            {
                case ErrorCode.NoResponseFromDevice:
                    Log.Error(Resources.msgErrNoResponseFromDevice);
                    break;
                case ErrorCode.IllegalExportPath:
                    Log.Error(Resources.msgErrIllegalRecordPath, data as string);
                    break;
                case ErrorCode.UnexpectedError:
                    Log.Error(Resources.msgErrUnexpectedError, (data as Exception).Message);
                    break;
                case ErrorCode.CommandError:
                    Log.Error(Resources.msgErrCommandError, data as String);
                    break;
            }
        }

        /// <summary>
        /// Returns the next free record name. For example, if the folder holds XF-Record_3.bin and
        /// XF-Record_12.bin, maxNbr becomes 12 and the result is "&lt;path&gt;\XF-Record_13.bin".
        /// An empty folder gives number 1. Names whose suffix is not a number are ignored. It
        /// returns null after raising an error when the path is missing or scanning fails.
        /// </summary>
        private string getExportFileName()
        {
            try
            {
                if (!Directory.Exists(pathRecord))
                {
                    logError(ErrorCode.IllegalExportPath, pathRecord);
                    return null;
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(pathRecord);
                FileInfo[] files = directoryInfo.GetFiles(string.Format("{0}*.{1}", filePrefix, fileExtRecord));

                int maxNbr = 0;

                foreach (FileInfo file in files)
                {
                    string name = Path.GetFileNameWithoutExtension(file.Name);
                    // The search pattern guarantees the prefix, so the rest of the name without
                    // extension is the candidate number.
                    string nbrStr = name.Substring(filePrefix.Length);
                    if (nbrStr.Length > 0)
                    {
                        int nbr;
                        bool ok = int.TryParse(nbrStr, out nbr);
                        if (ok && nbr > maxNbr)
                        {
                            maxNbr = nbr;
                        }
                    }
                }

                return string.Format("{0}\\{1}{2}.{3}", pathRecord, filePrefix, maxNbr + 1, fileExtRecord);
            }
            catch (Exception ex)
            {
                logError(ErrorCode.UnexpectedError, ex);
            }

            return null;
        }

        private void handleTraceInfo(string traceStr)
        {
            // Empty lines are dropped, so a text ending in "\n" or holding "\n\n" logs no blank
            // entries.
            string[] traces = traceStr.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string str in traces)
            {
                Log.Trace(str);
            }
        }

        /// <summary>
        /// Walks the bytes once. Bytes between tracePrefix and traceSuffix are collected as trace
        /// text, and any other byte starts a command frame. Command.ToTrace logs that frame and
        /// reports its length, and i is moved past it. The result is the type of the last reply
        /// parsed, or null when the buffer held none.
        /// </summary>
        private Command.CmdType? handleTraceInfo(byte[] buffer, CtrlTrace.TraceItem.TraceType traceType)
        {
            int startStr = 0, stopStr = 0;
            StringBuilder sbTrace = new StringBuilder();

            Command.CmdType? cmdType = null;

            for (int i = 0; i < buffer.Length; i++)
            {
                // trace is a member, so a trace text opened in one read continues from index 0 of
                // the next read until the suffix arrives; the text read so far waits in traceHead.
                if (buffer[i] == tracePrefix)
                {
                    trace = true;
                    startStr = i + 1;
                    traceHead = "";
                }
                else if (buffer[i] == traceSuffix && trace)
                {
                    // An empty trace, with the prefix directly followed by the suffix, gives
                    // stopStr = startStr - 1, so no bytes are appended.
                    stopStr = i - 1;
                    sbTrace.Append(traceHead);
                    traceHead = "";

                    if (startStr <= stopStr)
                    {
                        sbTrace.Append(Encoding.ASCII.GetString(buffer, startStr, stopStr - startStr + 1));
                    }

                    trace = false;
                    continue;
                }

                if (!trace && buffer.Length > i)
                {
                    // Collected trace text is flushed before the next frame is logged, so log
                    // entries keep the order of the bytes on the wire.
                    if (sbTrace.Length > 0)
                    {
                        handleTraceInfo(sbTrace.ToString());

                        sbTrace.Clear();
                    }

                    int offset;
                    Log.Command(Command.ToTrace(buffer, i, out offset), traceType);

                    if (traceType == CtrlTrace.TraceItem.TraceType.CmdReply)
                    {
                        Command.ErrorCode errorCode;
                        // The reply is parsed at the same index as the logged frame, and the
                        // device error code comes back through errorCode.
                        cmdType = Command.ParseCommandReply(buffer, i, out errorCode);

                        if (cmds.Count > 0)
                        {
                            Command cmd;
                            lock (cmds) cmd = cmds.Peek();

                            // Only a Pending head whose type matches the reply is removed. An
                            // unmatched reply leaves the queue alone, and the head then waits for
                            // its own reply or times out.
                            if ((cmd.Status == Command.CmdStatus.Pending) && (cmdType == cmd.Type))
                            {
                                // Special handling for ModeChange commands
                                checkModeChange(cmd, errorCode);
                                lock (cmds) cmds.Dequeue();
                            }
                        }

                        // A device error is reported even when the reply did not match the queued
                        // command.
                        if (errorCode != Command.ErrorCode.NoError)
                        {
                            logError(ErrorCode.CommandError, errorCodeToString(errorCode));
                        }
                    }

                    // The loop adds one more, so i lands on the first byte after the frame. For a
                    // 6-byte frame at i = 4, i becomes 9 and the next pass reads index 10.
                    i = i + offset - 1;
                }
            }

            // Only the device's own output carries over; a request sent meanwhile is no part of it.
            if (trace && traceType == CtrlTrace.TraceItem.TraceType.CmdReply)
            {
                // startStr is 0 when the prefix arrived in an earlier read. For example, a read
                // ending with the prefix, 'A' and 'B' leaves traceHead "AB", and a next read of
                // 'C' plus the suffix completes "ABC".
                traceHead += Encoding.ASCII.GetString(buffer, startStr, buffer.Length - startStr);
            }

            if (sbTrace.Length > 0)
            {
                handleTraceInfo(sbTrace.ToString());
            }

            return cmdType;
        }

        /// <summary>
        /// Only the head of the queue is checked, and only once it is Pending. A Pending head older
        /// than cmdTimeOut (500 ms) is removed, so the next command can be written on a later pass.
        /// </summary>
        private void checkCmdTimeOut()
        {
            if (cmds.Count > 0)
            {
                Command cmd;
                lock (cmds) cmd = cmds.Peek();
                TimeSpan ts = DateTime.Now - cmd.Issued;

                if (cmd.Status == Command.CmdStatus.Pending && ts.TotalMilliseconds > cmdTimeOut)
                {
                    lock (cmds) cmds.Dequeue();
                    logError(ErrorCode.NoResponseFromDevice, null);
                }
            }
        }

        private string errorCodeToString(Command.ErrorCode errorCode)
        {
            switch (errorCode)
            {
                case Command.ErrorCode.NoError: return Resources.msgDevNoError;
                case Command.ErrorCode.NoDescription: return Resources.msgDevNoDescription;
                case Command.ErrorCode.UnavailInCurrentState: return Resources.msgDevUnavailInCurrentState;
                case Command.ErrorCode.BusyWithPrevCmd: return Resources.msgDevBusyWithPrevCmd;
                case Command.ErrorCode.ChecksumError: return Resources.msgDevChecksumError;
                case Command.ErrorCode.InvalidOpcode: return Resources.msgDevInvalidOpcode;
                case Command.ErrorCode.OpcodeNotImplemented: return Resources.msgDevOpcodeNotImplemented;
                case Command.ErrorCode.ParameterOutOfRange: return Resources.msgDevParameterOutOfRange;
                case Command.ErrorCode.InvalidCmdLength: return Resources.msgDevInvalidCmdLength;
                case Command.ErrorCode.CmdTimeOut: return Resources.msgDevCmdTimeOut;
                case Command.ErrorCode.UnrecognisedError: return Resources.msgDevUnrecognisedError;
                // An unknown device code is shown through its numeric byte value instead of a
                // fixed text.
                default: return string.Format(Resources.msgErrIllegalErrorCode, (byte)errorCode);
            }
        }

        private bool isTraceEnabled()
        {
            // Record and Dfu are left out. In Record mode the bytes are counted as data, and in
            // Dfu mode they are read without any parsing.
            if (DeviceMode == Mode.Idle || DeviceMode == Mode.Factory || DeviceMode == Mode.DolbyCert)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Runs only for the reply that matches the queued head, and changes the mode only when the
        /// device reported NoError.
        /// </summary>
        private void checkModeChange(Command cmd, Command.ErrorCode errCode)
        {
            if (errCode == Command.ErrorCode.NoError)
            {
                switch (cmd.Type)
                {
                    case Command.CmdType.StartFactoryMode:
                        DeviceMode = Mode.Factory;
                        break;

                    case Command.CmdType.DolbyCertMode:
                        // DolbyCert mode is entered only when the sent frame is at least 5 bytes
                        // long and its byte 3 is 1; any other value leaves DeviceMode unchanged.
                        if (cmd.Buffer.Length >= 5 && cmd.Buffer[3] == 1)
                        {
                            DeviceMode = Mode.DolbyCert;
                        }
                        break;
                    case Command.CmdType.StartRecordMode:
                        DeviceMode = Mode.Record;
                        // Assigned directly, not through stateChange, so no state event is raised
                        // and the next read is checked as the XF-header.
                        curState = State.WaitXfHeader;
                        break;
                  }
            }
        }

        // Port thread function.
        // Writes commands to device and receives record data.
        // 
        private void portThread(object param)
        {
            // Opens the port on the first pass, then loops until Stop is seen or a header check
            // fails. Each pass writes at most one command, reads all waiting bytes and checks the
            // command timeout. The file and the port are closed on the way out.
            Log.Info("Upload thread started");

            int totCnt = 0;
            SerialPortIo serial = null;
            bool writeToFile = false;

            stateChange(State.ThreadStarted, "");

            // Start always passes a bool; any other parameter leaves writeToFile false.
            if (param is bool)
            {
                writeToFile = (bool)param;
            }

            // The name is worked out even when nothing is written. A null result skips the whole
            // loop, so the port is never opened and the thread goes straight to Idle.
            string filePath = getExportFileName();
            if (filePath != null)
            {
                try
                {
                    FileStream fileStream     = null;
                    BinaryWriter fileStreamWriter = null;

                    if (writeToFile)
                    {
                        // CreateNew throws if the file already exists; the outer catch reports
                        // that, and the thread ends without opening the port.
                        fileStream = new FileStream(filePath, FileMode.CreateNew);
                        fileStreamWriter = new BinaryWriter(fileStream);
                    }

                    // Create serial port if connected
                    while (isRunning)
                    {
                        try
                        {
                            // create SerialPort
                            if (serial == null)
                            {
                                // Created only once per thread run. isConnected is set right away,
                                // and the 500 ms sleep gives the port time before Connected is
                                // reported.
                                serial = new SerialPortIo(comPort);
                                serial.ReadTimeout = 1000;

                                Log.Info("COM port {0} created", comPort);

                                isConnected = true;

                                Log.Info("COM port {0} opened", comPort);

                                Thread.Sleep(cmdTimeOut);

                                stateChange(State.Connected, "");                                
                            }

                            if (serial.IsOpen)
                            {
                                bool busy = false;

                                // write to serial port
                                if (cmds.Count > 0)
                                {
                                    Command cmd;
                                    lock (cmds) cmd = cmds.Peek();

                                    // Only an Idle head, not yet sent, is written. While it is
                                    // Pending it blocks the queue until its reply arrives or it
                                    // times out, so at most one command is in flight.
                                    if (cmd.Status == Command.CmdStatus.Idle)
                                    {
                                        byte[] cmdBytes = cmd.Buffer;
                                        serial.Write(cmdBytes, 0, cmdBytes.Length);

                                        cmd.Status = Command.CmdStatus.Pending;
                                        cmd.Issued = DateTime.Now;

                                        busy = true;
                                        // The request is logged through the same parser as
                                        // replies, but as CmdRequest, so it neither dequeues
                                        // anything nor extends traceHead.
                                        handleTraceInfo(cmdBytes, CtrlTrace.TraceItem.TraceType.CmdRequest);

                                        if (cmd.Type == Command.CmdType.StartRecordMode)
                                        {
                                            // Expect XF-header immediately -> wait 
                                            curState = State.WaitXfHeader;

                                            int cnt = 0;

                                            // Polls every 10 ms for up to 101 rounds, about one
                                            // second, until the 40 header bytes (20 for hardware
                                            // and 20 for firmware) are waiting.
                                            do
                                            {
                                                Thread.Sleep(10);
                                                cnt++;
                                            }
                                            while (cnt <= 100 && serial.BytesToRead < 40);

                                            if (cnt > 100)
                                            {
                                                Log.Warning("No XF-header response from device");
                                                stateChange(State.Error, "");
                                                logError(ErrorCode.NoResponseFromDevice, null);
                                                // Leaves the while loop, so a missing header ends
                                                // the thread, and the file is closed.
                                                break;
                                            }
                                        }
                                    }
                                }

                                // read from serial port...
                                //
                                if (serial.BytesToRead > 0)
                                {
                                    int cnt = serial.BytesToRead;

                                    byte[] buffer = new byte[cnt];
                                    // Reads everything reported as waiting; with ReadTimeout set
                                    // to 1000 ms, a read that gets no data can throw, which the
                                    // inner catch handles.
                                    cnt = serial.Read(buffer, 0, cnt);
                                    // Read may return fewer bytes than asked for.
                                    Array.Resize(ref buffer, cnt);

                                    if (fileStreamWriter != null)
                                    {
                                        // Every byte read is written in Record mode and in the
                                        // other modes alike, including replies and the XF-header.
                                        fileStreamWriter.Write(buffer, 0, buffer.Length);
                                    }

                                    // Check XF-header
                                    if (curState == State.WaitXfHeader)
                                    {
                                        // The first 40 bytes of this read are taken as the header,
                                        // as two NUL-padded ASCII fields of 20 bytes each.
                                        string hwRev = Encoding.ASCII.GetString(buffer, 0, 20).TrimEnd(new char[] { '\0' });
                                        string fwRev = Encoding.ASCII.GetString(buffer, 20, 20).TrimEnd(new char[] { '\0' });

                                        Log.Info("XF-header response from device: {0} {1}", hwRev, fwRev);

                                        // Check HW type
                                        if (hwRev == "Sparrow")
                                        {
                                            // change state to Uploading
                                            stateChange(State.Uploading, "");
                                            DeviceMode = Mode.Record;
                                        }
                                        else
                                        {
                                            stateChange(State.Error, "");
                                            DeviceMode = Mode.Idle;
                                            break;
                                        }

                                        // Make sure "UploadXF" command is removed from command queue
                                        if (cmds.Count > 0)
                                        {
                                            // Removes whatever command is at the head without
                                            // checking its type; here that is the StartRecordMode
                                            // command sent just before.
                                            lock (cmds) cmds.Dequeue();
                                        }
                                    }

                                    // In Record mode, replies are not parsed; every byte,
                                    // including the header, adds to the progress total.
                                    if (DeviceMode == Mode.Record)
                                    {
                                        // Raw data or trace information?
                                        totCnt += cnt;
                                        if (EventProgress != null)
                                        {
                                            EventProgress(totCnt);
                                        }

                                        // Already Uploading in most passes, so this raises an
                                        // event only after the state changed elsewhere, such as
                                        // after an error.
                                        stateChange(State.Uploading, "");
                                    }
                                    else if (isTraceEnabled())
                                    {
                                        handleTraceInfo(buffer, CtrlTrace.TraceItem.TraceType.CmdReply);
                                    }

                                    busy = true;
                                }

                                checkCmdTimeOut();

                                // The thread sleeps only on idle passes, so a steady stream of
                                // data is read without delay.
                                if (busy == false)
                                {
                                    Thread.Sleep(10);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception in a pass is reported as Error and as UnexpectedError;
                            // the loop itself continues.
                            stateChange(State.Error, "");

                            // Exited wile reading from device?
                            Log.Error(ex.Message);

                            logError(ErrorCode.UnexpectedError, ex);

                            // The loop keeps running after an error and retries after 500 ms.
                            // serial stays set, so the same port object is reused; when the port
                            // could not be opened, it stays null and is created again.
                            isConnected = serial != null && serial.IsOpen;
                            // The same 500 ms constant that times out commands paces the retries.
                            Thread.Sleep(cmdTimeOut);
                        }

                        // Stop by "Stop" button?
                        if (stopUpload)
                        {
                            Log.Info("Upload ended by user");
                            // The record file path is passed as the info text, so a handler can
                            // find the halted recording.
                            stateChange(State.UploadHalted, filePath);
                            break;
                        }
                    }   // while (isRunning)

                    // The writer and the stream are closed only after the loop has ended, so the
                    // file holds every byte read up to that point.
                    if (fileStreamWriter != null)
                    {
                        fileStreamWriter.Close();
                    }

                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                    logError(ErrorCode.UnexpectedError, ex);
                }
            }

            // Reached on every path, including a missing export path, so the port is disposed and
            // the flags are cleared before Idle is reported.
            closeSerialPort(serial);

            isConnected = false;
            // Cleared only here, so Start is refused until the thread has fully finished.
            isRunning = false;

            stateChange(State.Idle, "");

            Log.Info("Upload thread ended");
        }


        // ------------------------------
        // Members variables
        private const string filePrefix = "XF-Record_";
        /// <summary>
        /// Used with filePrefix both for the search pattern and for the new name, so the two always
        /// agree.
        /// </summary>
        private const string fileExtRecord = "bin";
        private const string fileExtTrace = "log";      // Not yet used

        /// <summary>
        /// Serves as the reply timeout, the settle delay after opening the port and the retry delay
        /// after an error.
        /// </summary>
        private const int cmdTimeOut = 500;     // ms
        private const byte esc = 0x1B;          // ASCII escape character

        /// <summary>
        /// Written by caller threads and read by the device thread. Enqueue, Peek and Dequeue take
        /// the lock, while Count is read without it.
        /// </summary>
        private Queue<Command> cmds = new Queue<Command>();

        /// <summary>
        /// tracePrefix and traceSuffix frame trace text inside the reply stream; bytes outside such
        /// a frame are parsed as command frames.
        /// </summary>
        private byte tracePrefix = 0x01;        // defualt device settings = SOH
        private byte traceSuffix = 0x02;        // defualt device settings = STX

        private string vid;
        private string pid;

        private string comPort;
        private bool isConnected;
        private string driverDescr;         // Driver description text

        Thread uploadThread;
        /// <summary>
        /// Set by Start and cleared only at the end of portThread; the loop runs while it is true.
        /// </summary>
        bool isRunning;
        /// <summary>
        /// Checked by the thread only after a full loop pass.
        /// </summary>
        bool stopUpload;

        private string pathRecord;

        /// <summary>
        /// The last state seen by stateChange, also assigned directly on the XF-header paths; it
        /// decides whether the next read is checked as the header.
        /// </summary>
        State curState;

        /// <summary>
        /// Stays true across reads while a trace frame is open, so the next buffer starts inside
        /// the trace text.
        /// </summary>
        private bool trace;
        /// <summary>
        /// The text of an open trace read before its suffix arrived.
        /// </summary>
        private string traceHead = "";

        /// <summary>
        /// Idle, Factory and DolbyCert enable trace parsing, Record counts data, and Dfu reads
        /// bytes without parsing.
        /// </summary>
        public enum Mode { Idle, Factory, DolbyCert, Record, Dfu }

        /// <summary>
        /// Reported through EventStateChange; Error does not stop the thread, while Idle is sent
        /// only when the thread ends.
        /// </summary>
        public enum State { Idle, ThreadStarted, Connected, WaitXfHeader, Uploading, UploadHalted, Error }

        // Error message from device or operation
        public enum ErrorCode
        {
            NoError,
            NoResponseFromDevice,
            IllegalExportPath,
            UnexpectedError,
            CommandError
        }

    }
}
