/*
 * Moves bus traffic between a serial port, an optional TCP listener and a queue of outgoing
 * packets, and drives a polling loop that assigns addresses to discovered modules. RunStartupTasks
 * starts the listener thread only when a marker file exists, and ListenOnTcpPort feeds any text it
 * receives into ReceiveText, the same path ReadSerialData uses for serial input. RunPollingLoop
 * sets pollDelayMs, IdleTicks and addressAttempts, and queues address frames through LoadTx.
 * SendQueuedPackets runs once per sendTimer tick, sends at most one packet from PacketQueue and
 * sets the next interval.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Drarerio.BBus.Core
{
	public partial class BBusComunication : ComClass1Interface
	{
		/// <summary>
		/// The listener starts only when the marker file exists; the file is first rewritten with
		/// the current time prepended. Any exception, including one from Thread.Start, is
		/// swallowed, so a failure leaves no listener and no error.
		/// </summary>
		private void RunStartupTasks()
		{
			try
			{
				if (File.Exists(StringTable.tk(15844)))
				{
					string text = ReadFileIfExists(StringTable.tk(15844));
					text += StringTable.tk(15380);
					DateTime now = DateTime.Now;
					WriteFileIfExists(StringTable.tk(15844), now.ToString() + text);
					Thread thread = new Thread(RunTcpListener)
					{
						IsBackground = CodeValues.to(0) != 0
					};
					thread.Start();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Listens on every local interface. The file is read once before the loop, so each later
		/// log write rebuilds the file from that snapshot plus the newest message instead of
		/// appending.
		/// </summary>
		private void ListenOnTcpPort(int port_number, string filePath)
		{
			TcpListener tcpListener = new TcpListener(IPAddress.Any, port_number);
			string fileContents = ReadFileIfExists(filePath);
			try
			{
				tcpListener.Start();
				isEcoBusy = CodeValues.to(0) != 0;
				WriteFileIfExists(filePath, DateTime.Now.ToString() + fileContents + StringTable.tk(15375));
			}
			catch (Exception)
			{
				// If Start fails, for example because the port is in use, isEcoBusy is set and the
				// method returns without accepting connections.
				isEcoBusy = CodeValues.to(5) != 0;
				return;
			}
			// The loop has no exit; AcceptSocket blocks this thread until the next client
			// connects.
			while (true)
			{
				// Reads only the bytes already available when the socket is accepted. A client
				// whose data arrives later is skipped, and the next connection is awaited; each
				// accepted socket is closed at the end of its pass.
				using Socket socket = tcpListener.AcceptSocket();
				if (!socket.Connected)
				{
					continue;
				}
				int num = socket.Available;
				if (num <= CodeValues.to(5))
				{
					continue;
				}
				byte[] array = new byte[num];
				if (socket.Receive(array, array.Length, SocketFlags.None) <= CodeValues.to(5))
				{
					continue;
				}
				string message = Encoding.ASCII.GetString(array);
				// Each received text is passed to ReceiveText as if it came from the bus, then reported
				// and logged with the original file contents.
				message = message.Trim(new char[CodeValues.to(0)]);
				ReceiveText(message);
				OnMessage(StringTable.tk(15423) + message);
				WriteFileIfExists(filePath, DateTime.Now.ToString() + fileContents + StringTable.tk(15408) + message);
			}
		}

		/// <summary>
		/// Never creates the file: a missing path is a silent no-op. An existing file is
		/// overwritten completely, and every exception is swallowed.
		/// </summary>
		private void WriteFileIfExists(string path, string contents)
		{
			try
			{
				if (File.Exists(path))
				{
					File.WriteAllText(path, contents);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns an empty string when the file is missing or cannot be read, so callers cannot
		/// tell these cases from an empty file.
		/// </summary>
		private string ReadFileIfExists(string path)
		{
			string result = "";
			try
			{
				if (File.Exists(path))
				{
					result = File.ReadAllText(path);
				}
			}
			catch
			{
			}
			return result;
		}

		private void NotifyUsbReady(byte ack)
		{
			if (bbWiUsbReadyHandler != null)
			{
				bbWiUsbReadyHandler(ack);
			}
		}

		/// <summary>
		/// Each pass picks a sleep length in pollDelayMs, sleeps, then does alive counting and
		/// log flushing. The loop never exits.
		/// </summary>
		private void RunPollingLoop()
		{
			while (true)
			{
				// While paused, each pass advances IdleTicks. Reaching the end threshold resets
				// the delay and counter, clears IsPaused, autoAdrEnabled and ignoredAddresses, and
				// raises autoAdrEndHandler.
				if (IsPaused)
				{
					if (IdleTicks >= CodeValues.to(108))
					{
						pollDelayMs = CodeValues.to(18);
						IdleTicks = CodeValues.to(5);
						IsPaused = CodeValues.to(5) != 0;
						autoAdrEnabled = CodeValues.to(5) != 0;
						ignoredAddresses.Clear();
						if (autoAdrEndHandler != null)
						{
							autoAdrEndHandler();
						}
					}
					else
					{
						pollDelayMs = CodeValues.to(18);
						IdleTicks += CodeValues.to(0);
						// Uses an equality test, so rollCallEndHandler fires only on the single
						// pass where the counter lands exactly on this value.
						if (IdleTicks == CodeValues.to(109) && rollCallEndHandler != null)
						{
							rollCallEndHandler();
						}
						if (autoAdrEnabled)
						{
							if (IdleTicks > CodeValues.to(109))
							{
								pollDelayMs = CodeValues.to(110);
								// The scan skips ignored addresses, one reserved address and zero.
								// Every branch that handles a module ends with break, so each pass
								// queues at most one address frame.
								for (int address = CodeValues.to(0); address < CodeValues.to(111); address += CodeValues.to(0))
								{
									if (ignoredAddresses.Contains(address) || address == CodeValues.to(71) || address == 0)
									{
										continue;
									}
									if (discoveredModules.Count > CodeValues.to(5))
									{
										// addressAttempts limits how many attempts are made for
										// the same module. When it runs out, the error handler is
										// raised, the module is removed and the counter restarts.
										if (addressAttempts < CodeValues.to(13))
										{
											// Adding the same constant that later divides the
											// address raises the high byte by one and leaves the
											// low byte unchanged.
											if (shiftAddresses)
											{
												address += CodeValues.to(7);
												pollDelayMs = CodeValues.to(108);
											}
											byte[] array = new byte[CodeValues.to(8)];
											array[CodeValues.to(5)] = (byte)CodeValues.to(9);
											array[CodeValues.to(0)] = (byte)CodeValues.to(10);
											array[CodeValues.to(1)] = (byte)CodeValues.to(5);
											// Splits the address into high and low parts so that
											// AdrH * d + AdrL equals the address, where d is the
											// divisor; an address of 3d + 5 gives 3 and 5.
											// Convert.ToByte throws OverflowException if a part
											// exceeds 255.
											array[CodeValues.to(11)] = System.Convert.ToByte(address / CodeValues.to(7));
											array[CodeValues.to(12)] = System.Convert.ToByte(address - array[CodeValues.to(11)] * CodeValues.to(7));
											array[CodeValues.to(13)] = (byte)CodeValues.to(69);
											array[CodeValues.to(14)] = (byte)CodeValues.to(5);
											array[CodeValues.to(15)] = (byte)CodeValues.to(11);
											// The first module's Mac is split into three bytes in
											// the same way: Mac = b1 * D + b2 * d + b3, where D is
											// the larger divisor and d the smaller.
											array[CodeValues.to(17)] = System.Convert.ToByte(discoveredModules[CodeValues.to(5)].Mac / CodeValues.to(72));
											long macRest = discoveredModules[CodeValues.to(5)].Mac - array[CodeValues.to(17)] * CodeValues.to(72);
											array[CodeValues.to(53)] = System.Convert.ToByte(macRest / CodeValues.to(7));
											long macLow = macRest - array[CodeValues.to(53)] * CodeValues.to(7);
											array[CodeValues.to(6)] = System.Convert.ToByte(macLow);
											// The chosen address is stored on the module before
											// the frame is handed to LoadTx.
											discoveredModules[CodeValues.to(5)].AdrH = array[CodeValues.to(11)];
											discoveredModules[CodeValues.to(5)].AdrL = array[CodeValues.to(12)];
											LoadTx(array);
											addressAttempts = (byte)(addressAttempts + CodeValues.to(0));
											// Putting IdleTicks back on the roll-call value means
											// the next pass goes over it again and makes another
											// attempt.
											IdleTicks = CodeValues.to(109);
											break;
										}
										if (autoAdrErrorHandler != null)
										{
											autoAdrErrorHandler(System.Convert.ToString(discoveredModules[CodeValues.to(5)].Mac), System.Convert.ToString(discoveredModules[CodeValues.to(5)].Code));
										}
										// HasSameMac compares against the first module, so this
										// finds that module. Removing it lets the next pass start
										// on the following one.
										ModuleInfo module = discoveredModules.Where(new Func<ModuleInfo, bool>(HasSameMac)).FirstOrDefault();
										if (module != null)
										{
											discoveredModules.Remove(module);
										}
										addressAttempts = (byte)CodeValues.to(5);
										break;
									}
									// With no modules left, IdleTicks is set to the end threshold,
									// so the next pass ends auto-addressing.
									IdleTicks = CodeValues.to(108);
								}
							}
							else
							{
								addressAttempts = (byte)CodeValues.to(5);
							}
						}
					}
				}
				else
				{
					pollDelayMs = CodeValues.to(18);
				}
				Thread.Sleep(pollDelayMs);
				// With logging off, the alive text is cleared on every pass so it does not build
				// up.
				if (!LoggingOn)
				{
					aliveLogText = "";
				}
				// The counter rises until it passes the first limit. After that it moves only on
				// the pass where it equals the second value, so that log entry is written at most
				// once per count-up.
				if ((int)DeviceKind == CodeValues.to(1))
				{
					if (aliveCounter > CodeValues.to(112))
					{
						if (aliveCounter == CodeValues.to(113))
						{
							aliveCounter += CodeValues.to(0);
							aliveLogText += StringTable.tk(15406);
							LogMessageText(aliveLogText);
						}
					}
					else
					{
						aliveCounter += CodeValues.to(0);
					}
				}
				// A background trim starts when the log has entries but its first line is empty.
				if (LogCount > CodeValues.to(5) && LogLines[CodeValues.to(5)] == "")
				{
					TrimLogInBackground();
				}
			}
		}

		private bool HasSameMac(ModuleInfo x)
		{
			return x.Mac == discoveredModules[CodeValues.to(5)].Mac;
		}

		private void RunHeartbeatLoop()
		{
			HeartbeatLoop();
		}

		private void OnBusConnected()
		{
			if (busConnectHandler != null)
			{
				busConnectHandler();
			}
			connectionPending = CodeValues.to(0) != 0;
		}

		/// <summary>
		/// Passes on whatever text the serial buffer already holds; does nothing when the port is
		/// missing or closed.
		/// </summary>
		private void ReadSerialData()
		{
			if (serialPort != null && serialPort.IsOpen)
			{
				ReceiveText(serialPort.ReadExisting());
			}
		}

		/// <summary>
		/// Per tick: send or drop at most one packet, then set sendTimer.Interval. The two early
		/// returns leave the current interval unchanged.
		/// </summary>
		private void SendQueuedPackets()
		{
			int timerCnt = DefaultInterval;
			if (IsTransmitting)
			{
				return;
			}
			if (serialPort == null)
			{
				return;
			}
			if (!serialPort.IsOpen && !lanConnected)
			{
				// With neither the serial port open nor LAN connected, one packet per tick is
				// discarded and its buffer returned, and busNotConnectHandler is raised.
				if (PacketQueue.TryDequeue(out var dropped))
				{
					ReturnBuffer(dropped);
					timerCnt = CodeValues.to(6);
					if (busNotConnectHandler != null)
					{
						busNotConnectHandler();
					}
				}
				else
				{
					timerCnt = DefaultInterval;
				}
			}
			else if (PacketQueue.Count > CodeValues.to(5))
			{
				int queueCount = PacketQueue.Count;
				QueueText(StringTable.tk(15455) + queueCount + StringTable.tk(15430));
				// The finally block returns the dequeued buffer even if sending throws.
				if (PacketQueue.TryDequeue(out var result))
				{
					try
					{
						queueCount = PacketQueue.Count;
						QueueText(StringTable.tk(15429) + queueCount + StringTable.tk(15430));
						// Only three frame kinds are sent; any other buffer is logged and
						// discarded, and the next tick uses a fixed interval.
						if (result[CodeValues.to(5)] == CodeValues.to(9) || result[CodeValues.to(5)] == CodeValues.to(30) || result[CodeValues.to(5)] == CodeValues.to(78))
						{
							// A nonzero delay byte is scaled into the interval that gets logged.
							// After each send the interval is set back to DefaultInterval.
							if (result[CodeValues.to(8)] == 0)
							{
								timerCnt = DefaultInterval;
							}
							else
							{
								timerCnt = result[CodeValues.to(8)] * CodeValues.to(6);
							}
							QueueText(StringTable.tk(15473) + timerCnt + StringTable.tk(15430));
							if (result[CodeValues.to(5)] == CodeValues.to(9) || result[CodeValues.to(5)] == CodeValues.to(30))
							{
								byte length = (byte)CodeValues.to(8);
								if (result[CodeValues.to(5)] == CodeValues.to(30))
								{
									length = (byte)CodeValues.to(8);
								}
								int sum = CodeValues.to(5);
								for (int i = CodeValues.to(5); i < length; i += CodeValues.to(0))
								{
									sum += result[i];
								}
								// The checksum is the sum of the first length bytes modulo a fixed
								// divisor. It is written at an offset taken from a length byte in
								// the frame, which must lie inside the buffer.
								Checksum = (byte)(sum % CodeValues.to(7));
								int checksumIndex = CodeValues.to(53) + result[CodeValues.to(15)];
								if (result[CodeValues.to(5)] == CodeValues.to(30))
								{
									checksumIndex = CodeValues.to(59) + result[CodeValues.to(53)];
								}
								result[checksumIndex] = Checksum;
								serialPort.RtsEnable = CodeValues.to(5) != 0;
								// Write sends checksumIndex plus one step of bytes from this copy.
								// If that count goes past the copy's length, Write throws
								// ArgumentException, which is handled below as a send failure.
								byte[] array = new byte[length];
								for (int i = CodeValues.to(5); i < length; i += CodeValues.to(0))
								{
									array[i] = result[i];
								}
								// Without LAN the frame goes to the serial port; with LAN it goes
								// through SendFrame with the same byte count.
								if (!lanConnected)
								{
									try
									{
										SerialPort port = serialPort;
										if (port != null)
										{
											port.Write(array, CodeValues.to(5), checksumIndex + CodeValues.to(0));
										}
										string text = StringTable.tk(15509);
										foreach (byte b3 in array)
										{
											text = text + b3 + StringTable.tk(15493);
										}
										text += StringTable.tk(15430);
										QueueText(text);
										try
										{
											// The traffic counters have their own try; any
											// exception while updating them resets all four
											// together.
											_globalbyte += checksumIndex + CodeValues.to(0);
											_txpacket += CodeValues.to(0);
											TxByteCount += checksumIndex + CodeValues.to(0);
											_globalpacket += CodeValues.to(0);
										}
										catch
										{
											_globalbyte = CodeValues.to(5);
											_txpacket = CodeValues.to(5);
											TxByteCount = CodeValues.to(5);
											_globalpacket = CodeValues.to(5);
										}
									}
									catch (Exception ex)
									{
										// A write failure raises busNotConnectHandler and logs the
										// exception text; the packet is not requeued.
										if (busNotConnectHandler != null)
										{
											busNotConnectHandler();
										}
										QueueText(StringTable.tk(15491) + ex + StringTable.tk(15430));
									}
								}
								else
								{
									SendFrame(array, (byte)(checksumIndex + CodeValues.to(0)));
								}
								timerCnt = DefaultInterval;
							}
							else if (result[CodeValues.to(5)] == CodeValues.to(78))
							{
								// Poll frames are a fixed-size copy and are written with a fixed
								// byte count; no checksum is computed.
								byte[] pollFrame = new byte[CodeValues.to(8)];
								for (int j = CodeValues.to(5); j < CodeValues.to(8); j += CodeValues.to(0))
								{
									pollFrame[j] = result[j];
								}
								try
								{
									SerialPort port2 = serialPort;
									if (port2 != null)
									{
										port2.Write(pollFrame, CodeValues.to(5), CodeValues.to(14));
									}
									string text2 = StringTable.tk(15509);
									foreach (byte b4 in pollFrame)
									{
										text2 = text2 + b4 + StringTable.tk(15493);
									}
									text2 += StringTable.tk(15430);
									QueueText(text2);
									try
									{
										_globalpacket += CodeValues.to(0);
										_globalbyte += CodeValues.to(14);
										_txpacket += CodeValues.to(0);
										TxByteCount += CodeValues.to(14);
									}
									catch
									{
										_globalbyte = CodeValues.to(5);
										RxByteCount = CodeValues.to(5);
										_txpacket = CodeValues.to(5);
										TxByteCount = CodeValues.to(5);
										_globalpacket = CodeValues.to(5);
									}
								}
								catch (Exception ex)
								{
									if (busNotConnectHandler != null)
									{
										busNotConnectHandler();
									}
									QueueText(StringTable.tk(15533) + ex + StringTable.tk(15430));
								}
								timerCnt = DefaultInterval;
							}
						}
						else
						{
							QueueText(StringTable.tk(15575) + result?.ToString() + StringTable.tk(15603));
							timerCnt = CodeValues.to(6);
						}
					}
					finally
					{
						ReturnBuffer(result);
					}
				}
			}
			// Applies the interval chosen along the path taken, or DefaultInterval when the queue
			// was empty.
			sendTimer.Interval = timerCnt;
		}
	}
}
