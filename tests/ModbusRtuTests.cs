/*
 * Checks the RTU mode of the Modbus library over a serial pair whose far end the test drives
 * directly. RtuLine opens the far end at 9600 baud with a three-second read timeout, then
 * initializes the library on the other end. The master tests pass a null slave list, and the slave
 * tests pass the list { 1 }. Frame appends the Modbus CRC-16 (start 0xFFFF, reflected polynomial
 * 0xA001), so the tests build expected frames instead of spelling out checksums.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ModbusLib;
using Xunit;

namespace Tests
{
	// The test plays the far end of the stand-in serial line (a socat pty pair, see tests/run)
	public abstract class RtuLine : IDisposable
	{
		protected readonly Modbus m_modbus = Modbus.CreateModbus(Modbus.ModbusType.RTU);
		protected readonly ComErrors m_errors;
		private readonly SerialPort m_farEnd = new SerialPort(Environment.GetEnvironmentVariable("MODBUS_RTU_FAR_END"), 9600);

		protected RtuLine(ushort[] arSlaveAddress)
		{
			m_farEnd.ReadTimeout = 3000;
			m_farEnd.Open();
			m_errors = new ComErrors(m_modbus);
			m_modbus.Initialize(Environment.GetEnvironmentVariable("MODBUS_RTU_PORT"), 9600, "none", arSlaveAddress);
		}

		public void Dispose()
		{
			m_modbus.EndCom();
			m_farEnd.Close();
		}

		protected static byte[] Frame(params byte[] arBody)
		{
			ushort nCrc = 0xFFFF;
			foreach (byte nByte in arBody)
			{
				nCrc ^= nByte;
				for (int i = 0; i < 8; i++)
					nCrc = (ushort)((nCrc & 1) != 0 ? (nCrc >> 1) ^ 0xA001 : nCrc >> 1);
			}
			// The CRC is sent low byte first.
			return arBody.Concat(new[] { (byte)nCrc, (byte)(nCrc >> 8) }).ToArray();
		}

		protected void Send(byte[] arFrame)
		{
			m_farEnd.Write(arFrame, 0, arFrame.Length);
		}

		protected byte[] Receive(int nCount)
		{
			byte[] arBuffer = new byte[nCount];
			// SerialPort.Read can return fewer bytes than asked, so this loops. A silent line ends
			// in TimeoutException after 3 seconds.
			for (int nRead = 0; nRead < nCount; )
				nRead += m_farEnd.Read(arBuffer, nRead, nCount - nRead);
			return arBuffer;
		}
	}

	public class ModbusRtuMasterTests : RtuLine
	{
		public ModbusRtuMasterTests() : base(null)
		{
		}

		[Fact]
		public void ReadStoresHoldingAndInputRegisters()
		{
			short nValue = 0;
			// Register 40006 minus offset 40001 is address 5, so the request is slave 1, function
			// 3, address 0 5, count 0 2.
			m_modbus.ReadReg(1, 40006, 2, 3);
			Assert.Equal(Frame(1, 3, 0, 5, 0, 2), Receive(8));
			// Four data bytes answer two registers: 40006 = 0x1234 and 40007 = 7.
			Send(Frame(1, 3, 4, 0x12, 0x34, 0, 7));
			Wait.Until(() => m_modbus.GetRegisterValueReceived(1, 40007, ref nValue), 5);
			Assert.Equal(7, nValue);
			Assert.True(m_modbus.GetRegisterValueReceived(1, 40006, ref nValue));
			Assert.Equal(0x1234, nValue);

			// Function 4 values go to the input table and are read back with
			// GetInputValueReceived, not GetRegisterValueReceived.
			m_modbus.ReadReg(1, 40006, 1, 4);
			Assert.Equal(Frame(1, 4, 0, 5, 0, 1), Receive(8));
			Send(Frame(1, 4, 2, 0, 99));
			Wait.Until(() => m_modbus.GetInputValueReceived(1, 40006, ref nValue), 5);
			Assert.Equal(99, nValue);
		}

		[Fact]
		public void WriteSendsAFrameAndItsEchoIsDone()
		{
			int nDone = 0;
			m_modbus.m_modbusEventHandler.RaiseComWriteDoneEvent += (sender, e) => Interlocked.Increment(ref nDone);
			// 40010 becomes address 9, and the value 0x0102 goes out high byte first as 1, 2.
			m_modbus.WriteReg(1, 40010, 0x0102);
			byte[] arRequest = Receive(8);
			Assert.Equal(Frame(1, 6, 0, 9, 1, 2), arRequest);
			// For function 6 the normal reply is the request echoed unchanged, and the test
			// expects it to be reported as write done.
			Send(arRequest);
			Wait.Until(() => nDone == 1, 5);
		}

		[Fact]
		public void BadCrcUnansweredReadAndUnopenablePortRaiseErrors()
		{
			short nValue = 0;
			m_modbus.ReadReg(1, 40006, 1, 3);
			Receive(8);
			byte[] arAnswer = Frame(1, 3, 2, 0, 5);
			// Flipping a data byte breaks the CRC. The test expects error -3 and no stored value.
			arAnswer[5] ^= 0xFF;
			Send(arAnswer);
			Wait.Until(() => m_errors.First(-3) != null, 5);
			Assert.False(m_modbus.GetRegisterValueReceived(1, 40006, ref nValue));

			// No answer within the second
			m_modbus.ReadReg(1, 40006, 1, 3);
			Receive(8);
			// With no reply sent, error -2 must follow within five seconds.
			Wait.Until(() => m_errors.First(-2) != null, 5);

			// Re-initializing on a path that can't be opened must raise error -13 as an event.
			m_modbus.Initialize("/nonexistent/tty", 9600, "none", null);
			Wait.Until(() => m_errors.First(-13) != null, 5);
		}
	}

	public class ModbusRtuSlaveTests : RtuLine
	{
		public ModbusRtuSlaveTests() : base(new ushort[] { 1 })
		{
		}

		[Fact]
		public void ReadIsAnsweredOnlyForAGoodRequestToThisDevice()
		{
			// Register 40006 is address 5
			m_modbus.SetRegSlaveValue(1, 40006, 0x1234, 3);
			// Holding (function 3) and input (function 4) values are kept apart under the same
			// register.
			m_modbus.SetRegSlaveValue(1, 40006, 99, 4);

			byte[] arBadCrc = Frame(1, 3, 0, 5, 0, 1);
			// The frame with a broken CRC and the request for slave 2 must both go unanswered. The
			// first 7 bytes read must be the answer to the third frame.
			arBadCrc[7] ^= 0xFF;
			Send(arBadCrc);
			Send(Frame(2, 3, 0, 5, 0, 1));
			Send(Frame(1, 3, 0, 5, 0, 1));
			Assert.Equal(Frame(1, 3, 2, 0x12, 0x34), Receive(7));

			Send(Frame(1, 4, 0, 5, 0, 1));
			Assert.Equal(Frame(1, 4, 2, 0, 99), Receive(7));
		}

		[Fact]
		public void WritesAreStoredReportedAndAnswered()
		{
			List<ComWriteFromMasterEventArgs> listWrites = new List<ComWriteFromMasterEventArgs>();
			m_modbus.m_modbusEventHandler.RaiseComWriteFromMasterEvent += (sender, e) => listWrites.Add(e);
			short nValue = 0;

			Send(Frame(1, 6, 0, 9, 1, 2));
			Assert.Equal(Frame(1, 6, 0, 9, 1, 2), Receive(8));
			Assert.True(m_modbus.GetRegisterValueReceived(1, 40010, ref nValue));
			Assert.Equal(0x0102, nValue);
			Assert.Equal(40010, listWrites[0].Register);

			// Function 16 at address 20 covers registers 40021 and 40022, with byte count 4 and
			// values 5 and 6. The reply repeats only the address and the count.
			Send(Frame(1, 0x10, 0, 20, 0, 2, 4, 0, 5, 0, 6));
			Assert.Equal(Frame(1, 0x10, 0, 20, 0, 2), Receive(8));
			Assert.True(m_modbus.GetRegisterValueReceived(1, 40021, ref nValue));
			Assert.Equal(5, nValue);
			Assert.True(m_modbus.GetRegisterValueReceived(1, 40022, ref nValue));
			Assert.Equal(6, nValue);
			// The second event comes from the function 16 write and carries 6.
			Assert.Equal(6, listWrites[1].Value);
		}
	}
}
