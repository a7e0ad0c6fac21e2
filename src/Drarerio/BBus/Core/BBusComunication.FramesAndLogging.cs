using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace Drarerio.BBus.Core
{
	public partial class BBusComunication : ComClass1Interface
	{
		private byte UnscrambleByte(int value, int key)
		{
			// Wraps the value and key arithmetic into a byte; the result is reduced modulo the
			// same table value that SendFrame uses when it sums the checksum.
			return (byte)((value - key * 2 + key + key * 4) % CodeValues.to(7));
		}

		/// <summary>
		/// Applies the opposite key arithmetic to UnscrambleByte, so a value passed through one and
		/// then the other comes back reduced by the same modulus.
		/// </summary>
		private byte ScrambleByte(int value, int key)
		{
			return (byte)((value + key * 2 - key - key * 4) % CodeValues.to(7));
		}

		private void SendFrame(byte[] frame, byte length)
		{
			byte key = 0;
			byte dataEnd = 0;
			byte dataLength = 0;
			byte checksum = 0;
			int index = 0;
			idleTicks = 0;
			// Frames whose bytes 3 and 4 both match these marker values skip scrambling and the
			// checksum and go out as they are.
			if (frame[3] != CodeValues.to(10) || frame[4] != CodeValues.to(63))
			{
				key = (byte)new Random().Next(0, CodeValues.to(10));
				// The scrambled range is the header plus the data, and the length byte holds the data
				// length, so the bounds move with each frame's payload size.
				dataEnd = (byte)(frame[ModuleInfo.lengthIndex] + CodeValues.to(17));
				dataLength = frame[ModuleInfo.lengthIndex];
				// The random key is stored in the frame right after the data so the receiver can
				// undo the scrambling; the frame buffer must be long enough for this slot and for
				// the checksum slot written below.
				frame[CodeValues.to(17) + dataLength] = key;
				for (index = 1; index < dataEnd; index++)
				{
					// Byte 7 holds the length and is left unscrambled, because the receiver needs
					// it to find the key and the checksum.
					if (index != ModuleInfo.lengthIndex)
					{
						frame[index] = ScrambleByte(frame[index], key);
					}
				}
				checksum = 0;
				// The sum runs over the scrambled bytes and the key slot at dataEnd; each term is
				// reduced first and the byte total wraps on overflow.
				for (index = 0; index <= dataEnd; index++)
				{
					checksum += (byte)(frame[index] % CodeValues.to(7));
				}
				frame[CodeValues.to(53) + dataLength] = checksum;
			}
			string text = "";
			// Each byte goes out as decimal text followed by a separator, not as raw binary, and
			// the full "length" bytes are sent, including any checksum added above.
			for (index = 0; index < length; index++)
			{
				text = text + frame[index] + StringTable.tk(13294);
			}
			text += StringTable.tk(13292);
			// A send failure or a dropped socket reports the link as down and clears lanReceiving,
			// which also ends the receive loop in ConnectToHost.
			if (socket.Connected)
			{
				try
				{
					socket.Send(Encoding.UTF8.GetBytes(text));
				}
				catch
				{
					OnLanBusNotConnected();
					lanConnected = false;
					lanReceiving = false;
				}
				return;
			}
			OnLanBusNotConnected();
			lanConnected = false;
			lanReceiving = false;
		}

		private void ConnectToHost(string sIpAddress, int sPort)
		{
			int received = 0;
			string text = null;
			LogMessageText(StringTable.tk(13290));
			LogMessageText(StringTable.tk(12825) + sIpAddress + StringTable.tk(12863) + sPort);
			try
			{
				Ping ping = new Ping();
				PingReply pingReply = ping.Send(sIpAddress, CodeValues.to(103));
				// A failed ping ends the attempt before any socket is opened; connectEvent is
				// still signalled, with connectSucceeded false, so a waiting caller is not left
				// blocked.
				if (pingReply == null || pingReply.Status != IPStatus.Success)
				{
					if (connectEvent != null)
					{
						connectSucceeded = false;
						connectEvent.Set();
					}
					OnLanBusNotConnected();
					LogMessageText(StringTable.tk(12825) + sIpAddress + StringTable.tk(12853));
					return;
				}
				LogMessageText(StringTable.tk(12825) + sIpAddress + StringTable.tk(12842));
			}
			catch
			{
				// An exception from the ping itself is only logged, and the TCP connect is
				// attempted anyway.
				LogMessageText(StringTable.tk(12825) + sIpAddress + StringTable.tk(12835));
			}
			Socket newSocket = null;
			byte[] buffer;
			try
			{
				newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				newSocket.Connect(sIpAddress, sPort);
				newSocket.Send(Encoding.UTF8.GetBytes(StringTable.tk(12900)));
				// The field is set only after Connect and the initial send succeed, so a failed
				// attempt leaves any earlier socket in place.
				socket = newSocket;
				DeviceKind = System_Type.BBus;
				sendTimer.Start();
				lanConnected = true;
				lanReceiving = true;
				LogMessageText(StringTable.tk(12887) + sIpAddress + StringTable.tk(12863) + sPort);
				if (connectEvent != null)
				{
					connectSucceeded = true;
					connectEvent.Set();
				}
				LogMessageText(StringTable.tk(12898));
				OnLanBusConnected();
				LogMessageText(StringTable.tk(12982));
			}
			catch
			{
				newSocket?.Close();
				lanConnected = false;
				lanReceiving = false;
				if (connectEvent != null)
				{
					connectSucceeded = false;
					connectEvent.Set();
				}
				OnLanBusNotConnected();
				LogMessageText(StringTable.tk(13009));
				return;
			}
			if (!socket.Connected)
			{
				return;
			}
			LogMessageText(StringTable.tk(13036));
			// This loop spins on a 5 microsecond poll on the connecting thread and runs until a
			// receive error, a closed connection or SendFrame clears lanReceiving.
			while (lanReceiving)
			{
				if (socket.Poll(5, SelectMode.SelectRead))
				{
					try
					{
						buffer = new byte[CodeValues.to(104)];
						received = socket.Receive(buffer);
						// A zero-byte receive means the peer closed the connection, so the link is
						// marked down and the loop ends.
						if (received == 0)
						{
							OnLanBusNotConnected();
							lanConnected = false;
							lanReceiving = false;
							continue;
						}
						text = Encoding.UTF8.GetString(buffer, 0, received);
						LogMessageText(StringTable.tk(15625) + text);
						ReceiveText(text);
					}
					catch
					{
						OnLanBusNotConnected();
						lanConnected = false;
						lanReceiving = false;
					}
				}
			}
		}

		private void QueueText(string text)
		{
			PendingWrite pendingWrite = new PendingWrite();
			pendingWrite.Owner = this;
			pendingWrite.Text = text;
			isLogEnabled = true;
			pendingWrite.Text = StringTable.tk(15672) + pendingWrite.Text;
			SafeInvoke(pendingWrite.Notify);
		}

		private void LogMessageText(string message)
		{
			LogMessage logMessage = new LogMessage();
			logMessage.Owner = this;
			logMessage.Message = message;
			// Messages logged before OpenWriteLog has run are dropped.
			if (!isStarted)
			{
				return;
			}
			SafeInvoke(logMessage.Route);
		}

		private void TrimLogInBackground()
		{
			SafeInvoke(TrimLog);
		}

		private void ReportStatusInBackground()
		{
			SafeInvoke(ReportStatus);
		}

		public void OpenWriteLog()
		{
			try
			{
				if (!isStarted)
				{
					if (!File.Exists(logFilePath))
					{
						File.Create(logFilePath).Dispose();
					}
				}
				isStarted = true;
			}
			catch
			{
			}
		}

		public void LoggerConsolleStart(int port)
		{
			ConsoleSession consoleSession = new ConsoleSession();
			consoleSession.Owner = this;
			consoleSession.Port = port;
			SafeInvoke(consoleSession.Launch);
		}

		public void LoggerConsolleStop()
		{
		}

		private void RunConsoleListener(int port)
		{
			CommandState commandState = new CommandState();
			commandState.Port = port;
			commandState.Owner = this;
			SafeInvoke(commandState.RunListener);
		}

		/// <summary>
		/// Exceptions from the action are swallowed; they are written to the error log only once
		/// logging has been started.
		/// </summary>
		private void SafeInvoke(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				if (isStarted)
				{
					WriteErrorLog(ex);
				}
			}
		}

		private void WriteErrorLog(Exception ae)
		{
			if (!File.Exists(logFilePath))
			{
				return;
			}
			// Rewrites the whole file to append one entry, so the cost grows with the size of the
			// log.
			string content = File.ReadAllText(logFilePath);
			File.WriteAllText(logFilePath, content + StringTable.tk(15656) + DateTime.Now.ToString() + StringTable.tk(15655) + ae.Message + StringTable.tk(15656) + ae.StackTrace);
		}

		private void AddPendingLine(string sLog)
		{
			pendingLines.Add(sLog);
		}

		private void OnLogTimerElapsed(object sender, ElapsedEventArgs e)
		{
			string sLog = null;
			if (pendingLines.Count <= 0)
			{
				return;
			}
			// The timer stays stopped while a line is written and is restarted even when the write
			// fails, so writes from the queue never overlap and never stop.
			logTimer.Stop();
			sLog = pendingLines[0];
			if (pendingLines.Count > 0)
			{
				pendingLines.RemoveAt(0);
			}
			try
			{
				AppendLogLine(sLog);
			}
			finally
			{
				logTimer.Start();
			}
		}

		private void AppendLogLine(string sLog)
		{
			if (isStarted)
			{
				DateTime date = DateTime.Now;
				// The log name takes the date part of the culture-formatted timestamp with one
				// character swapped, which gives one file per day; the result depends on the
				// current culture's date format. Only the port's own name goes into it, so a port
				// named by a path still names a file.
				string[] parts = date.ToString().Split((char)CodeValues.to(105));
				parts[0] = parts[0].Replace((char)CodeValues.to(106), (char)CodeValues.to(107));
				logFilePath = baseDirectory + StringTable.tk(15651) + Path.GetFileName(serialPort.PortName) + StringTable.tk(15649) + parts[0] + StringTable.tk(15711);
				if (!File.Exists(logFilePath))
				{
					File.WriteAllText(logFilePath, "");
				}
				if (File.Exists(logFilePath))
				{
					try
					{
						using (StreamWriter streamWriter = File.AppendText(logFilePath))
						{
							date = DateTime.Now;
							streamWriter.WriteLine(date.ToString() + StringTable.tk(15704) + sLog);
						}
					}
					catch (Exception)
					{
					}
				}
			}
			logTimer.Start();
		}

		public List<UsbConnectedInfo> SearchUSB()
		{
			backupSerialPort = new SerialPort();
			List<UsbConnectedInfo> list = new List<UsbConnectedInfo>();
			try
			{
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.tk(15700), StringTable.tk(15693));
				ManagementObjectCollection.ManagementObjectEnumerator enumerator = searcher.Get().GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						ManagementObject device = (ManagementObject)enumerator.Current;
						// Devices whose property has no value throw here, and the outer catch
						// returns whatever was collected up to that point.
						if (device[StringTable.tk(15725)].ToString().Contains(StringTable.tk(15774)) || device[StringTable.tk(15725)].ToString().Contains(StringTable.tk(15773)))
						{
							UsbConnectedInfo usbConnectedInfo = new UsbConnectedInfo();
							object antecedent = device[StringTable.tk(15759)];
							OnMessage(StringTable.tk(15768) + (antecedent != null ? antecedent.ToString() : null));
							usbConnectedInfo.ComPort = device[StringTable.tk(15759)].ToString();
							usbConnectedInfo.Type = device[StringTable.tk(15725)].ToString();
							list.Add(usbConnectedInfo);
						}
					}
				}
				finally
				{
					if (enumerator != null)
					{
						((IDisposable)enumerator).Dispose();
					}
				}
			}
			catch
			{
			}
			return list;
		}

		public void GetUSBDevices()
		{
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.tk(15748), StringTable.tk(15803));
			ManagementObjectCollection.ManagementObjectEnumerator enumerator = searcher.Get().GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					ManagementBaseObject device = enumerator.Current;
					OnMessage((string)device.GetPropertyValue(StringTable.tk(15830)));
					OnMessage((string)device.GetPropertyValue(StringTable.tk(15816)));
					OnMessage((string)device.GetPropertyValue(StringTable.tk(15871)));
					OnMessage((string)device.GetPropertyValue(StringTable.tk(15838)));
					OnMessage(StringTable.tk(15859));
				}
			}
			finally
			{
				if (enumerator != null)
				{
					((IDisposable)enumerator).Dispose();
				}
			}
		}

		private void OnMessage(string info)
		{
			if (debugHandler != null)
			{
				debugHandler(info + StringTable.tk(15849));
			}
		}

		private void OnEepromWriteOk(bool value)
		{
			if (eepromWriteOkHandler != null)
			{
				eepromWriteOkHandler(value);
			}
		}
	}
}
