// Stand-in for the SAT network board, which this machine lacks. It answers the UDP discover request
// on 127.0.0.1 port 65000 and serves its registers over Modbus TCP on 127.0.0.1 port 502.
// Arguments: the 13 initial values of 41500 (0 = DHCP, 1 = static) and 41501-41512 (IP, mask, gateway).
// The IP registers start at 127.0.0.1, where it listens, since the program's Read connects to them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetworkBoard
{
	internal static class Program
	{
		// Protocol address (register - 40001) to value
		private static readonly Dictionary<int, ushort> m_mapRegisters = new Dictionary<int, ushort>();

		private static void Main(string[] args)
		{
			ushort[] arInitial = { 1, 127, 0, 0, 1, 255, 0, 0, 0, 127, 0, 0, 1 };
			for (int i = 0; i < args.Length && i < arInitial.Length; i++)
			{
				arInitial[i] = ushort.Parse(args[i]);
			}
			for (int i = 0; i < arInitial.Length; i++)
			{
				m_mapRegisters[41500 - 40001 + i] = arInitial[i];
			}
			m_mapRegisters[40250 - 40001] = 0;

			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 65000));
			TcpListener listener = new TcpListener(IPAddress.Loopback, 502);
			listener.Start();
			new Thread(AnswerDiscover) { IsBackground = true }.Start(udp);
			Console.WriteLine("board: udp 127.0.0.1:65000, modbus tcp 127.0.0.1:502");

			while (true)
			{
				new Thread(ServeModbus) { IsBackground = true }.Start(listener.AcceptSocket());
			}
		}

		private static void AnswerDiscover(object udpObj)
		{
			UdpClient udp = (UdpClient)udpObj;
			while (true)
			{
				IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				byte[] request = udp.Receive(ref sender);
				Console.WriteLine("discover RX " + Hex(request, request.Length));
				if (request.Length != 10 || request[5] != 0x10)
					continue;

				byte[] answer = new byte[20];
				answer[4] = 0x80;
				answer[5] = 0x10;
				answer[6] = 0xB1;	// device type TAC4 DT
				answer[7] = 0x61;
				answer[8] = 0x00;	// communication: Ethernet
				answer[9] = 0x00;
				byte[] arSerial = { 0x00, 0x50, 0xC2, 0x12, 0x34, 0x56 };
				arSerial.CopyTo(answer, 10);
				byte[] arIP = IPAddress.Loopback.GetAddressBytes();
				Array.Reverse(arIP);		// read back to front by the discover
				arIP.CopyTo(answer, 16);
				udp.Send(answer, answer.Length, sender);
				Console.WriteLine("discover TX " + Hex(answer, answer.Length));
			}
		}

		private static void ServeModbus(object socketObj)
		{
			Socket socket = (Socket)socketObj;
			byte[] request = new byte[260];
			try
			{
				// MBAP header: transaction (2), protocol (2), length (2), unit (1), then the PDU
				while (Receive(socket, request, 0, 6))
				{
					int nLength = request[4] * 256 + request[5];
					if (nLength < 2 || nLength > 254 || !Receive(socket, request, 6, nLength))
						break;

					byte[] pdu = Answer(request, 7, nLength - 1);
					byte[] reply = new byte[7 + pdu.Length];
					Array.Copy(request, reply, 4);		// transaction and protocol as received
					reply[4] = (byte)((pdu.Length + 1) >> 8);
					reply[5] = (byte)(pdu.Length + 1);
					reply[6] = request[6];
					pdu.CopyTo(reply, 7);
					socket.Send(reply);
					Console.WriteLine("modbus RX " + Hex(request, 6 + nLength) + " TX " + Hex(reply, reply.Length));
				}
			}
			catch (SocketException)
			{
			}
			socket.Close();
		}

		// Function 3 reads, function 6 writes; other functions get code 1, unknown addresses code 2
		private static byte[] Answer(byte[] request, int nStart, int nPduLength)
		{
			int nFunction = request[nStart];
			if ((nFunction != 3 && nFunction != 6) || nPduLength != 5)
				return new byte[] { (byte)(nFunction | 0x80), 1 };

			int nAddress = request[nStart + 1] * 256 + request[nStart + 2];
			ushort nValue = (ushort)(request[nStart + 3] * 256 + request[nStart + 4]);
			int nCount = nFunction == 3 ? nValue : 1;
			lock (m_mapRegisters)
			{
				for (int i = 0; i < nCount; i++)
				{
					if (!m_mapRegisters.ContainsKey(nAddress + i))
						return new byte[] { (byte)(nFunction | 0x80), 2 };
				}
				if (nFunction == 6)
				{
					m_mapRegisters[nAddress] = nValue;
					Console.WriteLine("write " + (40001 + nAddress) + " = " + nValue);
					byte[] echo = new byte[5];
					Array.Copy(request, nStart, echo, 0, 5);
					return echo;
				}
				byte[] answer = new byte[2 + 2 * nCount];
				answer[0] = 3;
				answer[1] = (byte)(2 * nCount);
				for (int i = 0; i < nCount; i++)
				{
					answer[2 + 2 * i] = (byte)(m_mapRegisters[nAddress + i] >> 8);
					answer[3 + 2 * i] = (byte)m_mapRegisters[nAddress + i];
				}
				return answer;
			}
		}

		private static bool Receive(Socket socket, byte[] buffer, int nOffset, int nCount)
		{
			while (nCount > 0)
			{
				int nRead = socket.Receive(buffer, nOffset, nCount, SocketFlags.None);
				if (nRead <= 0)
					return false;
				nOffset += nRead;
				nCount -= nRead;
			}
			return true;
		}

		private static string Hex(byte[] buffer, int nLength)
		{
			return BitConverter.ToString(buffer, 0, nLength).Replace('-', ' ');
		}
	}
}
