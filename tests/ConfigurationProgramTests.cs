/*
 * Exercises the configuration form end to end. Each test builds and shows a Form1, calls its
 * private click and timer handlers through reflection, and reads its private controls the same
 * way. TickUntil calls timerRefresh_Tick between polls, so results the form collects in the
 * background reach its controls. Tests that need a device start a BoardProcess, and its write log
 * shows which registers the form sent and in what order.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

namespace Tests
{
	// Drives the real Form1 through its own click and timer handlers against the stand-in board.
	public class ConfigurationProgramTests : IDisposable
	{
		private readonly Form1 m_form = new Form1();
		private BoardProcess m_board;

		public ConfigurationProgramTests()
		{
			m_form.Show();
		}

		public void Dispose()
		{
			// Closing runs Form1_FormClosing, whose EndCom must return
			m_form.Close();
			if (m_board != null)
				m_board.Dispose();
		}

		private T Get<T>(string sName)
		{
			// A misspelt name makes GetField return null, and the call then throws
			// NullReferenceException.
			return (T)typeof(Form1).GetField(sName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_form);
		}

		private void Call(string sHandler)
		{
			// The form is passed as sender with EventArgs.Empty to the named private handler.
			typeof(Form1).GetMethod(sHandler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_form, new object[] { m_form, EventArgs.Empty });
		}

		private void TickUntil(Func<bool> condition, int nSeconds)
		{
			Wait.Until(condition, nSeconds, () => Call("timerRefresh_Tick"));
		}

		private string[] Fields(string sSuffix)
		{
			// The order is IP, mask, then gateway, four octets each, matching registers 41501 to
			// 41512. Suffix "_2" picks the read-back fields, and an empty suffix picks the fields
			// for new values.
			string[] arNames = { "IP1", "IP2", "IP3", "IP4", "Mask1", "Mask2", "Mask3", "Mask4", "GW1", "GW2", "GW3", "GW4" };
			return arNames.Select(sName => Get<TextBox>("textBox" + sName + sSuffix).Text).ToArray();
		}

		private void DiscoverAndRead()
		{
			// Discover enables Read (button3) once the board's answer has been handled. Read then
			// enables Program (button1) once the registers have arrived. Each wait ticks the
			// refresh handler.
			Call("button2_Click");
			TickUntil(() => Get<Button>("button3").Enabled, 5);
			Call("button3_Click");
			TickUntil(() => Get<Button>("button1").Enabled, 10);
		}

		[Fact]
		public void DiscoverShowsTheBoardAddressAndEnablesRead()
		{
			m_board = new BoardProcess();
			Call("button2_Click");
			// Read stays disabled until a tick has processed the discover answer.
			Assert.False(Get<Button>("button3").Enabled);

			TickUntil(() => Get<Button>("button3").Enabled, 5);

			// The board answers with the loopback address, so the first four read-back fields show
			// 127.0.0.1.
			Assert.Equal(new[] { "127", "0", "0", "1" }, Fields("_2").Take(4));
			Assert.False(Get<Button>("button1").Enabled);
		}

		[Fact]
		public void ReadShowsTheRegistersAndCopiesThemToNew()
		{
			m_board = new BoardProcess("0", "127", "0", "0", "1", "255", "255", "0", "0", "127", "0", "0", "254");
			DiscoverAndRead();

			string[] arExpected = { "127", "0", "0", "1", "255", "255", "0", "0", "127", "0", "0", "254" };
			Assert.Equal(arExpected, Fields("_2"));
			Assert.True(Get<CheckBox>("checkBox2").Checked);
			Assert.Equal(arExpected, Fields(""));
			Assert.True(Get<CheckBox>("checkBox1").Checked);
		}

		[Fact]
		public void NewDhcpBoxLocksTheNewFields()
		{
			CheckBox checkBox = Get<CheckBox>("checkBox1");
			// Checking DHCP for the new settings makes every text box without the "_2" suffix
			// read-only. Unchecking it releases them again.
			checkBox.Checked = true;
			Assert.All(typeof(Form1).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
				.Where(field => field.FieldType == typeof(TextBox) && !field.Name.EndsWith("_2")),
				field => Assert.True(((TextBox)field.GetValue(m_form)).ReadOnly));

			checkBox.Checked = false;
			Assert.False(Get<TextBox>("textBoxGW4").ReadOnly);
			Assert.False(Get<TextBox>("textBoxIP1").ReadOnly);
		}

		[Fact]
		public void ProgramWritesThirteenRegistersStaticOrOnlyTheModeInDhcp()
		{
			m_board = new BoardProcess();
			DiscoverAndRead();

			// A field that is not a number: nothing is written
			Get<TextBox>("textBoxIP2").Text = "";
			Call("button1_Click");
			Assert.False(Get<ToolStripProgressBar>("toolStripProgressBar1").Visible);
			Get<TextBox>("textBoxIP2").Text = "0";

			// Static: all 13 registers, then 40250 once every write is done
			Get<TextBox>("textBoxMask2").Text = "255";
			Get<TextBox>("textBoxGW4").Text = "254";
			Call("button1_Click");
			Assert.True(Get<ToolStripProgressBar>("toolStripProgressBar1").Visible);
			Assert.False(Get<Button>("button3").Enabled);
			// 40250 = 1 comes after the 13 address registers. The order among those 13 isn't
			// asserted, so their "write 415xx = " prefixes are compared in sorted order.
			TickUntil(() => m_board.Writes.Contains("write 40250 = 1"), 20);
			string[] arStatic = Enumerable.Range(0, 13).Select(i => "write " + (41500 + i) + " = ").ToArray();
			Assert.Equal(arStatic, m_board.Writes.Take(13).Select(sLine => sLine.Substring(0, 14)).OrderBy(sLine => sLine));
			Assert.Contains("write 41506 = 255", m_board.Writes);
			Assert.Contains("write 41512 = 254", m_board.Writes);
			// Exactly 14 writes means no register was written twice.
			Assert.Equal(14, m_board.Writes.Length);
			Assert.True(Get<Button>("button3").Enabled);
			Assert.False(Get<ToolStripProgressBar>("toolStripProgressBar1").Visible);

			// A following Read shows the new values
			Call("button3_Click");
			TickUntil(() => Get<Button>("button1").Enabled, 10);
			Assert.Equal(new[] { "127", "0", "0", "1", "255", "255", "0", "0", "127", "0", "0", "254" }, Fields("_2"));

			// DHCP: only the mode register
			Get<CheckBox>("checkBox1").Checked = true;
			Call("button1_Click");
			TickUntil(() => m_board.Writes.Length == 16, 20);
			// In DHCP mode only 41500 = 0 and then 40250 = 1 are written, which brings the log to
			// 16 lines.
			Assert.Equal(new[] { "write 41500 = 0", "write 40250 = 1" }, m_board.Writes.Skip(14));
		}
	}
}
