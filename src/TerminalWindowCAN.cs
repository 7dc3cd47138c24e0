/*
 * A dialog that works one CANopen device through the shared CanOpenInterface. The constructor
 * fills the group list with the groups the device's command handler gives for CanOpen and this
 * device's ID. Picking a group loads that group's commands into m_Commands and CommandComboBox,
 * and picking a command shows its description, unit and limits. Read and Write send the picked
 * command to the address and sub-address from the device's PortInfo. CommandComboBox items are
 * added in m_Commands order, and the combo's index is used directly as the array index.
 */
using System;
using System.Windows.Forms;

namespace FourPortViewer
{
    /// <summary>
    /// Terminal for one CANopen device: pick a command group and a command, read it (plain or
    /// hex) or write a value. A DeviceResult other than Ok is shown in ResultLabel.
    /// </summary>
    public class TerminalWindowCAN : Form
    {
        private CanOpenInterface m_CanOpenInterface;
        private Device m_Device;
        /// <summary>
        /// The commands of the chosen group, in the order of CommandComboBox.
        /// </summary>
        private CommandInfo[] m_Commands = new CommandInfo[0];

        private System.Windows.Forms.Label GroupLabel;
        private System.Windows.Forms.ComboBox GroupComboBox;
        private System.Windows.Forms.Label CommandLabel;
        private System.Windows.Forms.ComboBox CommandComboBox;
        private System.Windows.Forms.Label InfoLabel;
        private System.Windows.Forms.Label ValueLabel;
        private System.Windows.Forms.TextBox ValueTextBox;
        private System.Windows.Forms.CheckBox HexCheckBox;
        private System.Windows.Forms.Button ReadButton;
        private System.Windows.Forms.Button WriteButton;
        private System.Windows.Forms.Label ResultLabel;
        private System.Windows.Forms.Button CloseButton;

        public TerminalWindowCAN(CanOpenInterface canOpenInterface, Device device)
        {
            m_CanOpenInterface = canOpenInterface;
            m_Device = device;
            InitializeComponent();
            Text = "Terminal - " + device.GetDeviceID() + " address " + device.GetPortInfo().address + " sub-address " + device.GetPortInfo().subAddress;
            string[] groups = device.GetCommandInfoHandler().GetFilteredCommandGroupList(HardwareType.CanOpen, device.GetDeviceID());
            if (groups != null && groups.Length > 0)
            {
                GroupComboBox.Items.AddRange(groups);
                // Setting SelectedIndex raises SelectedIndexChanged, so the first group's commands
                // are loaded before the form shows. With no groups, both lists stay empty and Read
                // or Write only report that no command is selected.
                GroupComboBox.SelectedIndex = 0;
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.GroupLabel = new System.Windows.Forms.Label();
            this.GroupComboBox = new System.Windows.Forms.ComboBox();
            this.CommandLabel = new System.Windows.Forms.Label();
            this.CommandComboBox = new System.Windows.Forms.ComboBox();
            this.InfoLabel = new System.Windows.Forms.Label();
            this.ValueLabel = new System.Windows.Forms.Label();
            this.ValueTextBox = new System.Windows.Forms.TextBox();
            this.HexCheckBox = new System.Windows.Forms.CheckBox();
            this.ReadButton = new System.Windows.Forms.Button();
            this.WriteButton = new System.Windows.Forms.Button();
            this.ResultLabel = new System.Windows.Forms.Label();
            this.CloseButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // GroupLabel
            // 
            this.GroupLabel.AutoSize = true;
            this.GroupLabel.Location = new System.Drawing.Point(12, 15);
            this.GroupLabel.Name = "GroupLabel";
            this.GroupLabel.Size = new System.Drawing.Size(39, 13);
            this.GroupLabel.TabIndex = 0;
            this.GroupLabel.Text = "Group:";
            // 
            // GroupComboBox
            // 
            this.GroupComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.GroupComboBox.Location = new System.Drawing.Point(80, 12);
            this.GroupComboBox.Name = "GroupComboBox";
            this.GroupComboBox.Size = new System.Drawing.Size(260, 21);
            this.GroupComboBox.TabIndex = 1;
            this.GroupComboBox.SelectedIndexChanged += new System.EventHandler(this.GroupComboBox_SelectedIndexChanged);
            // 
            // CommandLabel
            // 
            this.CommandLabel.AutoSize = true;
            this.CommandLabel.Location = new System.Drawing.Point(12, 42);
            this.CommandLabel.Name = "CommandLabel";
            this.CommandLabel.Size = new System.Drawing.Size(57, 13);
            this.CommandLabel.TabIndex = 2;
            this.CommandLabel.Text = "Command:";
            // 
            // CommandComboBox
            // 
            this.CommandComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CommandComboBox.Location = new System.Drawing.Point(80, 39);
            this.CommandComboBox.Name = "CommandComboBox";
            this.CommandComboBox.Size = new System.Drawing.Size(260, 21);
            this.CommandComboBox.TabIndex = 3;
            this.CommandComboBox.SelectedIndexChanged += new System.EventHandler(this.CommandComboBox_SelectedIndexChanged);
            // 
            // InfoLabel
            // 
            this.InfoLabel.Location = new System.Drawing.Point(12, 68);
            this.InfoLabel.Name = "InfoLabel";
            this.InfoLabel.Size = new System.Drawing.Size(328, 44);
            this.InfoLabel.TabIndex = 4;
            // 
            // ValueLabel
            // 
            this.ValueLabel.AutoSize = true;
            this.ValueLabel.Location = new System.Drawing.Point(12, 123);
            this.ValueLabel.Name = "ValueLabel";
            this.ValueLabel.Size = new System.Drawing.Size(37, 13);
            this.ValueLabel.TabIndex = 5;
            this.ValueLabel.Text = "Value:";
            // 
            // ValueTextBox
            // 
            this.ValueTextBox.Location = new System.Drawing.Point(80, 120);
            this.ValueTextBox.Name = "ValueTextBox";
            this.ValueTextBox.Size = new System.Drawing.Size(190, 20);
            this.ValueTextBox.TabIndex = 6;
            // 
            // HexCheckBox
            // 
            this.HexCheckBox.AutoSize = true;
            this.HexCheckBox.Location = new System.Drawing.Point(285, 122);
            this.HexCheckBox.Name = "HexCheckBox";
            this.HexCheckBox.Size = new System.Drawing.Size(45, 17);
            this.HexCheckBox.TabIndex = 7;
            this.HexCheckBox.Text = "Hex";
            this.HexCheckBox.UseVisualStyleBackColor = true;
            // 
            // ReadButton
            // 
            this.ReadButton.Location = new System.Drawing.Point(80, 150);
            this.ReadButton.Name = "ReadButton";
            this.ReadButton.Size = new System.Drawing.Size(90, 23);
            this.ReadButton.TabIndex = 8;
            this.ReadButton.Text = "Read";
            this.ReadButton.UseVisualStyleBackColor = true;
            this.ReadButton.Click += new System.EventHandler(this.ReadButton_Click);
            // 
            // WriteButton
            // 
            this.WriteButton.Location = new System.Drawing.Point(180, 150);
            this.WriteButton.Name = "WriteButton";
            this.WriteButton.Size = new System.Drawing.Size(90, 23);
            this.WriteButton.TabIndex = 9;
            this.WriteButton.Text = "Write";
            this.WriteButton.UseVisualStyleBackColor = true;
            this.WriteButton.Click += new System.EventHandler(this.WriteButton_Click);
            // 
            // ResultLabel
            // 
            this.ResultLabel.Location = new System.Drawing.Point(12, 183);
            this.ResultLabel.Name = "ResultLabel";
            this.ResultLabel.Size = new System.Drawing.Size(328, 20);
            this.ResultLabel.TabIndex = 10;
            this.ResultLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // CloseButton
            // 
            this.CloseButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseButton.Location = new System.Drawing.Point(250, 210);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(90, 23);
            this.CloseButton.TabIndex = 11;
            this.CloseButton.Text = "Close";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // TerminalWindowCAN
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CloseButton;
            this.ClientSize = new System.Drawing.Size(352, 245);
            this.Controls.Add(this.GroupLabel);
            this.Controls.Add(this.GroupComboBox);
            this.Controls.Add(this.CommandLabel);
            this.Controls.Add(this.CommandComboBox);
            this.Controls.Add(this.InfoLabel);
            this.Controls.Add(this.ValueLabel);
            this.Controls.Add(this.ValueTextBox);
            this.Controls.Add(this.HexCheckBox);
            this.Controls.Add(this.ReadButton);
            this.Controls.Add(this.WriteButton);
            this.Controls.Add(this.ResultLabel);
            this.Controls.Add(this.CloseButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TerminalWindowCAN";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Terminal";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// The chosen command, or null with a note in ResultLabel.
        /// </summary>
        private CommandInfo SelectedCommand()
        {
            // With no selection the index is -1, which must not reach the array lookup below.
            if (CommandComboBox.SelectedIndex < 0)
            {
                ResultLabel.Text = "Select a command first";
                return null;
            }
            return m_Commands[CommandComboBox.SelectedIndex];
        }

        /// <summary>
        /// Shows the result when it is not Ok, and clears it otherwise.
        /// </summary>
        private void ShowResult(DeviceResult result)
        {
            // An Ok result clears the text left by an earlier call, so the label reflects only the
            // latest read or write.
            ResultLabel.Text = result == DeviceResult.Ok ? "" : "Error: " + result;
        }

        private void GroupComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A null list from the handler becomes an empty array, so the Length check and the
            // index lookups need no null case.
            m_Commands = m_Device.GetCommandInfoHandler().GetFilteredCommandInfoListForGroup(m_Device.GetCommandInfoList(), (string)GroupComboBox.SelectedItem) ?? new CommandInfo[0];
            CommandComboBox.Items.Clear();
            InfoLabel.Text = "";
            foreach (CommandInfo command in m_Commands)
            {
                CommandComboBox.Items.Add(command.COMCmd + " - " + command.CmdTxt);
            }
            if (m_Commands.Length > 0)
            {
                // Selecting the first command runs its handler, which fills InfoLabel. An empty
                // group leaves no selection.
                CommandComboBox.SelectedIndex = 0;
            }
        }

        private void CommandComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            CommandInfo command = m_Commands[CommandComboBox.SelectedIndex];
            InfoLabel.Text = command.ShortDesc + "\r\nUnit: " + command.Unit
                + "    Min: " + command.MinValue + "    Max: " + command.MaxValue;
            // Clearing the box means Write does not send a value typed or read for the previously
            // selected command to this one.
            ValueTextBox.Text = "";
            ResultLabel.Text = "";
        }

        private void ReadButton_Click(object sender, EventArgs e)
        {
            CommandInfo command = SelectedCommand();
            if (command == null)
            {
                return;
            }
            PortInfo p = m_Device.GetPortInfo();
            string value;
            // The hex flag only picks the overload; the interface does the formatting.
            DeviceResult result = HexCheckBox.Checked
                ? m_CanOpenInterface.ReadCommand(command, p.address, p.subAddress, out value, true)
                : m_CanOpenInterface.ReadCommand(command, p.address, p.subAddress, out value);
            // A failed read empties the box, so an earlier value is not mistaken for this read's
            // result.
            ValueTextBox.Text = result == DeviceResult.Ok ? value : "";
            ShowResult(result);
        }

        private void WriteButton_Click(object sender, EventArgs e)
        {
            CommandInfo command = SelectedCommand();
            if (command == null)
            {
                return;
            }
            PortInfo p = m_Device.GetPortInfo();
            // An exactly empty box uses the overload without a value. Any other text, even a
            // single space, is passed on for the interface to parse.
            ShowResult(ValueTextBox.Text == ""
                ? m_CanOpenInterface.WriteCommand(command, p.address, p.subAddress)
                : m_CanOpenInterface.WriteCommand(command, p.address, p.subAddress, ValueTextBox.Text));
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
