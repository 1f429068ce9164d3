/*
 * Shows a window that finds a device over Modbus TCP, reads its network settings from holding
 * registers 41500–41512 into the "Current" boxes, and writes the "New" boxes back to the same
 * registers. The Modbus event handlers only update counters, lists and flags; the timer tick polls
 * these and updates the controls. The expected order is Discover (button2), then Read (button3),
 * then Program (button1). Read becomes available once an address is found, and Program once
 * register 41512 has been read. After every write is acknowledged, the tick writes 1 to register
 * 40250.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ModbusLib;

namespace WindowsFormsApplication1
{
	public class Form1 : Form
	{
		/// <summary>
		/// False while a Program batch is waiting for acknowledgements; the timer tick sets it back
		/// to true when the pending count reaches zero.
		/// </summary>
		protected bool m_bEndWrite = true;
		/// <summary>
		/// Number of writes issued but not yet acknowledged: button1_Click adds one per WriteReg,
		/// modbus_ComWriteDoneEvent takes one away, and the tick finishes the batch at zero.
		/// </summary>
		protected int m_nQWriteDoneToWait;
		/// <summary>
		/// False from the Read click until register 41512 has been received.
		/// </summary>
		protected bool m_bEndRead = true;
		/// <summary>
		/// These counters are static, so every Form1 instance shares them; they are updated only by
		/// modbus_ComExceptionEvent.
		/// </summary>
		private static int m_nQGoodSend;
		private static int m_nQBadSend;
		private static int m_nQBadCons;
		public Modbus m_modbus;
		/// <summary>
		/// -1 while no discovery is running; otherwise it counts timer ticks since Discover was
		/// clicked.
		/// </summary>
		private short m_nDiscoverRequest = -1;
		/// <summary>
		/// These three lists run in parallel: index i of each describes the same device. They are
		/// created on the first Discover click.
		/// </summary>
		private ArrayList m_arType;
		private ArrayList m_arMacAddress;
		private ArrayList m_arIPAdddress;
		/// <summary>
		/// Set by the discovery handler and cleared by the tick that shows the result.
		/// </summary>
		private bool m_bDiscoverUpdate;
		private IContainer components;
		private TextBox textBoxGW4;
		private Label label9;
		private Label label10;
		private TextBox textBoxGW3;
		private TextBox textBoxGW2;
		private Label label11;
		private TextBox textBoxGW1;
		private TextBox textBoxMask4;
		private Label label5;
		private Label label6;
		private TextBox textBoxMask3;
		private TextBox textBoxMask2;
		private Label label7;
		private TextBox textBoxMask1;
		private Label label8;
		private TextBox textBoxIP4;
		private Label label4;
		private Label label3;
		private TextBox textBoxIP3;
		private TextBox textBoxIP2;
		private Label label2;
		private TextBox textBoxIP1;
		private Label label1;
		private Label label12;
		private StatusStrip statusStrip1;
		private Button button1;
		private CheckBox checkBox1;
		private Timer timerRefresh;
		private ToolStripProgressBar toolStripProgressBar1;
		private GroupBox groupBox1;
		private CheckBox checkBox2;
		private Label label13;
		private TextBox textBoxGW4_2;
		private Label label14;
		private Label label15;
		private TextBox textBoxGW3_2;
		private TextBox textBoxGW2_2;
		private Label label16;
		private TextBox textBoxGW1_2;
		private TextBox textBoxMask4_2;
		private Label label17;
		private Label label18;
		private TextBox textBoxMask3_2;
		private TextBox textBoxMask2_2;
		private Label label19;
		private TextBox textBoxMask1_2;
		private Label label20;
		private TextBox textBoxIP4_2;
		private Label label21;
		private Label label22;
		private TextBox textBoxIP3_2;
		private TextBox textBoxIP2_2;
		private Label label23;
		private TextBox textBoxIP1_2;
		private Label label24;
		private GroupBox groupBox2;
		private Button button2;
		private Button button3;

		public Form1()
		{
			InitializeComponent();
			SetupComCtrl(Modbus.ModbusType.TCPIP);
			Shown += delegate { checkBox1.BringToFront(); };
		}

		public void SetupComCtrl(Modbus.ModbusType modbusType)
		{
			// The three handlers are attached only when CreateModbus returns an object.
			m_modbus = Modbus.CreateModbus(modbusType);

			if (m_modbus != null)
			{
				m_modbus.m_modbusEventHandler.RaiseComExceptionEvent +=
					modbus_ComExceptionEvent;
				m_modbus.m_modbusEventHandler.RaiseDiscoveredEvent +=
					modbus_DiscoveredEvent;
				m_modbus.m_modbusEventHandler.RaiseComWriteDoneEvent +=
					modbus_ComWriteDoneEvent;
			}
		}

		/// <summary>
		/// A positive code counts as a good send and clears the consecutive-failure count. Codes
		/// from -9 to -1 count as failures, and zero or -10 and below change nothing.
		/// </summary>
		public void modbus_ComExceptionEvent(object sender, ComExceptionEventArgs e)
		{
			if (e.ErrorCode > 0)
			{
				m_nQGoodSend++;
				m_nQBadCons = 0;
			}

			if (e.ErrorCode > -10 && e.ErrorCode < 0)
			{
				m_nQBadSend++;
				m_nQBadCons++;
			}
		}

		/// <summary>
		/// Adds each reported device whose MAC address is not already listed, taking Type and IP
		/// from the same index i. Repeated reports of the same device therefore add nothing. The
		/// update flag is set even when no device was new.
		/// </summary>
		private void modbus_DiscoveredEvent(object sender, DiscoveredEventArgs e)
		{
			if (e.Type == null || e.MacAddress == null || e.IPAdddress == null)
				return;

			for (short i = 0; i < e.MacAddress.Count; i++)
			{
				var newMacAddress = (string)e.MacAddress[i];
				var found = false;

				foreach (var arrayMacAddress in m_arMacAddress)
				{
					if ((string)arrayMacAddress == newMacAddress)
					{
						found = true;
						break;
					}
				}

				if (!found)
				{
					m_arType.Add(e.Type[i]);
					m_arMacAddress.Add(newMacAddress);
					m_arIPAdddress.Add(e.IPAdddress[i]);
				}
			}

			m_bDiscoverUpdate = true;
		}

		/// <summary>
		/// Counts down the writes issued by button1_Click; the tick treats zero as the end of the
		/// batch.
		/// </summary>
		public void modbus_ComWriteDoneEvent(object sender, EventArgs e)
		{
			m_nQWriteDoneToWait--;
		}

		/// <summary>
		/// Register map used here: 41500 is the mode (0 = DHCP, 1 = static), 41501–41504 are the IP
		/// octets, 41505–41508 the mask, and 41509–41512 the gateway.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
			// In static mode every field must parse before the first write, or none is written
			short nParsed;
			foreach (var textBox in new[] { textBoxIP1, textBoxIP2, textBoxIP3, textBoxIP4, textBoxMask1, textBoxMask2, textBoxMask3, textBoxMask4, textBoxGW1, textBoxGW2, textBoxGW3, textBoxGW4 })
			{
				// In DHCP mode the check is skipped because only the mode register is written.
				if (!checkBox1.Checked && !short.TryParse(textBox.Text, out nParsed))
				{
					textBox.Focus();
					return;
				}
			}

			m_bEndWrite = false;
			m_nQWriteDoneToWait = 0;

			// With DHCP checked this is the only write, so the count ends at 1; in static mode 13
			// writes follow, so the count ends at 13.
			m_modbus.WriteReg(1, 41500, (short)(checkBox1.Checked ? 0 : 1));
			m_nQWriteDoneToWait++;

			if (!checkBox1.Checked)
			{
				// Each field has parsed above as a whole number from -32768 to 32767, so Convert.ToInt16
				// does not throw.
				m_modbus.WriteReg(1, 41501, Convert.ToInt16(textBoxIP1.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41502, Convert.ToInt16(textBoxIP2.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41503, Convert.ToInt16(textBoxIP3.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41504, Convert.ToInt16(textBoxIP4.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41505, Convert.ToInt16(textBoxMask1.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41506, Convert.ToInt16(textBoxMask2.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41507, Convert.ToInt16(textBoxMask3.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41508, Convert.ToInt16(textBoxMask4.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41509, Convert.ToInt16(textBoxGW1.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41510, Convert.ToInt16(textBoxGW2.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41511, Convert.ToInt16(textBoxGW3.Text));
				m_nQWriteDoneToWait++;
				m_modbus.WriteReg(1, 41512, Convert.ToInt16(textBoxGW4.Text));
				m_nQWriteDoneToWait++;
			}

			toolStripProgressBar1.Visible = true;
			toolStripProgressBar1.ProgressBar.Minimum = 0;
			// The bar's maximum equals the number of writes issued, which is 1 or 13.
			toolStripProgressBar1.ProgressBar.Maximum = m_nQWriteDoneToWait;
			toolStripProgressBar1.ProgressBar.Step = 1;
			toolStripProgressBar1.ProgressBar.PerformStep();
			m_bEndWrite = false;
			// The buttons stay disabled until the tick sees every write acknowledged.
			button1.Enabled = false;
			button2.Enabled = false;
			button3.Enabled = false;
		}

		/// <summary>
		/// Checking DHCP makes the New address fields read-only, matching button1_Click, which then
		/// writes only the mode register.
		/// </summary>
		private void checkBox1_CheckedChanged(object sender, EventArgs e)
		{
			textBoxIP1.ReadOnly = checkBox1.Checked;
			textBoxIP2.ReadOnly = checkBox1.Checked;
			textBoxIP3.ReadOnly = checkBox1.Checked;
			textBoxIP4.ReadOnly = checkBox1.Checked;

			textBoxMask1.ReadOnly = checkBox1.Checked;
			textBoxMask2.ReadOnly = checkBox1.Checked;
			textBoxMask3.ReadOnly = checkBox1.Checked;
			textBoxMask4.ReadOnly = checkBox1.Checked;

			textBoxGW1.ReadOnly = checkBox1.Checked;
			textBoxGW2.ReadOnly = checkBox1.Checked;
			textBoxGW3.ReadOnly = checkBox1.Checked;
			textBoxGW4.ReadOnly = checkBox1.Checked;
		}

		/// <summary>
		/// Each tick handles, in order, an active read, a finished write batch, new discovery
		/// results, and the discovery timeout.
		/// </summary>
		private void timerRefresh_Tick(object sender, EventArgs e)
		{
			if (!m_bEndRead)
			{
				short value = 0;

				// A value of 0 means DHCP, the same encoding button1_Click writes.
				if (m_modbus.GetRegisterValueReceived(1, 41500, ref value)) checkBox2.Checked = value == 0;
				if (m_modbus.GetRegisterValueReceived(1, 41501, ref value)) textBoxIP1_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41502, ref value)) textBoxIP2_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41503, ref value)) textBoxIP3_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41504, ref value)) textBoxIP4_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41505, ref value)) textBoxMask1_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41506, ref value)) textBoxMask2_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41507, ref value)) textBoxMask3_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41508, ref value)) textBoxMask4_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41509, ref value)) textBoxGW1_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41510, ref value)) textBoxGW2_2.Text = string.Format("{0}", value);
				if (m_modbus.GetRegisterValueReceived(1, 41511, ref value)) textBoxGW3_2.Text = string.Format("{0}", value);

				// 41512 is the last of the 13 registers requested, so its arrival ends the read.
				// The Current values are then copied into New. Setting checkBox1 here also fires
				// checkBox1_CheckedChanged, which updates the read-only state of the fields.
				if (m_modbus.GetRegisterValueReceived(1, 41512, ref value))
				{
					textBoxGW4_2.Text = string.Format("{0}", value);
					m_bEndRead = true;
					button1.Enabled = true;

					checkBox1.Checked = checkBox2.Checked;
					textBoxIP1.Text = textBoxIP1_2.Text;
					textBoxIP2.Text = textBoxIP2_2.Text;
					textBoxIP3.Text = textBoxIP3_2.Text;
					textBoxIP4.Text = textBoxIP4_2.Text;
					textBoxMask1.Text = textBoxMask1_2.Text;
					textBoxMask2.Text = textBoxMask2_2.Text;
					textBoxMask3.Text = textBoxMask3_2.Text;
					textBoxMask4.Text = textBoxMask4_2.Text;
					textBoxGW1.Text = textBoxGW1_2.Text;
					textBoxGW2.Text = textBoxGW2_2.Text;
					textBoxGW3.Text = textBoxGW3_2.Text;
					textBoxGW4.Text = textBoxGW4_2.Text;
				}
			}

			// Once every write is acknowledged, the buttons come back and 1 is written to register
			// 40250; that last write is not counted.
			if (!m_bEndWrite && m_nQWriteDoneToWait == 0)
			{
				m_bEndWrite = true;
				button1.Enabled = true;
				button2.Enabled = true;
				button3.Enabled = true;

				toolStripProgressBar1.Visible = false;
				m_modbus.WriteReg(1, 40250, 1);
			}

			if (m_bDiscoverUpdate)
			{
				m_bDiscoverUpdate = false;

				if (m_arIPAdddress.Count > 0)
				{
					var stringSeparators = new[] { '.' };
					var result = m_arIPAdddress[0].ToString().Split(stringSeparators);

					if (result.Length == 4)
					{
						textBoxIP1_2.Text = result[0];
						textBoxIP2_2.Text = result[1];
						textBoxIP3_2.Text = result[2];
						textBoxIP4_2.Text = result[3];
						button1.Enabled = false;
						button3.Enabled = true;
					}
				}
			}

			// The count is set to 0 by button2_Click and rises once per tick. At 20 ticks, which
			// is about two seconds at the Windows Forms default interval of 100 ms, discovery is
			// stopped and the count returns to -1.
			if (m_nDiscoverRequest >= 0)
			{
				m_nDiscoverRequest++;

				if (m_nDiscoverRequest >= 20)
				{
					m_modbus.Discover(false);
					m_nDiscoverRequest = -1;
				}
			}
		}

		/// <summary>
		/// Creates the device lists if needed, empties them, and starts discovery. Program and Read
		/// stay disabled until a result arrives.
		/// </summary>
		private void button2_Click(object sender, EventArgs e)
		{
			if (m_arType == null)
			{
				m_arType = new ArrayList();
			}

			if (m_arMacAddress == null)
			{
				m_arMacAddress = new ArrayList();
			}

			if (m_arIPAdddress == null)
			{
				m_arIPAdddress = new ArrayList();
			}

			m_arType.Clear();
			m_arMacAddress.Clear();
			m_arIPAdddress.Clear();

			m_nDiscoverRequest = 0;
			m_modbus.Discover(true);
			button1.Enabled = false;
			button3.Enabled = false;
		}

		/// <summary>
		/// Connects to the address in the Current IP boxes on port 502 and requests 13 registers
		/// from 41500 on unit 1. The values are collected later by the timer tick through
		/// GetRegisterValueReceived.
		/// </summary>
		private void button3_Click(object sender, EventArgs e)
		{
			button1.Enabled = false;
			m_bEndRead = false;
			m_modbus.Initialize(String.Format("{0}.{1}.{2}.{3}", textBoxIP1_2.Text, textBoxIP2_2.Text, textBoxIP3_2.Text, textBoxIP4_2.Text), 502, true, null);
			m_modbus.ReadReg(1, 41500, 13, 3);
		}

		/// <summary>
		/// Closes the Modbus communication before the window closes.
		/// </summary>
		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			m_modbus.EndCom();
		}

		/// <summary>
		/// Disposes the designer container, which also holds timerRefresh.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the layout. timerRefresh starts enabled, while Program and Read start disabled
		/// until Discover finds a device.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			var componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			textBoxGW4 = new TextBox();
			label9 = new Label();
			label10 = new Label();
			textBoxGW3 = new TextBox();
			textBoxGW2 = new TextBox();
			label11 = new Label();
			textBoxGW1 = new TextBox();
			textBoxMask4 = new TextBox();
			label5 = new Label();
			label6 = new Label();
			textBoxMask3 = new TextBox();
			textBoxMask2 = new TextBox();
			label7 = new Label();
			textBoxMask1 = new TextBox();
			label8 = new Label();
			textBoxIP4 = new TextBox();
			label4 = new Label();
			label3 = new Label();
			textBoxIP3 = new TextBox();
			textBoxIP2 = new TextBox();
			label2 = new Label();
			textBoxIP1 = new TextBox();
			label1 = new Label();
			label12 = new Label();
			statusStrip1 = new StatusStrip();
			toolStripProgressBar1 = new ToolStripProgressBar();
			button1 = new Button();
			checkBox1 = new CheckBox();
			timerRefresh = new Timer(components);
			groupBox1 = new GroupBox();
			checkBox2 = new CheckBox();
			label13 = new Label();
			textBoxGW4_2 = new TextBox();
			label14 = new Label();
			label15 = new Label();
			textBoxGW3_2 = new TextBox();
			textBoxGW2_2 = new TextBox();
			label16 = new Label();
			textBoxGW1_2 = new TextBox();
			textBoxMask4_2 = new TextBox();
			label17 = new Label();
			label18 = new Label();
			textBoxMask3_2 = new TextBox();
			textBoxMask2_2 = new TextBox();
			label19 = new Label();
			textBoxMask1_2 = new TextBox();
			label20 = new Label();
			textBoxIP4_2 = new TextBox();
			label21 = new Label();
			label22 = new Label();
			textBoxIP3_2 = new TextBox();
			textBoxIP2_2 = new TextBox();
			label23 = new Label();
			textBoxIP1_2 = new TextBox();
			label24 = new Label();
			groupBox2 = new GroupBox();
			button2 = new Button();
			button3 = new Button();
			statusStrip1.SuspendLayout();
			SuspendLayout();

			// textBoxGW4

			textBoxGW4.Location = new Point(309, 113);
			textBoxGW4.Name = "textBoxGW4";
			textBoxGW4.Size = new Size(42, 20);
			textBoxGW4.TabIndex = 53;

			// label9

			label9.AutoSize = true;
			label9.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label9.Location = new Point(292, 118);
			label9.Name = "label9";
			label9.Size = new Size(11, 13);
			label9.TabIndex = 52;
			label9.Text = ".";

			// label10

			label10.AutoSize = true;
			label10.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label10.Location = new Point(227, 118);
			label10.Name = "label10";
			label10.Size = new Size(11, 13);
			label10.TabIndex = 51;
			label10.Text = ".";

			// textBoxGW3

			textBoxGW3.Location = new Point(244, 113);
			textBoxGW3.Name = "textBoxGW3";
			textBoxGW3.Size = new Size(42, 20);
			textBoxGW3.TabIndex = 50;

			// textBoxGW2

			textBoxGW2.Location = new Point(179, 113);
			textBoxGW2.Name = "textBoxGW2";
			textBoxGW2.Size = new Size(42, 20);
			textBoxGW2.TabIndex = 49;

			// label11

			label11.AutoSize = true;
			label11.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label11.Location = new Point(159, 118);
			label11.Name = "label11";
			label11.Size = new Size(11, 13);
			label11.TabIndex = 48;
			label11.Text = ".";

			// textBoxGW1

			textBoxGW1.Location = new Point(113, 113);
			textBoxGW1.Name = "textBoxGW1";
			textBoxGW1.Size = new Size(42, 20);
			textBoxGW1.TabIndex = 47;

			// textBoxMask4

			textBoxMask4.Location = new Point(309, 85);
			textBoxMask4.Name = "textBoxMask4";
			textBoxMask4.Size = new Size(42, 20);
			textBoxMask4.TabIndex = 46;

			// label5

			label5.AutoSize = true;
			label5.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label5.Location = new Point(292, 90);
			label5.Name = "label5";
			label5.Size = new Size(11, 13);
			label5.TabIndex = 45;
			label5.Text = ".";

			// label6

			label6.AutoSize = true;
			label6.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label6.Location = new Point(227, 90);
			label6.Name = "label6";
			label6.Size = new Size(11, 13);
			label6.TabIndex = 44;
			label6.Text = ".";

			// textBoxMask3

			textBoxMask3.Location = new Point(244, 85);
			textBoxMask3.Name = "textBoxMask3";
			textBoxMask3.Size = new Size(42, 20);
			textBoxMask3.TabIndex = 43;

			// textBoxMask2

			textBoxMask2.Location = new Point(179, 85);
			textBoxMask2.Name = "textBoxMask2";
			textBoxMask2.Size = new Size(42, 20);
			textBoxMask2.TabIndex = 42;

			// label7

			label7.AutoSize = true;
			label7.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label7.Location = new Point(159, 90);
			label7.Name = "label7";
			label7.Size = new Size(11, 13);
			label7.TabIndex = 41;
			label7.Text = ".";

			// textBoxMask1

			textBoxMask1.Location = new Point(113, 85);
			textBoxMask1.Name = "textBoxMask1";
			textBoxMask1.Size = new Size(42, 20);
			textBoxMask1.TabIndex = 40;

			// label8

			label8.AutoSize = true;
			label8.Location = new Point(24, 92);
			label8.Name = "label8";
			label8.Size = new Size(37, 13);
			label8.TabIndex = 39;
			label8.Text = "MASK";

			// textBoxIP4

			textBoxIP4.Location = new Point(309, 57);
			textBoxIP4.Name = "textBoxIP4";
			textBoxIP4.Size = new Size(42, 20);
			textBoxIP4.TabIndex = 38;

			// label4

			label4.AutoSize = true;
			label4.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label4.Location = new Point(292, 62);
			label4.Name = "label4";
			label4.Size = new Size(11, 13);
			label4.TabIndex = 37;
			label4.Text = ".";

			// label3

			label3.AutoSize = true;
			label3.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label3.Location = new Point(227, 62);
			label3.Name = "label3";
			label3.Size = new Size(11, 13);
			label3.TabIndex = 36;
			label3.Text = ".";

			// textBoxIP3

			textBoxIP3.Location = new Point(244, 57);
			textBoxIP3.Name = "textBoxIP3";
			textBoxIP3.Size = new Size(42, 20);
			textBoxIP3.TabIndex = 35;

			// textBoxIP2

			textBoxIP2.Location = new Point(179, 57);
			textBoxIP2.Name = "textBoxIP2";
			textBoxIP2.Size = new Size(42, 20);
			textBoxIP2.TabIndex = 34;

			// label2

			label2.AutoSize = true;
			label2.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label2.Location = new Point(159, 62);
			label2.Name = "label2";
			label2.Size = new Size(11, 13);
			label2.TabIndex = 33;
			label2.Text = ".";

			// textBoxIP1

			textBoxIP1.Location = new Point(113, 57);
			textBoxIP1.Name = "textBoxIP1";
			textBoxIP1.Size = new Size(42, 20);
			textBoxIP1.TabIndex = 32;

			// label1

			label1.AutoSize = true;
			label1.Location = new Point(24, 64);
			label1.Name = "label1";
			label1.Size = new Size(72, 13);
			label1.TabIndex = 31;
			label1.Text = "IP ADDRESS";

			// label12

			label12.AutoSize = true;
			label12.Location = new Point(24, 120);
			label12.Name = "label12";
			label12.Size = new Size(61, 13);
			label12.TabIndex = 54;
			label12.Text = "GATEWAY";

			// statusStrip1

			statusStrip1.Items.AddRange(new ToolStripItem[] { toolStripProgressBar1 });
			statusStrip1.Location = new Point(0, 319);
			statusStrip1.Name = "statusStrip1";
			statusStrip1.Size = new Size(380, 22);
			statusStrip1.TabIndex = 55;
			statusStrip1.Text = "statusStrip1";

			// toolStripProgressBar1

			toolStripProgressBar1.Name = "toolStripProgressBar1";
			toolStripProgressBar1.Size = new Size(100, 16);
			toolStripProgressBar1.Visible = false;

			// button1

			button1.Enabled = false;
			button1.Location = new Point(291, 295);
			button1.Name = "button1";
			button1.Size = new Size(75, 23);
			button1.TabIndex = 56;
			button1.Text = "Program";
			button1.UseVisualStyleBackColor = true;
			button1.Click += button1_Click;

			// checkBox1

			checkBox1.AutoSize = true;
			checkBox1.Location = new Point(27, 28);
			checkBox1.Name = "checkBox1";
			checkBox1.Size = new Size(56, 17);
			checkBox1.TabIndex = 57;
			checkBox1.Text = "DHCP";
			checkBox1.UseVisualStyleBackColor = true;
			checkBox1.CheckedChanged += checkBox1_CheckedChanged;

			// timerRefresh

			timerRefresh.Enabled = true;
			timerRefresh.Tick += timerRefresh_Tick;

			// groupBox1

			groupBox1.Location = new Point(13, 6);
			groupBox1.Name = "groupBox1";
			groupBox1.Size = new Size(353, 139);
			groupBox1.TabIndex = 58;
			groupBox1.TabStop = false;
			groupBox1.Text = "New";

			// checkBox2

			checkBox2.AutoSize = true;
			checkBox2.Enabled = false;
			checkBox2.Location = new Point(27, 173);
			checkBox2.Name = "checkBox2";
			checkBox2.Size = new Size(56, 17);
			checkBox2.TabIndex = 83;
			checkBox2.Text = "DHCP";
			checkBox2.UseVisualStyleBackColor = true;

			// label13

			label13.AutoSize = true;
			label13.Location = new Point(24, 265);
			label13.Name = "label13";
			label13.Size = new Size(61, 13);
			label13.TabIndex = 82;
			label13.Text = "GATEWAY";

			// textBoxGW4_2

			textBoxGW4_2.Location = new Point(309, 258);
			textBoxGW4_2.Name = "textBoxGW4_2";
			textBoxGW4_2.ReadOnly = true;
			textBoxGW4_2.Size = new Size(42, 20);
			textBoxGW4_2.TabIndex = 81;
			textBoxGW4_2.Text = "---";

			// label14

			label14.AutoSize = true;
			label14.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label14.Location = new Point(292, 263);
			label14.Name = "label14";
			label14.Size = new Size(11, 13);
			label14.TabIndex = 80;
			label14.Text = ".";

			// label15

			label15.AutoSize = true;
			label15.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label15.Location = new Point(227, 263);
			label15.Name = "label15";
			label15.Size = new Size(11, 13);
			label15.TabIndex = 79;
			label15.Text = ".";

			// textBoxGW3_2

			textBoxGW3_2.Location = new Point(244, 258);
			textBoxGW3_2.Name = "textBoxGW3_2";
			textBoxGW3_2.ReadOnly = true;
			textBoxGW3_2.Size = new Size(42, 20);
			textBoxGW3_2.TabIndex = 78;
			textBoxGW3_2.Text = "---";

			// textBoxGW2_2

			textBoxGW2_2.Location = new Point(179, 258);
			textBoxGW2_2.Name = "textBoxGW2_2";
			textBoxGW2_2.ReadOnly = true;
			textBoxGW2_2.Size = new Size(42, 20);
			textBoxGW2_2.TabIndex = 77;
			textBoxGW2_2.Text = "---";

			// label16

			label16.AutoSize = true;
			label16.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label16.Location = new Point(159, 263);
			label16.Name = "label16";
			label16.Size = new Size(11, 13);
			label16.TabIndex = 76;
			label16.Text = ".";

			// textBoxGW1_2

			textBoxGW1_2.Location = new Point(113, 258);
			textBoxGW1_2.Name = "textBoxGW1_2";
			textBoxGW1_2.ReadOnly = true;
			textBoxGW1_2.Size = new Size(42, 20);
			textBoxGW1_2.TabIndex = 75;
			textBoxGW1_2.Text = "---";

			// textBoxMask4_2

			textBoxMask4_2.Location = new Point(309, 230);
			textBoxMask4_2.Name = "textBoxMask4_2";
			textBoxMask4_2.ReadOnly = true;
			textBoxMask4_2.Size = new Size(42, 20);
			textBoxMask4_2.TabIndex = 74;
			textBoxMask4_2.Text = "---";

			// label17

			label17.AutoSize = true;
			label17.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label17.Location = new Point(292, 235);
			label17.Name = "label17";
			label17.Size = new Size(11, 13);
			label17.TabIndex = 73;
			label17.Text = ".";

			// label18

			label18.AutoSize = true;
			label18.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label18.Location = new Point(227, 235);
			label18.Name = "label18";
			label18.Size = new Size(11, 13);
			label18.TabIndex = 72;
			label18.Text = ".";

			// textBoxMask3_2

			textBoxMask3_2.Location = new Point(244, 230);
			textBoxMask3_2.Name = "textBoxMask3_2";
			textBoxMask3_2.ReadOnly = true;
			textBoxMask3_2.Size = new Size(42, 20);
			textBoxMask3_2.TabIndex = 71;
			textBoxMask3_2.Text = "---";

			// textBoxMask2_2

			textBoxMask2_2.Location = new Point(179, 230);
			textBoxMask2_2.Name = "textBoxMask2_2";
			textBoxMask2_2.ReadOnly = true;
			textBoxMask2_2.Size = new Size(42, 20);
			textBoxMask2_2.TabIndex = 70;
			textBoxMask2_2.Text = "---";

			// label19

			label19.AutoSize = true;
			label19.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label19.Location = new Point(159, 235);
			label19.Name = "label19";
			label19.Size = new Size(11, 13);
			label19.TabIndex = 69;
			label19.Text = ".";

			// textBoxMask1_2

			textBoxMask1_2.Location = new Point(113, 230);
			textBoxMask1_2.Name = "textBoxMask1_2";
			textBoxMask1_2.ReadOnly = true;
			textBoxMask1_2.Size = new Size(42, 20);
			textBoxMask1_2.TabIndex = 68;
			textBoxMask1_2.Text = "---";

			// label20

			label20.AutoSize = true;
			label20.Location = new Point(24, 237);
			label20.Name = "label20";
			label20.Size = new Size(37, 13);
			label20.TabIndex = 67;
			label20.Text = "MASK";

			// textBoxIP4_2

			textBoxIP4_2.Location = new Point(309, 202);
			textBoxIP4_2.Name = "textBoxIP4_2";
			textBoxIP4_2.ReadOnly = true;
			textBoxIP4_2.Size = new Size(42, 20);
			textBoxIP4_2.TabIndex = 66;
			textBoxIP4_2.Text = "---";

			// label21

			label21.AutoSize = true;
			label21.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label21.Location = new Point(292, 207);
			label21.Name = "label21";
			label21.Size = new Size(11, 13);
			label21.TabIndex = 65;
			label21.Text = ".";

			// label22

			label22.AutoSize = true;
			label22.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label22.Location = new Point(227, 207);
			label22.Name = "label22";
			label22.Size = new Size(11, 13);
			label22.TabIndex = 64;
			label22.Text = ".";

			// textBoxIP3_2

			textBoxIP3_2.Location = new Point(244, 202);
			textBoxIP3_2.Name = "textBoxIP3_2";
			textBoxIP3_2.ReadOnly = true;
			textBoxIP3_2.Size = new Size(42, 20);
			textBoxIP3_2.TabIndex = 63;
			textBoxIP3_2.Text = "---";

			// textBoxIP2_2

			textBoxIP2_2.Location = new Point(179, 202);
			textBoxIP2_2.Name = "textBoxIP2_2";
			textBoxIP2_2.ReadOnly = true;
			textBoxIP2_2.Size = new Size(42, 20);
			textBoxIP2_2.TabIndex = 62;
			textBoxIP2_2.Text = "---";

			// label23

			label23.AutoSize = true;
			label23.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			label23.Location = new Point(159, 207);
			label23.Name = "label23";
			label23.Size = new Size(11, 13);
			label23.TabIndex = 61;
			label23.Text = ".";

			// textBoxIP1_2

			textBoxIP1_2.Location = new Point(113, 202);
			textBoxIP1_2.Name = "textBoxIP1_2";
			textBoxIP1_2.ReadOnly = true;
			textBoxIP1_2.Size = new Size(42, 20);
			textBoxIP1_2.TabIndex = 60;
			textBoxIP1_2.Text = "---";

			// label24

			label24.AutoSize = true;
			label24.Location = new Point(24, 209);
			label24.Name = "label24";
			label24.Size = new Size(72, 13);
			label24.TabIndex = 59;
			label24.Text = "IP ADDRESS";

			// groupBox2

			groupBox2.Location = new Point(13, 151);
			groupBox2.Name = "groupBox2";
			groupBox2.Size = new Size(353, 139);
			groupBox2.TabIndex = 84;
			groupBox2.TabStop = false;
			groupBox2.Text = "Current";

			// button2

			button2.Location = new Point(13, 295);
			button2.Name = "button2";
			button2.Size = new Size(75, 23);
			button2.TabIndex = 85;
			button2.Text = "Discover";
			button2.UseVisualStyleBackColor = true;
			button2.Click += button2_Click;

			// button3

			button3.Enabled = false;
			button3.Location = new Point(152, 295);
			button3.Name = "button3";
			button3.Size = new Size(75, 23);
			button3.TabIndex = 86;
			button3.Text = "Read";
			button3.UseVisualStyleBackColor = true;
			button3.Click += button3_Click;

			// Form1

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(380, 341);
			Controls.Add(button3);
			Controls.Add(button2);
			Controls.Add(button1);
			Controls.Add(checkBox2);
			Controls.Add(label13);
			Controls.Add(textBoxGW4_2);
			Controls.Add(label14);
			Controls.Add(label15);
			Controls.Add(textBoxGW3_2);
			Controls.Add(textBoxGW2_2);
			Controls.Add(label16);
			Controls.Add(textBoxGW1_2);
			Controls.Add(textBoxMask4_2);
			Controls.Add(label17);
			Controls.Add(label18);
			Controls.Add(textBoxMask3_2);
			Controls.Add(textBoxMask2_2);
			Controls.Add(label19);
			Controls.Add(textBoxMask1_2);
			Controls.Add(label20);
			Controls.Add(textBoxIP4_2);
			Controls.Add(label21);
			Controls.Add(label22);
			Controls.Add(textBoxIP3_2);
			Controls.Add(textBoxIP2_2);
			Controls.Add(label23);
			Controls.Add(textBoxIP1_2);
			Controls.Add(label24);
			Controls.Add(groupBox2);
			Controls.Add(checkBox1);
			Controls.Add(statusStrip1);
			Controls.Add(label12);
			Controls.Add(textBoxGW4);
			Controls.Add(label9);
			Controls.Add(label10);
			Controls.Add(textBoxGW3);
			Controls.Add(textBoxGW2);
			Controls.Add(label11);
			Controls.Add(textBoxGW1);
			Controls.Add(textBoxMask4);
			Controls.Add(label5);
			Controls.Add(label6);
			Controls.Add(textBoxMask3);
			Controls.Add(textBoxMask2);
			Controls.Add(label7);
			Controls.Add(textBoxMask1);
			Controls.Add(label8);
			Controls.Add(textBoxIP4);
			Controls.Add(label4);
			Controls.Add(label3);
			Controls.Add(textBoxIP3);
			Controls.Add(textBoxIP2);
			Controls.Add(label2);
			Controls.Add(textBoxIP1);
			Controls.Add(label1);
			Controls.Add(groupBox1);
			Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
			Name = "Form1";
			Text = "SAT ETHERNET - IP ADDRESS CONFIGURATION";
			FormClosing += Form1_FormClosing;
			statusStrip1.ResumeLayout(false);
			statusStrip1.PerformLayout();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
