/*
 * Implements Modbus RTU framing and a serial send/receive loop that runs as a master or as a
 * slave, chosen by whether a slave-address array is supplied. In master mode, ReadReg and WriteReg
 * build 8-byte request frames with a CRC and hand them to DataToSend along with the reply length
 * to expect. TxRx then takes frames from shared write and read queues under m_lock, sends them,
 * reads the reply, checks address, function and CRC, and raises data, write-done or exception
 * events. In slave mode, TxRx reads requests, answers functions 3 and 4 from stored register maps,
 * reports 6 and 16 writes through events, and sends the reply built by EchoReadReg or EchoWriteReg
 * on the next pass. Every CRC goes through update_crc_16, which fills a static lookup table on
 * first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;

namespace ModbusLib
{
    //------------------------------------------------------------------------------
    // <summary>
    //  Modbus RTU over a serial port, as master or as slave
    // </summary>
    //------------------------------------------------------------------------------
    internal class ModbusRTU : Modbus
    {
        /// <summary>
        /// Modbus RTU, constructor
        /// </summary>
        public ModbusRTU()
        {
            // The constructor only records the RTU variant in the base field; port settings arrive
            // later through Initialize.
            this.m_modbusType = Modbus.ModbusType.RTU;
        }

        /// <summary>
        /// Initialize Modbus RTU Master
        /// </summary>
        /// <param name="sPortName"></param>
        /// <param name="nBaudRate"></param>
        /// <param name="sParity"></param>
        /// <param name="arSlaveAddress"></param>
        /// <returns></returns>
        public override Int16 Initialize(string sPortName, int nBaudRate, string sParity, UInt16[] arSlaveAddress = null)
        {
            // The port settings, handler and slave list are packed into one struct because TxRx
            // receives a single object argument and casts it back to INFO_FOR_THREAD_TX_RX_RTU. A
            // null arSlaveAddress selects master mode in TxRx; a non-null array selects slave mode
            // for those addresses.
            INFO_FOR_THREAD_TX_RX_RTU infoForThreadTxRxRTU = new INFO_FOR_THREAD_TX_RX_RTU();
            infoForThreadTxRxRTU.sPortName = sPortName;
            infoForThreadTxRxRTU.nBaudRate = nBaudRate;
            infoForThreadTxRxRTU.sParity = sParity;
            // The handler reference is copied into the struct now, so a handler assigned to
            // m_modbusEventHandler after this call is not the one TxRx reports through.
            infoForThreadTxRxRTU.modbusEventHandler = this.m_modbusEventHandler;
            infoForThreadTxRxRTU.arSlaveAddress = arSlaveAddress;

            return base.Initialize(infoForThreadTxRxRTU);
        }

        /// <summary>
        /// Send register reading command
        /// </summary>
        /// <param name="nAddress"></param>
        /// <param name="nStartReg"></param>
        /// <param name="nQReg"></param>
        /// <param name="nFunctionCode"></param>
        /// <returns></returns>
        public override int ReadReg(UInt16 nAddress, UInt16 nStartReg, Int16 nQReg, Int16 nFunctionCode = 3)
        {
            // A CanSend result of zero or less goes straight back to the caller and no frame is
            // built; success returns 1.
            Int16 nError = CanSend();
            if (nError <= 0)
            {
                return nError;
            }

            // sending reading command, read nQReg from nStartReg
            UInt16 nConvertStart = (UInt16)(nStartReg - m_nOffsetAddress);

            // 8 bytes in buffer for request :
            //  * Address of the modbus slave, e.g., 01
            //  * Function code, e.g. 0x03 for read; 0x6 for write
            //  * Start register, e.g. 0006
            //  * Quantity of registers to read/write, e.g.0003
            //  * 16-bit CRC(low half)
            //  * 16-bit CRC(high half)
            //  * with 8 bits of data
            byte[] bufferToSend = new byte[8];
            // The register goes on the wire as nStartReg minus m_nOffsetAddress, and TxRx adds the
            // offset back when keying replies, so callers and events share one numbering. Example:
            // with an offset of 1, register 7 is sent as 0x0006.
            Int16 nIndex = 0;
            bufferToSend[nIndex++] = (byte)nAddress;
            bufferToSend[nIndex++] = (byte)nFunctionCode;
            // Start register and quantity are written high byte first, as Modbus requires; only
            // the CRC below goes low byte first.
            bufferToSend[nIndex++] = HighByte(nConvertStart);
            bufferToSend[nIndex++] = LowByte(nConvertStart);
            bufferToSend[nIndex++] = HighByte((UInt16) nQReg);
            bufferToSend[nIndex++] = LowByte((UInt16) nQReg);

            // computing CRC
            UInt16 wCRC_verif = 0xFFFF;
            // The CRC starts at 0xFFFF and covers the six bytes written so far.
            for (Int16 i = 0; i < nIndex; i++)
            {
                wCRC_verif = update_crc_16(wCRC_verif, (char)bufferToSend[i]);
            }

            // The CRC fills bytes 6 and 7 low byte first; the receive side reads it back as last
            // byte * 256 + second-to-last byte.
            bufferToSend[nIndex++] = LowByte(wCRC_verif);
            bufferToSend[nIndex++] = HighByte(wCRC_verif);

            // send
            this.DataToSend(bufferToSend, false, (Int16)(5 + 2*nQReg));

            // The reply length given to DataToSend is address, function, byte count and two CRC
            // bytes plus two bytes per register: for nQReg 3 the master loop waits for 5 + 6 = 11
            // bytes.
            return 1;
        }

        /// <summary>
        /// Send single register writing command (function 6)
        /// </summary>
        /// <param name="nAddress"></param>
        /// <param name="nReg"></param>
        /// <param name="nValue"></param>
        /// <returns></returns>
        public override int WriteReg(UInt16 nAddress, UInt16 nReg, Int16 nValue)
        {
            // Same CanSend gate as ReadReg: zero or negative results are returned without building
            // a frame.
            Int16 nError = CanSend();
            if (nError <= 0)
            {
                return nError;
            }

            // Any entry under this slave/register key in m_mapRegValRec is dropped before the
            // write goes out; in slave mode the same map supplies answers to function 3 reads,
            // where a missing key is answered as 0.
            Int32 nKey = GetKeyForRecVal(nAddress, nReg);
            if (m_mapRegValRec.ContainsKey(nKey))
            {
                m_mapRegValRec.Remove(nKey);
            }

            // Same offset conversion as ReadReg.
            UInt16 nConvertStart = (UInt16)(nReg - m_nOffsetAddress);

            // 8 bytes in buffer for request :
            //  * Address of the modbus slave, e.g., 01
            //  * Function code, e.g. 0x03 for read; 0x6 for write
            //  * Start register, e.g. 0006
            //  * Register value to write, e.g.0003
            //  * 16-bit CRC(low half)
            //  * 16-bit CRC(high half)
            //  * with 8 bits of data
            byte[] bufferToSend = new byte[8];
            Int16 nIndex = 0;
            bufferToSend[nIndex++] = (byte)nAddress;
            // The function code is fixed at 6 (write single register); the value's
            // two's-complement bit pattern is sent, so -1 goes out as 0xFF 0xFF.
            bufferToSend[nIndex++] = 6;
            bufferToSend[nIndex++] = HighByte(nConvertStart);
            bufferToSend[nIndex++] = LowByte(nConvertStart);
            bufferToSend[nIndex++] = HighByte((UInt16)nValue);
            bufferToSend[nIndex++] = LowByte((UInt16)nValue);

            // computing CRC
            UInt16 wCRC_verif = 0xFFFF;
            for (Int16 i = 0; i < nIndex; i++)
            {
                wCRC_verif = update_crc_16(wCRC_verif, (char)bufferToSend[i]);
            }

            bufferToSend[nIndex++] = LowByte(wCRC_verif);
            bufferToSend[nIndex++] = HighByte(wCRC_verif);

            // send
            this.DataToSend(bufferToSend, true, 8);
            // A function 6 reply repeats the 8-byte request, so 8 is the reply length passed to
            // DataToSend; the flag here is true where ReadReg passes false.
            return 1;
        }

        /// <summary>
        /// ByTransaction read register echo according to nFunctionCode=3  else 4
        /// </summary>
        /// <param name="nAddress"></param>
        /// <param name="nFunctionCode"></param>
        /// <param name="listRegVal"></param>
        /// <param name="nTransaction"></param>
        /// <returns></returns>
        public override byte[] EchoReadReg(UInt16 nAddress, Int16 nFunctionCode, List<UInt16> listRegVal, Int16 nTransaction)
        {
            // Builds a read reply: address, function code, byte count, each value high byte first,
            // then the CRC low byte first. Example: values 0x0102 and 0x0304 for slave 1, function
            // 3, give 01 03 04 01 02 03 04 and two CRC bytes, nine bytes in all.
            byte[] arReponse = new byte[5 + listRegVal.Count * 2];

            Int16 nR = 0;
            arReponse[nR++] = (byte)nAddress;
            arReponse[nR++] = (byte)nFunctionCode;
            // An empty list gives a five-byte frame with a byte count of 0.
            byte resLen = (byte)(listRegVal.Count * 2);
            arReponse[nR++] = resLen;

            foreach (UInt16 nRegVal in listRegVal)
            {
                arReponse[nR++] = HighByte(nRegVal);
                arReponse[nR++] = LowByte(nRegVal);
            }

            // global crc
            UInt16 wCRC_verif = 0xFFFF;
            // The CRC covers every byte written before it, header and data together.
            for (Int16 i = 0; i < nR; i++)
            {
                wCRC_verif = update_crc_16(wCRC_verif, (char)arReponse[i]);
            }

            arReponse[nR++] = LowByte(wCRC_verif);
            arReponse[nR++] = HighByte(wCRC_verif);

            return arReponse;
        }

        /// <summary>
        /// Builds the fixed 8-byte write reply: address, the given function code, nReg and nValue
        /// each high byte first, then the CRC low byte first. TxRx uses it for function 6 with the
        /// written value and for function 16 with the register quantity in the nValue slot; nReg
        /// and nValue default to 0.
        /// </summary>
        public override byte[] EchoWriteReg(UInt16 nAddress, UInt16 nTypeWriteFunction, Int16 nTransaction, UInt16 nReg = 0, UInt16 nValue = 0)
        {
            byte[] arReponse = new byte[8];
            Int16 nR = 0;
            arReponse[nR++] = (byte)nAddress;
            arReponse[nR++] = (byte)nTypeWriteFunction;
            arReponse[nR++] = HighByte(nReg);
            arReponse[nR++] = LowByte(nReg);
            arReponse[nR++] = HighByte(nValue);
            arReponse[nR++] = LowByte(nValue);

            // computing CRC
            UInt16 wCRC_verif = 0xFFFF;
            for (Int16 i = 0; i < nR; i++)
            {
                wCRC_verif = update_crc_16(wCRC_verif, (char)arReponse[i]);
            }

            arReponse[nR++] = LowByte(wCRC_verif);
            arReponse[nR++] = HighByte(wCRC_verif);

            return arReponse;
        }

        /// <summary>
        /// Advances a Modbus CRC-16 by one byte: the low byte of crc XORed with the input byte
        /// selects a table entry, which is XORed into crc shifted right by 8. Only the low 8 bits
        /// of c are used. Callers start from 0xFFFF and feed frame bytes in order; the table is
        /// built on the first call, while crc_tab16_init is still 0.
        /// </summary>
        public static UInt16 update_crc_16(UInt16 crc, char c) 
        {
            UInt16 tmp;
            UInt16 short_c;
            short_c = (UInt16)(0xFF & c);

            if (crc_tab16_init == 0)
            {
                init_crc16_tab();
            }

            tmp = (UInt16)(crc ^ short_c);
            crc = (UInt16)((crc >> 8) ^ crc_tab16[tmp & 0xFF]);

            return crc;
        }

        /// <summary>
        /// Set to 1 by init_crc16_tab once crc_tab16 is filled; static, so one table serves every
        /// instance.
        /// </summary>
        private static int crc_tab16_init = 0;
        /// <summary>
        /// Lookup table indexed by a byte value; every entry stays 0 until init_crc16_tab runs.
        /// </summary>
        private static UInt16[] crc_tab16 = new UInt16[256];

        /// <summary>
        /// Fills crc_tab16 with the CRC of each byte value 0 to 255 under the reflected polynomial
        /// 0xA001, shifting eight times and XORing the polynomial whenever the bit shifted out is
        /// 1. Example: entry 0 stays 0 and entry 1 ends as 0xC0C1.
        /// </summary>
        public static void init_crc16_tab()
        {
            UInt16 i;
            UInt16 j;
            UInt16 crc;
            UInt16 c;

            for (i = 0; i < 256; i++)
            {
                crc = 0;
                c = i;
                for (j = 0; j < 8; j++)
                {
                    // XORing crc with c before testing bit 0 feeds the data byte in least
                    // significant bit first.
                    if (((crc ^ c) & 0x0001) == 1)
                    {
                        crc = (UInt16)((crc >> 1) ^ 0xA001);
                    }
                    else
                    {
                        crc = (UInt16)(crc >> 1);
                    }

                    c = (UInt16)(c >> 1);
                }

                crc_tab16[i] = crc;
            }
            crc_tab16_init = 1;
        }

        /// <summary>
        /// Read from the serial port into bufferRx, from nStart until nQBytesToWait bytes are in the buffer
        /// </summary>
        /// <param name="serialPort"></param>
        /// <param name="nQBytesToWait"></param>
        /// <param name="bufferRx"></param>
        /// <param name="nStart"></param>
        /// <param name="sErrorMsg"></param>
        /// <param name="nReadTimeout"></param>
        /// <returns></returns>
        private int ReadSerialPort(SerialPort serialPort, Int16 nQBytesToWait, byte[] bufferRx, int nStart, ref string sErrorMsg, Int32 nReadTimeout = -1)
        {
            // Returns -2 without reading when the port or buffer is missing or the buffer is
            // empty; in the master loop an empty buffer occurs when nothing was dequeued and the
            // expected length is 0.
            if (serialPort == null || bufferRx == null || (bufferRx.Length == 0 ))
            {
                return -2;
            }

            int nRead = 0;
            // The port's timeout is saved and restored after reading, so a per-call nReadTimeout,
            // as the function 16 continuation uses, does not carry into later reads; the default
            // -1 keeps the current timeout.
            int nReadTimeoutInit = serialPort.ReadTimeout;
            if (nReadTimeout >= 0)
            {
                serialPort.ReadTimeout = nReadTimeout;
            }

            try
            {
                do
                {
                    // SerialPort.Read can return fewer bytes than requested, so reading continues
                    // at nStart until nQBytesToWait bytes are in place. Example: waiting for 11
                    // bytes, reads of 4 and then 7 end the loop with nRead 11.
                    int nJustRead = serialPort.Read(bufferRx, nStart, nQBytesToWait - nStart);
                    nRead += nJustRead;
                    nStart += nJustRead;
                } while (nStart < nQBytesToWait);
            }
            catch (ArgumentNullException e)
            {
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, so they are caught before it; any of these ends the read and
                // leaves the short count to the check below.
                sErrorMsg = "The buffer passed is null " + e.Message;
            }
            catch (InvalidOperationException e)
            {
                sErrorMsg = "The specified port is not open " + e.Message;
            }
            catch (ArgumentOutOfRangeException e)
            {
                sErrorMsg = "The offset or count parameters are outside a valid region of the buffer being passed. Either offset or count is less than zero " + e.Message;
            }
            catch (ArgumentException e)
            {
                sErrorMsg = "offset plus count is greater than the length of the buffer " + e.Message;
            }
            catch (TimeoutException e)
            {
                // The timeout message is set only when the buffer is still short.
                if (nStart < nQBytesToWait)
                {
                    sErrorMsg = "reception timeout " + e.Message;
                }
            }

            serialPort.ReadTimeout = nReadTimeoutInit;

            // nRead is >= 0 but not fulFilled with nQBytesToWait :
            if (nStart < nQBytesToWait)
            {
                // Any shortfall, from a timeout or an exception, becomes -2 however many bytes
                // arrived, so a non-negative result always means a complete frame. The count
                // returned covers only bytes read by this call, not those already before nStart.
                nRead = -2;
            }

            return nRead;
        }

        /// <summary>
        /// Info for thread Receive serial port and send it to portocol
        /// </summary>
        private struct INFO_FOR_THREAD_TX_RX_RTU
        {
            /// <summary>
            /// Values TxRx needs from Initialize; a null arSlaveAddress means master mode,
            /// otherwise the listed non-zero addresses are those this end answers as slave.
            /// </summary>
            public string sPortName;
            public Int32 nBaudRate;
            public string sParity;
            public ModbusEventHandler modbusEventHandler;
            public UInt16[] arSlaveAddress;
        };

        /// <summary>
        /// Loop thread that received serial data then dispatch event to protocol handlers
        /// </summary>
        /// <param name="infoForThreadTxRxObj"></param>
        protected override void TxRx(object infoForThreadTxRxObj)
        {
            // Info from main Modbus protocol thread
            INFO_FOR_THREAD_TX_RX_RTU infoForThreadTxRxRTU = (INFO_FOR_THREAD_TX_RX_RTU)infoForThreadTxRxObj;
            // Runs until m_bThreadRun turns false or the port is no longer open, owning the
            // SerialPort it creates. Each pass may send one frame (a queued master request or the
            // slave's pending reply), then reads one frame and handles it.
            ModbusEventHandler modbusEventHandler = infoForThreadTxRxRTU.modbusEventHandler;
            UInt16[] arSlaveAddress = infoForThreadTxRxRTU.arSlaveAddress;

            // Serial Port Configuration
            SerialPort serialPort = new System.IO.Ports.SerialPort();
            // Parity is matched case-insensitively against even, odd, mark and space; any other
            // string leaves Parity.None. Data bits and stop bits keep SerialPort's defaults.
            serialPort.Parity = Parity.None;
            if (infoForThreadTxRxRTU.sParity.ToLower() == "even")
            {
                serialPort.Parity = Parity.Even;
            }
            else if (infoForThreadTxRxRTU.sParity.ToLower() == "odd")
            {
                serialPort.Parity = Parity.Odd;
            }
            else if (infoForThreadTxRxRTU.sParity.ToLower() == "mark")
            {
                serialPort.Parity = Parity.Mark;
            }
            else if (infoForThreadTxRxRTU.sParity.ToLower() == "space")
            {
                serialPort.Parity = Parity.Space;
            }

            serialPort.PortName = infoForThreadTxRxRTU.sPortName;
            serialPort.BaudRate = infoForThreadTxRxRTU.nBaudRate;

            // nTimeByte_ms : time to transmit one byte in ms
            int nTimeByte_ms = (int) (32000.0/serialPort.BaudRate) + 1;

            // nTimeByte_ms is 32000 divided by the baud rate, truncated, plus 1: 3 + 1 = 4 ms at
            // 9600 baud, 0 + 1 = 1 ms at 115200. A master waits up to 1000 ms per read; a slave
            // waits 10 byte times, 40 ms at 9600, so an idle line returns it to the top of the
            // loop quickly.
            serialPort.ReadTimeout = arSlaveAddress == null ? 1000 : (10 * nTimeByte_ms);

            // A master sleeps 30 ms after each handled exchange or failed send; a slave does not
            // pause. arForMasterForRespond holds the slave's reply to the last request until the
            // next pass sends it.
            int nTimeoutAfterOneSend = arSlaveAddress == null ? 30 : 0;
            byte[] arForMasterForRespond = null;


            String sErrorMsg = "";
            int nError = 0;
            try
            {
                // Creating port to comport
                serialPort.Open();
                nError = 1;
            }
            catch (InvalidOperationException e)
            {
                sErrorMsg = "Modbus Open serial port error " + e.Message;
                nError = -10;
            }
            catch (ArgumentOutOfRangeException e)
            {
                sErrorMsg = "Modbus Open serial port error " + e.Message;
                nError = -11;
            }
            catch (ArgumentException e)
            {
                sErrorMsg = "Modbus Open serial port error " + e.Message;
                nError = -12;
            }
            catch (System.IO.IOException e)
            {
                sErrorMsg = "Modbus Open serial port error " + e.Message;
                nError = -13;
            }
            catch (UnauthorizedAccessException e)
            {
                sErrorMsg = "Modbus Open serial port error " + e.Message;
                nError = -14;
            }
            // Open failures map to -10 to -14 by exception type and are reported once; the port
            // then stays closed, so the loop below never runs.
            if (nError < 0)
            {
                modbusEventHandler.ComExceptionEvent(sErrorMsg, (Int16)nError);
            }

            // Time of the last send attempt; each send first waits until two byte times have
            // passed since it, and starting at now delays the first frame as well.
            DateTime dtEmmiter = DateTime.Now;
            while (m_bThreadRun && (serialPort != null && serialPort.IsOpen))
            {
                byte[] bufferToSend = null;
                Int16 nQBytesToWait = 0;
                // A master tries to send on every pass; a slave sends only when a reply to the
                // previous request is pending.
                if (arSlaveAddress == null || arForMasterForRespond != null)
                {
                    if (arSlaveAddress == null)
                    {
                        lock (m_lock)
                        {
                            // Write frames take priority: a read frame is dequeued only when no
                            // write frame was. Each frame queue is paired with a queue of expected
                            // reply lengths, dequeued together under m_lock, so the pairs stay
                            // matched only if both are filled in the same order.
                            if (m_queueWrite.Count > 0)
                            {
                                bufferToSend = m_queueWrite.Dequeue();
                            }
                            if (m_queueQByteToWaitWrite.Count > 0)
                            {
                                nQBytesToWait = m_queueQByteToWaitWrite.Dequeue();
                            }
                        }
                    }
                    else
                    {
                        // The pending reply is sent once and cleared, so the following pass goes
                        // straight to reading the next request.
                        bufferToSend = arForMasterForRespond;
                        arForMasterForRespond = null;
                    }

                    if (arSlaveAddress == null)
                    {
                        if (bufferToSend == null || bufferToSend.Length == 0)
                        {
                            lock (m_lock)
                            {
                                if (m_queueRead.Count > 0)
                                {
                                    bufferToSend = m_queueRead.Dequeue();
                                }
                                if (m_queueQByteToWaitRead.Count > 0)
                                {
                                    nQBytesToWait = m_queueQByteToWaitRead.Dequeue();
                                }
                            }
                        }
                    }

                    if (arSlaveAddress != null)
                    {
                        if (bufferToSend == null || bufferToSend.Length == 0)
                        {
                            Thread.Sleep(nTimeoutAfterOneSend);
                            continue;
                        }
                    }
                    sErrorMsg = "";
                    // nError starts at -2 so a send that throws keeps a negative code for the
                    // event below.
                    nError = -2;
                    if (bufferToSend != null && bufferToSend.Length != 0)
                    {
                        try
                        {
                            // Free RS485 between  start bit  and stop bit
                            while (m_bThreadRun && (bufferToSend != null && bufferToSend.Length != 0))
                            {
                                // Spins with Sleep(0) until 2 * nTimeByte_ms have passed since the
                                // last send, 8 ms at 9600 baud, leaving a quiet gap on the line
                                // between frames.
                                if ((DateTime.Now - dtEmmiter).TotalMilliseconds >= 2 * nTimeByte_ms)
                                {
                                    break;
                                }
                                Thread.Sleep(0);
                            }

                            // Send
                            serialPort.Write(bufferToSend, 0, bufferToSend.Length);
                            nError = 1;
                        }
                        catch (System.ArgumentNullException e)
                        {
                            sErrorMsg = "The buffer passed is null " + e.Message;
                        }
                        catch (System.InvalidOperationException e)
                        {
                            sErrorMsg = "The specified port is not open " + e.Message;
                        }
                        catch (System.ArgumentOutOfRangeException e)
                        {
                            sErrorMsg = "The offset or count parameters are outside a valid region of the buffer being passed. Either offset or count is less than zero " + e.Message;
                        }
                        catch (System.ArgumentException e)
                        {
                            sErrorMsg = "offset plus count is greater than the length of the buffer " + e.Message;
                        }
                        catch (TimeoutException e)
                        {
                            sErrorMsg = e.Message;
                        }
                        if (nError < 0)
                        {
                            modbusEventHandler.ComExceptionEvent(sErrorMsg, (Int16)nError);
                        }

                        // The gap timer restarts after every attempt, failed or not.
                        dtEmmiter = DateTime.Now;

                        // After a failed send the reply read is skipped and the dequeued frame is
                        // not retried.
                        if (nError <= 0)
                        {
                            Thread.Sleep(nTimeoutAfterOneSend);
                            continue;
                        }
                    }
                }

                sErrorMsg = "";
                nError = -2;

                // Know Q bytes to wait
                if (arSlaveAddress != null)
                {
                    // Request from the master: address, function, 2 bytes register, 2 bytes quantity/value, CRC
                    nQBytesToWait = 8;
                }

                // A master reads the reply length dequeued with its frame; 8 bytes is a whole
                // function 3, 4 or 6 request and the fixed head of a function 16 request.
                byte[] bufferRx = new byte[nQBytesToWait];
                nError = ReadSerialPort(serialPort, nQBytesToWait, bufferRx, 0, ref sErrorMsg);

                // A slave handles only complete reads; a slave read that times out, as on an idle
                // line, leads straight to the next pass with no event.
                if (nError >= 0 || (arSlaveAddress == null && bufferToSend != null)) // a master also reports a request that got no answer
                {
                    //verif_error_response
                    if (nError >= 3 && arSlaveAddress == null)
                    {
                        byte nByteSlave = bufferToSend[0];
                        byte nByteMaster = bufferRx[0];
                        byte nBytefunctionCodeSlave = bufferToSend[1];
                        byte nBytefunctionCodeMaster = bufferRx[1];
                        if (nByteSlave == nByteMaster && nBytefunctionCodeSlave == nBytefunctionCodeMaster)
                        {
                            // Check final CRC
                            UInt16 wCRC_verif_finale = (UInt16)(bufferRx[nError - 1] * 256 + bufferRx[nError - 2]);

                            ///1) e = c ^ state.CRC16
                            ///2) state.CRC16 = (state.CRC16 >> 8) ^ (unsigned long)*(tab_crc16 + ((unsigned short)e & 0x00ff))
                            UInt16 wCRC_verif = 0xFFFF;
                            // The CRC is recomputed over every received byte except the last two,
                            // which hold it low byte first. Example: an 11-byte reply to a
                            // 3-register read is checked over bytes 0 to 8 against bytes 9 and 10.
                            wCRC_verif = update_crc_16(wCRC_verif, (char)bufferRx[0]);
                            for (Int16 i = 1; i < nError - 2; i++)
                            {
                                wCRC_verif = update_crc_16(wCRC_verif, (char)bufferRx[i]);
                            }

                            if (wCRC_verif != wCRC_verif_finale)
                            {
                                sErrorMsg = "Modbus communication error CRC error on reception";
                                nError = -3;
                            }
                            else
                            {
                                //Success; Ok, take observation!
                                switch (nBytefunctionCodeMaster)
                                {
                                    case 3:
                                        {
                                            UInt16 nBytes = bufferRx[2];//Nb bytes
                                            // Register numbers come from the request's start
                                            // field, so each value is keyed by slave and
                                            // m_nOffsetAddress + start + index, undoing the offset
                                            // ReadReg subtracted. The loop stops at the declared
                                            // byte count or when the next pair would reach the
                                            // CRC.
                                            int nStartAdress = bufferToSend[2] * 256 + bufferToSend[3];
                                            Dictionary<int, Int32> mapRegValReceive = new Dictionary<int, int>();
                                            for (Int16 i = 0; i < nBytes && 3 + i + 1 < nError - 2; i += 2)
                                            {
                                                UInt16 nRegValMsb = (UInt16)(bufferRx[3 + i] * 256 + bufferRx[3 + i + 1]);
                                                Int32 nNumRegValKey = GetKeyForRecVal(bufferToSend[0], (UInt16)(m_nOffsetAddress + nStartAdress + i / 2));
                                                mapRegValReceive.Add(nNumRegValKey, nRegValMsb);
                                            }
                                            // With Master we dont know which slave sent it
                                            modbusEventHandler.ComDataRxEvent(mapRegValReceive, 3, -1, -1);
                                        }
                                        break;

                                    // Same decoding as function 3, reported with function code 4.
                                    case 4:
                                        {
                                            UInt16 nBytes = bufferRx[2];//Nb bytes
                                            int nStartAdress = bufferToSend[2] * 256 + bufferToSend[3];
                                            Dictionary<int, Int32> mapRegValReceive = new Dictionary<int, int>();
                                            for (Int16 i = 0; i < nBytes && 3 + i + 1 < nError - 2; i += 2)
                                            {
                                                UInt16 nRegValMsb = (UInt16)(bufferRx[3 + i] * 256 + bufferRx[3 + i + 1]);
                                                Int32 nNumRegValKey = GetKeyForRecVal(bufferToSend[0], (UInt16)(m_nOffsetAddress + nStartAdress + i / 2));
                                                mapRegValReceive.Add(nNumRegValKey, nRegValMsb);
                                            }

                                            // With Master we dont know which slave sent it
                                            modbusEventHandler.ComDataRxEvent(mapRegValReceive, 4, -1, -1);
                                        }
                                        break;

                                    case 6: // echo done
                                        // A matching function 6 reply is reported only as write
                                        // done; the echoed register and value are not compared
                                        // with the request.
                                        modbusEventHandler.ComWriteDoneEvent();
                                        break;

                                    default:
                                        // Other matching function codes pass the CRC check without
                                        // raising a data event.
                                        break;
                                }
                            }
                        }
                        else if (nBytefunctionCodeSlave + 128 == nBytefunctionCodeMaster)
                        {
                            // A function byte equal to the request's plus 128 marks a Modbus
                            // exception reply; byte 2 holds the exception code, which
                            // GetExceptionCode turns into text.
                            sErrorMsg = "Modbus communication error: " + GetExceptionCode(bufferRx[2]);
                            nError = -4;
                        }
                        else
                        {
                            sErrorMsg = "Modbus communication error: Unexcpected reception";
                            nError = -1;    // Unexpected reception
                        }
                    }

                    // Slave handling needs all 8 request bytes.
                    if (nError >= nQBytesToWait && arSlaveAddress != null)
                    {
                        // 1) IDENTIFY SLAVE ADDRESS
                        Int16 nAddressSlave = -1;
                        // Only non-zero entries of arSlaveAddress are matched, so a request to
                        // address 0 gets no answer. Frames for other addresses are skipped with no
                        // event and no reply.
                        foreach(UInt16 nAddress in arSlaveAddress)
                        {
                            if(nAddress > 0 && nAddress == bufferRx[0])
                            {
                                nAddressSlave = (Int16)nAddress;
                                break;
                            }
                        }
                        if(nAddressSlave < 0)
                        {
                            continue;
                        }

                        // 2) IDENTIFY MODBUS FUNCTION
                        int nFunctionCode = bufferRx[1];
                        switch (nFunctionCode)
                        {
                            case 3: //< Modbus function 03 (read holding registers)
                            case 4: //< Modbus function 04 (read input registers)
                                {
                                    // 2.1) READ MODBUS PARAMETER
                                    UInt16 nConvertedStartReg = (UInt16)(bufferRx[2] * 256 + bufferRx[3]);
                                    UInt16 nQReg = (UInt16)(bufferRx[4] * 256 + bufferRx[5]);
                                    UInt16 nCRCFinal = (UInt16)(bufferRx[7] * 256 + bufferRx[6]);

                                    // 2.2) IDENTIFY CRC : CRC compute
                                    UInt16 nCRCVerif = 0xFFFF;
                                    nCRCVerif = update_crc_16(nCRCVerif, (char)bufferRx[0]);
                                    // The CRC covers bytes 0 to 5.
                                    for (Int16 i = 1; i <= 5; i++)
                                    {
                                        nCRCVerif = update_crc_16(nCRCVerif, (char)bufferRx[i]);
                                    }

                                    if (nCRCVerif != nCRCFinal)
                                    {
                                        sErrorMsg = "Modbus communication error CRC error on reception";
                                        nError = -3;
                                    }
                                    else
                                    {
                                        //
                                        // COMPUTE REQUEST 
                                        //
                                        // compute MODBUS Input: echo input
                                        Dictionary<int, Int32> mapRegVal = m_mapRegValRec;
                                        // Function 3 answers from m_mapRegValRec, function 4 from
                                        // m_mapInputValRec.
                                        if (nFunctionCode == 4)
                                        {
                                            mapRegVal = m_mapInputValRec;
                                        }

                                        // build echo input structure
                                        List<UInt16> listValForReg = new List<UInt16>();
                                        for (Int16 i = 0; i < nQReg; i++)
                                        {
                                            UInt16 nValAtReg = 0;

                                            // stored value by engine is the value we send in request
                                            Int32 nKey = GetKeyForRecVal((UInt16)nAddressSlave, (UInt16)(m_nOffsetAddress + nConvertedStartReg + i));
                                            // A register with no stored value is answered as 0.
                                            // Example: start 0x0006, quantity 2, offset 1 looks up
                                            // the keys for registers 7 and 8.
                                            if (mapRegVal.ContainsKey(nKey))
                                            {
                                                nValAtReg = (UInt16)mapRegVal[nKey];
                                            }
                                            listValForReg.Add(nValAtReg);
                                        }

                                        // The reply is stored, not sent; the next pass sends it
                                        // after the inter-frame gap.
                                        arForMasterForRespond = EchoReadReg((UInt16)nAddressSlave, (Int16)nFunctionCode, listValForReg, -1);
                                    }
                                }
                                break;

                            case 6: //< Modbus function 06 (preset single register)
                                {
                                    // 3.1) READ MODBUS PARAMETER
                                    int nConvertedStartReg = bufferRx[2] * 256 + bufferRx[3];
                                    // The written value is not stored here; it is only passed to
                                    // ComDataRxEvent with function 6 and this slave's address,
                                    // keyed with the offset added back.
                                    Dictionary<int, Int32> mapRegVal = new Dictionary<int, int>();
                                    UInt16 nRegVal = (UInt16)(bufferRx[4] * 256 + bufferRx[5]);
                                    UInt16 nCRCFinal = (UInt16)(bufferRx[7] * 256 + bufferRx[6]);

                                    // 3.2) IDENTIFY CRC : CRC compute
                                    UInt16 nCRCVerif = 0xFFFF;
                                    nCRCVerif = update_crc_16(nCRCVerif, (char)bufferRx[0]);
                                    for (Int16 i = 1; i <= 5; i++)
                                    {
                                        nCRCVerif = update_crc_16(nCRCVerif, (char)bufferRx[i]);
                                    }

                                    if (nCRCVerif != nCRCFinal)
                                    {
                                        sErrorMsg = "Modbus communication error CRC error on reception";
                                        nError = -3;
                                    }
                                    else
                                    {
                                        // keep value to added to registerSift
                                        mapRegVal.Add(GetKeyForRecVal((UInt16)nAddressSlave, m_nOffsetAddress + nConvertedStartReg), nRegVal);
                                        modbusEventHandler.ComDataRxEvent(mapRegVal, 6, nAddressSlave, -1);
                                        // The reply repeats the received register number, without
                                        // the offset, and the value.
                                        arForMasterForRespond = EchoWriteReg((UInt16)nAddressSlave, 6, -1, (UInt16)nConvertedStartReg, nRegVal);
                                    }
                                }
                                break;

                            case 16: //< Modbus function 16 (preset multiple registers)
                                {
                                    // 4.1) READ MODBUS PARAMETER
                                    int nConvertedStartReg = bufferRx[2] * 256 + bufferRx[3];
                                    Dictionary<int, Int32> mapRegValReceive = new Dictionary<int, int>();
                                    // Byte 6 is the data byte count; the 8 bytes already read hold
                                    // the header and the first data byte. The frame is 7 header
                                    // bytes, the data and 2 CRC bytes. Example: writing 2
                                    // registers gives a count of 4 and a 13-byte frame, data in
                                    // bytes 7 to 10 and the CRC in 11 and 12.
                                    int nNumWordByteFollows = bufferRx[6];

                                    // we need to read the data bytes and the CRC
                                    byte[] bufferRx_2 = new byte[7 + nNumWordByteFollows + 2];
                                    for (Int16 i = 0; i <= 7; i++)
                                    {
                                        bufferRx_2[i] = bufferRx[i];
                                    }
                                    bufferRx = bufferRx_2;
                                    // The rest is read into the enlarged buffer from offset 8 with
                                    // a timeout of one byte time per read, so the continuation has
                                    // to arrive without pauses.
                                    nError = ReadSerialPort(serialPort, (Int16)(7 + nNumWordByteFollows + 2), bufferRx, 8, ref sErrorMsg, nTimeByte_ms);
                                    if (nError >= 0)
                                    {
                                        // 4.2) IDENTIFY CRC : CRC compute
                                        //                               sizeof(wCRC)
                                        UInt16 wCRC_verif_finale = (UInt16)(bufferRx[7 + nNumWordByteFollows + 2 - 1] * 256 + bufferRx[7 + nNumWordByteFollows + 2 - 2]);

                                        UInt16 wCRC_verif = 0xFFFF;
                                        wCRC_verif = update_crc_16(wCRC_verif, (char)bufferRx[0]);
                                        // The CRC covers every byte before the last two, 0 to 10
                                        // in the 13-byte example.
                                        for (Int16 i = 1; i <= (7 + nNumWordByteFollows + 2 - 1 - 2); i++)
                                        {
                                            wCRC_verif = update_crc_16(wCRC_verif, (char)bufferRx[i]);
                                        }

                                        if (wCRC_verif != wCRC_verif_finale)
                                        {
                                            sErrorMsg = "Modbus communication error CRC error on reception";
                                            nError = -3;
                                        }
                                        else
                                        {
                                            // Each pair of data bytes becomes one register value,
                                            // keyed by slave and offset-adjusted start + i / 2.
                                            for (Int16 i = 0; i < nNumWordByteFollows; i += 2)
                                            {
                                                UInt16 nRegValMsb = (UInt16)(bufferRx[7 + i] * 256 + bufferRx[7 + i + 1]);
                                                int nNumRegValKey = GetKeyForRecVal((UInt16)nAddressSlave, (UInt16)(m_nOffsetAddress + nConvertedStartReg + i / 2));
                                                mapRegValReceive.Add(nNumRegValKey, nRegValMsb);
                                            }

                                            modbusEventHandler.ComDataRxEvent(mapRegValReceive, 16, nAddressSlave, -1);
                                            // The reply repeats the start register and the
                                            // register quantity from bytes 4 and 5 in the 8-byte
                                            // write format.
                                            arForMasterForRespond = EchoWriteReg((UInt16)nAddressSlave, 16, -1, (UInt16)nConvertedStartReg, (UInt16)(bufferRx[4] * 256 + bufferRx[5]));
                                        }
                                    }
                                }
                                break;

                            // Other function codes get no reply; the event below still reports
                            // them with the current code.
                            default:
                                {
                                    //Error: Unexpected reply received
                                }
                                break;
                        }

                    }

                    // Reached after every handled frame, success included: then sErrorMsg is empty
                    // and nError is the positive byte count, so handlers tell errors apart by the
                    // sign of the code.
                    modbusEventHandler.ComExceptionEvent(sErrorMsg, (Int16)nError);
                    Thread.Sleep(nTimeoutAfterOneSend);
                }
            }

            // Reached when m_bThreadRun turns false, the port closes, or it never opened.
            if (serialPort != null)
            {
                serialPort.Close();
            }
        }
    }
}
