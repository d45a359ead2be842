/*
 * Window that keeps the list of simulated devices, loading each one from a file and grouping them
 * in a tree by class name. Checkbox toggles are passed to subscribers through addToDevicePanel and
 * deleteFromDevicePanel. Paths saved under the "simlist" config group are reloaded in the
 * constructor and written back when the window closes, so the list survives restarts. activeDevs
 * and the tree are changed together by every add, delete and clear.
 */
using Integrator.lowLevel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Логика взаимодействия для Simulation.xaml
    /// </summary>
    public partial class Simulation : Window
    {
        private readonly string pathToXml;
        /// <summary>
        /// Devices in the order they were added; Window_Closed saves them in this order.
        /// </summary>
        private List<SimulatedDevice> activeDevs = new List<SimulatedDevice>();
        private const int NUMOFROWS = 7;
        private const int HEIGHTOFROW = 28;

        public event addingSimulateDevice addToDevicePanel;
        public event addingSimulateDevice deleteFromDevicePanel;

        public Simulation(SimulatedDevice[] devs = null)
        {
            InitializeComponent();
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            (this.Resources["Lang"] as System.Windows.Data.XmlDataProvider).Source = new Uri(text.GetFullPath());

            // Paths whose files no longer exist are skipped here without a message. AddNewDevice
            // would otherwise log an alarm for each of them.
            string[] paths = Config.GetInstance().ReadGroupValues("simlist");
            if (paths != null)
            {
                foreach (string file in paths)
                {
                    if (File.Exists(file))
                    {
                        AddNewDevice(file);

                    }
                }
            }

        }
        private void DeleteAll(object sender, RoutedEventArgs e)
        {
            // Every device is reported for removal whether or not its checkbox is ticked, and only
            // then are the tree and the list emptied.
            foreach (SimulatedDevice dev in activeDevs)
            {
                deleteFromDevicePanel(this, dev);
            }
            this.v_simulatedDevices.Items.Clear();
            this.activeDevs.Clear();
        }

        private void Button_Add(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog()
            {
                FileName = "",
                DefaultExt = "em3s | em3c"
            };
            Singleton_TextHandler text = Singleton_TextHandler.GetInstance();
            fd.Filter = text.GetText("FileOfSimulation") + "(.em3s)|*.em3s|(.em3c)|*.em3c";
            bool? result = fd.ShowDialog();
            // ShowDialog returns false when the user cancels, so only a confirmed choice is
            // loaded.
            if (result.Value)
            {
                AddNewDevice(fd.FileName);
            }

        }
        public void AddNewDevice(string filename)
        {
            // A path already in the list is refused with a message naming the address it is
            // simulated at, so one file is never simulated twice.
            foreach (SimulatedDevice dev in activeDevs)
            {
                if (filename == dev.path)
                {
                    Singleton_TextHandler st = Singleton_TextHandler.GetInstance();
                    MessageBox.Show(st.GetText("ThisFileIsSimulating"), st.GetText("ThisFileSimAddr") + dev.address.ToString() + st.GetText("FileName") + filename, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }

            if (!File.Exists(filename))
            {
                Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("AttemptToOpenFileError")
                    + Singleton_TextHandler.GetInstance().GetText("FileName") + filename);
                return;
            }
            SimulatedDevice simulatedDevice = SimulatedDevice.SimulatedDeviceLoadFromFile(filename);
            Devices selectedDevice = null;
            // The prototype is looked up by Modbus id first. When there is no id or no match, the
            // class name with its last four characters dropped is tried instead.
            if (simulatedDevice.modBusId != null)
            {
                 selectedDevice = ControllerModBus.GetProtoDeviceByModbusId(simulatedDevice.modBusId);
            }
            if(selectedDevice == null)
            {
                selectedDevice = ControllerModBus.getProtoDeviceByClassName(simulatedDevice.className.Remove(simulatedDevice.className.Length - 4));
            }
            
            // With no matching prototype the device is dropped without any message and nothing is
            // added.
            if (selectedDevice == null)
            {
                return;
            }
            // Name, type and card XML path are copied from the prototype before PrepareToDo runs,
            // and only after that is the device added to activeDevs.
            simulatedDevice.devName = selectedDevice.devName;
            simulatedDevice.typeDev = selectedDevice.typeDev;
            simulatedDevice.SetCardXmlPath(selectedDevice.PathXml);
            simulatedDevice.PrepareToDo();
            activeDevs.Add(simulatedDevice);

            // The index is the device's position in activeDevs at the moment it is added.
            MyTreeItem myTreeItem = new MyTreeItem(activeDevs.Count - 1, simulatedDevice);
            myTreeItem.checkBoxClick += activeDeviceItem;
            // Top-level nodes are groups named after className. The loop runs one step past the
            // last group so that, when no group matches, that extra step creates a new group
            // headed by Modbus id and device name and puts the item in it. For example, with two
            // groups and no match, i reaches 2 and a third group is added.
            for (int i = 0; i <= v_simulatedDevices.Items.Count; i++)
            {
                if (i == v_simulatedDevices.Items.Count)
                {
                    TreeViewItem new_node_class = new TreeViewItem()
                    {
                        Header = simulatedDevice.modBusId + " " + simulatedDevice.devName,
                        Name = simulatedDevice.className,
                    };
                    v_simulatedDevices.Items.Add(new_node_class);
                    new_node_class.Items.Add(myTreeItem);
                    return;
                }
                else
                {
                    TreeViewItem groupNode = (TreeViewItem)v_simulatedDevices.Items[i];
                    if (groupNode.Name == simulatedDevice.className)
                    {
                        groupNode.Items.Add(myTreeItem);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Routes a checkbox change to the matching event: ticked adds the device to the panel,
        /// cleared removes it.
        /// </summary>
        private void activeDeviceItem(object sender, EventArgs e)
        {
            if ((sender as MyTreeItem).isActive)
            {
                this.addToDevicePanel?.Invoke(this, (sender as MyTreeItem).dev);

            }
            else
            {
                deleteFromDevicePanel?.Invoke(this, (sender as MyTreeItem).dev);

            }
        }

        private void Button_Delete(object sender, RoutedEventArgs e)
        {
            //Тот девайс что удаляем
            for (int groupIndex = 0; groupIndex < v_simulatedDevices.Items.Count; groupIndex++)
            {
                bool exitWithBreak = false;
                TreeViewItem groupNode = (TreeViewItem)v_simulatedDevices.Items[groupIndex];
                for (int i = 0; i < groupNode.Items.Count; i++)
                {
                    MyTreeItem item = (MyTreeItem)groupNode.Items[i];
                    if (item.IsSelected)
                    {
                        // если подключили, то надо его отличить (СТИРАЕМ)
                        if (item.isActive && this.deleteFromDevicePanel != null)
                        {
                            this.deleteFromDevicePanel(this, item.dev);
                        }

                        this.activeDevs.Remove(item.dev);
                        groupNode.Items.Remove(item);

                        exitWithBreak = true;
                        break;
                    }
                }
                // A group left with no children is removed so that no empty header stays in the
                // tree.
                if (groupNode.Items.Count == 0)
                {
                    v_simulatedDevices.Items.Remove(groupNode);
                }

                if (exitWithBreak)
                {
                    return;
                }
            }

            // Reached only when no child item is selected, for example when a group header itself
            // is the selection.
            Singleton_Logs.GetInstance().AddAlarmEvent(Singleton_TextHandler.GetInstance().GetText("ChooseDevErr"));

        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            // Paths are saved in activeDevs order under the "dev" key, and the constructor reads
            // them back on the next start.
            string[] paths = new string[activeDevs.Count];
            for (int i = 0; i < activeDevs.Count; i++)
            {
                paths[i] = activeDevs[i].path;
            }
            Config.GetInstance().SaveGroupValues("simlist", "dev", paths);
        }
    }
}
