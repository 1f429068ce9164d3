/*
 * Test helpers shared by the suites. BoardProcess starts the board executable, collects its output
 * lines on a background reader and returns only once the board reports it is listening. ComErrors
 * keeps the communication errors a Modbus instance raises. Wait polls a condition every 100 ms
 * until a deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ModbusLib;

namespace Tests
{
	// Runs the stand-in network board (stubs/NetworkBoard) and keeps the lines it prints.
	public sealed class BoardProcess : IDisposable
	{
		private readonly Process m_process;
		private readonly List<string> m_listLines = new List<string>();

		public BoardProcess(params string[] arInitialValues)
		{
			Environment.SetEnvironmentVariable("MODBUS_DISCOVER_ADDRESS", "127.0.0.1");
			string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetworkBoard.exe");
			m_process = Process.Start(new ProcessStartInfo("mono", sExe + " " + string.Join(" ", arInitialValues))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			});
			// The handler runs on the reader's thread, so the list is locked. A null Data marks
			// the end of the stream and is dropped.
			m_process.OutputDataReceived += (sender, e) => { lock (m_listLines) if (e.Data != null) m_listLines.Add(e.Data); };
			m_process.BeginOutputReadLine();
			// The board prints this line after both of its listeners exist, so callers can connect
			// at once. If the line doesn't appear within 20 seconds, TimeoutException is thrown.
			Wait.Until(() => Lines.Any(line => line.StartsWith("board:")), 20);
		}

		public string[] Lines
		{
			// Returns a copy, so callers can enumerate it while the reader keeps appending.
			get { lock (m_listLines) return m_listLines.ToArray(); }
		}

		// The "write <register> = <value>" lines, in the order the board stored them
		public string[] Writes
		{
			get { return Lines.Where(line => line.StartsWith("write ")).ToArray(); }
		}

		public void Dispose()
		{
			m_process.Kill();
			m_process.WaitForExit();
		}
	}

	// Keeps the ComExceptionEvents that a Modbus instance raises, from its TxRx thread
	public sealed class ComErrors
	{
		private readonly List<ComExceptionEventArgs> m_listErrors = new List<ComExceptionEventArgs>();

		public ComErrors(Modbus modbus)
		{
			modbus.m_modbusEventHandler.RaiseComExceptionEvent += (sender, e) => { lock (m_listErrors) m_listErrors.Add(e); };
		}

		public ComExceptionEventArgs First(short nCode)
		{
			lock (m_listErrors) return m_listErrors.FirstOrDefault(e => e.ErrorCode == nCode);
		}
	}

	public static class Wait
	{
		public static void Until(Func<bool> condition, int nSeconds, Action eachTry = null)
		{
			DateTime dtEnd = DateTime.Now.AddSeconds(nSeconds);
			// The condition is checked before the deadline and before each eachTry, so a condition
			// that is already true returns at once without a try. eachTry runs between checks, for
			// example to drive a timer handler by hand.
			while (!condition())
			{
				if (DateTime.Now > dtEnd)
					throw new TimeoutException();
				if (eachTry != null)
					eachTry();
				Thread.Sleep(100);
			}
		}
	}
}
