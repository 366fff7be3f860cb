/*
 * Drives a USB DFU device through the Windows SetupAPI and a native DFU library. ReadProperties
 * finds the device interface, reads its description, revision and memory mapping, and, while no
 * file is set, picks a *.dfu file in the current folder. LaunchUpgrade starts only an ERASE; a 500
 * ms DispatcherTimer then polls the native operation and chains ERASE, UPGRADE, an UPLOAD
 * read-back that verify compares with the file, and finally RETURN. The methods share devicePath,
 * devMapping, the image handles dfuImage and bufferedImage, and operationCode, so ReadProperties
 * must run before any launch. Progress, messages and the final outcome reach callers through
 * EventProgress, EventInfo and EventResult.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using FensaZa.UsbDevice;

namespace FensaZa.Dfu
{
    public partial class DfuDevice
    {
        #region Delegate
        /// <summary>
        /// Raised by timer_Tick on each poll of a running operation, with the operation the native
        /// status reports and its percent.
        /// </summary>
        public delegate void DelProgress(DfuNative.Operation operation, int percent);
        public event DelProgress EventProgress;
        
        /// <summary>
        /// Carries user-facing messages; error is true for failures. It is raised only through
        /// reportInfo.
        /// </summary>
        public delegate void DelInfo(string info, bool error);
        public event DelInfo EventInfo;
        
        /// <summary>
        /// Ok follows a verify with no difference, VerifyFailed a verify that found one,
        /// SystemError a non-zero native status code, and UnableToStart an exception inside
        /// LaunchUpgrade.
        /// </summary>
        public enum ResultType { Ok, VerifyFailed, SystemError, UnableToStart }
        public delegate void DelResult(ResultType result, string errMsg = null);
        public event DelResult EventResult;
        #endregion
        #region Private members
        /// <summary>
        /// Used both to enumerate device interfaces in ReadProperties and as DfuGUID in the context
        /// of every launched operation.
        /// </summary>
        private Guid dfuGuid = new Guid("{3fe809ab-fb91-4cb5-a643-69670d52366e}");
        /// <summary>
        /// VID and PID are kept as four uppercase hex digits so they can be compared as text with
        /// hardware IDs and with the values formatted from a file header.
        /// </summary>
        private const string vid = "0483";
        private const string pid = "DF11";
        /// <summary>
        /// Set by ReadProperties to the interface path of each interface whose detail call
        /// succeeds, so with several devices the last one enumerated wins; every launch method
        /// passes it as szDevLink.
        /// </summary>
        private string devicePath = "";
        private string description = "";
        /// <summary>
        /// Full path of the selected file. ReadProperties fills it only while it is empty, so a
        /// value set through FileName is kept.
        /// </summary>
        private string dfuFileName = "";

        /// <summary>
        /// Filled by readDriverProperties; every filter call receives it by ref, so it must be read
        /// from the device before an operation is launched.
        /// </summary>
        private DfuNative.MAPPING devMapping;
        /// <summary>
        /// Handle of the image for the operation being launched. Each launch sets it to Zero before
        /// building a new one; the handle is later released through ctx.hImage in timer_Tick.
        /// </summary>
        private IntPtr dfuImage = IntPtr.Zero;
        /// <summary>
        /// Second image that outlives the first phase: for an upgrade it is the filtered copy that
        /// UPGRADE programs, for a verify it is the copy of the file data compared after UPLOAD.
        /// </summary>
        private IntPtr bufferedImage = IntPtr.Zero;
        private DateTime startTime;
        /// <summary>
        /// Handle of the running native operation, written by STDFUPRT_LaunchOperation. Zero means
        /// nothing to poll, and timer_Tick sets it back to zero when a phase ends.
        /// </summary>
        private uint operationCode = 0;
        /// <summary>
        /// Created lazily by startTimer and reused for every phase.
        /// </summary>
        private DispatcherTimer timer = null;
        #endregion

        public DfuDevice()
        {
            // Both versions start at 0.0 so they are never null before the device or a file has
            // been read.
            Revision = new Version();
            FileVersion = new Version();
        }

        
        #region Properties
        public string VID { get { return vid; } }
        public string PID { get { return pid; } }
        /// <summary>
        /// Set from the REV_ part of a hardware ID; stays 0.0 if no device has been read.
        /// </summary>
        public Version Revision { get; private set; }
        /// <summary>
        /// Changed only by readFileProperties, and only when reading the file produced no error
        /// message.
        /// </summary>
        public Version FileVersion { get; private set; }
        /// <summary>
        /// True only after a hardware ID containing REV_ was found during the last ReadProperties.
        /// </summary>
        public bool Connected { get; private set; }
        
        /// <summary>
        /// Setting a non-empty path here makes ReadProperties keep it instead of searching the
        /// current folder.
        /// </summary>
        public string FileName
        {
            get { return dfuFileName; }
            set { dfuFileName = value; }
        }
        #endregion

        /// <summary>
        /// Matches by substring after upper-casing, so "USB\vid_0483&amp;pid_df11\x" contains
        /// "VID_0483&amp;PID_DF11" and returns true; null or empty input returns false.
        /// </summary>
        public bool IsThisDevice(string hardwareInfo)
        {
            if (!string.IsNullOrEmpty(hardwareInfo))
            {
                string vidPid = string.Format("VID_{0}&PID_{1}", vid, pid);
                return (hardwareInfo.ToUpper().Contains(vidPid));
            }
            return false;
        }

        public void ReadProperties()
        {
            try
            {
                // Cleared first so that a missing device, a failed call or an exception leaves it
                // false.
                Connected = false;

                // Because the reset of the device is done immediately when it has been detected
                // when the file is read, the DFU file might have not been cleared (and closed) by the WDM driver
                if (dfuFileName == "")
                    readFileProperties();

                // Get device path for start a DFU upodate
                IntPtr info = UsbNotification.SetupDiGetClassDevs(ref dfuGuid, null, IntPtr.Zero, UsbNotification.DIGCF_PRESENT | UsbNotification.DIGCF_INTERFACEDEVICE);
                // DIGCF_PRESENT with DIGCF_INTERFACEDEVICE lists only connected devices that
                // expose the dfuGuid interface; a Zero handle is treated as failure.
                if (info != IntPtr.Zero)
                {
                    UsbNotification.DeviceInterfaceData interfaceData = new UsbNotification.DeviceInterfaceData();
                    // SetupAPI requires the structure size to be set before enumeration.
                    interfaceData.Size = Marshal.SizeOf(interfaceData);
                    // Enumerates by index until the call returns false, which marks the end of the
                    // list; every interface found is processed in turn.
                    for (uint i = 0; UsbNotification.SetupDiEnumDeviceInterfaces(info, 0, ref dfuGuid, i, ref interfaceData) == true; i++)
                    {
                        // The first detail call below writes the required buffer size here.
                        uint nBytes = 0;
                        // Get the required size of the data structure
                        if (UsbNotification.SetupDiGetDeviceInterfaceDetail(info, ref interfaceData, IntPtr.Zero, 0, ref nBytes, IntPtr.Zero) == false)
                        {
                            // The size query without a buffer is expected to return false, so this
                            // branch is the normal path and reads the details with nBytes as the
                            // buffer size.
                            UsbNotification.DeviceInterfaceDetailData detailData = new UsbNotification.DeviceInterfaceDetailData();
                            /* What documentations do not say is that you need to set the Size to 5 otherwise the call results with "not enough memory" error :/ */
                            detailData.Size = 5;
                            // Receives the device info element that the registry property reads
                            // below need.
                            UsbNotification.SP_DEVINFO_DATA info_data = new UsbNotification.SP_DEVINFO_DATA();
                            info_data.ClassGuid = dfuGuid;
                            info_data.cbSize = (uint)Marshal.SizeOf(info_data);
                            // Second call: Get the name of the device!
                            if (UsbNotification.SetupDiGetDeviceInterfaceDetail(info, ref interfaceData, ref detailData, nBytes, ref nBytes, ref info_data))
                            {
                                devicePath = detailData.DevicePath;
                                // The same buffer serves both registry reads, and nBytes is
                                // overwritten with the number of bytes each read returned.
                                byte[] buffer = new byte[253];
                                uint regDataType;
                                if (UsbNotification.SetupDiGetDeviceRegistryProperty(info, ref info_data, UsbNotification.SPDRP_DEVICEDESC, out regDataType, buffer, (uint)buffer.Length, out nBytes))
                                {
                                    // Only the first string of the description is kept.
                                    string[] descriptions = extractStrings(buffer, (int)nBytes);
                                    if (descriptions.Length > 0)
                                    {
                                        description = descriptions[0];
                                        Log.Info("DFU Description: {0}", description);
                                    }
                                }
                                else
                                    Log.Warning("Unable to retrieve device description");
                                
                                // The hardware ID property holds several null-separated strings;
                                // the first one containing REV_ supplies the revision.
                                if (UsbNotification.SetupDiGetDeviceRegistryProperty(info, ref info_data, UsbNotification.SPDRP_HARDWAREID, out regDataType, buffer, (uint)buffer.Length, out nBytes))
                                {
                                    string[] hardwareIds = extractStrings(buffer, (int)nBytes);
                                    foreach (string hardware in hardwareIds)
                                    {
                                        // Everything after REV_ is taken, so
                                        // "USB\VID_0483&PID_DF11&REV_2200" gives "2200" and
                                        // version 22.0; any other length gives a null Revision
                                        // while Connected still becomes true.
                                        int revIndex = hardware.IndexOf("REV_");
                                        if (revIndex >= 0)
                                        {
                                            string bcdRevision = hardware.Substring(revIndex + 4);
                                            Revision = bcdToVersion(bcdRevision);
                                            Connected = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                    Log.Warning("Unable to retrieve device hardwareID");

                                // Reads the memory mapping for the devicePath just stored.
                                readDriverProperties();
                            }
                        }
                    }
                    // Releases the list returned by SetupDiGetClassDevs once all interfaces have
                    // been processed.
                    UsbNotification.SetupDiDestroyDeviceInfoList(info);
                }
                else
                {
                    Log.Error("Error calling SetupDiGetClassDevs");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; Connected keeps whatever value it had reached.
                Log.Error("Exception occured while calling DfuDevice.ReadProperties: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Static and independent of any instance: opens the first *.dfu file returned for the
        /// current folder only to read its header. An empty errorMsg means success.
        /// </summary>
        public static void GetFileInfo(out Version version, out string fileName, out string errorMsg)
        {
            version = new Version();
            fileName = "";
            errorMsg = "";

            try
            {
                // read the version from the first DFU file found in the current folder
                DirectoryInfo d = new DirectoryInfo(".");
                // Only the first entry GetFiles returns is used; any other .dfu files are ignored.
                FileInfo[] dfuFiles = d.GetFiles("*.dfu");
                if (dfuFiles.Length > 0)
                {
                    fileName = dfuFiles[0].FullName;
                    IntPtr dfuImage;
                    ushort vendorId, prodId, bcdDevice;
                    byte nbTargets;
                    // Only bcdDevice is used from the header; the targets are not read here.
                    DfuNative.DfuFilesError res = DfuNative.STDFUFILES_OpenExistingDFUFile(fileName, out dfuImage, out vendorId, out prodId, out bcdDevice, out nbTargets);
                    if (res == DfuNative.DfuFilesError.NOERROR)
                    {
                        // The 16-bit value is formatted as four hex digits, e.g. 0x0102 gives
                        // "0102" and version 1.2.
                        version = bcdToVersion(string.Format("{0:X4}", bcdDevice));
                        // The file is closed right away since only the version is kept.
                        res = DfuNative.STDFUFILES_CloseDFUFile(dfuImage);
                    }
                    else
                    {
                        Log.Error("Error {0:X} calling STDFUFILES_OpenExistingDFUFile ({1})", res, fileName);
                        // fileName already holds the path at this point, so a caller gets both the
                        // path and the error.
                        errorMsg = string.Format(Properties.Resources.msgErrOpenDfuFile, fileName);
                    }
                }
                else
                {
                    Log.Error("No DFU file found in folder {0}", Directory.GetCurrentDirectory());
                    // Both outputs keep their defaults here: empty fileName and version 0.0.
                    errorMsg = string.Format(Properties.Resources.msgErrNoDfuFileFound, Directory.GetCurrentDirectory());
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception occured while reading file properties: {0}", ex.Message);
                // Any exception, including one from the directory search, yields the generic error
                // message.
                errorMsg = Properties.Resources.msgErrReadingFileProperties;
            }
        }
        
        /// <summary>
        /// Launches only the ERASE phase; UPGRADE, verification and leaving DFU mode are started
        /// one after another by timer_Tick when each phase reaches 100%.
        /// </summary>
        public void LaunchUpgrade()
        {
            try
            {
                // The previous handle is not destroyed here; handles are released in timer_Tick
                // through ctx.hImage.
                dfuImage = IntPtr.Zero;
                DfuNative.DFUThreadContext DfuContext = new DfuNative.DFUThreadContext();
                DfuContext.szDevLink = devicePath;
                DfuContext.DfuGUID = dfuGuid;
                // The first operation is an erase, even though the file is loaded for the upgrade.
                DfuContext.Operation = (short)DfuNative.Operation.ERASE;
                DfuContext.bDontSendFFTransfersForUpgrade = 0;

                // A missing file is reported through EventInfo and nothing is launched;
                // EventResult is not raised.
                if (string.IsNullOrEmpty(dfuFileName))
                {
                    Log.Error("No DFU file found in folder {0}", Directory.GetCurrentDirectory());
                    reportInfo(string.Format(Properties.Resources.msgErrNoDfuFileFound, Directory.GetCurrentDirectory()), true);
                    return;
                }

                // Returns the alternate 0 image, or Zero if the file has none or could not be
                // read.
                dfuImage = readImageFromFile(dfuFileName);
                if (dfuImage == IntPtr.Zero)
                {
                    Log.Error("Unable to find an image in file {0}", dfuFileName);
                    reportInfo(string.Format(Properties.Resources.msgErrNoImageInFile, dfuFileName), true);
                    return;
                }
                
                // Any image left from an earlier run is destroyed before the field gets a new one.
                if (bufferedImage != IntPtr.Zero)
                    DfuNative.STDFUFILES_DestroyImage(ref bufferedImage);

                // The copy is taken before dfuImage is filtered for ERASE below, so each
                // handle is filtered for its own operation. dfuImage drives the erase;
                // bufferedImage is kept for the UPGRADE that timer_Tick launches once the erase
                // reaches 100%.
                DfuNative.STDFUFILES_DuplicateImage(dfuImage, out bufferedImage);
                // we need to remove the protected areas 
                DfuNative.STDFUFILES_FilterImageForOperation(bufferedImage, ref devMapping, (uint)DfuNative.Operation.UPGRADE, (int)DfuNative.FilterFlags.eNone);
                // Check if device requires a patch
                if (Properties.Settings.Default.PatchImage)
                {
                    // The patch is applied to bufferedImage only, after it was filtered, so the
                    // erase image is unchanged; the arguments are passed as they stand.
                    DfuNative.STDFUFILES_PatchImage(bufferedImage, 0x10, 4000, 0xAA);
                }

                // read the protected areas 
                DfuNative.STDFUFILES_FilterImageForOperation(dfuImage, ref devMapping, (uint)DfuNative.Operation.ERASE, (int)DfuNative.FilterFlags.eNone);
                // dfuImage is filtered for ERASE just before it is attached to the context.
                DfuContext.hImage = dfuImage;

                // The timer is started before the launch; a tick with operationCode still zero
                // does nothing, so an early tick is harmless.
                startTime = DateTime.Now;
                startTimer();
                
                // operationCode receives the handle that timer_Tick polls.
                DfuNative.DfuPrtError err = DfuNative.STDFUPRT_LaunchOperation(ref DfuContext, ref operationCode);
                // A launch failure is reported only through EventInfo.
                if (err != DfuNative.DfuPrtError.NOERROR)
                {
                    Log.Error("Error {0} calling STDFUPRT_LaunchOperation", err);
                    reportInfo(Properties.Resources.msgErrLaunchingUpgrade, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception occured while calling DfuDevice.LaunchUpgrade: {0}", ex.Message);
                // The only place in this method that raises EventResult.
                if (EventResult != null)
                    EventResult(ResultType.UnableToStart, Properties.Resources.msgUnexpectedUpdateError);
            }
        }

        /// <summary>
        /// Reads the device content back with an UPLOAD; timer_Tick then compares it with
        /// bufferedImage. In the chained flow it is called from timer_Tick once UPGRADE reaches
        /// 100%.
        /// </summary>
        public void LaunchVerify()
        {
            try
            {
                dfuImage = IntPtr.Zero;
                DfuNative.DFUThreadContext DfuContext = new DfuNative.DFUThreadContext();
                DfuContext.szDevLink = devicePath;
                DfuContext.DfuGUID = dfuGuid;
                // The UPLOAD fills the elements of the image passed in hImage.
                DfuContext.Operation = (short)DfuNative.Operation.UPLOAD;
                
                // These early returns only log; nothing is reported to EventInfo or EventResult.
                // When called from timer_Tick the timer keeps ticking with operationCode zero, so
                // the ticks do nothing.
                if (string.IsNullOrEmpty(dfuFileName))
                {
                    Log.Error("No DFU file found on folder {0}", Directory.GetCurrentDirectory());
                    return;
                }
                if (!File.Exists(dfuFileName))
                {
                    Log.Error("DFU file {0} not found", dfuFileName);
                    return;
                }

                dfuImage = readImageFromFile(dfuFileName);
                if (dfuImage == IntPtr.Zero)
                {
                    Log.Error("Unable to find an image in file {0}", dfuFileName);
                    return;
                }
          
                // In the chained flow this destroys the image the finished UPGRADE used, after
                // that operation was stopped.
                if (bufferedImage != IntPtr.Zero)
                    DfuNative.STDFUFILES_DestroyImage(ref bufferedImage);

                // We want the image programmed in the device in the response buffer so we need to filter
                DfuNative.STDFUFILES_FilterImageForOperation(dfuImage, ref devMapping, (uint)DfuNative.Operation.UPLOAD, (int)DfuNative.FilterFlags.eNone);
                // After the UPLOAD, the elements of dfuImage hold the data read back from the device.
                DfuContext.hImage = dfuImage;

                // The copy is taken after filtering but before the UPLOAD runs, so bufferedImage
                // keeps the file data while dfuImage receives the device data.
                DfuNative.STDFUFILES_DuplicateImage(dfuImage, out bufferedImage);
                
                startTime = DateTime.Now;
                startTimer();
                
                // On success operationCode lets timer_Tick follow the UPLOAD.
                DfuNative.DfuPrtError err = DfuNative.STDFUPRT_LaunchOperation(ref DfuContext, ref operationCode);
                if (err != DfuNative.DfuPrtError.NOERROR)
                {
                    Log.Error("Error {0} calling STDFUPRT_LaunchOperation", err);
                    reportInfo(Properties.Resources.msgErrLaunchingUpgrade, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception occured while calling DfuDevice.LaunchVerify: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Launches the RETURN operation; the chained flow calls it only after a successful verify.
        /// </summary>
        public void LeaveDfuMode()
        {
            try
            {
                dfuImage = IntPtr.Zero;
                DfuNative.DFUThreadContext DfuContext = new DfuNative.DFUThreadContext();
                DfuContext.szDevLink = devicePath;
                DfuContext.DfuGUID = dfuGuid;
                DfuContext.Operation = (short)DfuNative.Operation.RETURN;

                // The RETURN operation gets an image built from the device mapping, not from the
                // file.
                DfuNative.STDFUFILES_CreateImageFromMapping(out dfuImage, ref devMapping);
                // The image is given a name before being filtered and attached.
                DfuNative.STDFUFILES_SetImageName(dfuImage, "Internal Flash");
                // The image is filtered for RETURN using the device mapping, as for the other
                // operations.
                DfuNative.STDFUFILES_FilterImageForOperation(dfuImage, ref devMapping, (uint)DfuNative.Operation.RETURN, (int)DfuNative.FilterFlags.eNone);
                DfuContext.hImage = dfuImage;

                // Starts the timer again, since it was stopped when the UPLOAD finished.
                startTime = DateTime.Now;
                startTimer();
                
                DfuNative.DfuPrtError err = DfuNative.STDFUPRT_LaunchOperation(ref DfuContext, ref operationCode);
                if (err != DfuNative.DfuPrtError.NOERROR)
                {
                    Log.Error("Error {0} calling STDFUPRT_LaunchOperation", err);
                    reportInfo(Properties.Resources.msgErrLaunchingUpgrade, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception occured while calling DfuDevice.LeaveDfuMode: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The timer and its Tick handler are created only once, so the handler is never subscribed
        /// twice; Start is called only when the timer is stopped, so repeated calls do not restart
        /// the interval.
        /// </summary>
        private void startTimer()
        {
            if (timer == null)
            {
                timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(500);
                timer.Tick += timer_Tick;
            }
            
            if (!timer.IsEnabled) 
                timer.Start();
        }
        
        /// <summary>
        /// Does nothing if the timer was never created or is already stopped.
        /// </summary>
        private void stopTimer()
        {
            if (timer != null) 
                if (timer.IsEnabled)
                    timer.Stop();
        }
        
        /// <summary>
        /// Runs every 500 ms on the dispatcher thread. It polls the running operation, reports
        /// progress, and when a phase reaches 100% stops it and launches the next one; on an error
        /// status it tears the operation down.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Filled by the status call; when a phase ends, the same context is reused to stop
                // or relaunch.
                DfuNative.DFUThreadContext ctx = new DfuNative.DFUThreadContext();
                DfuNative.DfuPrtError err = DfuNative.DfuPrtError.NOERROR;
                // With no running operation the tick does nothing, which is the state between
                // phases and after failures.
                if (operationCode != 0)
                {
                    err = DfuNative.STDFUPRT_GetOperationStatus(operationCode, ref ctx);
                    // Any status other than NOERROR ends the running operation: it is stopped,
                    // its images are released, the timer is stopped and, unless it was the RETURN
                    // that resets the device, the failure is reported.
                    if (ctx.ErrorCode != (uint)DfuNative.DfuPrtError.NOERROR)
                    {
                        // Waits 300 ms on the dispatcher thread before stopping the failed
                        // operation.
                        Thread.Sleep(300);
                        
                        // StopOperation gets ctx by ref, so the fields checked below are the ones
                        // it leaves.
                        err = DfuNative.STDFUPRT_StopOperation(operationCode, ref ctx);
                        // For a failed UPGRADE the field is only cleared, not destroyed; the image
                        // released on this path is ctx.hImage below.
                        if (ctx.Operation == (short)DfuNative.Operation.UPGRADE)
                            bufferedImage = IntPtr.Zero;
                        
                        // For a failed UPLOAD the file copy is destroyed here, since nothing will
                        // compare it.
                        if (ctx.Operation == (short)DfuNative.Operation.UPLOAD)
                        {
                            if (bufferedImage != IntPtr.Zero)
                            {
                                DfuNative.STDFUFILES_DestroyImage(ref bufferedImage);
                                bufferedImage = IntPtr.Zero;
                            }
                        }
                        
                        // For UPLOAD this is the read-back image; the file copy in bufferedImage
                        // was freed separately above.
                        DfuNative.STDFUFILES_DestroyImage(ref ctx.hImage);
                        // Later ticks skip polling from now on.
                        operationCode = 0;
                        // Checked again after StopOperation, which may have updated ctx.
                        if (ctx.ErrorCode != (uint)DfuNative.DfuPrtError.NOERROR)
                        {
                            stopTimer();
                            Log.Error("Error {0} in operation status context", ctx.ErrorCode);
                            // The code is sent as eight hex digits, e.g. error code 0x1F gives
                            // "0000001F".
                            if (ctx.Operation != (short)DfuNative.Operation.RETURN && EventResult != null)
                                EventResult(ResultType.SystemError, string.Format("{0:X8}", ctx.ErrorCode));
                        }
                    }
                    else
                    {
                        // Progress is reported for every successful poll, including the one at
                        // 100%.
                        if (EventProgress != null)
                            EventProgress((DfuNative.Operation)ctx.Operation, ctx.Percent);

                        // Phases chain on completion: ERASE, then UPGRADE, then UPLOAD to verify,
                        // then RETURN to leave DFU mode. All of them reuse the one running timer.
                        if (ctx.Percent == 100)
                        {
                            // The context returned by the status call is reused; only Operation
                            // and hImage change before the relaunch, after the erase image has
                            // been destroyed.
                            if (ctx.Operation == (short)DfuNative.Operation.ERASE)
                            {
                                Log.Info("Erase finished");
                                // Now upgrade
                                err = DfuNative.STDFUPRT_StopOperation(operationCode, ref ctx);
                                DfuNative.STDFUFILES_DestroyImage(ref ctx.hImage);
                                ctx.Operation = (short)DfuNative.Operation.UPGRADE;
                                ctx.hImage = bufferedImage;

                                // operationCode is replaced by the handle of the UPGRADE, so the
                                // next ticks poll that one.
                                err = DfuNative.STDFUPRT_LaunchOperation(ref ctx, ref operationCode);
                                if (err != DfuNative.DfuPrtError.NOERROR)
                                {
                                    // A failed UPGRADE launch is reported only through EventInfo.
                                    reportInfo(Properties.Resources.msgErrLaunchingUpgrade, true);
                                    Log.Error("Error {0} calling ", err);
                                }
                            }
                            else if (ctx.Operation == (short)DfuNative.Operation.UPGRADE)
                            {
                                // The UPGRADE image (bufferedImage) is destroyed by LaunchVerify,
                                // not here.
                                Log.Info("Upgrade finished");
                                // Stopped and cleared first so the finished upgrade is not polled
                                // again; LaunchVerify stores a new handle and destroys bufferedImage.
                                // The timer is still enabled, so the startTimer call there does
                                // nothing.
                                err = DfuNative.STDFUPRT_StopOperation(operationCode, ref ctx);
                                operationCode = 0;
                                // Starts the read-back with a new image loaded from the same file.
                                LaunchVerify();
                            }
                            else if (ctx.Operation == (short)DfuNative.Operation.UPLOAD)
                            {
                                // The UPLOAD has filled ctx.hImage with the device content.
                                Log.Info("Upload finished");
                                err = DfuNative.STDFUPRT_StopOperation(operationCode, ref ctx);
                                operationCode = 0;
                                // Polling stops here. LeaveDfuMode below starts the timer again
                                // for the RETURN phase.
                                stopTimer();

                                // verify returns true on any difference, on a read error, or when
                                // no element had data.
                                bool diff = verify(ctx);
                                // Both the read-back image and the file copy are compared now.
                                DfuNative.STDFUFILES_DestroyImage(ref ctx.hImage);
                                // Destroying bufferedImage and then clearing the field keeps the
                                // next LaunchUpgrade or LaunchVerify from destroying it again.
                                DfuNative.STDFUFILES_DestroyImage(ref bufferedImage);
                                bufferedImage = IntPtr.Zero;
                                if (!diff)
                                {
                                    reportInfo(Properties.Resources.msgVerifyOK, false);
                                    Log.Info("Verify OK");
                                    // Blocks the dispatcher thread for one second before the
                                    // result is raised and RETURN is launched.
                                    Thread.Sleep(1000);
                                    // "UF Bootloader before V1.2 is resetting itself when leaving dfu mode"
                                    if (EventResult != null)
                                        EventResult(ResultType.Ok);
                                    // Listeners are told of success before the RETURN operation is
                                    // launched.
                                    LeaveDfuMode();
                                }
                                else
                                {
                                    // With a failed verify LeaveDfuMode is not called, so the
                                    // device is left in DFU mode.
                                    if (EventResult != null)
                                        EventResult(ResultType.VerifyFailed);
                                }
                            }
                            else if (ctx.Operation == (short)DfuNative.Operation.RETURN)
                            {
                                // End of the chain: nothing more is launched and the timer stops
                                // until the next launch.
                                Log.Info("DFU mode left");
                                operationCode = 0;
                                stopTimer();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; the timer keeps its state, so polling goes on if it
                // was running.
                Log.Error("Exception in timer_Tick: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Compares the elements of the read-back image with those of bufferedImage, matched by
        /// index. diff starts true and is set false only when an element with data is compared, so
        /// zero elements returns true; mismatch stays true once any byte differs, e.g. element 0
        /// differs and element 1 matches, which resets diff to false, yet the result is still true.
        /// </summary>
        private bool verify(DfuNative.DFUThreadContext context)
        {
            // Default handles are unallocated, so the finally block frees only what is still
            // pinned.
            GCHandle deviceDataHandle = new GCHandle();
            GCHandle fileDataHandle = new GCHandle();
            bool diff = true;
            bool mismatch = false;
            try
            {
                uint nbElements = 0;

                // The element count comes from the device image only.
                DfuNative.DfuFilesError err = DfuNative.STDFUFILES_GetImageNbElement(context.hImage, ref nbElements);
                if (err == DfuNative.DfuFilesError.NOERROR)
                {
                    for (uint i = 0; i < nbElements; i++)
                    {
                        DfuNative.DFUIMAGEELEMENT imgElement = new DfuNative.DFUIMAGEELEMENT();
                        DfuNative.DFUIMAGEELEMENT bufElement = new DfuNative.DFUIMAGEELEMENT();
                        // The first call, with Data unset, supplies dwDataLength; the second call
                        // below has Data pointing at a pinned array of that size.
                        err = DfuNative.STDFUFILES_GetImageElement(context.hImage, i, ref imgElement);
                        if (err == DfuNative.DfuFilesError.NOERROR)
                        {
                            var deviceData = new Byte[imgElement.dwDataLength];

                            // Pinning keeps the array at a fixed address while the native call
                            // writes into it.
                            deviceDataHandle = GCHandle.Alloc(deviceData, GCHandleType.Pinned);
                            imgElement.Data = Marshal.UnsafeAddrOfPinnedArrayElement(deviceData, 0);

                            err = DfuNative.STDFUFILES_GetImageElement(context.hImage, i, ref imgElement);
                            if (err == DfuNative.DfuFilesError.NOERROR)
                            {
                                // The file array is sized from the device element's length, and
                                // bufElement.Data points into it.
                                var fileData = new Byte[imgElement.dwDataLength];
                                fileDataHandle = GCHandle.Alloc(fileData, GCHandleType.Pinned);
                                bufElement.Data = Marshal.UnsafeAddrOfPinnedArrayElement(fileData, 0);

                                err = DfuNative.STDFUFILES_GetImageElement(bufferedImage, i, ref bufElement);
                                if (err == DfuNative.DfuFilesError.NOERROR)
                                {
                                    if (imgElement.dwDataLength > 0)
                                        diff = false;

                                    // Stops at the first differing byte of an element; j is the
                                    // offset inside that element, e.g. a difference at the 17th
                                    // byte logs 00000010.
                                    for (int j = 0; j < imgElement.dwDataLength; j++)
                                    {
                                        if (fileData[j] != deviceData[j])
                                        {
                                            Log.Error("Difference found at address {0:X8}, File:{1:X2}, Device:{2:X2}", j, fileData[j], deviceData[j]);
                                            diff = true;
                                            mismatch = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    reportInfo(Properties.Resources.msgErrReadingImageFromFile, true);
                                    Log.Error("Error {0} calling STDFUFILES_GetImageElement", err);
                                }

                                // Freed on every pass because the next element reassigns both
                                // handles; without this, earlier arrays would stay pinned.
                                if (deviceDataHandle.IsAllocated) deviceDataHandle.Free();
                                if (fileDataHandle.IsAllocated) fileDataHandle.Free();
                            }
                            else
                            {
                                if (deviceDataHandle.IsAllocated) deviceDataHandle.Free();
                                reportInfo(Properties.Resources.msgErrReadingImageFromFile, true);
                                Log.Error("Error {0} calling STDFUFILES_GetImageElement", err);
                            }
                        }
                        else
                        {
                            reportInfo(Properties.Resources.msgErrReadingImageFromFile, true);
                            Log.Error("Error {0} calling STDFUFILES_GetImageElement", err);
                        }
                    }
                }
                else
                {
                    reportInfo(Properties.Resources.msgErrReadingImageFromFile, true);
                    Log.Error("Error {0} calling STDFUFILES_GetImageNbElement", err);
                }
            }
            catch (Exception ex)
            {
                reportInfo(Properties.Resources.msgErrVerifyException, true);
                Log.Error("Error {0} in verify", ex.Message);
            }
            finally
            {
                // Covers exceptions raised between Alloc and the per-element Free calls.
                if (deviceDataHandle.IsAllocated) deviceDataHandle.Free();
                if (fileDataHandle.IsAllocated) fileDataHandle.Free();
            }
            // diff covers read errors and empty images, mismatch any byte difference in an earlier
            // element.
            return diff || mismatch;
        }

        /// <summary>
        /// Returns the first image with alternate 0 from the file, or Zero; the caller owns the
        /// returned handle. Images with another alternate are destroyed, and errors are reported
        /// through EventInfo.
        /// </summary>
        private IntPtr readImageFromFile(string fileName)
        {
            IntPtr dfuImage = IntPtr.Zero;
            try
            {
                IntPtr dfuFile;
                ushort vid, pid, bcd;
                byte nbTargets;
                DfuNative.DfuFilesError error = DfuNative.STDFUFILES_OpenExistingDFUFile(fileName, out dfuFile, out vid, out pid, out bcd, out nbTargets);
                if (error == DfuNative.DfuFilesError.NOERROR)
                {
                    // Formatted the same way as the constants, e.g. 0x483 gives "0483", so equal
                    // IDs compare equal as text; a different ID only logs a warning and the image
                    // is still used.
                    string fileVid = string.Format("{0:X4}", vid);
                    string filePid = string.Format("{0:X4}", pid);
                    // Compare vid and pid with the file compabaility
                    if ((fileVid != VID) || (filePid != PID))
                        Log.Warning("VID/PID file ({0:X4}:{1:X4}) different from the device one ({2:X4}:{3:X4})", fileVid, filePid, VID, PID);

                    // Targets are read in file order and the loop ends at the first alternate 0.
                    for (int i = 0; i < nbTargets; i++)
                    {
                        IntPtr image;
                        error = DfuNative.STDFUFILES_ReadImageFromDFUFile(dfuFile, i, out image);
                        if (error == DfuNative.DfuFilesError.NOERROR)
                        {
                            byte alternate;
                            error = DfuNative.STDFUFILES_GetImageAlternate(image, out alternate);
                            if (error == DfuNative.DfuFilesError.NOERROR)
                            {
                                // only alternate 0 is managed
                                if (alternate == 0)
                                {
                                    // The break comes before the DestroyImage below, so the kept
                                    // image is not destroyed.
                                    dfuImage = image;
                                    break;
                                }
                            }
                            else 
                            {
                                reportInfo(Properties.Resources.msgErrReadingImageFromFile, true);
                                Log.Error("Error {0} calling STDFUFILES_GetImageAlternate", error);
                            }
                            // Reached only for images that are not returned.
                            error = DfuNative.STDFUFILES_DestroyImage(ref image);
                        }
                        else
                        {
                            reportInfo(Properties.Resources.msgErrReadingImageFromFile, true);
                            Log.Error("Error {0} calling STDFUFILES_ReadImageFromDFUFile", error);
                        }
                    }
                    // The file handle is closed while the returned image handle is kept.
                    error = DfuNative.STDFUFILES_CloseDFUFile(dfuFile);
                }
                else
                {
                    reportInfo(Properties.Resources.msgErrReadingFileProperties, true);
                    Log.Error("Error {0} calling STDFUFILES_OpenExistingDFUFile ({1})", error, fileName);
                }
            }
            catch (Exception ex)
            {
                reportInfo(Properties.Resources.msgErrReadFileException, true);
                Log.Error("Error {0} in readImageFromFile", ex.Message);
            }
            
            // Zero if the file could not be opened, had no alternate 0 image, or threw.
            return dfuImage;
        }

        /// <summary>
        /// Writes the chosen path straight into dfuFileName, even when an error message is
        /// returned; FileVersion changes only when there is no error.
        /// </summary>
        private void readFileProperties()
        {
            string errMsg;
            Version version;
            GetFileInfo(out version, out dfuFileName, out errMsg);
            if (!string.IsNullOrEmpty(errMsg))
                reportInfo(errMsg, true);
            else FileVersion = version;
        }

        /// <summary>
        /// Keeps the device's memory mapping of alternate 0 in devMapping, which filters the images
        /// of every operation. The mapping stays allocated by the library, as pSectors points into it.
        /// </summary>
        private unsafe void readDriverProperties()
        {
            // Set by the library to an array with nbAlternates entries.
            DfuNative.MAPPING* mapping = null;
            uint nbAlternates;
            // The mapping is read from the device at devicePath, so that path must be set first.
            DfuNative.DfuPrtError err = DfuNative.STDFUPRT_CreateMappingFromDevice(devicePath, ref mapping, out nbAlternates);
            if (err == DfuNative.DfuPrtError.NOERROR)
            {
                for (uint i = 0; i < nbAlternates; i++)
                {
                    // only alternate 0 is managed
                    if (mapping[i].nAlternate == 0)
                    {
                        // The entry is copied into devMapping; if no entry has alternate 0,
                        // devMapping keeps its previous value.
                        devMapping = mapping[i];
                        break;
                    }
                }
            }
            else
                Log.Error("Error {0} calling STDFUPRT_CreateMappingFromDevice", err);
        }

        #region Utils
        /// <summary>
        /// maxSize is a byte count; the bytes are decoded as UTF-16, so "A\0B\0\0" as two-byte
        /// characters gives ["A","B"], and RemoveEmptyEntries drops the trailing terminators of a
        /// multi-string.
        /// </summary>
        private string[] extractStrings(byte[] buffer, int maxSize)
        {
            string res = Encoding.Unicode.GetString(buffer, 0, maxSize);
            return res.Split(new char[] {'\0'}, StringSplitOptions.RemoveEmptyEntries);
        }
        
        /// <summary>
        /// The two halves of a four-character string are parsed as decimal, e.g. "0102" gives 1.2
        /// and "2200" gives 22.0; any other length returns null.
        /// </summary>
        private static Version bcdToVersion(string bcdRevision)
        {
            if (bcdRevision.Length == 4)
            {
                // BCD revisions are represented as {major}.{minor}.
                string major = bcdRevision.Substring(0, 2);
                string minor = bcdRevision.Substring(2);
                int majorValue = int.Parse(major);
                int minorValue = int.Parse(minor);
                return new Version(majorValue, minorValue);
            }
            
            return null;
        }
        
        /// <summary>
        /// Skips the call when no listener is subscribed.
        /// </summary>
        private void reportInfo(string info, bool error)
        {
            if (EventInfo != null)
                EventInfo(info, error);
        }
        #endregion
    }
}
