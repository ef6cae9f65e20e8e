/*
 * Builds tag-length-value requests for the fiscal printer unit to record department sales,
 * adjustments, corrections, voids and subtotals, sends each through Send, and returns an
 * SFResponse string. Each builder writes a group tag, remembers the index right after it, appends
 * tagged fields, then inserts the group's length at that index. On success, the reply is searched
 * for a total group whose amount, scaled by 1000, is added as PARAM with two decimals.
 * PrintDeptItems packs many items into each request and raises secureComm's connection timeout
 * around every send, restoring it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;


using Common = Ixsazo.Common;
using Ixsazo.ExDevice;
using Ixsazo.GMPCommon;
using Ixsazo.POS.HttpCompactPrinter;

namespace Ixsazo.POS.CompactPrinter.FP300
{
    public partial class CompactPrinter : ICompactPrinter
    {
        #region Init

        /// <summary>
        /// Sends each item as an item group, followed by an optional adjustment group, packing as
        /// many items into each RAW_DATA request as the buffer threshold allows. It returns the
        /// error code and status of the first request that fails, or of the last request together
        /// with the total that request reports. Truncated prices and adjustment amounts are written
        /// back into the caller's items.
        /// </summary>
        private string PrintDeptItems(List<JSONItem> itemList)
        {
            byte[] b = null;
            // Holds the index just past the current group tag, where that group's length prefix is
            // inserted once all of its fields have been appended.
            int Private_Length = 0;
            // Collects the groups of several items until the batch threshold is passed, so one
            // request can carry many items.
            List<byte> bytes = new List<byte>();
            SFResponse r = new SFResponse();

            // Stays null until a request is actually sent, which the check after the loop relies
            // on.
            FPUResponse fpuResponse = null;

            // A null list is handled like an empty one, so the loop is skipped and the method ends
            // at the error-5 return instead of throwing.
            foreach (JSONItem item in itemList ?? new List<JSONItem>()) 
            {
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.GROUP_ITEM));
                Private_Length = bytes.Count;

                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_DEPT_ID));
                bytes.AddRange(MessageBuilder.AddLength(1));
                // The department id is packed into a single BCD byte here, so only ids that fit
                // one packed byte can be expressed.
                bytes.AddRange(MessageBuilder.ConvertIntToBCD(item.DeptId, 1));

                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_QUANTITY));
                // The length prefix is taken from the encoded array rather than fixed, so it
                // always matches the bytes actually appended.
                b = MessageBuilder.ConvertDecimalToBCD(item.Quantity, 3);
                bytes.AddRange(MessageBuilder.AddLength(b.Length));
                bytes.AddRange(b);

                // The price passes through TruncateDigitsAfterComma with 2 digits and is stored
                // back into item.Price before encoding, so the caller's item holds the value that
                // was sent.
                item.Price = TruncateDigitsAfterComma(item.Price, 2);
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_AMOUNT));
                b = MessageBuilder.ConvertDecimalToBCD(item.Price, 3);
                bytes.AddRange(MessageBuilder.AddLength(b.Length));
                bytes.AddRange(b);

                // add name
                if (!string.IsNullOrEmpty(item.Name))
                {
                    // Note lines are nested inside the name check, so they are only sent when the
                    // item also has a name; a note on an unnamed item is dropped.
                    bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_TEXT));
                    bytes.AddRange(MessageBuilder.AddLength(item.Name.Length));
                    bytes.AddRange(MessageBuilder.DefaultEncoding.GetBytes(Common.Utils.FixTurkishUpperCase(item.Name)));
                    if (!string.IsNullOrEmpty(item.NoteLine1))
                    {
                        bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_TEXT));
                        bytes.AddRange(MessageBuilder.AddLength(item.NoteLine1.Length));
                        bytes.AddRange(MessageBuilder.DefaultEncoding.GetBytes(Common.Utils.FixTurkishUpperCase(item.NoteLine1)));
                    }
                    if (!string.IsNullOrEmpty(item.NoteLine2))
                    {
                        bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_TEXT));
                        bytes.AddRange(MessageBuilder.AddLength(item.NoteLine2.Length));
                        bytes.AddRange(MessageBuilder.DefaultEncoding.GetBytes(Common.Utils.FixTurkishUpperCase(item.NoteLine2)));
                    }
                }
                
                // A status of -1 means no flag field is sent; any other value goes out as one BCD
                // byte.
                if (item.Status != -1)
                {
                    bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_FLAG));
                    bytes.AddRange(MessageBuilder.AddLength(1));
                    bytes.AddRange(MessageBuilder.ConvertIntToBCD(item.Status, 1));
                }

                // Closes the item group by inserting the count of bytes appended after its tag.
                // For example, if the tag ends at index 3 and 20 field bytes follow, a prefix for
                // 20 is inserted at index 3 and the fields shift right. This must run before the
                // adjustment group is appended, or those bytes would be counted in the item group.
                bytes.InsertRange(Private_Length, MessageBuilder.AddLength(bytes.Count - Private_Length)); // "group private header" length

                // The adjustment group is a separate group placed right after its item in the same
                // batch, not nested inside the item group.
                if (item.Adj != null)
                {
                    bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.GROUP_ADJUSTMENT));
                    Private_Length = bytes.Count;

                    // Percentage types send a two-byte BCD percentage and ignore Amount; every
                    // other type sends the truncated Amount and ignores Percentage.
                    if (item.Adj.Type == AdjustmentType.PercentDiscount || item.Adj.Type == AdjustmentType.PercentFee)
                    {
                        bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_PERCENTAGE));
                        bytes.AddRange(MessageBuilder.AddLength(2));
                        bytes.AddRange(MessageBuilder.ConvertIntToBCD(item.Adj.Percentage, 2));
                    }
                    else
                    {
                        item.Adj.Amount = TruncateDigitsAfterComma(item.Adj.Amount, 2);
                        bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_AMOUNT));
                        b = MessageBuilder.ConvertDecimalToBCD(item.Adj.Amount, 3);
                        bytes.AddRange(MessageBuilder.AddLength(b.Length));
                        bytes.AddRange(b);
                    }

                    // Fee types add a flag field written as the literal bytes 0x1 and 0x1 rather
                    // than through AddLength and ConvertIntToBCD; other types add no flag.
                    if (item.Adj.Type == AdjustmentType.Fee || item.Adj.Type == AdjustmentType.PercentFee)
                    {
                        bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_FLAG));
                        bytes.Add(0x1);
                        bytes.Add(0x1);
                    }

                    if (!string.IsNullOrEmpty(item.Adj.NoteLine1))
                    {
                        bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_TEXT));
                        bytes.AddRange(MessageBuilder.AddLength(item.Adj.NoteLine1.Length));
                        bytes.AddRange(MessageBuilder.DefaultEncoding.GetBytes(Common.Utils.FixTurkishUpperCase(item.Adj.NoteLine1)));
                    }
                    if (!string.IsNullOrEmpty(item.Adj.NoteLine2))
                    {
                        bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_TEXT));
                        bytes.AddRange(MessageBuilder.AddLength(item.Adj.NoteLine2.Length));
                        bytes.AddRange(MessageBuilder.DefaultEncoding.GetBytes(Common.Utils.FixTurkishUpperCase(item.Adj.NoteLine2)));
                    }

                    // Closes the adjustment group the same way, counting only the bytes appended
                    // since its own tag.
                    bytes.InsertRange(Private_Length, MessageBuilder.AddLength(bytes.Count - Private_Length)); // "group private header" length
                }

                // The check runs only after a whole item and its adjustment are appended, so an
                // item is never split across requests; a batch can therefore exceed BufferSize -
                // 250 by up to one item's bytes.
                if(bytes.Count > secureComm.BufferSize - 250)
                {
                    // increase connection timeout (in ms) if any json item list is long
                    int connectionTimeout = secureComm.ConnTimeout;
                    // 60000 * 5 ms is five minutes. The old value was saved first so the finally
                    // block restores it even when Send throws.
                    secureComm.ConnTimeout = 60000 * 5;
                    try
                    {
                        fpuResponse = Send(new FPURequest(Command.RAW_DATA, bytes.ToArray()));
                        // A failure returns at once; batches already sent stay sent and the
                        // remaining items are never sent.
                        if (fpuResponse.ErrorCode != 0)
                        {
                            r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
                            r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
                            return r.GetString();
                        }
                    }
                    finally
                    {
                        // reset ECR timeout
                        secureComm.ConnTimeout = connectionTimeout;
                    }


                    // reset variables
                    b = null;
                    Private_Length = 0;
                    // A fresh list starts the next batch. fpuResponse keeps this batch's reply, so
                    // if no items follow, it is the reply reported below.
                    bytes = new List<byte>();
                }
            }
            
            // Sends whatever is left. The list is empty here when the item list was empty or when
            // the last item triggered a send inside the loop.
            if (bytes.Count > 0) // if json list wasn't empty
            {
                // increase connection timeout (in ms) if any json item list is long
                int connectionTimeout = secureComm.ConnTimeout;
                secureComm.ConnTimeout = 60000 * 5;
                try
                {
                    fpuResponse = Send(new FPURequest(Command.RAW_DATA, bytes.ToArray()));
                    if (fpuResponse.ErrorCode != 0)
                    {
                        r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
                        r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
                        return r.GetString();
                    }
                }
                finally
                {
                    // reset ECR timeout
                    secureComm.ConnTimeout = connectionTimeout;
                }
            }

            // fpuResponse is still null if itemList was empty, because no send happened. That is
            // returned as an invalid parameter (5).
            if (fpuResponse == null)
            {
                r.Add(SFResponseLabel.ERROR_CODE, 5);
                return r.GetString();
            }
            // Only the reply of the last request sent reaches this point, so PARAM is the total
            // the device reports after the final batch.
            r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
            r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
            if (fpuResponse.ErrorCode == 0)
            {
                GMPMessage gmpMessage = GMPMessage.Parse(fpuResponse.Data);
                GMPGroup ecrStatus = gmpMessage.FindGroup((int)Tags.GROUP_TOTAL);
                if (ecrStatus != null)
                {
                    GMPField f = ecrStatus.FindTag((int)Tags.TAG_AMOUNT);
                    if (f != null)
                    {
                        // The BCD amount is an integer in thousandths: digits 12340 become 12.340
                        // and are formatted as "12.34". The "#0.00" pattern keeps at least one
                        // integer digit, so 500 becomes "0.50".
                        r.Add(SFResponseLabel.PARAM, string.Format("{0:#0.00}", (decimal)MessageBuilder.ConvertBcdToInt(f.Value, 0, f.Length) / 1000));
                    }
                }
            }
            return r.GetString();
        }
        #endregion


        #region COM Functions

        /// <summary>
        /// Sends one department sale as a single item group in a RAW_DATA request, using the same
        /// field layout as PrintDeptItems but with no notes, adjustment or batching, and with the
        /// connection timeout left as it is.
        /// </summary>
        public string PrintDepartment(int deptId, decimal quantity, decimal amount, string name, int weighable)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { deptId.ToString(), quantity.ToString(), amount.ToString(), name, weighable.ToString() });

            byte[] b = null;
            int Private_Length = 0;
            List<byte> bytes = new List<byte>();
            SFResponse r = new SFResponse();

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.GROUP_ITEM));
            Private_Length = bytes.Count;

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_DEPT_ID));
            bytes.AddRange(MessageBuilder.AddLength(1));
            bytes.AddRange(MessageBuilder.ConvertIntToBCD(deptId, 1));

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_QUANTITY));
            b = MessageBuilder.ConvertDecimalToBCD(quantity, 3);
            bytes.AddRange(MessageBuilder.AddLength(b.Length));
            bytes.AddRange(b);

            // The amount is truncated through TruncateDigitsAfterComma before encoding, as in
            // PrintDeptItems.
            amount = TruncateDigitsAfterComma(amount, 2);
            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_AMOUNT));
            b = MessageBuilder.ConvertDecimalToBCD(amount, 3);
            bytes.AddRange(MessageBuilder.AddLength(b.Length));
            bytes.AddRange(b);

            // add name
            if(!string.IsNullOrEmpty(name))
            {
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_TEXT));
                bytes.AddRange(MessageBuilder.AddLength(name.Length));
                bytes.AddRange(MessageBuilder.DefaultEncoding.GetBytes(Common.Utils.FixTurkishUpperCase(name)));
            }

            // A value of -1 omits the flag field; any other value is sent as one BCD byte.
            if(weighable != -1)
            {
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_FLAG));
                bytes.AddRange(MessageBuilder.AddLength(1));
                bytes.AddRange(MessageBuilder.ConvertIntToBCD(weighable, 1));
            }

            // The prefix counts every field after the group tag, including the optional name and
            // flag, because it is inserted only after they are appended.
            bytes.InsertRange(Private_Length, MessageBuilder.AddLength(bytes.Count - Private_Length)); // "group private header" length

            FPUResponse fpuResponse = Send(new FPURequest(Command.RAW_DATA, bytes.ToArray()));
            r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
            r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
            if (fpuResponse.ErrorCode == 0)
            {
                GMPMessage gmpMessage = GMPMessage.Parse(fpuResponse.Data);
                GMPGroup ecrStatus = gmpMessage.FindGroup((int)Tags.GROUP_TOTAL);
                if (ecrStatus != null)
                {
                    GMPField f = ecrStatus.FindTag((int)Tags.TAG_AMOUNT);
                    if (f != null) 
                    {
                        r.Add(SFResponseLabel.PARAM, string.Format("{0:#0.00}", (decimal)MessageBuilder.ConvertBcdToInt(f.Value, 0, f.Length) / 1000));
                    }
                }
            }
            return r.GetString();
        }

        /// <summary>
        /// Sends a standalone adjustment group with PARTIAL_CANCEL_OR_ADJUST instead of RAW_DATA.
        /// adjustmentType is compared against AdjustmentType values cast to int; a value matching
        /// none of them is encoded by amount and gets no flag.
        /// </summary>
        public string PrintAdjustment(int adjustmentType, decimal amount, int percentage, string description)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { adjustmentType.ToString(), amount.ToString(), percentage.ToString(), description });

            SFResponse r = new SFResponse();
            byte[] b = null;
            List<byte> bytes = new List<byte>();
            int Private_Length = 0;

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.GROUP_ADJUSTMENT));
            Private_Length = bytes.Count;

            // Percentage types send only the two-byte BCD percentage, and the amount argument is
            // ignored.
            if(adjustmentType == (int)AdjustmentType.PercentDiscount || adjustmentType == (int)AdjustmentType.PercentFee)
            {
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_PERCENTAGE));
                bytes.AddRange(MessageBuilder.AddLength(2));
                bytes.AddRange(MessageBuilder.ConvertIntToBCD(percentage, 2));
            }
            else
            {
                // For non-percentage types the amount is truncated before BCD encoding, and the
                // percentage argument is ignored.
                amount = TruncateDigitsAfterComma(amount, 2);
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_AMOUNT));
                b = MessageBuilder.ConvertDecimalToBCD(amount, 3);
                bytes.AddRange(MessageBuilder.AddLength(b.Length));
                bytes.AddRange(b);
            }

            // Fee and PercentFee add the same literal flag bytes used in PrintDeptItems.
            if(adjustmentType == (int)AdjustmentType.Fee || adjustmentType == (int)AdjustmentType.PercentFee) 
            {
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_FLAG));
                bytes.Add(0x1);
                bytes.Add(0x1);
            }

            if(!string.IsNullOrEmpty(description))
            {
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_TEXT));
                bytes.AddRange(MessageBuilder.AddLength(description.Length));
                bytes.AddRange(MessageBuilder.DefaultEncoding.GetBytes(Common.Utils.FixTurkishUpperCase(description)));
            }

            // The group length covers the amount or percentage, the optional flag and the optional
            // description.
            bytes.InsertRange(Private_Length, MessageBuilder.AddLength(bytes.Count - Private_Length)); // "group private header" length

            FPUResponse fpuResponse = Send(new FPURequest(Command.PARTIAL_CANCEL_OR_ADJUST, bytes.ToArray()));
            r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
            r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
            if (fpuResponse.ErrorCode == 0)
            {
                GMPMessage gmpMessage = GMPMessage.Parse(fpuResponse.Data);
                GMPGroup ecrStatus = gmpMessage.FindGroup((int)Tags.GROUP_TOTAL);
                if (ecrStatus != null)
                {
                    GMPField f = ecrStatus.FindTag((int)Tags.TAG_AMOUNT);
                    if (f != null)
                    {
                        r.Add(SFResponseLabel.PARAM, string.Format("{0:#0.00}", (decimal)MessageBuilder.ConvertBcdToInt(f.Value, 0, f.Length) / 1000));
                    }
                }
            }
            return r.GetString();
        }

        /// <summary>
        /// Sends CORRECT with an empty payload and reads the reply's total in the same way as the
        /// sale commands.
        /// </summary>
        public string Correct()
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>());

            SFResponse r = new SFResponse();
            FPUResponse fpuResponse = Send(new FPURequest(Command.CORRECT, new byte[] {}));
            r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
            r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
            if (fpuResponse.ErrorCode == 0)
            {
                GMPMessage gmpMessage = GMPMessage.Parse(fpuResponse.Data);
                GMPGroup ecrStatus = gmpMessage.FindGroup((int)Tags.GROUP_TOTAL);
                if (ecrStatus != null)
                {
                    GMPField f = ecrStatus.FindTag((int)Tags.TAG_AMOUNT);
                    if (f != null)
                    {
                        r.Add(SFResponseLabel.PARAM, string.Format("{0:#0.00}", (decimal)MessageBuilder.ConvertBcdToInt(f.Value, 0, f.Length) / 1000));
                    }
                }
            }
            return r.GetString();
        }

        /// <summary>
        /// Shared by the three void methods: it sends their finished group under the VOID command
        /// and reports the error code, status and any total the reply carries.
        /// </summary>
        private string SendVoidCommand(List<byte> bytes)
        {
            FPUResponse fpuResponse = Send(new FPURequest(Command.VOID, bytes.ToArray()));
            SFResponse r = new SFResponse();
            r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
            r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
            if (fpuResponse.ErrorCode == 0)
            {
                GMPMessage gmpMessage = GMPMessage.Parse(fpuResponse.Data);
                GMPGroup ecrStatus = gmpMessage.FindGroup((int)Tags.GROUP_TOTAL);
                if (ecrStatus != null)
                {
                    GMPField f = ecrStatus.FindTag((int)Tags.TAG_AMOUNT);
                    if (f != null)
                    {
                        r.Add(SFResponseLabel.PARAM, string.Format("{0:#0.00}", (decimal)MessageBuilder.ConvertBcdToInt(f.Value, 0, f.Length) / 1000));
                    }
                }
            }
            return r.GetString();
        }

        /// <summary>
        /// Identifies the item to void by its PLU number, packed into three BCD bytes, followed by
        /// the quantity.
        /// </summary>
        public string Void(int PLUNo, decimal quantity)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { PLUNo.ToString(), quantity.ToString() });

            byte[] b = null;
            List<byte> bytes = new List<byte>();
            int Private_Length = 0;

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.GROUP_ITEM));
            Private_Length = bytes.Count;

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_PLU_NO));
            bytes.AddRange(MessageBuilder.AddLength(3));
            bytes.AddRange(MessageBuilder.ConvertIntToBCD(PLUNo, 3));

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_QUANTITY));
            b = MessageBuilder.ConvertDecimalToBCD(quantity, 3);
            bytes.AddRange(MessageBuilder.AddLength(b.Length));
            bytes.AddRange(b);

            bytes.InsertRange(Private_Length, MessageBuilder.AddLength(bytes.Count - Private_Length)); // "group private header" length

            return SendVoidCommand(bytes);
        }

        /// <summary>
        /// Identifies the line to void by department id, packed here into three BCD bytes rather
        /// than the one byte PrintDepartment uses. The name's bytes come straight from
        /// DefaultEncoding, without FixTurkishUpperCase.
        /// </summary>
        public string VoidDepartment(int deptId, string deptName, decimal quantity)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { deptId.ToString(), deptName, quantity.ToString() });

            byte[] b = null;
            List<byte> bytes = new List<byte>();
            int Private_Length = 0;

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.GROUP_ITEM));
            Private_Length = bytes.Count;

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_DEPT_ID));
            bytes.AddRange(MessageBuilder.AddLength(3));
            bytes.AddRange(MessageBuilder.ConvertIntToBCD(deptId, 3));

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_QUANTITY));
            b = MessageBuilder.ConvertDecimalToBCD(quantity, 3);
            bytes.AddRange(MessageBuilder.AddLength(b.Length));
            bytes.AddRange(b);

            if(!string.IsNullOrEmpty(deptName))
            {
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_TEXT));
                bytes.AddRange(MessageBuilder.AddLength(deptName.Length));
                bytes.AddRange(MessageBuilder.DefaultEncoding.GetBytes(deptName));
            }

            // The length prefix is inserted after the optional name, so the name is part of the
            // group.
            bytes.InsertRange(Private_Length, MessageBuilder.AddLength(bytes.Count - Private_Length)); // "group private header" length

            return SendVoidCommand(bytes);
        }

        /// <summary>
        /// The group holds only the line number as two BCD bytes, so no quantity or amount is sent.
        /// </summary>
        public string VoidByLineNr(int lineNr)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { lineNr.ToString() });

            List<byte> bytes = new List<byte>();
            int Private_Length = 0;
            
            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.GROUP_ITEM));
            Private_Length = bytes.Count;

            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_LINE_NO));
            bytes.AddRange(MessageBuilder.AddLength(2));
            bytes.AddRange(MessageBuilder.ConvertIntToBCD(lineNr, 2));

            bytes.InsertRange(Private_Length, MessageBuilder.AddLength(bytes.Count - Private_Length)); // "group private header" length

            return SendVoidCommand(bytes);
        }

        /// <summary>
        /// With isQuery set, the payload is a single flag field of value 1; otherwise the payload
        /// is empty. In both cases the reply is checked for both a total group and a remaining
        /// group.
        /// </summary>
        public string PrintSubtotal(bool isQuery)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { isQuery.ToString() });

            SFResponse r = new SFResponse();
            FPUResponse fpuResponse;
            if (isQuery)
            {
                List<byte> bytes = new List<byte>();
                // The flag field is sent bare, not wrapped in a group with a length prefix.
                bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_FLAG));
                bytes.AddRange(MessageBuilder.AddLength(1));
                bytes.AddRange(MessageBuilder.ConvertIntToBCD(1, 1));
                fpuResponse = Send(new FPURequest(Command.SUBTOTAL, bytes.ToArray()));
            }
            else
            {
                fpuResponse = Send(new FPURequest(Command.SUBTOTAL, new byte[] {}));
            }

            r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
            r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
            if (fpuResponse.ErrorCode == 0)
            {
                GMPMessage gmpMessage = GMPMessage.Parse(fpuResponse.Data);
                GMPGroup ecrStatus = gmpMessage.FindGroup((int)Tags.GROUP_TOTAL);
                if (ecrStatus != null)
                {
                    GMPField f = ecrStatus.FindTag((int)Tags.TAG_AMOUNT);
                    if (f != null)
                    {
                        r.Add(SFResponseLabel.PARAM, string.Format("{0:#0.00}", (decimal)MessageBuilder.ConvertBcdToInt(f.Value, 0, f.Length) / 1000));
                    }
                }

                // If both the total and the remaining groups carry an amount, PARAM is added twice,
                // the total first.
                ecrStatus = gmpMessage.FindGroup((int)Tags.GROUP_REMAINING);
                if (ecrStatus != null)
                {
                    GMPField f = ecrStatus.FindTag((int)Tags.TAG_AMOUNT);
                    if (f != null)
                    {
                        r.Add(SFResponseLabel.PARAM, string.Format("{0:#0.00}", (decimal)MessageBuilder.ConvertBcdToInt(f.Value, 0, f.Length) / 1000));
                    }
                }
            }
            return r.GetString();
        }

        /// <summary>
        /// This overload sends only a stoppage amount field, truncated and BCD-encoded, with no
        /// group wrapper, and parses the reply the same way as the bool overload.
        /// </summary>
        public string PrintSubtotal(decimal stoppageAmount)
        {
            LogMethodInfo(MethodInfo.GetCurrentMethod(), new List<string>() { stoppageAmount.ToString() });

            SFResponse r = new SFResponse();
            FPUResponse fpuResponse;

            List<byte> bytes = new List<byte>();
            // Truncation comes before encoding so the BCD bytes carry at most two decimal digits
            // of the amount.
            stoppageAmount = TruncateDigitsAfterComma(stoppageAmount, 2);
            bytes.AddRange(MessageBuilder.HexToByteArray((int)Tags.TAG_STOPPAGE_AMOUNT));
            byte[] amnt = MessageBuilder.ConvertDecimalToBCD(stoppageAmount, 3);
            bytes.AddRange(MessageBuilder.AddLength(amnt.Length));
            bytes.AddRange(amnt);

            // The connection timeout is not changed for this request.
            fpuResponse = Send(new FPURequest(Command.SUBTOTAL, bytes.ToArray()));

            r.Add(SFResponseLabel.ERROR_CODE, fpuResponse.ErrorCode);
            r.Add(SFResponseLabel.STATUS, fpuResponse.FPUState);
            if (fpuResponse.ErrorCode == 0)
            {
                GMPMessage gmpMessage = GMPMessage.Parse(fpuResponse.Data);
                GMPGroup ecrStatus = gmpMessage.FindGroup((int)Tags.GROUP_TOTAL);
                if (ecrStatus != null)
                {
                    GMPField f = ecrStatus.FindTag((int)Tags.TAG_AMOUNT);
                    if (f != null)
                    {
                        r.Add(SFResponseLabel.PARAM, string.Format("{0:#0.00}", (decimal)MessageBuilder.ConvertBcdToInt(f.Value, 0, f.Length) / 1000));
                    }
                }

                // As in the bool overload, a reply carrying both groups yields two PARAM entries,
                // the total first and the remaining amount second.
                ecrStatus = gmpMessage.FindGroup((int)Tags.GROUP_REMAINING);
                if (ecrStatus != null)
                {
                    GMPField f = ecrStatus.FindTag((int)Tags.TAG_AMOUNT);
                    if (f != null)
                    {
                        r.Add(SFResponseLabel.PARAM, string.Format("{0:#0.00}", (decimal)MessageBuilder.ConvertBcdToInt(f.Value, 0, f.Length) / 1000));
                    }
                }
            }
            return r.GetString();
        }

        #endregion
    }
}
