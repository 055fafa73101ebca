/*
 * Veri_Rev_RunTransaction checks a TransInfo and encodes it as tag-length-value fields in a
 * 1024-byte buffer. It appends a CRC16 and puts the frame's total length in front as four ASCII
 * digits. Which fields appear depends on trans.ProcessCode, and the multi-payment code "04" adds a
 * checked request list. The frame is sent over TCP through synchronousClient or over the shared
 * static serial port, chosen by the static Connection.POSPC_CommunicationType. Reply bytes go to
 * ExtractReceiveBytes, and failures at each stage are turned into numeric ReturnCode values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using AlreLix.PCPOS.NewMellat.POS_PC_v3;
using static AlreLix.PCPOS.NewMellat.POS_PC_v3.Transaction;

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    public partial class Transaction
    {
        /// <summary>
        /// If CheckTransInfo does not return 100, its result is returned unchanged. Otherwise the
        /// result comes from ExtractReceiveBytes on success, or carries the code of the stage that
        /// failed.
        /// </summary>
        private Result Veri_Rev_RunTransaction(PCPOS.NewMellat.POS_PC_v3.Transaction.Connection connect, PCPOS.NewMellat.POS_PC_v3.Transaction.TransInfo trans)
		{
				// Running total of the multi-payment amounts, compared with trans.Amount once the
				// request list has been read.
				ulong num = 0uL;
				// Serialized multi-payment list, with one "AccountID,Amount,PayerID;" entry per
				// request.
				string text = "";
				// Holds the tags, lengths and values and then the two CRC bytes; count is the next
				// free index.
				byte[] array = new byte[1024];
				// Final frame: four ASCII length digits followed by the used part of array.
				byte[] array2 = null;

				Result result = new Result();
				// Readable trace of tag names and written byte values; not every field adds its
				// bytes to it.
				string text2 = "";

				result = CheckTransInfo(trans);
				if (result.ReturnCode != 100)
				{
					return result;
				}

				try
				{
					int count = 0;

					//dllType
					//dllType
					byte[] bytes = Encoding.ASCII.GetBytes(Globals.dllType);
					// Each field has one tag byte, one length byte, then the value bytes. The
					// dllType tag is 160, shown as A0 in the trace.
					array[count] = 160;
					text2 += "A0";
					count++;
					array[count] = (byte)bytes.Length;
					count++;
					for (int i = 0; i < bytes.Length; i++)
					{
						array[count] = bytes[i];
						text2 = text2 + " " + array[count];
						count++;
					}

					//dllVersion
					//dllVersion
					bytes = Encoding.ASCII.GetBytes(Globals.dllVersion);
					// The version text goes through ByteArray2BCD, and the length byte holds the
					// converted array's length, not the ASCII length.
					byte[] array3 = ByteArray2BCD(bytes);

					array[count] = 161;
					text2 += ", A1";
					count++;
					array[count] = (byte)array3.Length;
					count++;
					for (int i = 0; i < array3.Length; i++)
					{
						array[count] = array3[i];
						text2 = text2 + " " + array[count];
						count++;
					}

					//ProcessCode
					bytes = Encoding.ASCII.GetBytes(trans.ProcessCode);
					array3 = ByteArray2BCD(bytes);

					array[count] = 162;
					text2 += ", A2";
					count++;
					array[count] = (byte)array3.Length;
					count++;
					for (int i = 0; i < array3.Length; i++)
					{
						array[count] = array3[i];
						text2 = text2 + " " + array[count];
						count++;
					}

					//PcID
					//PcID
					bytes = Encoding.ASCII.GetBytes(trans.PcID);

					// PcID is written as raw ASCII under tag 164 (A4), with no conversion.
					array[count] = 164;
					text2 += ", A4";
					count++;
					ushort num2 = (ushort)bytes.Length;
					array[count] = (byte)num2;
					count++;
					for (int i = 0; i < bytes.Length; i++)
					{
						array[count] = bytes[i];
						text2 = text2 + " " + array[count];
						count++;
					}

					// Fields from RequestID through the merchant message are encoded only for
					// these eight codes. Other codes send the four header fields plus B9
					// additional data and, for 22 or 23, ReferenceID.
					if (trans.ProcessCode == "01" || trans.ProcessCode == "18" || trans.ProcessCode == "21" || trans.ProcessCode == "02" || trans.ProcessCode == "05" || trans.ProcessCode == "16" || trans.ProcessCode == "04" || trans.ProcessCode == "06")
					{

						//RequestID
						if (trans.ProcessCode != "06" && trans.RequestID.Length != 0)
						{
							// RequestID goes in as raw ASCII under tag 186 (BA). It is left out
							// when empty or when the code is 06.
							bytes = Encoding.ASCII.GetBytes(trans.RequestID);

							array[count] = 186;
							text2 += ", BA";
							count++;
							array[count] = (byte)bytes.Length;
							count++;
							for (int i = 0; i < bytes.Length; i++)
							{
								array[count] = bytes[i];
								text2 = text2 + " " + array[count];
								count++;
							}
						}


						//Amount

						if (trans.ProcessCode == "01" || trans.ProcessCode == "18" || trans.ProcessCode == "21" || trans.ProcessCode == "02" || trans.ProcessCode == "05" || trans.ProcessCode == "04" || trans.ProcessCode == "11" || trans.ProcessCode == "12" || trans.ProcessCode == "13" || trans.ProcessCode == "28" || trans.ProcessCode == "29")
						{
							// Amount is converted by ByteArray2BCD and written under tag 176 (B0).
							bytes = Encoding.ASCII.GetBytes(trans.Amount);
							array3 = ByteArray2BCD(bytes);

							array[count] = 176;
							text2 += ", B0";
							count++;
							array[count] = (byte)array3.Length;
							count++;
							for (int i = 0; i < array3.Length; i++)
							{
								array[count] = array3[i];
								text2 = text2 + " " + array[count];
								count++;
							}
						}


						//PayerID
						if ((trans.ProcessCode == "01" || trans.ProcessCode == "18" || trans.ProcessCode == "02" || trans.ProcessCode == "12" || trans.ProcessCode == "13" || trans.ProcessCode == "29") && trans.PayerID.Length != 0)
						{
							// PayerID is added only when it is non-empty.
							bytes = Encoding.ASCII.GetBytes(trans.PayerID);
							array3 = ByteArray2BCD(bytes);

							array[count] = 177;
							text2 += ", B1";
							count++;
							array[count] = (byte)array3.Length;
							count++;
							for (int i = 0; i < array3.Length; i++)
							{
								array[count] = array3[i];
								text2 = text2 + " " + array[count];
								count++;
							}
						}


						//AccountID

						if (trans.ProcessCode == "02" || trans.ProcessCode == "13")
						{
							// AccountID goes under tag 178 (B2); within this block only code 02
							// reaches it.
							bytes = Encoding.ASCII.GetBytes(trans.AccountID);
							array3 = ByteArray2BCD(bytes);

							array[count] = 178;
							text2 += ", B2";
							count++;
							array[count] = (byte)array3.Length;
							count++;
							for (int i = 0; i < array3.Length; i++)
							{
								array[count] = array3[i];
								text2 = text2 + " " + array[count];
								count++;
							}
						}

						//BillID
						//BillID
						if (trans.ProcessCode == "05")
						{
							// Code 05 sends BillID (B3) and PayID (B4) together, both through
							// ByteArray2BCD.
							bytes = Encoding.ASCII.GetBytes(trans.BillID);
							array3 = ByteArray2BCD(bytes);

							array[count] = 179;
							text2 += ", B3";
							count++;
							array[count] = (byte)array3.Length;
							count++;
							for (int i = 0; i < array3.Length; i++)
							{
								array[count] = array3[i];
								text2 = text2 + " " + array[count];
								count++;
							}

							//PayID
							//PayID
							//PayID
							bytes = Encoding.ASCII.GetBytes(trans.PayID);
							array3 = ByteArray2BCD(bytes);

							array[count] = 180;
							text2 += ", B4";
							count++;
							array[count] = (byte)array3.Length;
							count++;
							for (int i = 0; i < array3.Length; i++)
							{
								array[count] = array3[i];
								text2 = text2 + " " + array[count];
								count++;
							}

						}


						//printDocument for NotificationMessage Settlement in POS
						if (trans.ProcessCode == "06")
						{
							// The two code-06 messages are encoded as UTF-8, so non-ASCII
							// characters take several bytes and each length byte counts bytes, not
							// characters.
							byte[] bytep = Encoding.UTF8.GetBytes(trans.ReqIDuestMsgFa);
							byte[] MsgFaByte = new byte[bytep.Length];
							Array.Copy(bytep, MsgFaByte, bytep.Length);
							byte[] bytem = Encoding.UTF8.GetBytes(trans.ReqIDuestMsgEn);
							byte[] MsgEnByte = new byte[bytem.Length];
							Array.Copy(bytem, MsgEnByte, bytem.Length);

							bytes = Encoding.ASCII.GetBytes("1");

							// Tag 225 carries the fixed value "1", then 226 and 227 carry the two
							// messages; none of these three fields goes into text2.
							array[count] = 225;
							count++;
							array[count] = (byte)bytes.Length;
							count++;
							for (int i = 0; i < bytes.Length; i++)
							{
								array[count] = bytes[i];
								count++;
							}

							array[count] = 226;
							count++;
							array[count] = (byte)MsgFaByte.Length;
							count++;
							for (int i = 0; i < MsgFaByte.Length; i++)
							{
								array[count] = MsgFaByte[i];
								count++;
							}

							array[count] = 227;
							count++;
							array[count] = (byte)MsgEnByte.Length;
							count++;
							for (int i = 0; i < MsgEnByte.Length; i++)
							{
								array[count] = MsgEnByte[i];
								count++;
							}
						}
						if (trans.ProcessCode == "04")
						{
							// for multiplePayment
							if (trans.RequestList.Length == 0 || trans.RequestList.Length > 10)
							{
								result.ReturnCode = 161;
								return result;
							}

							for (int i = 0; i < trans.RequestList.Length; i++)
							{
								// A null AccountID ends the list early, so later entries are not
								// checked or sent.
								if (trans.RequestList[i].AccountID is null)
									break;

								string temAccountID = trans.RequestList[i].AccountID;
								// Each entry is checked in turn: a bad account returns 125, a bad
								// amount 104 and a bad payer ID 105.
								if (!multiPayment_AccountIDValidity(temAccountID))
								{
									result.ReturnCode = 125;
									return result;
								}

								string temAmount = trans.RequestList[i].Amount;
								if (!multiPayment_AmountValidity(temAmount))
								{
									result.ReturnCode = 104;
									return result;
								}
								num = ulong.Parse(temAmount) + num;

								string tempPayerID = trans.RequestList[i].PayerID;
								if (!PayerIDValidity(tempPayerID))
								{
									result.ReturnCode = 105;
									return result;
								}

								text = text + trans.RequestList[i].AccountID + "," + trans.RequestList[i].Amount + "," + trans.RequestList[i].PayerID + ";";
							} //End For i
							// The summed amounts must equal trans.Amount. For example, entries of
							// 3000 and 2000 give 5000, so Amount must be "5000" or the call
							// returns 162.
							if (num != ulong.Parse(trans.Amount))
							{
								result.ReturnCode = 162;
								return result;
							}
							// The joined list must be 1 to 400 characters long, otherwise code 161
							// is returned.
							if (text.Length <= 0 || text.Length > 400)
							{
								result.ReturnCode = 161;
								return result;
							}

							bytes = Encoding.ASCII.GetBytes(text);

							array[count] = 183;
							text2 += ", B7";
							count++;
							num2 = (ushort)bytes.Length;
							// Lengths under 255 fit in one byte. Otherwise a 255 marker is
							// followed by the ushort length from BitConverter, so a 300-byte list
							// on a little-endian machine writes FF 2C 01.
							if (num2 < 255)
							{
								array[count] = (byte)num2;
								count++;
							}
							else
							{
								array[count] = 255;
								count++;
								byte[] array4 = new byte[2];
								array4 = BitConverter.GetBytes(num2);
								for (int i = 0; i < array4.Length; i++)
								{
									array[count] = array4[i];
									count++;
								}
							} //End Else
							for (int i = 0; i < bytes.Length; i++)
							{
								array[count] = bytes[i];
								text2 = text2 + " " + array[count];
								count++;
							}

							// Tag 184 (B8) has length 1 and carries trans.PrintDetail as a single
							// byte.
							array[count] = 184;
							text2 += ", B8";
							count++;
							array[count] = 1;
							count++;
							array[count] = trans.PrintDetail;
							text2 = text2 + " " + array[count];
							count++;

						} //End MultiPayment

						//MerchanteMessage
						if (trans.MerchantMsg.Length != 0)
						{
							// The converted message is upper-cased, stripped of the listed
							// separator strings and read as hex digit pairs. For example, "41:42"
							// becomes "4142" and then the bytes 0x41 0x42.
							string str = ConvertUniToIransystem(trans.MerchantMsg).ToUpper().Replace(":", "").Replace("0x", "").Replace("\\x", "").Replace("\\X", "");

							// An odd number of hex digits cannot form whole bytes, so the call
							// returns 171.
							if (str.Length % 2 != 0)
							{
								result.ReturnCode = 171;
								return result;
							}
							int num3 = str.Length;
							byte[] array5 = new byte[num3 / 2];
							for (int i = 0; i < num3; i += 2)
							{
								array5[Convert.ToInt32(i / 2)] = Convert.ToByte(str.Substring(i, 2), 16);
							}
							// More than 160 decoded bytes also returns 171.
							if (array5.Length > 160)
							{
								result.ReturnCode = 171;
								return result;
							}

							array[count] = 182;
							text2 += ", B6";
							count++;
							array[count] = (byte)array5.Length;
							count++;
							for (int i = 0; i < array5.Length; i++)
							{
								array[count] = array5[i];
								count++;
							}

						} //End MerchanteMessage

					} //End If Process Code Validation

					//MerchantadditionalData
					if (trans.MerchantadditionalData.Length != 0)
					{
						// Additional data is encoded for any process code, as UTF-8 under tag 185
						// (B9).
						array[count] = 185;
						text2 += ", B9";
						count++;
						byte[] bytes2 = Encoding.UTF8.GetBytes(trans.MerchantadditionalData);
						array[count] = (byte)bytes2.Length;
						count++;
						for (int i = 0; i < bytes2.Length; i++)
						{
							array[count] = bytes2[i];
							count++;
						}
					} //End MerchantadditionalData


					//AutoSettle
					if (trans.ProcessCode == "01" || trans.ProcessCode == "02" || trans.ProcessCode == "04")
					{
						// AutoSettle is sent as UTF-8 under tag 187 (BB) for codes 01, 02 and 04.
						array[count] = 187;
						text2 += ", BB";
						count++;
						byte[] bytes2 = Encoding.UTF8.GetBytes(trans.AutoSettle);
						array[count] = (byte)bytes2.Length;
						count++;
						for (int i = 0; i < bytes2.Length; i++)
						{
							array[count] = bytes2[i];
							text2 = text2 + " " + array[count];
							count++;
						}
					} //End AutoSettle


					//ReferenceID
					if (trans.ProcessCode == "22" || trans.ProcessCode == "23")
					{
						// Codes 22 and 23 add ReferenceID through ByteArray2BCD under tag 181
						// (B5).
						bytes = Encoding.ASCII.GetBytes(trans.ReferenceID);
						array3 = ByteArray2BCD(bytes);

						array[count] = 181;
						text2 += ", B5";
						count++;
						array[count] = (byte)array3.Length;
						count++;
						for (int i = 0; i < array3.Length; i++)
						{
							array[count] = array3[i];
							text2 = text2 + " " + array[count];
							count++;
						}
					} //End ReferenceID

					//CRC Block
					try
					{
						// The CRC covers exactly the first count bytes, meaning every tag, length
						// and value. Its two bytes are appended in BitConverter's machine byte
						// order. Any exception here returns 175.
						CRCTool cRCTool = new CRCTool();
						byte[] array6 = new byte[count];
						for (int i = 0; i < count; i++)
						{
							array6[i] = array[i];
						}

						cRCTool.Init(CRCTool.CRCCode.CRC16);

						ushort crc = (ushort)cRCTool.crctablefast(array6);

						byte[] bytes3 = new byte[2];
						bytes3 = BitConverter.GetBytes(crc);
						for (int i = 0; i < bytes3.Length; i++)
						{
							array[count] = bytes3[i];
							count++;
						}
					}
					catch (Exception ex3)
					{
						result.ReturnCode = 175;
						return result;
					}

					// The total length includes the four length digits. A 40-byte body with CRC
					// gives num4 = 44 and the prefix "0044".
					int num4 = count + 4;
					array2 = new byte[num4];
					string text3 = num4.ToString().PadLeft(4, '0');
					byte[] bytes4 = Encoding.ASCII.GetBytes(text3);
					count = 0;
					while (count < bytes4.Length)
					{
						array2[count] = bytes4[count];
						count++;
					}

					int num5 = 0;
					// The body and CRC are copied in right after the four length digits.
					for (int i = count; i < num4; i++)
					{
						array2[i] = array[num5];
						num5++;
					}

				}
				catch (Exception ex4)
				{
					// Any other exception while building the frame returns 172.
					result.ReturnCode = 172;
					return result;
				}

				// The mode string is compared with "TCP/IP" without regard to case; any other
				// value selects the serial path.
				if (Connection.POSPC_CommunicationType.ToUpper() == "TCP/IP".ToUpper())
				{
					try
					{
						// A failure to connect returns 168. A failure to send shuts the client
						// down and returns 169.
						synchronousClient.StartClient(connect.POS_IP, connect.POS_PORTtcp, connect.POSPC_TCPCOMMU_SocketRecTimeout, 0);
						try
						{
							synchronousClient.SendClient(array2);
						}
						catch (Exception ex)
						{
							ex.Message.ToString();
							synchronousClient.ShutDown();
							result.ReturnCode = 169;
							return result;
						}
					}
					catch (Exception ex)
					{
						ex.Message.ToString();
						result.ReturnCode = 168;
						return result;
					}

					try
					{
						// One GetClient call reads at most 1024 bytes. Zero bytes means no reply
						// (170); otherwise the received bytes are copied into an exact-size array.
						byte[] array7 = new byte[1024];
						int num6 = synchronousClient.GetClient(array7);
						if (num6 == 0)
						{
							synchronousClient.ShutDown();
							result.ReturnCode = 170;
							return result;
						}
						byte[] array8 = new byte[num6];
						for (int i = 0; i < num6; i++)
						{
							array8[i] = array7[i];
						}

						// The reply is parsed against the request's ProcessCode and Amount, and
						// that parse result becomes the method's result.
						result = ExtractReceiveBytes(array8, trans.ProcessCode, trans.Amount);
					}
					catch (Exception ex)
					{
						synchronousClient.ShutDown();
						result.ReturnCode = 170;
						return result;
					}
				}
				else
				{
					// The serial port is a static shared across calls. It is created once from
					// PC_PORT and reused, and the handshake and timeouts are set again on every
					// call.
					if (Connection.POS_Serial_Port == null)
					{

						Connection.POS_Serial_Port = new SerialPort(Connection.PC_PORT.PortName, Connection.PC_PORT.BaudRate, Connection.PC_PORT.Parity, Connection.PC_PORT.DataBits, Connection.PC_PORT.StopBits);
					}
					SerialPort serialPort2 = Connection.POS_Serial_Port;
					serialPort2.Handshake = Handshake.None;
					serialPort2.WriteTimeout = 15000;
					serialPort2.ReadTimeout = Connection.PC_PORT.ReadTimeout;
					try
					{
						// SerialPortClose is called before Open. Each type of open failure maps to
						// its own code between 117 and 121.
						SerialPortClose(serialPort2);
						serialPort2.Open();
					}
					catch (InvalidOperationException ex)
					{
						result.ReturnCode = 117;
						return result;
					}
					catch (ArgumentOutOfRangeException ex)
					{
						result.ReturnCode = 120;
						return result;
					}
					catch (ArgumentException ex)
					{
						result.ReturnCode = 121;
						return result;
					}
					catch (IOException ex)
					{
						result.ReturnCode = 119;
						return result;
					}
					catch (UnauthorizedAccessException ex)
					{
						result.ReturnCode = 118;
						return result;
					}


					try
					{
						// Write failures close the port and return a code that matches the
						// exception type; a write timeout returns 123.
						serialPort2.Write(array2, 0, array2.Length);
					}
					catch (ArgumentNullException ex)
					{
						SerialPortClose(serialPort2);
						result.ReturnCode = 122;
						return result;
					}
					catch (InvalidOperationException ex)
					{
						SerialPortClose(serialPort2);
						result.ReturnCode = 117;
						return result;
					}
					catch (ArgumentOutOfRangeException ex)
					{
						SerialPortClose(serialPort2);
						result.ReturnCode = 120;
						return result;
					}
					catch (ArgumentException ex)
					{
						SerialPortClose(serialPort2);
						result.ReturnCode = 121;
						return result;
					}
					catch (TimeoutException ex)
					{
						SerialPortClose(serialPort2);
						result.ReturnCode = 123;
						return result;
					}

					try
					{
						int received = 0;
						Stopwatch stopwatch = new Stopwatch();
						stopwatch.Start();
						int num3;
						// BytesToRead is polled every 20 ms for up to 30 seconds. Polling stops
						// once the count is non-zero and unchanged since the last poll, so a quiet
						// gap marks the end of the reply. For example, polls of 0, 12, 37 and 37
						// stop with 37 bytes.
						while (stopwatch.Elapsed.TotalSeconds < 30.0)
						{
							try
							{
								num3 = received;
								Thread.Sleep(20);
								received = serialPort2.BytesToRead;
								if (received == num3 && received != 0)
								{
									break;
								}
							}
							catch (IOException ex)
							{
								SerialPortClose(serialPort2);
								result.ReturnCode = 173;
								return result;
							}
							catch (InvalidOperationException ex)
							{
								SerialPortClose(serialPort2);
								result.ReturnCode = 173;
								return result;
							}
						} //End While

						// If no bytes arrive within the 30 seconds, the port is closed and the
						// call returns 107.
						if (received == 0)
						{
							SerialPortClose(serialPort2);
							result.ReturnCode = 107;
							return result;
						}
						byte[] array9 = new byte[received];
						try
						{
							// Exactly the counted number of bytes is read; a read timeout also
							// returns 107.
							serialPort2.Read(array9, 0, received);
						}
						catch (ArgumentNullException ex)
						{
							SerialPortClose(serialPort2);
							result.ReturnCode = 174;
							return result;
						}
						catch (InvalidOperationException ex)
						{
							SerialPortClose(serialPort2);
							result.ReturnCode = 173;
							return result;
						}
						catch (ArgumentOutOfRangeException ex)
						{
							SerialPortClose(serialPort2);
							result.ReturnCode = 120;
							return result;
						}
						catch (ArgumentException ex)
						{
							SerialPortClose(serialPort2);
							result.ReturnCode = 121;
							return result;
						}
						catch (TimeoutException ex)
						{
							SerialPortClose(serialPort2);
							result.ReturnCode = 107;
							return result;
						}

						// The port is closed before parsing, so a successful exchange leaves it
						// closed.
						SerialPortClose(serialPort2);

						result = ExtractReceiveBytes(array9, trans.ProcessCode, trans.Amount);
					}
					catch (Exception ex)
					{
						// Any other exception in the receive stage closes the port and returns
						// 173.
						SerialPortClose(serialPort2);
						result.ReturnCode = 173;
						return result;
					}
				} //End Else

				return result;
			}
    }
}
