/*
 * Collects the input for adding ping targets, a scan range or a config file in a dialog window
 * whose controls bind to a MyResult instance. The constructor makes that instance the DataContext,
 * so bindings write typed text straight into its string properties, and the event handlers copy
 * combo box and toggle states into it. MyResult turns that text into numbers and flags such as
 * IsHost, IsPort and IsScan, and assigning ConfigFiles fills the config file list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using JetBrains.Annotations;

namespace Plong
{
    /// <summary>
    /// Interaktionslogik für AddPingItem.xaml
    /// </summary>
    public partial class AddPingItem
    {
        /// <summary>
        /// String, Path
        /// </summary>
        private Dictionary<string, string> _configFiles;

        public AddPingItem()

        {
            Result = new MyResult();
            InitializeComponent();
            // XAML bindings without their own source resolve against Result, so input lands in its
            // properties without extra code.
            DataContext = Result;
            
        }

        internal MyResult Result { get; set; }

        public Dictionary<string,string> ConfigFiles
        {
            get => _configFiles;
            set
            {
                _configFiles = value;
                // Each assignment refills the combo box with the key names only; the paths stay in
                // the dictionary for the selection handler to look up.
                ConfFileBox.ItemsSource = ConfigFileNames;
            }
        }

        public List<string> ConfigFileNames
        {
            // Builds a new list of the keys on each read, so it does not follow later changes to
            // the dictionary; ConfigFiles must be set before this is read.
            get => new List<string>(ConfigFiles.Keys);
        }

        internal class MyResult : INotifyPropertyChanged
        {
            public string Address { get; set; } = "";
            public string PortStr { get; set; } = "";
            /// <summary>
            /// Port and the other int properties below are recomputed from their text on each read.
            /// </summary>
            public int Port => strInt(PortStr);

            public string Description { get; set; } = "";

            public string IpA { get; set; } = "";
            public string IpD1 { get; set; } = "1";
            public string IpD2 { get; set; } = "254";
            public string ScanPortStr { get; set; } = "0";

            /// <summary>
            /// Returns 0 for blank, non-numeric or out-of-range text: "8080" gives 8080, "80a"
            /// gives 0, and "3000000000" overflows Int32 and gives 0.
            /// </summary>
            private int strInt(string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return 0;
                try
                {
                    return Convert.ToInt32(s);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            public int ScanPort => strInt(ScanPortStr);
            public int IpD1i => strInt(IpD1);
            public int IpD2i => strInt(IpD2);

            public string ConfFilePath { get; set; } = "";
            public bool ConfFileAppend { get; set; } = false;
            /// <summary>
            /// A port of 0, a negative number or unparsable text all count as no port.
            /// </summary>
            public bool IsPort => Port > 0;
            public bool IsHost => !string.IsNullOrWhiteSpace(Address);
            public bool ScanAddOnlyOnline { get; set; } = true;
            /// <summary>
            /// IpD1 and IpD2 default to "1" and "254", so with unchanged defaults only IpA decides
            /// this; the fields are not checked to be numbers here.
            /// </summary>
            public bool IsScan => !string.IsNullOrWhiteSpace(IpA) && !string.IsNullOrWhiteSpace(IpD1) && !string.IsNullOrWhiteSpace(IpD2);

            public event PropertyChangedEventHandler PropertyChanged;

            [NotifyPropertyChangedInvocator]
            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog; Result keeps whatever the bindings and handlers have written.
            Close();
        }

        private void ConfFileBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                try
                {
                    // Looks up the path for the first newly selected name; a name missing from
                    // ConfigFiles throws KeyNotFoundException, which is swallowed, so ConfFilePath
                    // keeps its previous value.
                    Result.ConfFilePath = ConfigFiles[e.AddedItems[0].ToString()];
                }
                catch (Exception)
                {
                }
            }
        }

        private void ToggleButton_OnChecked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; the indeterminate state (null) counts as false.
            Result.ConfFileAppend = ConfFileAppend.IsChecked.HasValue && ConfFileAppend.IsChecked.Value;
        }

        private void OnlyOnlineButton_OnChecked(object sender, RoutedEventArgs e)
        {
            // Same mapping as for ConfFileAppend: a null IsChecked counts as false.
            Result.ScanAddOnlyOnline = onlyOnline.IsChecked.HasValue && onlyOnline.IsChecked.Value;
        }
    }
}
