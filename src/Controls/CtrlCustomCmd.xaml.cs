/*
 * Shows user-defined device commands as a two-level TreeView of groups and their commands, and
 * queues a clicked command to the USB device. When the control becomes visible and a device was
 * supplied, the group list is reread from an XML file and the tree is rebuilt from it. Each
 * command node's header Border carries its CustomCommand in the Tag, which the mouse handler reads
 * back to build a Custom-type Command from the stored bytes. Load and save failures are logged as
 * warnings rather than thrown.
 */
namespace FensaZa.Controls
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Text;
    using FensaZa.UsbDevice;

    /// <summary>
    /// Interaction logic for CtrlCustomCmd.xaml
    /// </summary>
    public partial class CtrlCustomCmd : UserControl
    {
        /// <summary>
        /// Cast from Application.Current; createGroup and createCommand read their background
        /// brushes from its resources.
        /// </summary>
        private App app = null;
        private Device device = null;
        /// <summary>
        /// A relative name, so it resolves against the process's current directory; the warnings
        /// log the resolved full path.
        /// </summary>
        private string custCmdFileName = "CustomCommands.xml";
               
        public CtrlCustomCmd()
        {
            this.InitializeComponent();
            this.app = Application.Current as App;
            this.Groups = new ObservableCollection<CustomGroup>();
        }

        /// <summary>
        /// Only this constructor sets the device; with the parameterless one, OnPropertyChanged
        /// returns early and the tree stays empty.
        /// </summary>
        public CtrlCustomCmd(Device device) : this()
        {
            this.device = device;
        }

        public ObservableCollection<CustomGroup> Groups { get; set; }

        private void ctrlCustomCmd_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void ctrlCustomCmd_Unloaded(object sender, RoutedEventArgs e)
        {            
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (this.device is null) return;

            if (e.Property == UserControl.VisibilityProperty)
            {
                // Runs on every change to Visible, so each showing rereads the file and rebuilds
                // the tree, picking up any edits made to the file in between.
                if ((Visibility)e.NewValue == Visibility.Visible)
                {
                    this.loadCustomCmdConfig();
                    this.populateTreeView();
                }
            }
        }

        /// <summary>
        /// Appends two sample groups with two commands each to Groups, then serializes the whole
        /// collection to the file.
        /// </summary>
        private void saveCustomCmdConfig()
        {
            try
            {
                var g = new CustomGroup();
                g.Name = "HDMI commands";
                g.Commands = new ObservableCollection<CustomCommand>();
                this.Groups.Add(g);
                var c = new CustomCommand();
                c.Description = "Increase volume";
                c.Data = new byte[] { 0xAA, 0xBB, 0xAC };
                g.Commands.Add(c);
                c = new CustomCommand();
                c.Description = "Mute channel 1";
                c.Data = new byte[] { 0x0A, 0x56, 0x32, 0x55 };
                g.Commands.Add(c);
                g = new CustomGroup();
                g.Name = "AUX commands";
                g.Commands = new ObservableCollection<CustomCommand>();
                this.Groups.Add(g);
                c = new CustomCommand();
                c.Description = "Switch output";
                c.Data = new byte[] { 0x01, 0x02, 0x03, 0x08 };
                g.Commands.Add(c);
                c = new CustomCommand();
                c.Description = "Enable Dolby";
                c.Data = new byte[] { 0x23, 0x45, 0x67, 0x89 };
                g.Commands.Add(c);

                Common.Utilities.ObjectToXmlFile(this.custCmdFileName, this.Groups);
            }
            catch (Exception)
            {
                Log.Warning("Error saving custom commands configuration file: {0}", System.IO.Path.GetFullPath(this.custCmdFileName));
            }            
        }

        private void loadCustomCmdConfig()
        {
            try
            {
                // Replaces the collection object rather than filling it; if reading throws, the
                // previous Groups (initially empty) is kept and the tree is built from that.
                this.Groups = Common.Utilities.XmlFileToObject<ObservableCollection<CustomGroup>>(this.custCmdFileName);
            }
            catch (Exception)
            {
                Log.Warning("Error loading custom commands configuration file: {0}", System.IO.Path.GetFullPath(this.custCmdFileName));
            }
        }

        private TreeViewItem createGroup(CustomGroup group)
        {
            var tvi = new TreeViewItem();

            // Create a border
            var b = new Border();
            b.Margin = new Thickness(6);
            b.BorderBrush = Brushes.SteelBlue;
            b.BorderThickness = new Thickness(2);
            // The as cast leaves the background null if the resource key is missing or holds a
            // different brush type.
            b.Background = this.app.Resources["XfBrushGroup"] as SolidColorBrush;
            b.CornerRadius = new CornerRadius(10);
            tvi.Header = b;

            // Create a stack panel on the border
            var sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;
            b.Child = sp;

            // Create a name
            var tb = new TextBlock();
            tb.Text = group.Name;
            tb.Margin = new Thickness(6);
            tb.FontSize = 15;
            tb.Foreground = Brushes.Ivory;
            sp.Children.Add(tb);

            return tvi;
        }

        private TreeViewItem createCommand(CustomCommand command)
        {
            var tvi = new TreeViewItem();

            // Create a border
            var b = new Border();
            b.Margin = new Thickness(6);
            b.BorderBrush = Brushes.Orange;
            b.BorderThickness = new Thickness(2);
            b.Background = this.app.Resources["XfBrushCommand"] as SolidColorBrush;
            // The Tag is how command_MouseDown finds which command was clicked; the handler is
            // attached to this same Border.
            b.Tag = command;
            b.MouseDown += this.command_MouseDown;
            tvi.Header = b;

            // Create a stack panel on the border
            var sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;
            b.Child = sp;

            // Create a name
            var tb = new TextBlock();
            tb.Text = command.Description;
            tb.Margin = new Thickness(3);
            tb.Foreground = Brushes.LightGray;
            tb.VerticalAlignment = VerticalAlignment.Bottom;
            tb.FontSize = 15;
            sp.Children.Add(tb);

            // Create a hex text
            var cmdHex = new StringBuilder();
            // The display text is a leading count of Data.Length + 1, then the data bytes, then a
            // checksum that is the byte sum of the count and every data byte, wrapping at 256. For
            // data 01 02 03 08 the text is 05 01 02 03 08 13, since 5+1+2+3+8 = 19 = 0x13.
            var cs = (byte)(command.Data.Length + 1);
            cmdHex.Append(string.Format("{0:X2} ", command.Data.Length + 1));
            foreach (var item in command.Data)
            {
                cmdHex.Append(string.Format("{0:X2} ", item));
                cs += item;
            }
            cmdHex.Append(string.Format("{0:X2} ", cs));
            // Only this TextBlock shows the count and checksum; the mouse handler sends just Data.
            tb = new TextBlock();
            tb.Text = cmdHex.ToString();
            tb.Margin = new Thickness(3);
            tb.Foreground = Brushes.SteelBlue;
            tb.VerticalAlignment = VerticalAlignment.Bottom;
            sp.Children.Add(tb);

            return tvi;
        }

        /// <summary>
        /// Walks up the logical Parent chain, starting with the element itself. It returns the
        /// first element of type T, or null once the chain ends without a match.
        /// </summary>
        static public T parentElement<T>(FrameworkElement fwe) where T: FrameworkElement
        {
            while (fwe != null)
            {
                if (fwe is T)
                {
                    return fwe as T;
                }
                fwe = fwe.Parent as FrameworkElement;
            }

            return null;
        }

        /// <summary>
        /// Fires for any mouse button pressed on a command header.
        /// </summary>
        private void command_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // This MouseEvent is handled for individual commands inside the TreeView.
            // Here we get the original sender where the event is first triggered
            var fwe = (sender as FrameworkElement);
            if (fwe != null)
            {
                // Get the border parent where we placed our command as Tag object
                var border = parentElement<Border>(fwe);
                if (border != null)
                {
                    // Get the command object from the Tag
                    var cc = border.Tag as CustomCommand;
                    if (cc != null)
                    {
                        Log.Info("Command: {0}", cc.Description);

                        // Send it
                        if (this.device.IsConnected())
                        {
                            var c = new Command(Command.CmdType.Custom, cc.Data);

                            this.device.AddCommand(c);
                        }
                        else
                        {
                            Log.Warning("Device is not connected");
                        }
                    }
                }
            }
        }

        private void populateTreeView()
        {
            // Clearing first keeps repeated visibility changes from stacking duplicate nodes.
            this.trvGroups.Items.Clear();

            foreach (var group in this.Groups)
            {
                var tvi = createGroup(group);
                this.trvGroups.Items.Add(tvi);
                // Each command becomes a child node of its group's item, which gives the two-level
                // tree.
                foreach (var command in group.Commands)
                {
                    var subtvi = createCommand(command);
                    tvi.Items.Add(subtvi);
                }
            }
        }
    }
}
