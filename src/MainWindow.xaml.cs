using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

using FensaZa.Controls;
using FensaZa.Dfu;
using FensaZa.UsbDevice;

namespace FensaZa
{
    /// <summary>
    /// Creates the device, the DFU device and the two controls, and joins them to the USB
    /// notifications and the buttons.
    /// </summary>
    public partial class MainWindow : Window
    {
        private Device device;
        private DfuDevice dfuDevice;
        private CtrlCustomCmd ctrlCustomCmd;
        /// <summary>
        /// Set while the port thread stops, so that the record starts once it reports Idle.
        /// </summary>
        private bool recordPending;

        public MainWindow()
        {
            InitializeComponent();
            App app = Application.Current as App;

            // ST's virtual COM port
            device = new Device("0483", "5740");
            dfuDevice = new DfuDevice();

            CtrlTrace ctrlTrace = new CtrlTrace(device);
            traceHost.Content = ctrlTrace;
            Log.TraceControl = ctrlTrace;

            // Collapsed until the user opens it: the control reloads its file when it turns Visible.
            ctrlCustomCmd = new CtrlCustomCmd(device);
            ctrlCustomCmd.Visibility = Visibility.Collapsed;
            customCmdHost.Content = ctrlCustomCmd;

            // Device events come on the device thread.
            device.EventStateChange += (from, to, info) => Dispatcher.BeginInvoke(new Action(() => device_StateChange(to, info)));
            device.EventProgress += nbrBytes => Dispatcher.BeginInvoke(new Action(() => txtBytes.Text = string.Format("Bytes: {0}", nbrBytes)));
            device.EventError += (errorCode, data) => Dispatcher.BeginInvoke(new Action(() => txtError.Text = string.Format("Error: {0}", errorCode)));

            dfuDevice.EventProgress += dfuDevice_Progress;
            dfuDevice.EventInfo += dfuDevice_Info;
            dfuDevice.EventResult += dfuDevice_Result;

            cmbDolbyOption.ItemsSource = Enum.GetValues(typeof(Command.DolbyOption));
            cmbDolbyOption.SelectedIndex = 0;
            cmbPosition.ItemsSource = Enum.GetValues(typeof(Command.Position));
            cmbPosition.SelectedIndex = 0;

            txtPathRecord.Text = Directory.GetCurrentDirectory();

            BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/Images/Device.png"));
            imgDevice.Source = image;
            if (app.ExtendedMode)
            {
                pnlExtended.Visibility = Visibility.Visible;
                imgDevice.Source = app.ColorImage(image);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(wndProc);
            UsbNotification.RegisterUsbDeviceNotification(source.Handle);
        }

        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!device.IsDriverInstalled())
            {
                Log.Warning("STMicroelectronics Virtual COM Port driver is not installed");
            }

            readDeviceProperties();
            if (device.IsConnected())
            {
                startDevice();
            }

            Version version;
            string fileName, errorMsg;
            DfuDevice.GetFileInfo(out version, out fileName, out errorMsg);
            txtDfuFile.Text = string.IsNullOrEmpty(errorMsg) ? string.Format("Firmware {0}: {1}", version, fileName) : errorMsg;
        }

        private void window_Closing(object sender, CancelEventArgs e)
        {
            UsbNotification.UnregisterUsbDeviceNotification();
            device.Stop();
        }

        private IntPtr wndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == UsbNotification.WM_DEVICECHANGE)
            {
                int change = wParam.ToInt32();
                if (change == UsbNotification.DBT_DEVICEARRIVAL || change == UsbNotification.DBT_DEVICEREMOVECOMPLETE)
                {
                    string deviceName = UsbNotification.GetDeviceName(lParam);
                    bool arrival = change == UsbNotification.DBT_DEVICEARRIVAL;

                    if (device.IsThisDevice(deviceName))
                    {
                        if (arrival)
                        {
                            readDeviceProperties();
                            if (device.IsConnected() && !device.IsUploading)
                            {
                                startDevice();
                            }
                        }
                        else
                        {
                            device.Stop();
                        }
                    }
                    else if (arrival && dfuDevice.IsThisDevice(deviceName))
                    {
                        dfuDevice.ReadProperties();
                        if (dfuDevice.Connected)
                        {
                            dfuDevice.LaunchUpgrade();
                        }
                    }
                }
            }
            return IntPtr.Zero;
        }

        private void readDeviceProperties()
        {
            device.ReadProperties();
            txtDevice.Text = string.Format("{0}  {1}  {2}", device.ComPort, device.DriverDescrName, device.Revision);
        }

        private void startDevice()
        {
            device.DeviceMode = Device.Mode.Idle;
            device.Start(false);
        }

        private void startRecord()
        {
            device.Start(true);
            device.AddCommand(new Command(Command.CmdType.StartRecordMode));
        }

        private void device_StateChange(Device.State to, string info)
        {
            txtState.Text = string.Format("State: {0}", to);

            if (to == Device.State.UploadHalted)
            {
                txtRecordFile.Text = info;
            }
            else if (to == Device.State.Idle && recordPending)
            {
                recordPending = false;
                startRecord();
            }
        }

        /// <summary>
        /// Commands are queued only while the device is connected; otherwise this warns.
        /// </summary>
        private bool deviceConnected()
        {
            if (device.IsConnected())
            {
                return true;
            }

            Log.Warning("Device is not connected");
            return false;
        }

        private void butFactory_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnected())
            {
                device.AddCommand(new Command(Command.CmdType.StartFactoryMode));
            }
        }

        private void butFirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            // In DFU mode the port thread no longer parses what it reads.
            if (deviceConnected())
            {
                device.AddCommand(new Command(Command.CmdType.StartDfuMode));
                device.DeviceMode = Device.Mode.Dfu;
            }
        }

        private void butDolby_Click(object sender, RoutedEventArgs e)
        {
            Command.DolbyOption option = (Command.DolbyOption)cmbDolbyOption.SelectedItem;
            Command.Position position = (Command.Position)cmbPosition.SelectedItem;
            bool on = chkDolbyOn.IsChecked == true;
            object[] parameters;

            if (option == Command.DolbyOption.CertMode || option == Command.DolbyOption.BassMgmnt)
            {
                parameters = new object[] { option, on };
            }
            else if (option == Command.DolbyOption.BassMute)
            {
                parameters = new object[] { option, position, on };
            }
            else
            {
                float dB;
                if (!float.TryParse(txtDolbyDb.Text, out dB))
                {
                    Log.Error("Illegal dB value: {0}", txtDolbyDb.Text);
                    return;
                }
                parameters = option == Command.DolbyOption.LevelTrim ? new object[] { option, position, dB } : new object[] { option, dB };
            }

            if (deviceConnected())
            {
                device.AddCommand(new Command(Command.CmdType.DolbyCertMode, parameters));
            }
        }

        private void butCustomCmd_Toggled(object sender, RoutedEventArgs e)
        {
            ctrlCustomCmd.Visibility = ((ToggleButton)sender).IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void txtPathRecord_TextChanged(object sender, TextChangedEventArgs e)
        {
            device.PathRecord = txtPathRecord.Text;
        }

        private void butStartRecord_Click(object sender, RoutedEventArgs e)
        {
            if (!deviceConnected())
            {
                return;
            }

            if (device.IsUploading)
            {
                recordPending = true;
                device.Stop();
            }
            else
            {
                startRecord();
            }
        }

        private void butStopRecord_Click(object sender, RoutedEventArgs e)
        {
            device.Stop();
        }

        private void dfuDevice_Progress(DfuNative.Operation operation, int percent)
        {
            txtDfuOperation.Text = operation.ToString();
            prgDfu.Value = percent;
        }

        private void dfuDevice_Info(string info, bool error)
        {
            txtDfuInfo.Text = info;
            if (error)
            {
                Log.Error("{0}", info);
            }
        }

        private void dfuDevice_Result(DfuDevice.ResultType result, string errMsg)
        {
            txtDfuResult.Text = string.Format("{0} {1}", result, errMsg);
        }
    }
}
