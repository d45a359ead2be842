/*
 * Defines WPF controls for the device panel: a styled button that lays out one device's picture,
 * name, version, address or simulation path and type in a grid, a text box that carries an array
 * of register descriptors, and event arguments holding old, new and maximum state values. The
 * button's constructor copies its inputs into fields and only then builds the grid from them.
 * Labels such as the address caption come from the shared Singleton_TextHandler instance.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using Integrator.lowLevel;
using Spectr;
using System.Collections.Generic;

namespace Integrator
{
    /// <summary>
    /// Its content is built once, in the constructor; the shown members never rebuild it when
    /// fields change later.
    /// </summary>
    class DeviceButton : Button
    {
        #region --Param--
        string _deviceName;
        string _version;
        string _path;  // only for device with sim ves
        BitmapImage _image;
        byte _address;
        string _typeOfDevice;
        bool isSim;


        /// <summary>
        /// An empty string is ignored, so the path can't be cleared through this setter, and
        /// setting it does not refresh text already shown in the button.
        /// </summary>
        public string path
        {
            get
            {
                return _path;
            }
            set
            {
                if (value != "")
                    _path = value;
            }
        }

        public byte address
        {
            get
            {
                return _address;
            }
        }
        public Devices point;

        #endregion

        #region --Methods--
        public DeviceButton(string version, byte input_address, Devices in_point, string in_path = "", BitmapImage img = null, string versId = null)
        {
            Style = (Style)Application.Current.Resources["DeviceButton"];
            MaxWidth = 550;
            // True only when "_sim" appears after the first character: "v2_sim" gives index 2 and
            // counts, while a string starting with "_sim" gives 0 and does not. The marker and
            // everything after it is then cut, so "v2_sim_x" becomes "v2".
            isSim = version.IndexOf("_sim") > 0 ? true : false;
            _address = input_address;
            if (isSim)
                version = version.Remove(version.IndexOf("_sim")); // del _sim
            VerticalAlignment = VerticalAlignment.Stretch;
            Singleton_TextHandler txt = Singleton_TextHandler.GetInstance();
            _deviceName = in_point.devName;
            _typeOfDevice = in_point.typeDev;
            _version = versId;
            _image = img;
            // The path is stored only for simulated devices; for the others the grid shows the
            // address instead.
            if (isSim)
                _path = in_path;
            // Must run after the fields above are set, because GenerateButtonContent reads them.
            // point is assigned afterwards and is not read there.
            Content = GenerateButtonContent();
            UpdateLayout();
            point = in_point;
        }

        /// <summary>
        /// Builds a 4x4 grid. The image is in column 0 over rows 0–2. Name and version sit in
        /// columns 1–2 of rows 0 and 1, the path or address in row 2, and the device type spans all
        /// four columns of row 3.
        /// </summary>
        object GenerateButtonContent()
        {
            object result = new object();
            Grid grid = new Grid() { ShowGridLines = false };
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            Image img = new Image
            {
                Source = _image,
                MaxWidth = 60,
                Margin = new Thickness(5, 0, 10, 5)
            };
            Grid.SetRow(img, 0);
            Grid.SetRowSpan(img, 3);
            Grid.SetColumn(img, 0);
            grid.Children.Add(img);

            TextBlock name = new TextBlock()
            {
                Text = _deviceName,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.WrapWithOverflow
            };
            Grid.SetColumn(name, 1);
            Grid.SetColumnSpan(name, 2);
            Grid.SetRow(name, 0);
            grid.Children.Add(name);


            // The null-conditional keeps a missing version from throwing. Leading spaces are
            // trimmed only for display.
            TextBlock ver = new TextBlock()
            {
                Text = _version?.TrimStart()
            };

            ver.FontSize = 14;
            Grid.SetColumn(ver, 1);
            Grid.SetColumnSpan(ver, 2);
            Grid.SetRow(ver, 1);
            grid.Children.Add(ver);


            Singleton_TextHandler txt = Singleton_TextHandler.GetInstance();
            // A null version also passes this test, so the type row appears unless the version is
            // exactly an empty string.
            if (_version != "")
            {
                TextBlock type = new TextBlock()
                {
                    Text = _typeOfDevice,
                    Margin = new Thickness(10, 5, 0, 0)
                };
                Grid.SetColumnSpan(type, 4);
                Grid.SetColumn(type, 0);
                Grid.SetRow(type, 3);
                grid.Children.Add(type);
            }
            else
            {
                #region --ad--
                Type cardType = typeof(Card);
                ComboBox combo = new ComboBox();

                foreach (var item in Assembly.GetAssembly(cardType).GetTypes()
                .Where(type => type.IsSubclassOf(cardType)))
                {
                    ComboBoxItem comboItem = new ComboBoxItem();
                }
                #endregion
            }

            if (isSim)
            {
                TextBlock path = new TextBlock() { Text = this.path };
                Grid.SetColumn(path, 1);
                Grid.SetColumnSpan(path, 2);
                Grid.SetRow(path, 2);
                grid.Children.Add(path);
            }
            else
            {
                TextBlock addressText = new TextBlock() { Text =  txt.GetText("Address") + address.ToString() };
                Grid.SetColumn(addressText, 1);
                Grid.SetColumnSpan(addressText, 2);
                Grid.SetRow(addressText, 2);
                grid.Children.Add(addressText);
            }

            result = grid;
            return result;
        }

        #endregion
    }

    /// <summary>
    /// Font size is copied from the main window once, at construction, so later changes to the
    /// window's size are not followed.
    /// </summary>
    class TableTextBox : TextBox
    {
        #region --Param--

        s_registr[] _reg;

        public s_registr[] reg
        {
            get
            {
                return _reg;
            }
        }
        #endregion

        #region ---Methods---
        public TableTextBox(s_registr[] in_reg)
        {
            _reg = in_reg;
            FontSize = Application.Current.MainWindow.FontSize;
            Style = (Style)Application.Current.Resources["Text"];
        }
        #endregion

    }
    class changeStateEventArgs : EventArgs
    {
        public int oldState;
        public int newState;
        public int maxState;
    }
}
