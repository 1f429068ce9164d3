/*
 * Checks the TCP mode of the Modbus library in three roles. As master it talks to the board
 * process on port 502. As slave it listens on a free port and the test sends it raw MBAP frames.
 * For discovery it sends a UDP request to port 65000 and reports answers as DiscoveredEventArgs.
 * Each class ends communication in Dispose, and the master tests restore offset 40001 after a test
 * changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ModbusLib;
using Xunit;

namespace Tests
{
	public class ModbusTcpMasterTests : IDisposable
	{
		private readonly Modbus m_modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
		private readonly ComErrors m_errors;
		private BoardProcess m_board;

		public ModbusTcpMasterTests()
		{
			m_errors = new ComErrors(m_modbus);
		}

		public void Dispose()
		{
			m_modbus.EndCom();
			m_modbus.SetOffsetAddress(40001);
			if (m_board != null)
				m_board.Dispose();
		}

		[Fact]
		public void ReadStoresTheRegistersUnderTheirNumbers()
		{
			// Registers 41509 to 41512 hold the gateway octets 127, 0, 0, 9.
			m_board = new BoardProcess("1", "127", "0", "0", "1", "255", "0", "0", "0", "127", "0", "0", "9");
			m_modbus.Initialize("127.0.0.1", 502, true, null);
			// Four holding registers starting at 41509 means protocol address 1508 with count 4.
			m_modbus.ReadReg(1, 41509, 4, 3);
			short nValue = 0;
			Wait.Until(() => m_modbus.GetRegisterValueReceived(1, 41512, ref nValue), 10);
			Assert.Equal(9, nValue);
			Assert.True(m_modbus.GetRegisterValueReceived(1, 41509, ref nValue));
			Assert.Equal(127, nValue);

			// With offset 1, register 1500 is address 1499
			m_modbus.SetOffsetAddress(1);
			// The board holds address 1499 as register 41500, the mode 1 set above.
			m_modbus.ReadReg(1, 1500, 1, 3);
			Wait.Until(() => m_modbus.GetRegisterValueReceived(1, 1500, ref nValue), 10);
			Assert.Equal(1, nValue);
		}

		[Fact]
		public void WriteIsStoredByTheBoardAndReportedDone()
		{
			m_board = new BoardProcess();
			int nDone = 0;
			m_modbus.m_modbusEventHandler.RaiseComWriteDoneEvent += (sender, e) => Interlocked.Increment(ref nDone);
			m_modbus.Initialize("127.0.0.1", 502, true, null);
			// 41510 minus 40001 is address 1509, which the board logs under its register number
			// 41510.
			m_modbus.WriteReg(1, 41510, 42);
			Wait.Until(() => nDone == 1, 10);
			Assert.Equal(new[] { "write 41510 = 42" }, m_board.Writes);
		}

		[Fact]
		public void ExceptionReplyUnansweredReadAndRefusedConnectionRaiseErrors()
		{
			m_board = new BoardProcess();
			m_modbus.Initialize("127.0.0.1", 502, true, null);
			// Function 4 with count 0 gets exception code 1 from the board. The test expects it as
			// error -4, with the code's name in the message.
			m_modbus.ReadReg(1, 41500, 0, 4);		// the board knows functions 3 and 6 only
			Wait.Until(() => m_errors.First(-4) != null, 10);
			Assert.Equal("Modbus communication error: ILLEGAL FUNCTION", m_errors.First(-4).Message);

			// A server that takes the request and closes without an answer
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// Reads the 12-byte request, and disposing the socket then closes it without an
			// answer.
			new Thread(() => { using (Socket socket = listener.AcceptSocket()) socket.Receive(new byte[12]); }).Start();
			// Re-initializing moves the same instance to the new port.
			m_modbus.Initialize("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, true, null);
			m_modbus.ReadReg(1, 41500, 1, 3);
			Wait.Until(() => m_errors.First(-2) != null, 10);
			listener.Stop();

			// Nothing listens on a port that has just been released, so the connection is refused.
			m_modbus.Initialize("127.0.0.1", FreePort(), true, null);
			Wait.Until(() => m_errors.First((short)Modbus.COM_EXCEPTION.EXCEPTION_SOCKET) != null, 10);
		}

		internal static int FreePort()
		{
			// Binding port 0 lets the system choose a port. The port is released before returning,
			// so another process could take it in between.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return nPort;
		}
	}

	// The test's own socket is the master; the slave serves one connection at a time
	public class ModbusTcpSlaveTests : IDisposable
	{
		private readonly Modbus m_modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
		private readonly int m_nPort = ModbusTcpMasterTests.FreePort();

		public ModbusTcpSlaveTests()
		{
			// The list { 1, 2 } makes the instance answer as slaves 1 and 2. Knock polls until the
			// listener accepts.
			m_modbus.Initialize("127.0.0.1", m_nPort, true, new ushort[] { 1, 2 });
			Wait.Until(Knock, 5);
		}

		public void Dispose()
		{
			// EndCom returns once the blocked Accept wakes, so connect until it has
			Thread thread = new Thread(m_modbus.EndCom);
			thread.Start();
			// Each Knock gives the blocked Accept a connection to wake on.
			while (!thread.Join(100))
				Knock();
		}

		// Connects and closes at once: wakes the slave's Accept, and tells whether it listens
		private bool Knock()
		{
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				try
				{
					socket.Connect(IPAddress.Loopback, m_nPort);
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
			}
		}

		private Socket Connect()
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// The receive timeout turns a missing reply into SocketException instead of a hang.
			socket.ReceiveTimeout = 5000;
			socket.Connect(IPAddress.Loopback, m_nPort);
			return socket;
		}

		private static byte[] Request(Socket socket, params byte[] arRequest)
		{
			socket.Send(arRequest);
			byte[] arReply = new byte[260];
			int nLength = socket.Receive(arReply);
			// Whatever a single Receive returns is taken as the whole reply.
			return arReply.Take(nLength).ToArray();
		}

		[Fact]
		public void ReadAnswersTheSlaveValuesWithTheRequestTransaction()
		{
			// Register 40006 is address 5
			m_modbus.SetRegSlaveValue(1, 40006, 0x1234, 3);
			m_modbus.SetRegSlaveValue(1, 40007, 7, 3);
			m_modbus.SetRegSlaveValue(1, 40006, 99, 4);

			// Both requests on one connection
			using (Socket socket = Connect())
			{
				// Length 7 counts unit, function, byte count and four data bytes. Transaction 1 is
				// copied back.
				Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 7, 1, 3, 4, 0x12, 0x34, 0, 7 },
					Request(socket, 1, 0, 0, 0, 0, 6, 1, 3, 0, 5, 0, 2));
				// Transaction 0x0009 comes back unchanged, and function 4 answers 99 from the
				// input table with length 5.
				Assert.Equal(new byte[] { 0, 9, 0, 0, 0, 5, 1, 4, 2, 0, 99 },
					Request(socket, 0, 9, 0, 0, 0, 6, 1, 4, 0, 5, 0, 1));
			}
		}

		[Fact]
		public void WritesAreStoredReportedAndAnswered()
		{
			List<ComWriteFromMasterEventArgs> listWrites = new List<ComWriteFromMasterEventArgs>();
			m_modbus.m_modbusEventHandler.RaiseComWriteFromMasterEvent += (sender, e) => listWrites.Add(e);
			short nValue = 0;

			using (Socket socket = Connect())
			{
				// Function 6 to slave 2, address 9: the key carries the offset, so it is register 40010,
				// and a read of it answers the value written
				Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 6, 2, 6, 0, 9, 1, 2 },
					Request(socket, 2, 0, 0, 0, 0, 6, 2, 6, 0, 9, 1, 2));
				Assert.True(m_modbus.GetRegisterValueReceived(2, 40010, ref nValue));
				Assert.Equal(0x0102, nValue);
				Assert.Equal(40010, listWrites[0].Register);
				Assert.Equal(0x0102, listWrites[0].Value);
				// Reading slave 2 at address 9 returns the 0x0102 just written.
				Assert.Equal(new byte[] { 4, 0, 0, 0, 0, 5, 2, 3, 2, 1, 2 },
					Request(socket, 4, 0, 0, 0, 0, 6, 2, 3, 0, 9, 0, 1));

				// Function 16, two registers from address 20, sent in one piece
				Assert.Equal(new byte[] { 3, 0, 0, 0, 0, 6, 1, 0x10, 0, 20, 0, 2 },
					Request(socket, 3, 0, 0, 0, 0, 11, 1, 0x10, 0, 20, 0, 2, 4, 0, 5, 0, 6));
			}
			Assert.True(m_modbus.GetRegisterValueReceived(1, 40021, ref nValue));
			Assert.Equal(5, nValue);
			Assert.True(m_modbus.GetRegisterValueReceived(1, 40022, ref nValue));
			Assert.Equal(6, nValue);
			// The function 16 write went to unit 1, and its event names that slave.
			Assert.Equal(1, listWrites[1].SlaveAddress);
			Assert.Equal(6, listWrites[1].Value);
		}
	}

	public class ModbusDiscoverTests : IDisposable
	{
		private readonly Modbus m_modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
		private readonly List<DiscoveredEventArgs> m_listFound = new List<DiscoveredEventArgs>();

		public ModbusDiscoverTests()
		{
			// Sets the same discover address that BoardProcess sets, before any Discover call.
			Environment.SetEnvironmentVariable("MODBUS_DISCOVER_ADDRESS", "127.0.0.1");
			m_modbus.m_modbusEventHandler.RaiseDiscoveredEvent += (sender, e) => { lock (m_listFound) m_listFound.Add(e); };
		}

		public void Dispose()
		{
			m_modbus.Discover(false);
			m_modbus.EndCom();
		}

		[Fact]
		public void DiscoverReportsTheBoard()
		{
			using (new BoardProcess())
			{
				m_modbus.Discover(true);
				Wait.Until(() => { lock (m_listFound) return m_listFound.Count > 0; }, 5);
			}
			DiscoveredEventArgs found = m_listFound[0];
			// The board's bytes 6 to 9 become the board name and type. Bytes 10 to 15 become hex
			// text with a trailing space and no leading zero. Bytes 16 to 19, sent reversed, read
			// back as 127.0.0.1.
			Assert.Equal("TAC4 DT", found.ControlBoard[0]);
			Assert.Equal("SAT ETHERNET", found.Type[0]);
			Assert.Equal("0 50 C2 12 34 56 ", found.MacAddress[0]);
			Assert.Equal("127.0.0.1", found.IPAdddress[0]);
		}

		[Fact]
		public void ReplyWithoutAnswerMarkIsIgnored()
		{
			// Binding port 65000 puts the test in the board's place, so it receives the request
			// and writes the answer itself.
			using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 65000)))
			{
				m_modbus.Discover(true);
				IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				udp.Receive(ref sender);
				byte[] arReply = new byte[20];
				arReply[5] = 0x10;
				arReply[16] = 1;
				arReply[19] = 127;
				udp.Send(arReply, arReply.Length, sender);
				// Allows 1.5 seconds for a reply to be processed before asserting that none was
				// reported.
				Thread.Sleep(1500);
			}
			Assert.Empty(m_listFound);
		}
	}
}
