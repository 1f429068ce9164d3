/*
 * Collects the library's callbacks: ModbusEventHandler exposes six events, and each raise method
 * checks for subscribers, wraps its parameters in a new event-args object and invokes the event
 * synchronously on the caller's thread. Modbus.CreateModbus subscribes the Modbus instance's own
 * receive handler to RaiseComDataRxEvent, so received data flows through ComDataRxEvent into the
 * shared register maps. The args classes keep the dictionary and ArrayList arguments by reference
 * rather than copying them.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace ModbusLib
{
    public class ModbusEventHandler
    {
		/// <summary>
		/// Modbus.modbus_ComDataRxEvent reads this event's FunctionCode: 4 selects the
		/// input-register map, and any other code selects the holding-register map.
		/// </summary>
		public event EventHandler<ComDataRxEventArgs>				RaiseComDataRxEvent;
		public event EventHandler<ComExceptionEventArgs>			RaiseComExceptionEvent;
		public event EventHandler<ComLogEventArgs>					RaiseComLogEvent;
		public event EventHandler									RaiseComWriteDoneEvent;

		// UPNP Discovered
		public event EventHandler<DiscoveredEventArgs>				RaiseDiscoveredEvent;
		// COMMU FROM MODBUS DEVICE: WRITE COMMAND TO ME
		public event EventHandler< ComWriteFromMasterEventArgs >	RaiseComWriteFromMasterEvent;

		/// <summary>
		/// The default nSlaveAddress of -1 makes Modbus.modbus_ComDataRxEvent merge every map entry
		/// into its stored values. A positive address instead asks it to answer a request: for
		/// codes 3 or 4, the first entry's key modulo 65536 gives the start register and its value
		/// gives the quantity. For example, key 65541 with value 2 from slave 2 echoes registers 5
		/// and 6.
		/// </summary>
		public void ComDataRxEvent(Dictionary<int, int> mapRegValRec, short nFunctionCode=3, short nSlaveAddress=-1, short nTransaction = -1)
		{
			// The null check skips raising when nobody has subscribed, since invoking an event
			// with no handlers would throw a NullReferenceException.
			if (RaiseComDataRxEvent != null)
			{
				RaiseComDataRxEvent(this, new ComDataRxEventArgs(mapRegValRec, nFunctionCode, nSlaveAddress, nTransaction));
			}
		}

		public void ComExceptionEvent(string sErrorMsg, short nErrorCode)
		{
			if(RaiseComExceptionEvent != null)
			 {
				RaiseComExceptionEvent(this,new ComExceptionEventArgs(sErrorMsg, nErrorCode));
			}
		}

		public void ComLogEvent(string sLogMsg)
		{
			if(RaiseComLogEvent != null)
			 {
				RaiseComLogEvent(this,new ComLogEventArgs(sLogMsg));
			}		
		}

		public void ComWriteDoneEvent()
		{
			if(RaiseComWriteDoneEvent != null)
			 {
				RaiseComWriteDoneEvent(this,new EventArgs());
			}		
		}


		// Raise DISCOVERED EVENT
		public void DiscoveredEvent(ArrayList arControlBoard, ArrayList arType, ArrayList arMacAddress, ArrayList arIPAdddress)
		{
			if(RaiseDiscoveredEvent != null)
			 {
				RaiseDiscoveredEvent(this, new DiscoveredEventArgs(arControlBoard, arType, arMacAddress, arIPAdddress));
			}		
		}

		// Raise ComWriteFromMasterEvent EVENT
		public void ComWriteFromMasterEvent(ushort nSlaveAddress, ushort nRegister, ushort nValue, ushort nTypeReg)
		{
			// Modbus raises this after a 0x06 or 0x10 request, passing the last enumerated map
			// entry and nTypeReg 3, because that branch never sees function code 4. The entry's
			// key is cast to ushort, so only its low 16 bits (the register) remain.
			if(RaiseComWriteFromMasterEvent != null)
			 {
				RaiseComWriteFromMasterEvent(this, new ComWriteFromMasterEventArgs(nSlaveAddress, nRegister, nValue, nTypeReg));
			}		
		}
	}

	public class ComDataRxEventArgs : EventArgs
	{
		/// <summary>
		/// Held by reference, so changes the raiser makes to the dictionary after raising show up
		/// through this object.
		/// </summary>
		private Dictionary<int, int> m_mapRegValRec;
		private short m_nFunctionCode;
		private short m_nSlaveAddress;
		private short m_nTransaction;
		
		public ComDataRxEventArgs(Dictionary<int, int> mapRegValRec, short nFunctionCode, short nSlaveAddress, short nTransaction)
		{
			m_mapRegValRec			= mapRegValRec;
			m_nFunctionCode			= nFunctionCode;
			m_nSlaveAddress			= nSlaveAddress;
			m_nTransaction			= nTransaction;
		}

		public Dictionary<int, int> mapRegValRec
		{
			get { return this.m_mapRegValRec;}
			set {m_mapRegValRec = value ;}
		}

		public short FunctionCode
		{
			get { return this.m_nFunctionCode;}
			set {m_nFunctionCode = value ;}
		}

		public short SlaveAddress
		{
			get { return this.m_nSlaveAddress;}
			set {m_nSlaveAddress = value ;}
		}

		/// <summary>
		/// Named like a field; carries the request's transaction number, which is -1 when
		/// ComDataRxEvent is called without one.
		/// </summary>
		public short nTransaction
		{
			get { return this.m_nTransaction; }
			set { m_nTransaction = value; }
		}
	}



	public class ComExceptionEventArgs : EventArgs
	{
		private string	m_sMessage;
		private short	m_nErrorCode;

		public ComExceptionEventArgs(string s, short nErrorCode)
		{
			m_sMessage			= s;
			m_nErrorCode		= nErrorCode;
		}

		public string Message
		{
			get {return m_sMessage;}
			set{m_sMessage = value;}
		}

		public short ErrorCode
		{
			get {return m_nErrorCode;}
			set{m_nErrorCode = value;}
		}
	}

	public class ComLogEventArgs : EventArgs
	{
		private string	m_sMessage;

		public ComLogEventArgs(string sLogMsg)
		{
			m_sMessage			= sLogMsg;
		}

		public string Message
		{
			get {return m_sMessage;}
			set{m_sMessage = value;}
		}
	}



	// UPNP DISCOVERED EVENT
	public class DiscoveredEventArgs : EventArgs
	{
		private ArrayList m_arType;
		private ArrayList m_arMacAddress;
		private ArrayList m_arIPAdddress;
		private ArrayList m_arControlBoard;
		
		/// <summary>
		/// Arguments arrive in a different order from the field declarations; each ArrayList is
		/// kept by reference.
		/// </summary>
		public DiscoveredEventArgs(ArrayList arControlBoard, ArrayList arType, ArrayList arMacAddress, ArrayList arIPAdddress)
		{
			m_arType				= arType;
			m_arMacAddress			= arMacAddress;
			m_arIPAdddress			= arIPAdddress;
			m_arControlBoard		= arControlBoard;
		}
		
		public ArrayList Type
		{
			get { return this.m_arType;}
		}
		
		public ArrayList MacAddress
		{
			get { return this.m_arMacAddress;}
		}
		
		public ArrayList IPAdddress
		{
			get {return this.m_arIPAdddress;}
		}
		
		public ArrayList ControlBoard
		{
			get {return this.m_arControlBoard;}
		}
	}




	// Write from Master (The Device PC connect to socket in ModbusTCP)  EVENT
	public class ComWriteFromMasterEventArgs : EventArgs
	{
		private ushort m_nSlaveAddress;				// SlaveAddress
		private ushort m_nRegister;					// Register Holding. Ex: 0x0000 is 40001				
		private ushort m_nValue;					// Value Written From Master
		private ushort m_nTypeReg;					// TypeReg: 3 for Holding Register and 4 for Input Register
		public ComWriteFromMasterEventArgs(ushort nSlaveAddress, ushort nRegister, ushort nValue, ushort nTypeReg)
		{
			m_nSlaveAddress = nSlaveAddress;
			m_nRegister		= nRegister;
			m_nValue		= nValue;
			m_nTypeReg		= nTypeReg;
		}

		public ushort SlaveAddress
		{
			get { return this.m_nSlaveAddress;}
			set {m_nSlaveAddress = value ;}
		}

		public ushort Register
		{
			get { return this.m_nRegister;}
			set {m_nRegister = value ;}
		}

		public ushort Value
		{
			get { return this.m_nValue;}
			set {m_nValue = value ;}
		}

		public ushort TypeRegisters
		{
			get { return this.m_nTypeReg; }
			set { m_nTypeReg = value; }
		}
	}
}
