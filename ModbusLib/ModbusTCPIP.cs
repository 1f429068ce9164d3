using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace ModbusLib
{
  //Overloaded Modbus class devoted to TCPIP protocol
  class ModbusTCPIP : Modbus
  {
    /// <summary>
    /// The unit id follows the 6-byte MBAP header (transaction 2, protocol 2, length 2), so PDU
    /// fields sit at offsets 6, 7, 8 and so on.
    /// </summary>
    static int INDEX_DEVICE_ADDRESS = 6;
    protected int m_nPort; //the IP port number used to connect to Modbus TCPIP Slave device
    protected string m_sAddress; //the host address of Modbus TCPIP Slave device ("Address" or "IPv4")
    protected Socket m_socket; //object containing the socket beeing used to connect to Modbus TCPIP Slave device
    protected int m_nTransaction = 1; //the value of the transaction number to mark Tx and Rx messages. This variable is incremented at each transaction.
    protected Thread m_threadDiscoverThread; // thread for discover devices

    //the constructor
    public ModbusTCPIP()
    {
      m_modbusType = ModbusType.TCPIP;
    }

    //Destructor
    ~ModbusTCPIP()
    {
      if (m_threadDiscoverThread != null)
        m_threadDiscoverThread.Abort();
    }

    /// <summary>
    /// The structure which contains the necessary information for the thread implementing interaction with Modbus device (transmission, reception)
    /// </summary>
    struct INFO_FOR_THREAD_TX_RX_TCPIP
    {
      public string sAddressHost; //the host address ("Address" or "IPv4")
      public int nPort; //the port number
      public ModbusEventHandler modbusEventHandler; //a delegate that point to ModbusEventHandler of class which use the Modbus class.
      public ushort[] arSlaveAddress;  // datar slave address - specificaly to connect Teleperm ME
    }

    public override short Initialize(string sAddressHost, int nPort,  bool bKeepAddress, ushort[] arSlaveAddress=null)
    {
      m_nTransaction = 1; //reset the transaction number to its first value

      //keep in memory the porvided address in a non static variable
      if (bKeepAddress == true)
      {
        m_sAddress = sAddressHost;
        m_nPort = nPort;
      }

      //create a structure with the parameters necessary to the thread behinning
      INFO_FOR_THREAD_TX_RX_TCPIP infoForThreadTxRx;
      infoForThreadTxRx.sAddressHost = sAddressHost;
      infoForThreadTxRx.nPort = nPort;
      infoForThreadTxRx.modbusEventHandler = m_modbusEventHandler;
      // A non-null slave address list makes TxRx listen and answer as a slave instead of
      // connecting as a master.
      infoForThreadTxRx.arSlaveAddress = arSlaveAddress;

      //start the thread :  exchanges and events
      Initialize(infoForThreadTxRx);

      return 1; //everything went fine
    }

    //Read a holding reg in Modbus device (Write in the queue to send)
    public override int ReadReg(ushort nAddress, ushort nStartReg, short nQReg, short nFunctionCode=3)
    {
      short nCanSend = CanSend();
      if (nCanSend <= 0)
        return nCanSend;

      int nReg = nStartReg - Modbus.m_nOffsetAddress; //remove offset address because is not waited in the frame

      //MBAP Header + PDU without CRC (headder 6 bytes + PDU 6 bytes = 12)
      byte[] arTxBufferTCPIP = new byte[12];
      short nIndex = 0;

      //MBAP Header
      arTxBufferTCPIP[nIndex++] = LowByte((ushort)m_nTransaction); //add the transaction number into the buffer (low octet)
      arTxBufferTCPIP[nIndex++] = HighByte((ushort)m_nTransaction); //add the transaction number into the buffer (high octet)
      // The counter wraps from 65535 back to 1, so 0 is never sent.
      m_nTransaction++; //transaction number incremented for next time
      if (m_nTransaction > 65535) //max value of transaction number
        m_nTransaction = 1; //retrun to the first transaction number
      arTxBufferTCPIP[nIndex++] = 0; //add the protocol identifyer into the buffer (low octet = 0)
      arTxBufferTCPIP[nIndex++] = 0; //add the protocol identifyer into the buffer (high octet = 0)
      arTxBufferTCPIP[nIndex++] = 0; //add the length into the buffer (low octet = 0)
      arTxBufferTCPIP[nIndex++] = 6; //add the length into the buffer (high octet = 6)

      //PDU of Modbus frame
      arTxBufferTCPIP[nIndex++] = (byte)nAddress; // address of Modbus device
      arTxBufferTCPIP[nIndex++] = (byte)nFunctionCode; // 0x03 = read function
      arTxBufferTCPIP[nIndex++] = HighByte((ushort)nReg); // Most Significant Bit of internal address
      arTxBufferTCPIP[nIndex++] = LowByte((ushort)nReg); // Less Significant Bit of internal address
      arTxBufferTCPIP[nIndex++] = HighByte((ushort)nQReg); // Most Significant Bit of quantity of reg
      arTxBufferTCPIP[nIndex++] = LowByte((ushort)nQReg); // Less Significant Bit of quantity of reg

      // The expected answer is 9 header bytes (MBAP 6, unit id, function, byte count) plus 2 per
      // register. Example: 10 registers give 29 bytes, and the receive loop waits for exactly that
      // many.
      DataToSend(arTxBufferTCPIP, false, (short)(9 + 2 * nQReg)); //add the string into the io send buffer

      return 1;//return 1 to say that everything went fine
    }

    //Write a holding reg in Modbus device (Write in the queue to send)
    public override int WriteReg(ushort nAddress, ushort nReg, short nValue)
    {
      short nCanSend = CanSend();
      if (nCanSend <= 0)
        return nCanSend;

      int nModbusReg = nReg - Modbus.m_nOffsetAddress; //remove offset address because is not waited in the frame

      //MBAP Header + PDU without CRC (headder 6 bytes + PDU 6 bytes = 12)
      byte[] arTxBufferTCPIP = new byte[12];
      short nIndex = 0;

      //MBAP Header
      arTxBufferTCPIP[nIndex++] = LowByte((ushort)m_nTransaction); //add the transaction number into the buffer (low octet)
      arTxBufferTCPIP[nIndex++] = HighByte((ushort)m_nTransaction); //add the transaction number into the buffer (high octet)
      m_nTransaction++; //transaction number increment for next time
      if (m_nTransaction > 65535) //max value of transaction number
        m_nTransaction = 1; //retrun to the first transaction number
      arTxBufferTCPIP[nIndex++] = 0; //add the protocol identifyer into the buffer (low octet = 0)
      arTxBufferTCPIP[nIndex++] = 0; //add the protocol identifyer into the buffer (high octet = 0)
      arTxBufferTCPIP[nIndex++] = 0; //add the length into the buffer (low octet = 0)
      arTxBufferTCPIP[nIndex++] = 6; //add the length into the buffer (high octet = 6)
      //PDU
      arTxBufferTCPIP[nIndex++] = (byte)nAddress; // address of Modbus device
      arTxBufferTCPIP[nIndex++] = 0x06; // 0x06 = write function
      arTxBufferTCPIP[nIndex++] = HighByte((ushort)nModbusReg); // Most Significant Bit of internal address
      arTxBufferTCPIP[nIndex++] = LowByte((ushort)nModbusReg); // Less Significant Bit of internal address
      arTxBufferTCPIP[nIndex++] = HighByte((ushort)nValue); // Most Significant Bit to write 
      arTxBufferTCPIP[nIndex++] = LowByte((ushort)nValue); // Less Significant Bit to write 

      // A function 6 answer echoes the 12-byte request, so 12 bytes are awaited.
      DataToSend(arTxBufferTCPIP, true, 12); //add the string into the io send buffer

      return 1;//return 1 to say that everything went fine
    }

    //create echo to read (8 for slave address) + (8 for functor lod) + (16 for data) + (2 for (CRC)) = 34
    public override byte[] EchoReadReg(ushort nAddress, short nFunctionCode, List<ushort> listRegVal, short nTransaction)
    {
      // The byte count is cast to a byte. The caller in TxRx limits the list to 125 registers (250
      // bytes).
      byte nQuantityByte = (byte)(listRegVal.Count * 2); //calculate the quantity of bytes of the register values
      // 6 bytes of MBAP, unit id, function and byte count make 9, plus the data. Example: 3
      // registers give 6 data bytes and a 15-byte frame.
      byte[] ptabEcho = new byte[9 + nQuantityByte]; //length + TCPIP byte for protocol + byte for the function number + byte of quantity + CRC (low octet + high octet)
      short nIndex = 0;

      //MBAP Header + PDU 
      ptabEcho[nIndex++] = HighByte((ushort)nTransaction); //transaction number (high octet)
      ptabEcho[nIndex++] = LowByte((ushort)nTransaction); //transaction number (low octet)
      ptabEcho[nIndex++] = 0;// protocol identifyer (low octet)
      ptabEcho[nIndex++] = 0; //protocol identifyer (high octet)
      ptabEcho[nIndex++] = 0; //length (low octet)
      // The length counts unit id, function, byte count and data: 6 + 3 = 9 for 3 registers, which
      // is 15 - 6.
      ptabEcho[nIndex++] = (byte)(nQuantityByte + 3); //length (low octet)
      ptabEcho[nIndex++] = (byte)nAddress; //slave address of the last command
      ptabEcho[nIndex++] = (byte)nFunctionCode; //modbus function of the last command
      ptabEcho[nIndex++] = nQuantityByte; //the length of the answer
      foreach (UInt16 val in listRegVal) //the values reads in each reg requested in last command
      {
        ptabEcho[nIndex++] = HighByte(val); //each value redad (high octet)
        ptabEcho[nIndex++] = LowByte(val); //each value redad (low octet)
      }

      return ptabEcho; //return the table created
    }

    //create echo to write (8 for slave address) + (8 for functor lod) + (16 for register) + (16 for value or quantity)
    public override byte[] EchoWriteReg(ushort nAddress, ushort nTypeWriteFunction, short nTransaction, ushort nReg = 0, ushort nValue = 0)
    {
      // The length 6 counts unit id, function, register (2) and value (2). For function 0x10 the
      // last pair holds the quantity written.
      byte[] ptabEcho = new byte[12]; //MBAP header + byte for slave address + byte for the function number + register + value or quantity
      short nIndex = 0;

      //MBAP Header + PDU 
      ptabEcho[nIndex++] = HighByte((ushort)nTransaction); //transaction number (high octet)
      ptabEcho[nIndex++] = LowByte((ushort)nTransaction); //transaction number (low octet)
      ptabEcho[nIndex++] = 0;// protocol identifyer (low octet
      ptabEcho[nIndex++] = 0; //protocol identifyer (high octet)
      ptabEcho[nIndex++] = 0; //length (low octet)
      ptabEcho[nIndex++] = 6; //length (low octet)
      ptabEcho[nIndex++] = (byte)nAddress; //slave address of the last command
      ptabEcho[nIndex++] = (byte)nTypeWriteFunction; //modbus function of the last command
      ptabEcho[nIndex++] = HighByte(nReg); //register written (high octet)
      ptabEcho[nIndex++] = LowByte(nReg); //register written (low octet)
      ptabEcho[nIndex++] = HighByte(nValue); //value or quantity written (high octet)
      ptabEcho[nIndex++] = LowByte(nValue); //value or quantity written (low octet)

      return ptabEcho; //return the table created
    }

    //Thread running the port TCPIP connection Tx and Rx
    protected override void TxRx(object infoForThreadTxRxObj)
    {
      INFO_FOR_THREAD_TX_RX_TCPIP infoForThreadTxRx = (INFO_FOR_THREAD_TX_RX_TCPIP)infoForThreadTxRxObj; //unboxing and cast in TCPIP info variable
    
      ModbusEventHandler modbusEventHandler = infoForThreadTxRx.modbusEventHandler; //get the pointer of backup of modbusEventHandler in class declaring this modbus object 
      ushort[] arSlaveAddress = infoForThreadTxRx.arSlaveAddress;

      // In listen mode there is no pause, so the loop goes straight back to Accept or Receive. In
      // client mode it waits 30 ms before retrying.
      int nSleepTimeout = (arSlaveAddress != null ) ? 0 : 30;

      byte[] ptabEchoForEcho = null; //the answer to send back in listen mode
      bool bThreadLoop = true; //dummy variable to simulate a loop as goto statement is prohibited
      while (m_bThreadRun && bThreadLoop) //loop throw all the message to send and alive as long as the thread has to run
      {
        //create new socket  connect to  Modbus device
        Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // newsocket starts as the same object as socket. In listen mode it is swapped for each
        // accepted master and set back to socket when that master closes, so "newsocket == socket"
        // means no master is connected. In client mode it never changes.
        Socket newsocket = socket;
        
        // A Receive that gets nothing within 5 s throws a SocketException, which is handled as a
        // receive error.
        socket.ReceiveTimeout = 5000; // ms - wait 5s for others events (open connection, send data etc...)
        socket.SendTimeout = 5000; //ms  send timeout

        string sLogEvent = "";
        int nAnswerQ = -2; //return of data received from the socket
        if (arSlaveAddress == null)
        {
          //create connection to host
          try
          {
            socket.Connect(infoForThreadTxRx.sAddressHost, infoForThreadTxRx.nPort);
            nAnswerQ = 1;
          }
          catch (ArgumentNullException ae)
          {
            sLogEvent = "Connection error " + ae.Message;
            nAnswerQ = (short)Modbus.COM_EXCEPTION.EXCEPTION_ARGUMENT_NULL;
          }
          catch (ArgumentOutOfRangeException ae)
          {
            sLogEvent = "Connection error " + ae.Message;
            nAnswerQ = (short)Modbus.COM_EXCEPTION.EXCEPTION_ARGUMENT_OUT_RANGE;
          }
          catch (SocketException se)
          {
            sLogEvent = "Connection error " + se.Message;
            nAnswerQ = (short)Modbus.COM_EXCEPTION.EXCEPTION_SOCKET;
          }
          catch (ObjectDisposedException ode)
          {
            sLogEvent = "Connection error " + ode.Message;
            nAnswerQ = (short)Modbus.COM_EXCEPTION.EXCEPTION_OBJECT_DISPOSED;
          }
          catch (NotSupportedException ns)
          {
            sLogEvent = "Connection error " + ns.Message;
            nAnswerQ = (short)Modbus.COM_EXCEPTION.EXCEPTION_NOT_SUPPORTED;
          }
          catch (InvalidOperationException ios)
          {
            sLogEvent = "Connection error " + ios.Message;
            nAnswerQ = (short)Modbus.COM_EXCEPTION.EXCEPTION_INVALID_OPERATION;
          }
        }
        else // listenning - specialy to connect Teleperm ME
        {
          //bind and listen on the given address
          try
          {
            IPAddress ipAddress;
            bool bIPok = IPAddress.TryParse(infoForThreadTxRx.sAddressHost, out ipAddress);
            IPEndPoint localEndPoint;
            // An address that does not parse as an IP (for example a host name) binds on all
            // interfaces.
            if (bIPok)
              localEndPoint = new IPEndPoint(ipAddress, infoForThreadTxRx.nPort);
            else
              localEndPoint = new IPEndPoint(IPAddress.Any, infoForThreadTxRx.nPort);
            socket.Bind(localEndPoint);
            socket.Listen(int.MaxValue);

            nAnswerQ = 1;
          }
          catch (SocketException se)
          {
            sLogEvent = "Listenning eror " + se.Message;
            nAnswerQ = -16; //listen socket error
          }
          catch (ObjectDisposedException ode)
          {
            sLogEvent = "Listenning eror " + ode.Message;
            nAnswerQ = -17; //listen socket disposed
          }
        }
        //Inform user if socket error
        if (nAnswerQ < 0)
          modbusEventHandler.ComExceptionEvent(sLogEvent, (short)nAnswerQ);

        //log if the device Modbus is not connected or Modbus is not bind
        if (!((socket.Connected || arSlaveAddress != null) && socket.IsBound))
          modbusEventHandler.ComLogEvent(DateTime.Now.ToLongTimeString() + " " + sLogEvent + "\n");

        //we only send or receive if device Modbus is connected or Modbus is bind
        while (m_bThreadRun && ((socket.Connected && arSlaveAddress == null) || (socket.IsBound && arSlaveAddress != null)))//loop throw all the message to send and alive as long as the thread has to run
        {
          //temporary internal variable
          byte[] arTxBufferTCPIP = null; //The io Tx temporary Buffer
          Byte[] arRxBufferTCPIP = null; //The Rx temporary Buffer
          short nBuffLength = 0; //the length of the buffer to manage
          
          //we initialize before anything useful received AND thread running and socket open)
          nAnswerQ = -2; //return of data received from the socket
          sLogEvent = "";

          //If we are in listen mode, we reception the data first
          if(arSlaveAddress==null || ptabEchoForEcho != null)
          { 
          
            if(arSlaveAddress == null)
            {
              //get the frame to send to device (0 : is the return when the Queue is empty)
              lock (Modbus.m_lock) //use mutex to syncronize the different exchange between main thread and this thread
              {
              
                // Each frame queue has a length queue filled alongside it. Both are dequeued under
                // the same lock so a frame and its expected answer length stay paired.
                if (Modbus.m_queueWrite.Count > 0)
                  arTxBufferTCPIP = Modbus.m_queueWrite.Dequeue(); //get the first value in the object of type Queue (if the first element of one string of the Queue object is 0 the Queue is empty)
              
                if (Modbus.m_queueQByteToWaitWrite.Count > 0)
                  nBuffLength = Modbus.m_queueQByteToWaitWrite.Dequeue(); //get the first value in the object of type Queue (if the first element of one string of the Queue object is 0 the Queue is empty)

              }
            }
            else 
            {
              arTxBufferTCPIP = ptabEchoForEcho;
              ptabEchoForEcho = null;
            }

            if(arSlaveAddress == null)
            {
              // A read is taken only when no write is pending, so writes go out ahead of reads and
              // each pass sends one frame.
              if (arTxBufferTCPIP == null || arTxBufferTCPIP.Length == 0) //nothing to write, it's a read
              {
                lock (Modbus.m_lock) //use mutex to syncronize the different exchange between main thread and this thread
                {
                  if (Modbus.m_queueRead.Count > 0)
                    arTxBufferTCPIP = Modbus.m_queueRead.Dequeue(); //get the first value in the object of type Queue (if the first element of one string of the Queue object is 0 the Queue is empty)
              
                  if (Modbus.m_queueQByteToWaitRead.Count > 0)
                    nBuffLength = Modbus.m_queueQByteToWaitRead.Dequeue(); //get the first value in the object of type Queue (if the first element of one string of the Queue object is 0 the Queue is empty)
                }
              }
            }
            // jen pokud je co odesílat
            if (arSlaveAddress != null )
            {
              if (arTxBufferTCPIP == null || arTxBufferTCPIP.Length == 0) //surveillance du buffer de transmission
              {
                Thread.Sleep(nSleepTimeout); //wait for the othe thread to run        
                continue; //wait a little before to retry
              }
            }
            if (arTxBufferTCPIP != null && arTxBufferTCPIP.Length != 0) //queue is empty or socket is closed ?
            {
              //try to emit the string (wait that Modbus device is closed)
              try
              {
                //emit the string
                newsocket.Send(arTxBufferTCPIP);
                string sTXLine = "TX: ";
                for (short nL = 0; nL < arTxBufferTCPIP.Length; nL++)
                {
                  string sChar = String.Format("{0:X}", arTxBufferTCPIP[nL]); //convert each byte of the Tx buffer into the Tx Line
                  sTXLine = sTXLine + sChar + " ";
                }
                modbusEventHandler.ComLogEvent(sTXLine + "\n"); //inform for log

                // If Send throws, nAnswerQ stays -2 and the pass is retried after the sleep. The
                // frame has already left the queue and is not put back.
                nAnswerQ = 1; //trasmission is not complete but better for next verification that the trasmission is not 0

              }
              catch (ArgumentNullException ae)
              {
                sLogEvent = "Command Write error " + ae.Message;
              }
              catch (SocketException se)
              {
                sLogEvent = "Command Write error " + se.Message;
              }
              catch (ObjectDisposedException ode)
              {
                sLogEvent = "Command Write error " + ode.Message;
              }

              //Inform user if COM error
              if (nAnswerQ < 0)
                modbusEventHandler.ComExceptionEvent(sLogEvent, (short)nAnswerQ);

              //no transmission -- try again 
              if (nAnswerQ <= 0)
              {
                Thread.Sleep(nSleepTimeout); //wait  for exchange timeout    
                continue; //wait a little before to retry
              }
            }
          }
          //receive the answer
          arRxBufferTCPIP = (arSlaveAddress == null) ? new Byte[nBuffLength] : new Byte[512]; //the maximum size of the answer

          //try to emmit the string (wait that Modbus device is closed)
          nAnswerQ = -2; //reset the value of reception for the next reception
          if(arSlaveAddress != null )
          {
            // In listen mode only the 8-byte head is read first: 6 bytes of MBAP header, then unit
            // id and function code. The rest of the request is read below, according to the
            // function code.
            nBuffLength = (short)(INDEX_DEVICE_ADDRESS + 2); //wait for modbus header
            // The if has no braces and covers only the try that follows.
            if (newsocket == socket) //no master connected: wait for one, else read its next request
            try
            {
              newsocket = socket.Accept(); //blocks until a master connects, so EndCom on a slave returns only after one more connection
              // Counting starts at 0 after a successful accept. If the accept failed, nAnswerQ
              // stays -2.
              nAnswerQ = 0; //the bytes received are counted from here
            }
            catch (SocketException se)
            {
              sLogEvent = "Accept error " + se.Message;
            }
            catch (ObjectDisposedException ode)
            {
              sLogEvent = "Accept error " + ode.Message;
            }
            catch (InvalidOperationException ise)
            {
              sLogEvent = "Accept error " + ise.Message;
            }
          }
          int nByteHasBeenRead = 0; //Initially every thing was read
          try
          {
            int nOffsetReceived = 0;
            // TCP may deliver a frame in pieces, so Receive is repeated until nBuffLength bytes
            // have arrived. It stops early when a receive returns 0, which means the peer closed.
            do
            {
              nByteHasBeenRead = newsocket.Receive(arRxBufferTCPIP, nOffsetReceived, nBuffLength - nOffsetReceived, SocketFlags.None); //try to read the socket for reception of the string
              if (nByteHasBeenRead <= 0)
              {
                if (nAnswerQ < 0) //if error
                  sLogEvent = "Read Answer Error ";
              }
              else
              {
                if (nAnswerQ < 0) //if we haven't already had data in this loop  
                  nAnswerQ = 0; //we will say that no error have already occured

                nAnswerQ += nByteHasBeenRead;
                nOffsetReceived += nByteHasBeenRead;
              }
            }
            while (nOffsetReceived < nBuffLength && nByteHasBeenRead > 0);// loop till nBuffLength is not reached or return error
          }
          catch (ArgumentNullException ae)
          {
            sLogEvent = "Command Receive error " + ae.Message;
          }
          catch (SocketException se)
          {
            sLogEvent = "Command Receive error " + se.Message;
          }
          catch (ObjectDisposedException ode)
          {
            sLogEvent = "Command Receive error " + ode.Message;
          }
          catch (ArgumentOutOfRangeException aore)
          {
            sLogEvent = "Command Receive error " + aore.Message;
          }
          catch (System.Security.SecurityException se)
          {
            sLogEvent = "Command Receive error " + se.Message;
          }
          // Poll(0, SelectRead) is true both when data is waiting and when the peer has closed.
          // With no bytes read and none available, this means the master has closed its
          // connection, so the accepted socket is closed and the next pass goes back to Accept.
          if (arSlaveAddress != null && nAnswerQ <= 0 && newsocket != socket && newsocket.Poll(0, SelectMode.SelectRead) && newsocket.Available == 0) //the master has closed its connection
          {
            newsocket.Close();
            newsocket = socket;
          }
          else if (arSlaveAddress == null && arTxBufferTCPIP != null && nAnswerQ < 6) //no answer to our request
            modbusEventHandler.ComExceptionEvent(sLogEvent, -2);
          //we have received a response to our request
          if (nAnswerQ >= 6) //6 is the minimum reception for ModbusTCPIP : 2 (transaction number) + 2 (protocol) +2 (length)
          {
            // The transaction is read high byte first, e.g. 0x01 0x02 gives 258. Values above
            // 32767 turn negative as a short, but the cast back to ushort in the echo restores the
            // same bytes, e.g. 0xFF 0xFE gives -2 and then 0xFFFE.
            short nTransactionR = (short)(arRxBufferTCPIP[0]*256 + arRxBufferTCPIP[1]); //Most Significant Bit of transaction number
            // The raw bytes are compared rather than a number, so the check holds whichever byte
            // order the request used; the device echoes the same two bytes.
            if (arSlaveAddress==null && (arRxBufferTCPIP[0] != arTxBufferTCPIP[0] || arRxBufferTCPIP[1] != arTxBufferTCPIP[1])) //verify that transaction number is the same for Tx and Rx
            {
              sLogEvent = "Modbus communication error: transaction number mismatch";
              nAnswerQ = (short)Modbus.COM_EXCEPTION.EXCEPTION_MODBUS; //used for not updating com statistics informations
            }
            // The protocol is only checked if the transaction already matched, so sLogEvent keeps
            // the first reason found.
            if (nAnswerQ != (short)Modbus.COM_EXCEPTION.EXCEPTION_MODBUS && (arRxBufferTCPIP[2] != 0 || arRxBufferTCPIP[3] != 0)) //verify that protocol is zero for Modbus
            {
              sLogEvent = "Modbus communication error: bad protocol identifier";
              nAnswerQ = (short)Modbus.COM_EXCEPTION.EXCEPTION_MODBUS; //used for not updating com statistics informations
            }
            if (nAnswerQ >= 0) //if first verification done
            {
              short nLength = (short)(arRxBufferTCPIP[4] * 256 + arRxBufferTCPIP[5]); //most significant bit for length
              if(arSlaveAddress==null)
              {
                int nSlaveAddressTx = arTxBufferTCPIP[INDEX_DEVICE_ADDRESS];
                int nSlaveAddressRx = arRxBufferTCPIP[INDEX_DEVICE_ADDRESS];                
                int nFunctionTx = arTxBufferTCPIP[INDEX_DEVICE_ADDRESS + 1];
                int nFunctionRx = arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 1];
                //-------------------------- Modbus TCPIP ANSWER  -------------------------
                if (nAnswerQ != (short)Modbus.COM_EXCEPTION.EXCEPTION_MODBUS && nSlaveAddressTx == nSlaveAddressRx && nFunctionTx == nFunctionRx)
                {
                  switch (nFunctionTx) //depending on function answer
                  {
                    case 3: //read holding register
                      {
                        //we test the number of reg return : take into account that Rx is more than Tx
                        int nNbrByteReceived = arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 2];
                        // The start address comes from the request, because a read answer carries
                        // only a byte count and the values.
                        int nAddrReceived = arTxBufferTCPIP[INDEX_DEVICE_ADDRESS + 2]*256+arTxBufferTCPIP[INDEX_DEVICE_ADDRESS + 3];

                        Dictionary<int, int> mapRecVal = new Dictionary<int, int>();

                        // The second condition keeps both bytes read at 9 + nLFrame and 10 +
                        // nLFrame inside the buffer. Example: 10 registers give a 29-byte buffer,
                        // and nLFrame stops at 18 (28 < 29).
                        for (short nLFrame = 0; nLFrame < nNbrByteReceived && nLFrame + INDEX_DEVICE_ADDRESS + 4 < (arRxBufferTCPIP.Length); nLFrame += 2) //fill tabEreg with received values
                        {
                          int nValReceived = (arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 3 + nLFrame] * 256 + arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 3 + nLFrame + 1]);
                          // Register i of the answer is start + i, with the offset added back, so
                          // keys match the ones the caller used when queuing the read.
                          int nKey = Modbus.GetKeyForRecVal(arTxBufferTCPIP[INDEX_DEVICE_ADDRESS + 0], Modbus.m_nOffsetAddress + nAddrReceived + nLFrame / 2);
                          mapRecVal.Add(nKey, nValReceived);
                        }
                        modbusEventHandler.ComDataRxEvent(mapRecVal, (short)nFunctionTx, -1, -1);
                      }
                      break;
                    case 6: // modbus command correct
                      {
                        modbusEventHandler.ComWriteDoneEvent();
                      }
                      break;
                  }
                }
                else if (nAnswerQ != (short)Modbus.COM_EXCEPTION.EXCEPTION_MODBUS && (nFunctionTx + 128) == nFunctionRx) //127 is the smallest writtable value for function byte (to response exception, the MSB is set to 1)
                {
                  nAnswerQ = -4; //exception answer from Modbus device
                  sLogEvent = "Modbus communication error: " + GetExceptionCode(arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 2]);
                }
                else
                {
                  nAnswerQ = (short)Modbus.COM_EXCEPTION.EXCEPTION_MODBUS;
                  sLogEvent = "Modbus communication error: " + "Unexcpected reception";
                }
                string sRXLine = "RX: ";
                for (short nL = 0; nL < arRxBufferTCPIP.Length; nL++)
                {
                  string sChar = String.Format("{0:X}", arRxBufferTCPIP[nL]); //convert each byte of the Rx buffer into the Rx Line
                  sRXLine = sRXLine + sChar + " ";
                }
                modbusEventHandler.ComLogEvent(DateTime.Now.ToLongTimeString() + sRXLine + "\n"); //inform for log

              }
              else if (nAnswerQ >= nBuffLength && arSlaveAddress != null)
              {
                short nSlaveAddress = -1;
                // Only a nonzero unit id listed in arSlaveAddress is served. Any other request
                // gets no answer and the loop goes back to receiving on the same connection.
                foreach(ushort adr in arSlaveAddress)
                {
                  if (adr > 0 && adr == arRxBufferTCPIP[INDEX_DEVICE_ADDRESS])
                  {
                    nSlaveAddress = (short)adr;
                    break;
                  }
                }
                if(nSlaveAddress < 0)
                  continue; // seek another slaveaddress

                byte nSlaveAddressRx = arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 0];
                int nFunctionRx = arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 1];
                
                //-------------------------- Modbus  ANSWER  -------------------------
                switch (nFunctionRx)
                {
                  case 3: //read modbus function
                  case 4: // read modbus input function
                    {
                      // read rest of buffer data
                      try
                      {
                        // This single Receive is expected to bring the 4 remaining bytes (start
                        // and quantity). From here nAnswerQ holds only the bytes of this receive,
                        // not the total.
                        nAnswerQ = newsocket.Receive(arRxBufferTCPIP, nAnswerQ,
                            arRxBufferTCPIP.Length - nAnswerQ, SocketFlags.None);
                      }
                      catch (ArgumentNullException ae)
                      {
                        sLogEvent = "Command Receive error " + ae.Message;
                        nAnswerQ = -1;
                      }
                      catch (SocketException se)
                      {
                        sLogEvent = "Command Receive error " + se.Message;
                        nAnswerQ = -1;
                      }
                      catch (ObjectDisposedException ode)
                      {
                        sLogEvent = "Command Receive error " + ode.Message;
                        nAnswerQ = -1;
                      }
                      catch (ArgumentOutOfRangeException aore)
                      {
                        sLogEvent = "Command Receive error " + aore.Message;
                        nAnswerQ = -1;
                      }
                      catch (System.Security.SecurityException se)
                      {
                        sLogEvent = "Command Receive error " + se.Message;
                        nAnswerQ = -1;
                      }
                      if(nAnswerQ < 0)
                        break;

                      ushort nAddr = (ushort)(arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 2] * 256 + arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 3]);
                      ushort nQReq = (ushort)(arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 4] * 256 + arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 5]);
                      // A request for more than 125 registers is dropped without an answer. This
                      // also keeps EchoReadReg's byte count (at most 250) inside a byte.
                      if (nQReq > 125) //Modbus allows at most 125 registers in one read answer
                        break;
                      // Function 3 is answered from the holding map and 4 from the input map. A
                      // register not present in the map is answered as 0.
                      Dictionary<int, int> mapVals = Modbus.m_mapRegValRec;
                      if (nFunctionRx == 4)
                        mapVals = Modbus.m_mapInputValRec;
                      List<ushort> listVals = new List<ushort>();
                      for (short nIxReq = 0; nIxReq < nQReq; nIxReq++)
                      { 
                        ushort nVal = 0;
                        int nKey = Modbus.GetKeyForRecVal((ushort)nSlaveAddress, Modbus.m_nOffsetAddress + nAddr + nIxReq);
                        if (mapVals.ContainsKey(nKey))
                          nVal = (ushort)mapVals[nKey];
                        listVals.Add(nVal);
                      }
                      //we prepare echo of what we send
                      ptabEchoForEcho = EchoReadReg((ushort)nSlaveAddress, 
                         (short)nFunctionRx, 
                         listVals, nTransactionR);

                    }
                    break;
                  case 6:  // write modbus function
                    {
                      try
                      {
                        nAnswerQ = newsocket.Receive(arRxBufferTCPIP, nAnswerQ,
                            arRxBufferTCPIP.Length - nAnswerQ, SocketFlags.None);
                      }
                       catch (ArgumentNullException ae)
                      {
                        sLogEvent = "Command Receive error " + ae.Message;
                        nAnswerQ = -1;
                      }
                      catch (SocketException se)
                      {
                        sLogEvent = "Command Receive error " + se.Message;
                        nAnswerQ = -1;
                      }
                      catch (ObjectDisposedException ode)
                      {
                        sLogEvent = "Command Receive error " + ode.Message;
                        nAnswerQ = -1;
                      }
                      catch (ArgumentOutOfRangeException aore)
                      {
                        sLogEvent = "Command Receive error " + aore.Message;
                        nAnswerQ = -1;
                      }
                      catch (System.Security.SecurityException se)
                      {
                        sLogEvent = "Command Receive error " + se.Message;
                        nAnswerQ = -1;
                      }
                      if(nAnswerQ < 0)
                        break;

                      ushort nAddr = (ushort)(arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 2] * 256 + arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 3]);
                      Dictionary<int, int> mapWrite = new Dictionary<int, int>();
                      ushort nVal = (ushort)(arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 4] * 256 + arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 5]);
                      mapWrite.Add(Modbus.GetKeyForRecVal((ushort)nSlaveAddress, Modbus.m_nOffsetAddress + nAddr), nVal);

                      // The event is raised before the echo is built. The echo itself is sent at
                      // the top of the next pass.
                      modbusEventHandler.ComDataRxEvent(mapWrite, (short)nFunctionRx, nSlaveAddress, nTransactionR);
                      ptabEchoForEcho = EchoWriteReg((ushort)nSlaveAddress, (ushort)nFunctionRx, nTransactionR, nAddr, nVal);

                    }
                    break;
                  case 0x10: // write modbus Registers
                    {
                      try
                      {
                        // Exactly 5 more bytes are read (start 2, quantity 2, byte count 1), so
                        // the byte count is at INDEX_DEVICE_ADDRESS + 6 before the data is read.
                        nAnswerQ = newsocket.Receive(arRxBufferTCPIP, nAnswerQ,
                            5, SocketFlags.None); //start, quantity and byte count
                      }
                      catch (ArgumentNullException ae)
                      {
                        sLogEvent = "Command Receive error " + ae.Message;
                        nAnswerQ = -1;
                      }
                      catch (SocketException se)
                      {
                        sLogEvent = "Command Receive error " + se.Message;
                        nAnswerQ = -1;
                      }
                      catch (ObjectDisposedException ode)
                      {
                        sLogEvent = "Command Receive error " + ode.Message;
                        nAnswerQ = -1;
                      }
                      catch (ArgumentOutOfRangeException aore)
                      {
                        sLogEvent = "Command Receive error " + aore.Message;
                        nAnswerQ = -1;
                      }
                      catch (System.Security.SecurityException se)
                      {
                        sLogEvent = "Command Receive error " + se.Message;
                        nAnswerQ = -1;
                      }
                      if(nAnswerQ < 0)
                        break;

                      ushort nAddr = (ushort)(arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 2] * 256 + arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 3]);
                      Dictionary<int, int> mapWrite = new Dictionary<int, int>();
                      ushort nQreq = (ushort)(arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 4] * 256 + arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 5]);
                      short nNrBytes = arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + 6];
                      // The new buffer keeps unit id through byte count (7 bytes), then the data,
                      // then 2 spare bytes. From here indexes are relative to the unit id and data
                      // starts at 7. Example: 2 registers give a byte count of 4 and a 13-byte
                      // buffer.
                      byte[] bufCpy = new byte[7 + nNrBytes +2];
                      
                      // copy data to new buffer
                      for (short nL = 0; nL <=6; nL++)
                        bufCpy[nL] = arRxBufferTCPIP[INDEX_DEVICE_ADDRESS + nL];
                      arRxBufferTCPIP = bufCpy;
                       
                      // read rest of buffer data
                      try
                      {
                        nAnswerQ = newsocket.Receive(arRxBufferTCPIP, 7, 
                          nNrBytes, SocketFlags.None);
                      }
                      catch (ArgumentNullException ae)
                      {
                        sLogEvent = "Command Receive error " + ae.Message;
                        nAnswerQ = -1;
                      }
                      catch (SocketException se)
                      {
                        sLogEvent = "Command Receive error " + se.Message;
                        nAnswerQ = -1;
                      }
                      catch (ObjectDisposedException ode)
                      {
                        sLogEvent = "Command Receive error " + ode.Message;
                        nAnswerQ = -1;
                      }
                      catch (ArgumentOutOfRangeException aore)
                      {
                        sLogEvent = "Command Receive error " + aore.Message;
                        nAnswerQ = -1;
                      }
                      catch (System.Security.SecurityException se)
                      {
                        sLogEvent = "Command Receive error " + se.Message;
                        nAnswerQ = -1;
                      }
                      if(nAnswerQ < 0)
                        break;

                      // store data and produce event
                      for (short nL = 0; nL <nNrBytes; nL += 2)
                      {
                        ushort nVal = (ushort)(arRxBufferTCPIP[7 + nL] * 256 + arRxBufferTCPIP[7 + nL + 1]);
                        int nKey = Modbus.GetKeyForRecVal((ushort)nSlaveAddress, Modbus.m_nOffsetAddress + nAddr + nL / 2);
                        mapWrite.Add(nKey, nVal);
                      }

                      modbusEventHandler.ComDataRxEvent(mapWrite, (short)nFunctionRx, nSlaveAddress, nTransactionR); 
                      // The 0x10 echo carries the start address and the quantity, not the values.
                      ptabEchoForEcho = EchoWriteReg((ushort)nSlaveAddress, (ushort)nFunctionRx, nTransactionR, nAddr, nQreq);
                      break;
                    }
                  default:
                    break;
                }
              }

              if (nAnswerQ < 0)
                modbusEventHandler.ComLogEvent(DateTime.Now.ToLongTimeString() + " " + sLogEvent + "\n"); //inform for log

              //Inform user
              modbusEventHandler.ComExceptionEvent(sLogEvent, (short)nAnswerQ);

            }
          }
        }//end loop while

        //disconnect and close the socket before a new connection
        try
        {
          socket.Disconnect(false); //disable the exchanges
          socket.Shutdown(SocketShutdown.Both); //disable the send and receive modbus device socket
          socket.Close(); //close the TCPIP port
        }
        catch (PlatformNotSupportedException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
        newsocket.Close(); //a master still connected in listen mode
        socket.Close(); //also when Disconnect or Shutdown threw on a socket that was never connected
      }
    }
    /// <summary>
    /// Discover all acitive devices on local network
    /// </summary>
    /// <param name="bStartOrStop">If true, start thread for discover, after false stop discover</param>
    public override void Discover(bool bStartOrStop)
    {
      // Any running discovery is aborted first, so at most one runs. Passing false only stops it.
      if(m_threadDiscoverThread != null )
        m_threadDiscoverThread.Abort();

      if (bStartOrStop)
      {
        m_threadDiscoverThread = new Thread(new ParameterizedThreadStart(DiscoverThread));
        m_threadDiscoverThread.Start(m_modbusEventHandler);
      }
    }

    private void DiscoverThread(object modbusEventHandlerObj)
    {
      int nPort = 65000; // discover Prot 
      ArrayList alResTypes = new ArrayList();
      ArrayList alResCommunications = new ArrayList();
      ArrayList alResSerials = new ArrayList();
      ArrayList alResIPadress = new ArrayList();
      byte[] arByteSendBuffer = new byte[10];

      arByteSendBuffer[0] = 0;
      arByteSendBuffer[1] = 0;
      arByteSendBuffer[2] = 0;
      arByteSendBuffer[3] = 0;
      arByteSendBuffer[4] = 0;
      arByteSendBuffer[5] = 0x10;
      arByteSendBuffer[6] = 0;
      arByteSendBuffer[7] = 0;
      arByteSendBuffer[8] = 0;
      arByteSendBuffer[9] = 0;

      UdpClient udpClient=null;
      ArrayList alData = new ArrayList();
      try
      {
        udpClient = new UdpClient();
        udpClient.Client.ReceiveTimeout = 500; // wait for 500 ms
        // The environment variable, when set, replaces the default target of the request.
        udpClient.Send(arByteSendBuffer, arByteSendBuffer.Length, Environment.GetEnvironmentVariable("MODBUS_DISCOVER_ADDRESS") ?? "255.255.255.255", nPort);
        IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
        // Replies are collected until the 500 ms receive timeout throws a SocketException, which
        // ends the loop.
        while(true)
          alData.Add(udpClient.Receive(ref ep));
      }
      catch (SocketException)
      {
        // data reception failed and last used buffer is lost - sou we can ignore
      }
      if(udpClient != null)
        udpClient.Close();

      // evakuate buffers
      foreach(byte[] buffer in alData)
      {
        if(buffer == null) continue;

        // Replies shorter than 20 bytes are skipped, because fields up to index 19 are read below.
        if(buffer.Length < 20 || buffer[4] != 0x80)
          continue;
        // Byte 5 must match byte 5 of the request.
        if(buffer[5] != 0x10)
          continue; // requested for another message format 
        string sDeviceType = "";
        string sCommunication = "";
        string sSerialNumber = "";
        string sIP = "";


        // "{0:X}" does not zero-pad, so a byte below 0x10 gives a single digit, e.g. 0x05 becomes
        // "5 ". A key not listed below is kept as this hex text.
        for(short nI = 6; nI <= 7; nI++)
          sDeviceType +=  String.Format("{0:X} ",buffer[nI]);

        switch (sDeviceType)
        {
          case "B1 61 ":
            sDeviceType = "TAC4 DT";
            break;
          case "BB 61 ":
            sDeviceType = "TAC4 DM"; 
            break;
          case "A8 61 ":
            sDeviceType = "TAC4 DG";
            break;
          case "AA 61 ":
            sDeviceType = "TAC4 F"; 
            break;
          case "B6 61 ":
            sDeviceType = "TAC4 SC";
            break;
        }
        
        if (buffer[8] == 0x01 && buffer[9] == 0x00)
          sCommunication = "SAT WIFI";
        else 
          sCommunication = "SAT ETHERNET";

        for (short nI = 10; nI < 16; nI++)
            sSerialNumber +=  String.Format("{0:X} ",buffer[nI]);

        // Each octet is prepended, so bytes 16..19 = a, b, c, d give "d.c.b.a".
        for (short nI = 16; nI < 20; nI++)
        {
          if (nI < 19)
            sIP = String.Format(".{0}", buffer[nI]) + sIP;
          else
            sIP = String.Format("{0}", buffer[nI]) + sIP;
        }
        // The lists keep growing, and the event is raised after each device with all devices found
        // so far. The last call carries the full list.
        alResTypes.Add(sDeviceType);
        alResCommunications.Add(sCommunication);
        alResSerials.Add(sSerialNumber);
        alResIPadress.Add(sIP);

        ModbusEventHandler modbusEventHandler = (ModbusEventHandler)modbusEventHandlerObj;
        if(modbusEventHandler != null )
          modbusEventHandler.DiscoveredEvent(alResTypes, alResCommunications, alResSerials, alResIPadress);
      }
    }

  }
}
