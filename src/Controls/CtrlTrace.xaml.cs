/*
 * A WPF user control that keeps a growing log of timestamped, typed messages. Callers on any
 * thread pass batches to AddTraceItems, which moves the work onto the UI thread, appends each item
 * to the observable collection and then selects and scrolls to the newest entry. The clear button
 * empties the collection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;

using FensaZa.UsbDevice;
using System.Windows.Threading;

namespace FensaZa.Controls
{
    public partial class CtrlTrace : UserControl
    {
        public ObservableCollection<TraceItem> traceItems { get; set; }
        public delegate void DelTrace(List<TraceItem> traceItems);

        private Device device;


        public class TraceItem
        {
            public enum TraceType
            {
                Trace = 0,
                CmdRequest = 1,
                CmdReply = 2,
                Info = 3,
                Warning = 4,
                Error = 5
            }

            public TraceItem(TraceType type, string format, params object[] parameters)
            {
                DateTime = DateTime.Now;
                // The message is formatted once, at creation, so a format string naming more
                // placeholders than the parameters supplied throws here.
                Message = string.Format(format, parameters);
                Type = type;
            }

            public DateTime DateTime { get; set; }

            public string Message { get; set; }

            public TraceType Type { get; set; }
        }

        public CtrlTrace()
        {
            InitializeComponent();
            traceItems = new ObservableCollection<TraceItem>();
        }

        public CtrlTrace(Device device) : this()
        {
            this.device = device;
        }

        public void AddTraceItems(List<TraceItem> traceItems)
        {
            // Off the UI thread, the method re-enters itself through Dispatcher.Invoke, which
            // blocks the caller until the items are added.
            if (Dispatcher.CheckAccess())
            {
                foreach (TraceItem traceItem in traceItems)
                {
                    this.traceItems.Add(traceItem);
                }

                // scroll to end
                traceList.SelectedIndex = traceList.Items.Count - 1;
                // If the list is empty, Count - 1 gives -1, which clears the selection instead of
                // picking an item.
                traceList.ScrollIntoView(traceList.SelectedItem);
            }
            else
            {
                Dispatcher.Invoke(new DelTrace(AddTraceItems), new object[] {traceItems});
            }
        }

        private void butClear_Click(object sender, RoutedEventArgs e)
        {
            // Clear raises a single reset notification for all the items at once.
            traceItems.Clear();
        }
    }
}
