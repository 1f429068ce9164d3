using System;
using System.Collections;
using System.Collections.Generic;

using System.Threading;

namespace ModbusLib
{
    /// <summary>
    /// Slave-side base for RTU and TCP/IP: register maps, queues and the lock are static, so every
    /// instance shares the same values and the same TxRx run flag.
    /// </summary>
    public class Modbus
    {
		#region PART COMMON FOR MODBUS RTU/TCPIP

		// to lock Read and Write Queue
		protected static object m_lock	   = new object();
		
		// Queue of DATA MUST SEND Modbus MASTER
        protected static Queue<byte[]> m_queueRead = new Queue<byte[]>();				// READ Type 0x03
		/// <summary>
		/// Each buffer queue is paired with a byte-count queue; both are enqueued under m_lock
		/// together, so a dequeue must take one entry from each.
		/// </summary>
		protected static Queue<byte[]> m_queueWrite = new Queue<byte[]>();				// WRITE Type 0x06(x10)
		protected static Queue<short>  m_queueQByteToWaitRead = new Queue<short>();
		protected static Queue<short>  m_queueQByteToWaitWrite = new Queue<short>();

		// OFFSET FOR ADDRESS OF REGISTER
        protected static ushort m_nOffsetAddress = 40001;

		// Received Register & Value [Address, Register, Value]
		// Address Modbus Master know like that : (nAddressModbusDevice - 1) * 65536 + Register
		// Register Value = Value Received from Modbus Device
        protected static Dictionary<int, int> m_mapRegValRec	= new Dictionary<int, int>();
		
		// Input Value Received from Modbus Device
        protected static Dictionary<int, int> m_mapInputValRec = new Dictionary<int,int>();



		// Flag to allow running in Thread of TxRx
		protected static bool m_bThreadRun = false;

		// Struct to store info of Thread TX
		private struct INFO_FOR_THREAD_TX
		{
			public short nQBytesToWait;
			public byte[] bufferToSend;
		};
		
		// Type of Modbus Communication
		public enum ModbusType
		{
			UNDEFINED	= 0,
			RTU			= 1,
			TCPIP		= 2
		};

		// Connection errors of ModbusTCPIP, all negative (-1 to -9 are counted as bad sends)
		public enum COM_EXCEPTION
		{
			EXCEPTION_ARGUMENT_NULL			= -10,
			EXCEPTION_ARGUMENT_OUT_RANGE	= -11,
			EXCEPTION_SOCKET				= -12,
			EXCEPTION_OBJECT_DISPOSED		= -13,
			EXCEPTION_NOT_SUPPORTED			= -14,
			EXCEPTION_INVALID_OPERATION		= -15,
			EXCEPTION_MODBUS				= -18
		};
	
		/// <summary>
		/// Set by subclasses; CreateModbus does not assign it.
		/// </summary>
		public ModbusType	m_modbusType		= ModbusType.UNDEFINED;
		

		public ModbusEventHandler m_modbusEventHandler;

		// Thread of TxRx
		protected Thread m_threadTxRx;





		/// <summary>
		/// Returns null for UNDEFINED. The RaiseComDataRxEvent wiring is what makes stored values
		/// get echoed and writes get recorded, so an instance not built here never answers the
		/// master.
		/// </summary>
		public static Modbus CreateModbus(Modbus.ModbusType modbusType)
		{
			Modbus modbus = null;
			if(modbusType == Modbus.ModbusType.RTU)
			{
				modbus = new ModbusRTU();
			}
			else if(modbusType == Modbus.ModbusType.TCPIP)
			{
				modbus = new ModbusTCPIP();
			}
			if(modbus != null)
			{
				modbus.m_modbusEventHandler						 = new ModbusEventHandler();
				modbus.m_modbusEventHandler.RaiseComDataRxEvent += new EventHandler<ComDataRxEventArgs>(modbus.modbus_ComDataRxEvent);
			}

			return(modbus);
		}









		#region PROTECTED METHODS FOR MODBUS

		// Initialize before
		protected short Initialize(object infoForThreadRXTX)
		{
			// End Com First
			EndCom();

			// RESET MAP FREG2 to Global
			m_mapRegValRec.Clear();
			// Both maps are static, so a second Initialize also wipes values stored through any
			// other instance.
			m_mapInputValRec.Clear();

			// Init Var Thread
			m_bThreadRun	= true;

			// Start Thread
			// TxRx function in ModbusRTU or ModbusTCP Class
			if(m_threadTxRx == null)
			{
				// EndCom above always nulls m_threadTxRx, so a fresh thread is started on every
				// Initialize.
				m_threadTxRx	= new Thread(TxRx);
				m_threadTxRx.Start(infoForThreadRXTX);	// with parameter object of infoForThreadRXTX
			}

			return (1);
		}


		// Transmit - Receive class ModbusRTU, ModbusTCP
		protected virtual void TxRx(object infoForThreadTxRxObj)
		{
		}





		#endregion













		#region ALL FUNCTIONS CAN BE CALLED





		#region INITIALIZE - ENDCOM



		// Initialize for Port Com
		public virtual short Initialize(string sPortName, int nBaudRate, string sParity, ushort[] arSlaveAddress = null)
		{
			// Do later in Childs
			return -1;
		}


		// Initialize for TCPIP
		public virtual short Initialize(string sAddressHost, int nPort, bool bKeepAddress, ushort[] arSlaveAddress= null)//true for static ip false for dynamic
		{
			// Do later in Childs
			return -1;
		}




		// End Port Com
		public virtual void EndCom()
		{
			lock (m_lock)
			{
				m_bThreadRun		= false;
			}
			
			// Wait for Thread to end
			if(m_threadTxRx != null)
			{
				// Join blocks until the subclass TxRx loop notices m_bThreadRun is false; a loop
				// that never checks the flag hangs EndCom.
				m_threadTxRx.Join();
			}
			m_threadTxRx	= null;
		}



		#endregion

		#region READ - WRITE REGISTER





		// READ REGISTERS - FUNCTION CODE 3
		public virtual int ReadReg(ushort nAddress, ushort nStartReg, short nQReg, short nFunctionCode=3)
		{
			// Do later in Childs
			return 0;
		}




		// WRITE REGISTERS - FUNCTION CODE 6
		// nValue = H * 256 + L
		public virtual int WriteReg(ushort nAddress, ushort nReg, short nValue)
		{
			// Do later in Childs
			return 0;
		}


		// Echo Read Data to client Request
        public virtual byte[] EchoReadReg(ushort nAddress, short nFunctionCode, List<ushort> listRegVal, short nTransaction)
		{
			// return null
			return null;
		}


		// Echo Write Data to client Request: the register and the value (0x06) or quantity (0x10) written
        public virtual byte[] EchoWriteReg(ushort nAddress, ushort nTypeWriteFunction, short nTransaction, ushort nReg = 0, ushort nValue = 0)
		{
			// return null
			return null;
		}





		#endregion




		// UTIL
		// To Low Byte from WORD
		protected byte LowByte(ushort nWord)
		{
			// Keeps bits 0-7: 0x1234 gives 0x34.
			return (byte)(nWord & 0xFF);
		}

		// To High Byte from WORD
		protected byte HighByte(ushort nWord)
		{
			// Keeps bits 8-15: 0x1234 gives 0x12.
			return (byte)(nWord >> 8);
		}





		#region OFFSET ADDRESS: OFFSET/ALL VALUE RECEIVE FROM CLIENT









		// OFFSET ADDRESS: default is 40001
		public void SetOffsetAddress(ushort nOffsetAddress)
		{
			// Static, so this changes the offset for every instance.
			m_nOffsetAddress		= nOffsetAddress;				
		}


		// REGISTERS: GET VALUE RECEIVED
		public bool GetRegisterValueReceived(ushort nAddress, ushort nRegister, ref short nValue)
		{
			if(m_mapRegValRec.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
			{
				// The stored int is cut to 16 bits, so 0xFFFF comes back as -1.
				nValue		= (short)m_mapRegValRec[GetKeyForRecVal(nAddress, nRegister)];
				return true;
			}
			return false;
		}

		// REMOVE: VALUE OF REGISTER RECEIVED
		public void RemoveRegisterValueReceived(ushort nAddress, ushort nRegister)
		{
			int nKeyDelete			= GetKeyForRecVal(nAddress, nRegister) ;
			if(m_mapRegValRec.ContainsKey(nKeyDelete))
			{
				m_mapRegValRec.Remove(nKeyDelete);
			}
		}


		// REGISTERS: GET VALUE RECEIVED
		public bool GetInputValueReceived(ushort nAddress, ushort nRegister, ref short nValue)
		{
			if(m_mapInputValRec.ContainsKey(GetKeyForRecVal(nAddress, nRegister)))
			{
				nValue		= (short)m_mapInputValRec[GetKeyForRecVal(nAddress, nRegister)];
				return true;
			}
			return false;
		}

		// REMOVE: VALUE OF REGISTER RECEIVED
		public void RemoveInputValueReceived(ushort nAddress, ushort nRegister)
		{
			int nKeyDelete			= GetKeyForRecVal(nAddress, nRegister) ;
			if(m_mapInputValRec.ContainsKey(nKeyDelete))
			{
				m_mapInputValRec.Remove(nKeyDelete);
			}
		}


		// Key for Map Read
		public static int GetKeyForRecVal(ushort nAddressModbusDevice, int nRegister)
		{
			// One key space per device: device 2, register 5 gives 65536 + 5 = 65541. Device 0
			// gives a negative key; registers above 65535 spill into the next device's range.
			int nKey				= (nAddressModbusDevice - 1) * 65536 + nRegister;
			return (nKey);
		}







		#endregion

		// GET EXCEPTION CODE
		public static string GetExceptionCode(int nCodeModbusException)
		{
			// Codes not listed, such as 0x07 or 0x09, return an empty string.
			string sCode			= "";

			switch (nCodeModbusException)
			{
				case 0x01:			// ILLEGAL FUNCTION
					sCode			= "ILLEGAL FUNCTION";
					break;

				case 0x02:			// ILLEGAL DATA ADDRESS
					sCode			= "ILLEGAL DATA ADDRESS";
					break;

				case 0x03:			// ILLEGAL DATA VALUE
					sCode			= "ILLEGAL DATA VALUE";
					break;

				case 0x04:			// SERVER DEVICE FAILURE
					sCode			= "SERVER DEVICE FAILURE";
					break;

				case 0x05:			// ACKNOWLEDGE
					sCode			= "ACKNOWLEDGE";
					break;

				case 0x06:			// SERVER DEVICE BUSY
					sCode			= "SERVER DEVICE BUSY";
					break;

				case 0x08:			// MEMORY PARITY ERROR
					sCode			= "MEMORY PARITY ERROR";
					break;

				case 0x0A:			// GATEWAY PATH UNAVAILABLE
					sCode			= "GATEWAY PATH UNAVAILABLE";
					break;


				case 0x0B:			// GATEWAY TARGET DEVICE FAILED TO RESPOND
					sCode			= "GATEWAY TARGET DEVICE FAILED TO RESPOND";
					break;




				default:
					break;
			}


			return sCode;
		}



		#endregion






		#region PROTECTED METHODS COMMON FOR RTU/TCPIP



		// Can Send
		protected short CanSend()
		{
			// Only checks that a TxRx thread exists, not that it is still running: 0 means no, 1
			// means yes.
			if(m_threadTxRx == null)
			{
				return (0);
			}
			return (1);
		}



		// Input: DATA TO SEND
		// PUT IN QUEUE
		protected void DataToSend(byte[] bufferToSend, bool bReadOrWrite, short nQBytesToWait)
		{
			if((bufferToSend == null) || (bufferToSend.Length == 0))
			{
				return;
			}

			Thread threadControl	= null;
			if(bReadOrWrite == false)		// Read Reg
			{
				// Enqueued on a new thread, which the caller waits for below so that two quick
				// calls keep their order in the queue.
				threadControl		= new Thread(new ParameterizedThreadStart(Modbus.EnqueueReadDataToSend));
			}
			else
			{
				threadControl		= new Thread(new ParameterizedThreadStart(Modbus.EnqueueWriteDataToSend));
			}


			// Parameter Thread
			INFO_FOR_THREAD_TX infoForThreadTx=new INFO_FOR_THREAD_TX();
			infoForThreadTx.bufferToSend	= bufferToSend;
			infoForThreadTx.nQBytesToWait	= nQBytesToWait;

			// Create thread to Put - Get Data to/from Queue
			threadControl.Start(infoForThreadTx);
			threadControl.Join();

		}



		// STATIC FUNCTION THREAD WILL START TO PUT - GET DATA TO SEND IN QUEUE
		private static void EnqueueReadDataToSend(object dataToSendObj)
		{
			INFO_FOR_THREAD_TX infoWrite =(INFO_FOR_THREAD_TX)dataToSendObj;

			lock(m_lock)
			{
				// Put Data To Queue
				m_queueRead.Enqueue(infoWrite.bufferToSend);
				m_queueQByteToWaitRead.Enqueue(infoWrite.nQBytesToWait);
			}
		}


		private static void EnqueueWriteDataToSend(object dataToSendObj)
		{
			INFO_FOR_THREAD_TX infoWrite =(INFO_FOR_THREAD_TX)dataToSendObj;

			lock(m_lock)
			{
				// Put Data To Queue
				m_queueWrite.Enqueue(infoWrite.bufferToSend);
				m_queueQByteToWaitWrite.Enqueue(infoWrite.nQBytesToWait);
			}
		}










		private void modbus_ComDataRxEvent(object sender,ComDataRxEventArgs e)
		{
			// Holding registers unless the function code is 4; nTypeReg is only reported by the
			// write event.
			ushort nTypeReg = 3;						// Holding Register
			Dictionary<int, int> mapRegValRec			= m_mapRegValRec;
			if (e.FunctionCode == 4 )
			{
				mapRegValRec							= m_mapInputValRec;		// Input 
				nTypeReg								= 4;
			}

			// No slave address means a bulk load: the received entries overwrite or add to the map
			// and nothing is echoed.
			if (	e.SlaveAddress<=0)
			{

				foreach (KeyValuePair<int, int> entry	in e.mapRegValRec)
				{
					if(! mapRegValRec.ContainsKey(entry.Key))
					{
						mapRegValRec.Add(entry.Key, entry.Value);
					}
					else
					{
						mapRegValRec[entry.Key]			= entry.Value;
					}
				}
				return;
			}


			if (e.FunctionCode == 3 || e.FunctionCode == 4)	
			{

				int nRegister							= 0;
				short nQReg								= 0;
				foreach (KeyValuePair<int, int> entry in  e.mapRegValRec)
				{
					// For a read request only the first entry is used: key modulo 65536 is the
					// start register and the value is the register count, e.g. key 65541 with
					// value 3 reads registers 5, 6 and 7.
					nRegister							= (entry.Key) % 65536;
					nQReg								= (short) entry.Value;
					break;
				}


				List<ushort>	listRegVal				= new List<ushort>();
				for (short i = 0; i < nQReg; i++)
				{
					ushort nRegVal						= 0;
					// Registers never stored read back as 0 rather than as an error.
					int keyGetRegVal					= GetKeyForRecVal((ushort)e.SlaveAddress, nRegister + i);
					if(mapRegValRec.ContainsKey(keyGetRegVal))
					{
						nRegVal=  (ushort)mapRegValRec[keyGetRegVal];
					}
					listRegVal.Add(nRegVal);
				}



				EchoReadReg((ushort)e.SlaveAddress, e.FunctionCode, listRegVal, e.nTransaction);
				
			}
			else if(e.FunctionCode == 6 || e.FunctionCode == 0x10)
			{
				EchoWriteReg((ushort)e.SlaveAddress, (ushort)e.FunctionCode, e.nTransaction);		// 0x06 in front for Holding Register
				
				// More Meticulous Code but waste of time
				ushort nRegFirst = 0;
				ushort nValueFirst = 0;
				foreach (KeyValuePair<int, int> entry in e.mapRegValRec)
				{
					// Casting to ushort keeps key modulo 65536, so the event gets the register
					// without the device part; e.g. key 65541 gives 5.
					nRegFirst = (ushort)entry.Key;
					nValueFirst = (ushort)entry.Value;
					if (!mapRegValRec.ContainsKey(entry.Key))
					{
						mapRegValRec.Add(entry.Key, entry.Value);
					}
					else
					{
						mapRegValRec[entry.Key] = entry.Value;
					}
				}
				
				
				
				
				// Only the last entry of a multi-register write is reported; with no entries
				// register 0 and value 0 are reported.
				m_modbusEventHandler.ComWriteFromMasterEvent((ushort)e.SlaveAddress, nRegFirst, nValueFirst, nTypeReg);
			}
			
		}

	
	
		#endregion



		// UPNP- DISCOVERED DEVICE/START STOP ETC
		public virtual void Discover(bool bStartOrStop)
		{
			// Do later in Childs
		}


		// SET REGSLAVEVALUE
		public void SetRegSlaveValue(ushort nSlaveAddress, ushort nRegister, ushort nValue,ushort nTypeReg)
		{
			// TypeReg = 3: Holding (must be 0x06 for write function)
			// TypeReg = 4: Input	(must be 0x04 for write function)
			Dictionary<int, int> mapRegValRec = m_mapRegValRec;
			// Any type other than 4 goes to the holding map.
			if (nTypeReg == 4)
			{
				mapRegValRec	= m_mapInputValRec;		// Input 
			}

			if(mapRegValRec.ContainsKey(GetKeyForRecVal(nSlaveAddress, nRegister)))
			{
				mapRegValRec[GetKeyForRecVal(nSlaveAddress, nRegister)]		= nValue;
				return;
			}

			// Add Reg Info To Dictinary
			mapRegValRec.Add(GetKeyForRecVal(nSlaveAddress, nRegister), nValue);
		}

		#endregion

	}
}
