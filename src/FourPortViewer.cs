/*
 * Builds a PortInfo from the connect panel and hands it to DeviceManager.CreateDevice, which runs
 * on the UI thread while OpenPortBackground opens the port on a worker thread. Each device it
 * creates is added to m_Devices and DeviceListBox at the same index, and SelectedDevice relies on
 * that to map a selection back to its device. Disconnect removes the device from both. The
 * terminal only accepts CANopen devices, and calibration passes one to four listed devices to the
 * Get4Calib dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Peak.Can.Basic;

namespace FourPortViewer
{
    /// <summary>
    /// Main window: a connect panel for one device at a time, the list of connected devices and
    /// the buttons that disconnect a device, open the CANopen terminal or calibrate four cells.
    /// </summary>
    public class FourPortViewer : System.Windows.Forms.Form
    {
        /// <summary>
        /// Result of the background port open, read by DeviceManager.CreateDevice.
        /// </summary>
        public DeviceResult m_OpenPortWorkerResult;
        /// <summary>
        /// Set by the background port open when it is finished; DeviceManager polls it.
        /// </summary>
        public volatile bool m_WorkIsDone;
        /// <summary>
        /// Gets the form itself in the constructor, so it can start the public worker and read its
        /// result fields.
        /// </summary>
        public DeviceManager m_DeviceManager;
        /// <summary>
        /// The listed devices, in the order of DeviceListBox.
        /// </summary>
        private List<Device> m_Devices = new List<Device>();

        /// <summary>
        /// Unlike the other controls it is public. Its DoWork runs OpenPortBackground_DoWork, which
        /// expects the interface in e.Argument.
        /// </summary>
        public System.ComponentModel.BackgroundWorker OpenPortBackground;
        private System.Windows.Forms.Label BusLabel;
        private System.Windows.Forms.ComboBox BusComboBox;
        private System.Windows.Forms.Label PortLabel;
        private System.Windows.Forms.TextBox PortTextBox;
        private System.Windows.Forms.Label BaudLabel;
        private System.Windows.Forms.ComboBox BaudComboBox;
        private System.Windows.Forms.Label AddressLabel;
        private System.Windows.Forms.TextBox AddressTextBox;
        private System.Windows.Forms.Label SubAddressLabel;
        private System.Windows.Forms.TextBox SubAddressTextBox;
        private System.Windows.Forms.Button ConnectButton;
        private System.Windows.Forms.ListBox DeviceListBox;
        private System.Windows.Forms.Button DisconnectButton;
        private System.Windows.Forms.Button TerminalButton;
        private System.Windows.Forms.Button Calibrate4Button;
        private System.Windows.Forms.Label StatusLabel;

        public FourPortViewer()
        {
            InitializeComponent();
            // Moving the index from -1 to 0 raises SelectedIndexChanged, which fills the baud list
            // and port text with CANopen defaults. It must come after InitializeComponent has
            // wired that handler.
            BusComboBox.SelectedIndex = 0;
            // By this point the connect panel already holds valid defaults.
            m_DeviceManager = new DeviceManager(this);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.OpenPortBackground = new System.ComponentModel.BackgroundWorker();
            this.BusLabel = new System.Windows.Forms.Label();
            this.BusComboBox = new System.Windows.Forms.ComboBox();
            this.PortLabel = new System.Windows.Forms.Label();
            this.PortTextBox = new System.Windows.Forms.TextBox();
            this.BaudLabel = new System.Windows.Forms.Label();
            this.BaudComboBox = new System.Windows.Forms.ComboBox();
            this.AddressLabel = new System.Windows.Forms.Label();
            this.AddressTextBox = new System.Windows.Forms.TextBox();
            this.SubAddressLabel = new System.Windows.Forms.Label();
            this.SubAddressTextBox = new System.Windows.Forms.TextBox();
            this.ConnectButton = new System.Windows.Forms.Button();
            this.DeviceListBox = new System.Windows.Forms.ListBox();
            this.DisconnectButton = new System.Windows.Forms.Button();
            this.TerminalButton = new System.Windows.Forms.Button();
            this.Calibrate4Button = new System.Windows.Forms.Button();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // OpenPortBackground
            // 
            this.OpenPortBackground.DoWork += new System.ComponentModel.DoWorkEventHandler(this.OpenPortBackground_DoWork);
            // 
            // BusLabel
            // 
            this.BusLabel.AutoSize = true;
            this.BusLabel.Location = new System.Drawing.Point(12, 15);
            this.BusLabel.Name = "BusLabel";
            this.BusLabel.Size = new System.Drawing.Size(28, 13);
            this.BusLabel.TabIndex = 0;
            this.BusLabel.Text = "Bus:";
            // 
            // BusComboBox
            // 
            this.BusComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.BusComboBox.Items.AddRange(new object[] {
            "CANopen",
            "COM port",
            "ModBus RTU"});
            this.BusComboBox.Location = new System.Drawing.Point(100, 12);
            this.BusComboBox.Name = "BusComboBox";
            this.BusComboBox.Size = new System.Drawing.Size(150, 21);
            this.BusComboBox.TabIndex = 1;
            this.BusComboBox.SelectedIndexChanged += new System.EventHandler(this.BusComboBox_SelectedIndexChanged);
            // 
            // PortLabel
            // 
            this.PortLabel.AutoSize = true;
            this.PortLabel.Location = new System.Drawing.Point(12, 42);
            this.PortLabel.Name = "PortLabel";
            this.PortLabel.Size = new System.Drawing.Size(29, 13);
            this.PortLabel.TabIndex = 2;
            this.PortLabel.Text = "Port:";
            // 
            // PortTextBox
            // 
            this.PortTextBox.Location = new System.Drawing.Point(100, 39);
            this.PortTextBox.Name = "PortTextBox";
            this.PortTextBox.Size = new System.Drawing.Size(150, 20);
            this.PortTextBox.TabIndex = 3;
            // 
            // BaudLabel
            // 
            this.BaudLabel.AutoSize = true;
            this.BaudLabel.Location = new System.Drawing.Point(12, 69);
            this.BaudLabel.Name = "BaudLabel";
            this.BaudLabel.Size = new System.Drawing.Size(56, 13);
            this.BaudLabel.TabIndex = 4;
            this.BaudLabel.Text = "Baud rate:";
            // 
            // BaudComboBox
            // 
            this.BaudComboBox.Location = new System.Drawing.Point(100, 66);
            this.BaudComboBox.Name = "BaudComboBox";
            this.BaudComboBox.Size = new System.Drawing.Size(150, 21);
            this.BaudComboBox.TabIndex = 5;
            // 
            // AddressLabel
            // 
            this.AddressLabel.AutoSize = true;
            this.AddressLabel.Location = new System.Drawing.Point(12, 96);
            this.AddressLabel.Name = "AddressLabel";
            this.AddressLabel.Size = new System.Drawing.Size(48, 13);
            this.AddressLabel.TabIndex = 6;
            this.AddressLabel.Text = "Address:";
            // 
            // AddressTextBox
            // 
            this.AddressTextBox.Location = new System.Drawing.Point(100, 93);
            this.AddressTextBox.Name = "AddressTextBox";
            this.AddressTextBox.Size = new System.Drawing.Size(50, 20);
            this.AddressTextBox.TabIndex = 7;
            this.AddressTextBox.Text = "1";
            // 
            // SubAddressLabel
            // 
            this.SubAddressLabel.AutoSize = true;
            this.SubAddressLabel.Location = new System.Drawing.Point(12, 123);
            this.SubAddressLabel.Name = "SubAddressLabel";
            this.SubAddressLabel.Size = new System.Drawing.Size(68, 13);
            this.SubAddressLabel.TabIndex = 8;
            this.SubAddressLabel.Text = "Sub-address:";
            // 
            // SubAddressTextBox
            // 
            this.SubAddressTextBox.Location = new System.Drawing.Point(100, 120);
            this.SubAddressTextBox.Name = "SubAddressTextBox";
            this.SubAddressTextBox.Size = new System.Drawing.Size(50, 20);
            this.SubAddressTextBox.TabIndex = 9;
            this.SubAddressTextBox.Text = "0";
            // 
            // ConnectButton
            // 
            this.ConnectButton.Location = new System.Drawing.Point(100, 150);
            this.ConnectButton.Name = "ConnectButton";
            this.ConnectButton.Size = new System.Drawing.Size(150, 23);
            this.ConnectButton.TabIndex = 10;
            this.ConnectButton.Text = "Connect";
            this.ConnectButton.UseVisualStyleBackColor = true;
            this.ConnectButton.Click += new System.EventHandler(this.ConnectButton_Click);
            // 
            // DeviceListBox
            // 
            this.DeviceListBox.Location = new System.Drawing.Point(270, 12);
            this.DeviceListBox.Name = "DeviceListBox";
            this.DeviceListBox.HorizontalScrollbar = true;
            this.DeviceListBox.Size = new System.Drawing.Size(470, 160);
            this.DeviceListBox.TabIndex = 11;
            // 
            // DisconnectButton
            // 
            this.DisconnectButton.Location = new System.Drawing.Point(270, 180);
            this.DisconnectButton.Name = "DisconnectButton";
            this.DisconnectButton.Size = new System.Drawing.Size(150, 23);
            this.DisconnectButton.TabIndex = 12;
            this.DisconnectButton.Text = "Disconnect";
            this.DisconnectButton.UseVisualStyleBackColor = true;
            this.DisconnectButton.Click += new System.EventHandler(this.DisconnectButton_Click);
            // 
            // TerminalButton
            // 
            this.TerminalButton.Location = new System.Drawing.Point(430, 180);
            this.TerminalButton.Name = "TerminalButton";
            this.TerminalButton.Size = new System.Drawing.Size(150, 23);
            this.TerminalButton.TabIndex = 13;
            this.TerminalButton.Text = "Terminal";
            this.TerminalButton.UseVisualStyleBackColor = true;
            this.TerminalButton.Click += new System.EventHandler(this.TerminalButton_Click);
            // 
            // Calibrate4Button
            // 
            this.Calibrate4Button.Location = new System.Drawing.Point(590, 180);
            this.Calibrate4Button.Name = "Calibrate4Button";
            this.Calibrate4Button.Size = new System.Drawing.Size(150, 23);
            this.Calibrate4Button.TabIndex = 14;
            this.Calibrate4Button.Text = "Calibrate 4 Cells";
            this.Calibrate4Button.UseVisualStyleBackColor = true;
            this.Calibrate4Button.Click += new System.EventHandler(this.Calibrate4Button_Click);
            // 
            // StatusLabel
            // 
            this.StatusLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.StatusLabel.Location = new System.Drawing.Point(12, 215);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(728, 20);
            this.StatusLabel.TabIndex = 15;
            this.StatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // FourPortViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(752, 247);
            this.Controls.Add(this.BusLabel);
            this.Controls.Add(this.BusComboBox);
            this.Controls.Add(this.PortLabel);
            this.Controls.Add(this.PortTextBox);
            this.Controls.Add(this.BaudLabel);
            this.Controls.Add(this.BaudComboBox);
            this.Controls.Add(this.AddressLabel);
            this.Controls.Add(this.AddressTextBox);
            this.Controls.Add(this.SubAddressLabel);
            this.Controls.Add(this.SubAddressTextBox);
            this.Controls.Add(this.ConnectButton);
            this.Controls.Add(this.DeviceListBox);
            this.Controls.Add(this.DisconnectButton);
            this.Controls.Add(this.TerminalButton);
            this.Controls.Add(this.Calibrate4Button);
            this.Controls.Add(this.StatusLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FourPortViewer";
            this.Text = "FourPortViewer";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// CANopen takes a TPCANBaudrate and a PCAN-USB channel; the serial buses take a number and
        /// a port name or path.
        /// </summary>
        private void BusComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing first keeps CAN bitrate names and serial baud numbers from mixing when the
            // bus changes.
            BaudComboBox.Items.Clear();
            // Index 0 is "CANopen" in the item order. Indexes 1 and 2, COM port and ModBus RTU,
            // share the serial defaults.
            if (BusComboBox.SelectedIndex == 0)
            {
                // These are TPCANBaudrate names, which ConnectButton_Click turns back into the
                // enum with Enum.Parse.
                BaudComboBox.Items.AddRange(Enum.GetNames(typeof(TPCANBaudrate)));
                // BaudComboBox is not a DropDownList, so any typed text is allowed and is only
                // checked on Connect.
                BaudComboBox.Text = TPCANBaudrate.PCAN_BAUD_500K.ToString();
                PortTextBox.Text = "1";
            }
            else
            {
                BaudComboBox.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
                BaudComboBox.Text = "9600";
                PortTextBox.Text = "/dev/ttyS0";
            }
        }

        /// <summary>
        /// The display text of a listed device: name, ID, port, address and sub-address.
        /// </summary>
        private string DeviceText(Device device)
        {
            PortInfo p = device.GetPortInfo();
            // A CAN device shows its channel and bitrate name, for example "CAN 1 PCAN_BAUD_500K".
            // A serial device shows its hardware type, port and baud, for example "ComPort
            // /dev/ttyS0 9600".
            string port = p.hardwareType == HardwareType.CanOpen
                ? "CAN " + p.pCAN_UsbBusPort + " " + p.pCANBaudrate
                : p.hardwareType + " " + p.comPort + " " + p.comBaudRate;
            // The name comes from DeviceManager's command info handler, looked up by the hex ID
            // read in InitDevice.
            return m_DeviceManager.m_commandInfoHandler.GetDeviceName(device.GetDeviceID())
                + "  ID " + device.GetDeviceID() + "  " + port
                + "  addr " + p.address + "  sub " + p.subAddress;
        }

        /// <summary>
        /// The selected device, or null with a note in the status label.
        /// </summary>
        private Device SelectedDevice()
        {
            // SelectedIndex is -1 when nothing is selected.
            if (DeviceListBox.SelectedIndex < 0)
            {
                StatusLabel.Text = "Select a device first";
                return null;
            }
            // The list box index is valid for m_Devices because both lists are added to and
            // removed from together.
            return m_Devices[DeviceListBox.SelectedIndex];
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            PortInfo portInfo = new PortInfo();
            try
            {
                // This array must keep BusComboBox's item order: CANopen, COM port, ModBus RTU.
                portInfo.hardwareType = new HardwareType[] { HardwareType.CanOpen, HardwareType.ComPort, HardwareType.ModBusRtu }[BusComboBox.SelectedIndex];
                if (portInfo.hardwareType == HardwareType.CanOpen)
                {
                    portInfo.pCAN_UsbBusPort = int.Parse(PortTextBox.Text);
                    // A name that is not in TPCANBaudrate throws ArgumentException, which is
                    // caught below.
                    portInfo.pCANBaudrate = (TPCANBaudrate)Enum.Parse(typeof(TPCANBaudrate), BaudComboBox.Text);
                }
                else
                {
                    portInfo.comPort = PortTextBox.Text;
                    portInfo.comBaudRate = int.Parse(BaudComboBox.Text);
                }
                // byte.Parse keeps both addresses in 0..255. "256" throws OverflowException and ""
                // throws FormatException, and both are caught below.
                portInfo.address = byte.Parse(AddressTextBox.Text);
                portInfo.subAddress = byte.Parse(SubAddressTextBox.Text);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException)
            {
                // Only these three exception types become a status note, and no port has been
                // touched yet.
                StatusLabel.Text = "Check port, baud rate, address and sub-address";
                return;
            }

            StatusLabel.Text = "Connecting...";
            // Refresh paints the label now, because CreateDevice blocks the UI thread while it
            // waits for the port.
            StatusLabel.Refresh();
            Device device;
            DeviceResult result = m_DeviceManager.CreateDevice(portInfo, false, out device);
            // On any other result, or a null device, both lists are left unchanged.
            if (result != DeviceResult.DeviceCreated || device == null)
            {
                StatusLabel.Text = "Connect: " + result;
                return;
            }
            // CreateDevice answers DeviceCreated for a device it already has too.
            if (!m_Devices.Contains(device))
            {
                m_Devices.Add(device);
                DeviceListBox.Items.Add(DeviceText(device));
            }
            // Selects the new entry, or the existing entry when the device was already listed.
            DeviceListBox.SelectedIndex = m_Devices.IndexOf(device);
            StatusLabel.Text = "Connected: " + DeviceText(device);
        }

        /// <summary>
        /// Retries opening the port handed in e.Argument for about a second; DeviceManager waits
        /// up to two seconds for m_WorkIsDone.
        /// </summary>
        private void OpenPortBackground_DoWork(object sender, DoWorkEventArgs e)
        {
            // The cast throws if the worker was started with anything but an IDeviceInterface.
            IDeviceInterface devInterface = (IDeviceInterface)e.Argument;
            DeviceResult result = DeviceResult.PortOpenError;
            // At most five tries with a 200 ms sleep before each one. Any result other than
            // PortOpenError, such as Ok or PortAlreadyOpened, ends the loop after that try.
            for (int i = 0; i < 5 && result == DeviceResult.PortOpenError; i++)
            {
                System.Threading.Thread.Sleep(200);
                result = devInterface.OpenPort();
            }
            // The result is written before the volatile flag, so a thread that sees m_WorkIsDone
            // true also sees this result.
            m_OpenPortWorkerResult = result;
            m_WorkIsDone = true;
        }

        private void DisconnectButton_Click(object sender, EventArgs e)
        {
            Device device = SelectedDevice();
            if (device == null)
            {
                return;
            }
            // The entry is removed whatever RemoveDevice returns; the result only appears in the
            // status label.
            DeviceResult result = m_DeviceManager.RemoveDevice(device);
            // The index has to be taken before m_Devices.Remove shifts the later entries.
            DeviceListBox.Items.RemoveAt(m_Devices.IndexOf(device));
            m_Devices.Remove(device);
            StatusLabel.Text = "Disconnect: " + result;
        }

        private void TerminalButton_Click(object sender, EventArgs e)
        {
            Device device = SelectedDevice();
            if (device == null)
            {
                return;
            }
            // Only CANopen devices carry a CanOpenInterface, and the cast below would throw for
            // any other device.
            if (device.GetPortInfo().hardwareType != HardwareType.CanOpen)
            {
                StatusLabel.Text = "The terminal is for CANopen devices";
                return;
            }
            ((CanOpenInterface)device.GetDeviceInterface()).StartTerminalView(device);
        }

        private void Calibrate4Button_Click(object sender, EventArgs e)
        {
            // With zero or more than four devices only a note is shown. Otherwise all listed
            // devices are passed, in list order.
            if (m_Devices.Count < 1 || m_Devices.Count > 4)
            {
                StatusLabel.Text = "Calibrate 4 Cells needs one to four connected devices";
                return;
            }
            // A form shown with ShowDialog is not disposed when it closes, so using disposes it
            // after the dialog returns.
            using (Get4Calib calib = new Get4Calib(m_Devices.ToArray()))
            {
                calib.ShowDialog();
            }
        }
    }
}
