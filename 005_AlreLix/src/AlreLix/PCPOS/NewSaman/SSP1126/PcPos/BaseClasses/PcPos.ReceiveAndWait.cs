/*
 * Turns each message arriving from the POS terminal into transaction state, and starts
 * bill-inquiry, bill-payment, bill-request and top-up requests. SSPSerialResultReceived sorts a
 * message by its field 39 response code and field 3 processing code. It updates the shared
 * DataReceived flag, SSPMsgState, PcPosMsgResult and SSPPosResult, acknowledges interim messages,
 * and in async mode passes results on at once. The request methods set SSPTransactionType, check
 * their input, call TransactionInitialization, send the request and then block in DoSyncOperation.
 * Wait_For_Result polls DataReceived against SepTimer in sync mode and turns the outcome into
 * SSPPosResult.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using AlreLix.PCPOS.NewSaman.MessageEngine;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses
{
	internal abstract partial class PcPos
	{
		public delegate void SSPPosTimeoutDelegate();

		internal event SSPCardSwipedDelegate SSPCardSwiped;

		internal event SSPPosResultReceivedDelegate SSPPosResultReceived;

		/// <summary>
		/// Returns null in every case except a failed send, which returns SSPPosResult holding the
		/// exception message. Otherwise the outcome is left in shared state for Wait_For_Result or
		/// the async events to pick up.
		/// </summary>
		protected PosResult SSPSerialResultReceived(PcPosMsg posMsg)
		{
			try
			{
				if (posMsg != null)
				{
					Thread.Sleep(200);
					// Clearing the flag first means a message that does not finish the exchange,
					// such as an ACK, a report page or a first card result, leaves Wait_For_Result
					// still polling.
					DataReceived = false;
					// An ACK marks the acknowledgement as received and stops the ACK/NAK timer.
					// SepTimer is restarted with 0; a NAK, below, only stops the ACK/NAK timer.
					if (posMsg.hasField(39) && posMsg.getString(39) == Common.SSPAckRes)
					{
						WaitForAckNak = true;
						AckNakTimer.UnSetTimer();
						SepTimer.SetTimer(0);
					}
					else if (posMsg.hasField(39) && posMsg.getString(39) == Common.SSPNackRes)
					{
						WaitForAckNak = true;
						AckNakTimer.UnSetTimer();
					}
					else if (!posMsg.hasField(39) || posMsg.getString(39) != Common.SSPInvalidRes)
					{
						// Because && binds tighter than ||, each MTI clause needs both the
						// matching MTI and the code. The timeout clauses do not check the MTI: a
						// timeout ends the transaction in any state other than Start, and in Start
						// only for Purchase or QR transactions.
						if (posMsg.getMTI() == Common.SSPMti && posMsg.getString(39) == Common.SSPCancleRes || (posMsg.getString(39) == Common.SSPTimeOutRes && SSPMsgState != MsgState.Start) || (posMsg.getMTI() == Common.SSPMti && posMsg.getString(39) == Common.SSPCancleRes) || (posMsg.getString(39) == Common.SSPTimeOutRes && SSPMsgState == MsgState.Start && SSPTransactionType == TransactionType.Purchase) || (posMsg.getMTI() == Common.SSPMti && posMsg.getString(39) == Common.SSPCancleRes) || (posMsg.getString(39) == Common.SSPTimeOutRes && SSPMsgState == MsgState.Start && SSPTransactionType == TransactionType.QRTransaction) || (posMsg.getMTI() == Common.SSPMti && posMsg.getString(39) == Common.SSPPrintError))
						{
							DataReceived = true;
							SSPMsgState = MsgState.End;
							// In sync mode the channel's last message is kept for Wait_For_Result
							// to convert; in async mode the result is handed on immediately. The
							// next three branches repeat this pattern for their response codes.
							if (AsyncType != AsyncType.Async)
							{
								PcPosMsgResult = Channel.PosMsg;
							}
							else
							{
								PosResultReceived(posMsg);
							}
						}
						else if (posMsg.getMTI() == Common.SSPMti && posMsg.getString(39) == Common.SSPNoTransactionRes)
						{
							DataReceived = true;
							SSPMsgState = MsgState.End;
							if (AsyncType != AsyncType.Async)
							{
								PcPosMsgResult = Channel.PosMsg;
							}
							else
							{
								PosResultReceived(posMsg);
							}
						}
						else if (posMsg.getMTI() == Common.SSPMti && posMsg.getString(39) == Common.SSPInvalidAccountType)
						{
							DataReceived = true;
							SSPMsgState = MsgState.End;
							if (AsyncType != AsyncType.Async)
							{
								PcPosMsgResult = Channel.PosMsg;
							}
							else
							{
								PosResultReceived(posMsg);
							}
						}
						else if (posMsg.getMTI() == Common.SSPMti && posMsg.getString(39) == Common.SSPAccessRes && SSPMsgState != MsgState.Start)
						{
							DataReceived = true;
							SSPMsgState = MsgState.End;
							if (AsyncType != AsyncType.Async)
							{
								PcPosMsgResult = Channel.PosMsg;
							}
							else
							{
								PosResultReceived(posMsg);
							}
						}
						else
						{
							// Report results arrive as a series of messages. Any page whose field
							// 60 is not "100" is acknowledged and its field 48 appended, so the
							// waiter keeps waiting. A page with "100" is treated as the last one:
							// its field 48 is appended and the collected list is converted.
							if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPReportResult)
							{
								if (!posMsg.hasField(60) || posMsg.getString(60) != "100")
								{
									PcPosMsg value = CreateAckPcPosMsg(Pack, posMsg);
									try
									{
										Channel.send(value);
									}
									catch (Exception ex)
									{
										SSPPosResult.ResponseDescription = ex.Message;
										// A failed ACK send returns early, leaving SSPMsgState and
										// DataReceived unchanged.
										return SSPPosResult;
									}
									if (posMsg.hasField(48))
									{
										if (SSPPosResult.ReportList == null)
										{
											SSPPosResult.ReportList = new List<string>();
										}
										SSPPosResult.ReportList.Add(posMsg.getString(48));
									}
								}
								else
								{
									DataReceived = true;
									SSPPosResult.ResponseCode = "00";
									SSPPosResult.ResponseDescription = Common.GetResponseMessage(_language, SSPPosResult.ResponseCode);
									if (posMsg.hasField(48))
									{
										if (SSPPosResult.ReportList == null)
										{
											SSPPosResult.ReportList = new List<string>();
										}
										SSPPosResult.ReportList.Add(posMsg.getString(48));
									}
									ConvertReportStringToXml();
									if (AsyncType == AsyncType.Async)
									{
										PosResultReceived(PcPosMsgResult, sendSepAck: false);
									}
								}
							}
							else if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPAuthOpResult)
							{
								DataReceived = true;
								SSPPosResult.ResponseCode = "00";
								SSPPosResult.ResponseDescription = Common.GetResponseMessage(_language, SSPPosResult.ResponseCode);
								if (posMsg.hasField(48))
								{
									ConvertAuthorizedOperations(posMsg.getString(48));
								}
								if (posMsg.hasField(57))
								{
									SSPPosResult.POS_Version = posMsg.getString(57);
								}
								if (AsyncType == AsyncType.Async)
								{
									PosResultReceived(PcPosMsgResult, sendSepAck: false);
								}
							}
							else if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRInqueryRes)
							{
								DataReceived = true;
								if (AsyncType != AsyncType.Async)
								{
									SSPMsgState = MsgState.End;
									PcPosMsgResult = Channel.PosMsg;
								}
								else
								{
									PcPosMsgResult = Channel.PosMsg;
									SSPMsgState = MsgState.End;
									PosResultReceived(posMsg);
								}
							}
							else
							{
								// First card result in sync mode. Purchase or payment-service
								// results end the transaction, and fill purchase types only when
								// field 57 equals SSPPurchase. A QR result also ends it and
								// switches the transaction type to QR. Anything else moves to
								// ResultReceived to wait for a further message. All three cases
								// are acknowledged.
								if (AsyncType == AsyncType.Sync && SSPMsgState == MsgState.CardSwiped)
								{
									if ((posMsg.hasField(3) && posMsg.getString(3) == Common.SSPPurchaseSwiped) || (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPPaymentServiceResult))
									{
										if (posMsg.hasField(57) && posMsg.getString(57).CompareTo(Common.SSPPurchase) == 0)
										{
											SSPPosResult.PurchaseTypesDictionary = Common.ConvertPurchaseTypes(posMsg.getString(57));
										}
										DataReceived = true;
										PcPosMsgResult = Channel.PosMsg;
										SSPMsgState = MsgState.End;
									}
									else if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRresult)
									{
										DataReceived = true;
										PcPosMsgResult = Channel.PosMsg;
										SSPMsgState = MsgState.End;
										SSPTransactionType = TransactionType.QRTransaction;
									}
									else
									{
										SSPMsgState = MsgState.ResultReceived;
									}
									PcPosMsg value2 = CreateAckPcPosMsg(Pack, posMsg);
									try
									{
										Channel.send(value2);
										return null;
									}
									catch (Exception ex2)
									{
										SSPPosResult.ResponseDescription = ex2.Message;
										return SSPPosResult;
									}
								}
								// Second result in sync mode: the result is stored and
								// acknowledged, but DataReceived stays false so waiting continues
								// until the EOT message below.
								if (AsyncType == AsyncType.Sync && SSPMsgState == MsgState.ResultReceived)
								{
									PcPosMsgResult = Channel.PosMsg;
									SSPMsgState = MsgState.End;
									PcPosMsg value3 = CreateAckPcPosMsg(Pack, posMsg);
									try
									{
										Channel.send(value3);
										return null;
									}
									catch (Exception ex3)
									{
										SSPPosResult.ResponseDescription = ex3.Message;
										return SSPPosResult;
									}
								}
								// EOT after End is what finally releases the sync wait loop.
								if (AsyncType == AsyncType.Sync && SSPMsgState == MsgState.End && posMsg.hasField(39) && posMsg.getString(39) == Common.SSPEOTRes)
								{
									DataReceived = true;
								}
								else if (AsyncType == AsyncType.Async && SSPMsgState == MsgState.ResultReceived)
								{
									PcPosMsgResult = Channel.PosMsg;
									SSPMsgState = MsgState.End;
									PcPosMsg value4 = CreateAckPcPosMsg(Pack, posMsg);
									try
									{
										Channel.send(value4);
										return null;
									}
									catch (Exception ex4)
									{
										SSPPosResult.ResponseDescription = ex4.Message;
										return SSPPosResult;
									}
								}
								else if (AsyncType == AsyncType.Async && SSPMsgState == MsgState.CardSwiped)
								{
									SSPMsgState = MsgState.ResultReceived;
									if ((posMsg.hasField(3) && posMsg.getString(3) == Common.SSPPurchaseSwiped) || (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPPaymentServiceResult))
									{
										SSPPosResult.PurchaseTypesDictionary = Common.ConvertPurchaseTypes(posMsg.getString(57));
									}
									if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRresult)
									{
										SSPTransactionType = TransactionType.QRTransaction;
									}
									PcPosMsg value5 = CreateAckPcPosMsg(Pack, posMsg);
									try
									{
										Channel.send(value5);
									}
									catch (Exception ex5)
									{
										SSPPosResult.ResponseDescription = ex5.Message;
										return SSPPosResult;
									}
									CardSwipedReceived(posMsg);
								}
								else if (AsyncType == AsyncType.Async && SSPMsgState == MsgState.End && posMsg.hasField(39) && posMsg.getString(39) == Common.SSPEOTRes)
								{
									DataReceived = true;
									PosResultReceived(PcPosMsgResult);
								}
								else
								{
									DataReceived = true;
									SSPMsgState = MsgState.Start;
									if (AsyncType != AsyncType.Async)
									{
										PcPosMsgResult = Channel.PosMsg;
									}
									else
									{
										PosResultReceived(posMsg);
									}
								}
							}
						}
					}
					else
					{
						DataReceived = true;
						SSPMsgState = MsgState.End;
						if (AsyncType != AsyncType.Async)
						{
							PcPosMsgResult = Channel.PosMsg;
						}
						else
						{
							PosResultReceived(posMsg);
						}
					}
				}
			}
			catch (Exception)
			{
				SSPPosResult = new PosResult
				{
					ResponseCode = "100",
					ResponseDescription = Common.GetResponseMessage(_language, "100")
				};
			}
			return null;
		}

		/// <summary>
		/// The phone number must be non-empty and parse as a long, otherwise the result is error
		/// "04". For example, "0912abc" makes long.Parse throw and gives "04". If the channel
		/// cannot be prepared the result is "03".
		/// </summary>
		internal PosResult TCIBillInquery(string phoneNumber, PhoneBillType phoneBillType)
		{
			SSPTransactionType = TransactionType.TCIBillInquery;
			if (!string.IsNullOrEmpty(phoneNumber))
			{
				try
				{
					long.Parse(phoneNumber);
				}
				catch (Exception)
				{
					return SSPRaiseError("04");
				}
				if (TransactionInitialization(MsgState.CardSwiped))
				{
					PcPosMsg data = CreateTCIBillInquery(phoneNumber, phoneBillType);
					try
					{
						Channel.send(data);
					}
					catch (Exception ex)
					{
						SSPPosResult.ResponseDescription = ex.Message;
						return SSPPosResult;
					}
					// Blocks until the exchange finishes; SSPPosResult has been filled by the
					// receive path by the time it returns.
					DoSyncOperation(waitForConnClose: true);
					return SSPPosResult;
				}
				return SSPRaiseError("03");
			}
			return SSPRaiseError("04");
		}

		/// <summary>
		/// Uses the same validation and error codes as TCIBillInquery; additionalData and
		/// referenceData are passed to the message builder without checks.
		/// </summary>
		internal PosResult TCIBillPayment(string phoneNumber, PhoneBillType phoneBillType, string additionalData, string referenceData)
		{
			SSPTransactionType = TransactionType.TCIBillPay;
			if (!string.IsNullOrEmpty(phoneNumber))
			{
				try
				{
					long.Parse(phoneNumber);
				}
				catch (Exception)
				{
					return SSPRaiseError("04");
				}
				if (TransactionInitialization(MsgState.CardSwiped))
				{
					PcPosMsg data = CreateTCIBillPayment(phoneNumber, phoneBillType, additionalData, referenceData);
					try
					{
						Channel.send(data);
					}
					catch (Exception ex)
					{
						SSPPosResult.ResponseDescription = ex.Message;
						return SSPPosResult;
					}
					DoSyncOperation(waitForConnClose: true);
					return SSPPosResult;
				}
				return SSPRaiseError("03");
			}
			return SSPRaiseError("04");
		}

		/// <summary>
		/// Takes no input, so the only failure before sending is "03", when
		/// TransactionInitialization fails.
		/// </summary>
		internal PosResult TCIBillRequest()
		{
			SSPTransactionType = TransactionType.TCIBillRequest;
			if (TransactionInitialization(MsgState.CardSwiped))
			{
				PcPosMsg data = CreateTCIBillRequest();
				try
				{
					Channel.send(data);
				}
				catch (Exception ex)
				{
					SSPPosResult.ResponseDescription = ex.Message;
					return SSPPosResult;
				}
				DoSyncOperation(waitForConnClose: true);
				return SSPPosResult;
			}
			return SSPRaiseError("03");
		}

		/// <summary>
		/// mobileNumber must be exactly 11 digits starting with 0. "09121234567" is accepted, while
		/// "9121234567" (10 digits) or a null value returns "04".
		/// </summary>
		internal PosResult TopupCharge(string mobileNumber, string additionalData, string referenceData)
		{
			SSPTransactionType = TransactionType.TopupCarge;
			if (string.IsNullOrEmpty(mobileNumber))
			{
				return SSPRaiseError("04");
			}
			if (new Regex("^[0][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$").IsMatch(mobileNumber))
			{
				try
				{
					long.Parse(mobileNumber);
				}
				catch (Exception)
				{
					return SSPRaiseError("04");
				}
				if (TransactionInitialization(MsgState.CardSwiped))
				{
					PcPosMsg data = CreateTopupCharge(mobileNumber, additionalData, referenceData);
					try
					{
						Channel.send(data);
					}
					catch (Exception ex)
					{
						SSPPosResult.ResponseDescription = ex.Message;
						return SSPPosResult;
					}
					DoSyncOperation(waitForConnClose: true);
					return SSPPosResult;
				}
				return SSPRaiseError("03");
			}
			return SSPRaiseError("04");
		}

		/// <summary>
		/// Returns false when there is no channel. Only the Start state is advanced to the given
		/// state, so a transaction already in progress keeps its state. Over a network a dropped
		/// connection is reopened and the result of connect is returned; a serial link returns
		/// true.
		/// </summary>
		private bool TransactionInitialization(MsgState msgStatePcStart)
		{
			if (Channel != null)
			{
				if (SSPMsgState == MsgState.Start)
				{
					SSPMsgState = msgStatePcStart;
				}
				if (SSPMediaType == MediaType.Network && !Channel.isConnected())
				{
					return Channel.connect();
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only sync mode waits; in async mode the ACK/NAK timer is armed and the method returns at
		/// once, leaving results to the events.
		/// </summary>
		private void Wait_For_Result(bool closeConnection, bool MultiStepTransaction = false)
		{
			PcPosMsg pcPosMsg = null;
			AckNakTimer.SetTimer(1000);
			if (AsyncType == AsyncType.Sync)
			{
				// Polls every 100 ms until the receive path sets DataReceived or SepTimer expires.
				while (!DataReceived && !SepTimer.EndofTimer)
				{
					Thread.Sleep(100);
				}
				// On timeout a timeout message is sent and becomes the value to convert. It is
				// replaced below only if the state has reached End.
				if (SepTimer != null && SepTimer.EndofTimer)
				{
					pcPosMsg = CreateTimeoutPcPosMsg(Pack);
					Channel.send(pcPosMsg);
				}
				// If data was flagged but the channel holds no parsed message, a NAK is sent and
				// converted instead of a result.
				if (DataReceived && Channel != null && Channel.PosMsg == null)
				{
					pcPosMsg = CreateNakPcPosMsg(Pack, null);
					Channel.send(pcPosMsg);
				}
				else if (SSPMsgState == MsgState.End)
				{
					pcPosMsg = PcPosMsgResult;
				}
				SSPPosResult = Pack.ConvertValidatedPosResult(pcPosMsg, _language);
				// A multi-step transaction keeps the transaction open even when closing is
				// requested.
				if (closeConnection && !MultiStepTransaction)
				{
					EndOfTransaction();
				}
			}
		}

		/// <summary>
		/// Clears both flags before waiting so earlier messages cannot end the wait early. The 200
		/// ms pause follows the wait, and the connection is left open.
		/// </summary>
		internal PosResult WaitForResult()
		{
			WaitForAckNak = false;
			DataReceived = false;
			Wait_For_Result(closeConnection: false);
			Thread.Sleep(200);
			return SSPPosResult;
		}
	}
}
