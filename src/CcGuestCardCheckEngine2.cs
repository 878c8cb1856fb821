/*
 * Checks a presented data carrier against a remote guest-card server and turns the server's answer
 * into a light signal and display actions. The CapCornBarcode setting picks one of two modes. Chip
 * mode walks the carrier's permissions and filters them by the configured selling company and cash
 * computer ids. It then sends a first check with flag 2 and keeps it in LastTransaction, so Notify
 * can resend it with flag 0 once the gate reports a release. Barcode mode decodes a 20-character
 * 2D barcode and sends one final check; when the server can't be reached, it decides from the
 * expiry day stored in the barcode.
 */
using SkiData.Common;
using SkiData.Common.checkresult;
using SkiData.Common.CheckEngine;
using SkiData.Common.datatypes;
using ValteLix.DataClasses.CapCorn;
using System;
using System.Linq;

using Action = SkiData.Common.checkresult.Action;

namespace ValteLix
{
    /// <summary>
    /// The configuration, server URL, checkpoint id, keep-alive timer and LastTransaction used here
    /// are inherited from Base, and Notify relies on the transaction that CheckTicket left in
    /// LastTransaction.
    /// </summary>
    public class CcGuestCardCheckEngine2 : Base, ICheck2
    {
        #region ICheck2 Members

        /// <summary>
        /// Returns result 1 with a blue signal to admit, 0 when the carrier is not a guest card,
        /// and -1 when the server or the offline date check rejects it; both non-positive cases
        /// show red.
        /// </summary>
        public ITicketCheckResult CheckTicket(IDataCarrier3 dataCarrier, SkiData.Ski.Access.ICheckpoint checkpoint, DateTime readingTime, int transactionId)
        {
            // The configuration check runs only for a non-null carrier, so a null carrier with a
            // missing configuration still reaches Setup and then the empty-carrier answer.
            if (dataCarrier != null && !ccConfigFileLoaded)
            {
                Action action = new Action("Fehler CapCorn Plugin Konfiguration! Konfig prüfen!", LightSignal.Red);
                Action extAction = new Action("CapCorn Error   Konfig prüfen!", LightSignal.Red);
                return new TicketCheckResult(transactionId, 0, extAction, action);
            }
           
            // While setupRun is false, Base.Setup gets the checkpoint id when one with a positive
            // id is given, otherwise the transactionId; this happens before the null check, so
            // even an empty call triggers it.
            if (!setupRun)
                if (checkpoint != null && checkpoint.Id > 0)
                    Base.Setup(checkpoint.Id);
                else
                    Base.Setup(transactionId);

            if (dataCarrier == null)
            {
                string MSG = "DataCarrier ";
                Action action = new Action(MSG + " ist leer!", LightSignal.Red);
                Action extAction = new Action(MSG + " ist leer!", LightSignal.Red);
                return new TicketCheckResult(transactionId, 0, extAction, action);
            }

            // CapCornBarcode null or false selects chip mode; only an explicit true selects
            // barcode mode.
            if (ccGuestCardConfig.ccGuestCardSetting.CapCornBarcode != true)
            {
                // result and the fresh ccCheckResult with no display text stand as the answer when
                // no permission qualifies, which later yields "Nicht erlaubt!" in red.
                int result = 0;
                ccCheckResult ccResult = new ccCheckResult();
                ccResult.transactionDate = readingTime.ToString("yyyy-MM-dd HH:mm:ss");
                // Each permission is tried in turn until one passes the filters and has a suitable
                // chip; every skipped one overwrites the display text with "Keine Gästekarte".
                foreach (SkiData.Ski.Access.IPermissionInfo perm in dataCarrier.Permissions())
                {
                    // An empty or missing selling company list disables this filter; otherwise a
                    // permission whose SellingCompanyId matches none of the listed ids is skipped.
                    if (ccGuestCardConfig.ccGuestCardSetting.SellingCompanyIds != null
                        && ccGuestCardConfig.ccGuestCardSetting.SellingCompanyIds.SellingCompanyIdList.Any()
                        && ccGuestCardConfig.ccGuestCardSetting.SellingCompanyIds.SellingCompanyIdList.All(x => x.id != perm.SellingCompanyId))
                    {
                        result = 0;
                        ccResult.result = 0;
                        ccResult.displaytextLine1 = "Keine Gästekarte";
                        LastTransaction = null;
                    }
                    else if (ccGuestCardConfig.ccGuestCardSetting.SellingCompanyIds != null
                        && ccGuestCardConfig.ccGuestCardSetting.SellingCompanyIds.SellingCompanyIdList.Any()
                        && ccGuestCardConfig.ccGuestCardSetting.CashComputerIds != null
                        && ccGuestCardConfig.ccGuestCardSetting.CashComputerIds.CashComputerList.Any()
                        && ccGuestCardConfig.ccGuestCardSetting.CashComputerIds.CashComputerList.All(x => x.id != perm.LayerProperty(SkiData.Ski.Access.LayerProperty.CashComputerId)))
                    {
                        // The cash computer filter only applies when a selling company list is
                        // configured as well, because the condition above requires it; a
                        // permission with an allowed selling company but an unlisted
                        // CashComputerId ends up here.
                        result = 0;
                        ccResult.result = 0;
                        ccResult.displaytextLine1 = "Keine Gästekarte";
                        LastTransaction = null;
                    }
                    else
                    {
                        Transaction transaction = new Transaction();
                        transaction.transactionId = transactionId;
                        transaction.ticketCheck = new TicketCheck();

                        // With SeveralPartners true, the checkpoint id stands in as ccid and the
                        // pincode is 0; otherwise the configured CapcornId and PinCode are sent.
                        if (ccGuestCardConfig.ccGuestCardSetting.SeveralPartners != true)
                        {
                            transaction.ticketCheck.ccid = ccGuestCardConfig.ccGuestCardSetting.ccid;
                            transaction.ticketCheck.pincode = ccGuestCardConfig.ccGuestCardSetting.pinc;
                        }
                        else
                        {
                            transaction.ticketCheck.ccid = globalCheckpointId;
                            transaction.ticketCheck.pincode = 0;
                        }

                        transaction.ticketCheck.checkpointId = globalCheckpointId;
                        transaction.ticketCheck.chipId = dataCarrier.GetChipId();
                        transaction.ticketCheck.deviceType = 3;
                        // Flag 2 marks this as a check with no earlier card action; Notify later
                        // resends the same transaction with flag 0.
                        transaction.ticketCheck.flag = 2;
                        
                        // Only chip id 12 goes on to the server, with the carrier's serial number
                        // as the image value; any other chip skips to the next permission.
                        if (transaction.ticketCheck.chipId == 12)
                        {
                            transaction.ticketCheck.imageOrBarCode = dataCarrier.GetDCSerialNumber();
                        }
                        else
                        {
                            result = 0;
                            ccResult.result = 0;
                            ccResult.displaytextLine1 = "Keine Gästekarte";
                            LastTransaction = null;
                            continue;
                        }
                        
                        transaction.ticketCheck.cktmSpecified = true;
                        transaction.ticketCheck.cktm = readingTime.ToString("yyyy-MM-dd HH:mm:ss");

                        // result is set to admit before the server is asked; only an explicit
                        // negative answer lowers it.
                        result = 1;
                        // Stored so that Notify can resend this check after the gate releases.
                        LastTransaction = transaction;
                        var ccTrans = GetXmlForCapServerFromTransaction(transaction);
                        ccResult = ExternalCommunication.PostDataToServer(appSettingsServerUrl, ccTrans, ccGuestCardConfig.ccGuestCardSetting.Timeout);
                    
                        // The -9999 code from PostDataToServer means no answer, and it is excluded
                        // here. So an unreachable server leaves result at 1 and the card is
                        // admitted; Notify then puts the transaction on the emergency list.
                        if (ccResult.result < 0 && ccResult.result != -9999)
                        {
                            result = -1;
                        }

                        // Any real answer restarts the enabled keep-alive timer, postponing the
                        // next keep-alive because the server just responded.
                        if (ccResult.result != -9999)
                        {
                            if (keepAliveTimer != null && keepAliveTimer.Enabled)
                            {
                                keepAliveTimer.Stop();
                                keepAliveTimer.Start();
                            }
                        }

                        // Every permission carries the same chip, so the first guest-card permission decides.
                        break;
                    }
                }

                // The extended message joins both display lines with a space, e.g. "Gültig" and
                // "bis morgen" become "Gültig bis morgen".
                var message = ccResult != null ? ccResult.displaytextLine1 + " " + ccResult.displaytextLine2 : "Kein Ergebnis vom Gästekartensystem";
                var txtLine1 = ccResult != null ? ccResult.displaytextLine1 : "";

                // When the server sends no first line, a default text is chosen from the outcome
                // alone.
                if (string.IsNullOrEmpty(txtLine1))
                {
                    if (result > 0)
                    {
                        txtLine1 = "Willkommen!";
                    }
                    else
                    {
                        txtLine1 = "Nicht erlaubt!";
                    }
                }

                Action extAction2 = new Action(message, result > 0 ? LightSignal.Blue : LightSignal.Red);
                Action action2 = new Action(txtLine1, result > 0 ? LightSignal.Blue : LightSignal.Red);
                return new TicketCheckResult(transactionId, result, action2, extAction2);
            }
            else
            {
                // Barcode mode: every early return hands back returnCheckResult, which is result
                // 0, red, "Keine Gästekarte", with LastTransaction cleared.
                int result = 0;
                ccCheckResult ccResult = new ccCheckResult();
                ccResult.transactionDate = readingTime.ToString("yyyy-MM-dd HH:mm:ss");
                Action action2 = new Action("Keine Gästekarte", LightSignal.Red);
                Action extAction2 = new Action("Keine Gästekarte", LightSignal.Red);
                TicketCheckResult returnCheckResult = new TicketCheckResult(transactionId, 0, action2, extAction2);

                // In this mode the serial number carries the scanned barcode text.
                string barCode2d = dataCarrier.GetDCSerialNumber();

                var prefix = '1';
                // The prefix is the first character of the configured number's decimal text, e.g.
                // 3 gives '3', 12 gives '1' and -4 gives '-'.
                if (!string.IsNullOrEmpty(ccGuestCardConfig.ccGuestCardSetting.BarcodePrefix.ToString()))
                {
                    prefix = ccGuestCardConfig.ccGuestCardSetting.BarcodePrefix.ToString()[0];
                }

                // Only a 20-character code starting with the prefix is decoded; anything else
                // falls through to the default answer at the end.
                if (barCode2d.Length == 20
                   && barCode2d[0] == prefix)
                {
                    // Dropping the prefix leaves 19 characters that are read as one decimal
                    // number.
                    var strItem2d = barCode2d.Remove(0, 1);
                    long intItem2d;
                    // TryParse fails on non-digits and on values above long.MaxValue
                    // (9223372036854775807), so "9999999999999999999" is rejected as no guest
                    // card.
                    if (!long.TryParse(strItem2d, out intItem2d))
                    {
                        LastTransaction = null;
                        return returnCheckResult;
                    }
                    // The number becomes a 64-character bit string with index 0 as the most
                    // significant bit, so later Substring offsets are bit positions from the top.
                    var binItem2d = Convert.ToString(intItem2d, 2).PadLeft(64, '0');

                    // Bits 1–2 hold the mask number, 0 to 3. For bits starting "0 10 000101…", the
                    // mask is 2 and the selling company is 5.
                    var maskNoOnTicket = Convert.ToInt32(binItem2d.Substring(1, 2), 2);
                    if (ccGuestCardConfig.ccGuestCardSetting.maskNo != maskNoOnTicket)
                    {
                        LastTransaction = null;
                        return returnCheckResult;
                    }

                    // Bits 3–8 hold the selling company, 0 to 63, which is checked against the
                    // same optional list as in chip mode.
                    var sellingCompanyOnTicket = Convert.ToInt32(binItem2d.Substring(3, 6), 2);

                    if (ccGuestCardConfig.ccGuestCardSetting.SellingCompanyIds != null
                       && ccGuestCardConfig.ccGuestCardSetting.SellingCompanyIds.SellingCompanyIdList.Any()
                       && ccGuestCardConfig.ccGuestCardSetting.SellingCompanyIds.SellingCompanyIdList.All(x => x.id != sellingCompanyOnTicket))
                    {
                        LastTransaction = null;
                        return returnCheckResult;
                    }

                    Transaction transaction = new Transaction();
                    transaction.transactionId = transactionId;
                    transaction.ticketCheck = new TicketCheck();

                    if (ccGuestCardConfig.ccGuestCardSetting.SeveralPartners != true)
                    {
                        transaction.ticketCheck.ccid = ccGuestCardConfig.ccGuestCardSetting.ccid;
                        transaction.ticketCheck.pincode = ccGuestCardConfig.ccGuestCardSetting.pinc;
                    }
                    else
                    {
                        transaction.ticketCheck.ccid = globalCheckpointId;
                        transaction.ticketCheck.pincode = 0;
                    }

                    transaction.ticketCheck.checkpointId = globalCheckpointId;
                    // Chip id 13 marks a 2D barcode, and the whole barcode including its prefix is
                    // sent as the image value.
                    transaction.ticketCheck.chipId = 13;
                    transaction.ticketCheck.deviceType = 3;

                    // Flag 0 makes this a final check: Notify returns at once in barcode mode, so
                    // nothing else is sent for this card.
                    transaction.ticketCheck.flag = 0;
                   
                    transaction.ticketCheck.imageOrBarCode = barCode2d;
                    transaction.ticketCheck.cktmSpecified = true;
                    transaction.ticketCheck.cktm = readingTime.ToString("yyyy-MM-dd HH:mm:ss");
                    LastTransaction = transaction;
                    var ccTrans = GetXmlForCapServerFromTransaction(transaction);
                    ccResult = ExternalCommunication.PostDataToServer(appSettingsServerUrl, ccTrans, ccGuestCardConfig.ccGuestCardSetting.Timeout);

                    bool emergency = false;
                    string emTxt = "";
                    string emInfoTxt = "";
                    // With a real answer, any result of 0 or above admits (1) and any negative
                    // result rejects (-1).
                    if (ccResult.result != -9999)
                    {
                        result = ccResult.result >= 0 ? 1 : -1;
                        if (keepAliveTimer != null && keepAliveTimer.Enabled)
                        {
                            keepAliveTimer.Stop();
                            keepAliveTimer.Start();
                        }
                    }
                    else
                    {
                        // Offline fallback: admission depends only on the expiry day encoded in
                        // the barcode.
                        emergency = true;

                        // Bits 31–43 hold a day count of 0 to 8191, about 22 years.
                        int validUntil = Convert.ToInt32(binItem2d.Substring(31, 13), 2);
                        // The base is 1 January at 23:59:59 of the current year rounded down to a
                        // multiple of 20. For example, a year value of 2031 gives 2031/20*20 =
                        // 2020, and a count of 365 adds 365 days to that base.
                        DateTime valid = new DateTime((DateTime.Today.Year / 20) * 20, 1, 1, 23, 59, 59).AddDays(validUntil);

                        // The comparison is inclusive, so a reading on the expiry day itself, up
                        // to 23:59:59, is still admitted.
                        if (readingTime <= valid)
                        {
                            ccResult.displaytextLine1 = "KARTE GÜLTIG";
                            ccResult.displaytextLine2 = "BIS " + valid.ToString("dd.MM.yy", System.Globalization.CultureInfo.InvariantCulture);
                            result = 1;
                            emTxt = "NOTBETRIEB! Karte ";
                            emInfoTxt = "gültig bis " + valid.ToString("dd.MM.yy", System.Globalization.CultureInfo.InvariantCulture);
                            // Only offline admissions are written to the emergency list; expired
                            // cards are not.
                            WriteTransactionToEmergencyList(transaction);
                        }
                        else
                        {
                            ccResult.displaytextLine1 = "VERFALLEN";
                            ccResult.displaytextLine2 = "AM " + valid.ToString("dd.MM.yy", System.Globalization.CultureInfo.InvariantCulture);
                            result = -1;
                            emTxt = "NOTBETRIEB! ";
                            emInfoTxt = "Verfallen am " + valid.ToString("dd.MM.yy", System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }

                    var txtLine1 = "";

                    var message = "";
                    if (result > 0)
                    {
                        if (ccResult.displaytextLine1.Length < 16)
                        {
                            for (int i = ccResult.displaytextLine1.Length + 1; i <= 16; i++)
                            {
                                ccResult.displaytextLine1 += " ";
                            }
                        }
                        else if (ccResult.displaytextLine1.Length > 16)
                        {
                            ccResult.displaytextLine1 = ccResult.displaytextLine1.Substring(0, 16);
                        }
                        txtLine1 = ccResult.displaytextLine1;

                        // On admission, the extended message shows only the second line after a
                        // fixed label.
                        message = "CapCorn Ticket: " + ccResult.displaytextLine2;
                    }
                    else if (result < 0)
                    {
                        if (ccResult.displaytextLine1.Length < 16)
                        {
                            for (int i = ccResult.displaytextLine1.Length + 1; i <= 16; i++)
                            {
                                ccResult.displaytextLine1 += " ";
                            }
                        }
                        else if (ccResult.displaytextLine1.Length > 16)
                        {
                            ccResult.displaytextLine1 = ccResult.displaytextLine1.Substring(0, 16);
                        }

                        // For example, "VERFALLEN" padded to 16 characters followed by "AM " and
                        // the date gives one 27-character display text.
                        txtLine1 = ccResult.displaytextLine1 + ccResult.displaytextLine2;
                        message = ccResult.displaytextLine1 + " " + ccResult.displaytextLine2;
                    }

                    // In offline operation, the extended message is replaced by the emergency
                    // text, e.g. "NOTBETRIEB! Karte gültig bis …".
                    if (emergency)
                    {
                        message = emTxt + emInfoTxt;
                    }

                    if (string.IsNullOrEmpty(txtLine1))
                    {
                        if (result > 0)
                        {
                            txtLine1 = "WILLKOMMEN";
                        }
                        else if (result == 0)
                        {
                            txtLine1 = "KEINE GÄSTEKARTE";
                        }
                        else
                        {
                            txtLine1 = "TICKET UNGÜLTIG";
                        }
                    }

                    Action extAction = new Action(message, result > 0 ? LightSignal.Blue : LightSignal.Red);
                    Action action = new Action(txtLine1, result > 0 ? LightSignal.Blue : LightSignal.Red);
                    return new TicketCheckResult(transactionId, result, action, extAction);
                }
                // Reached when the barcode has the wrong length or prefix.
                LastTransaction = null;
                return returnCheckResult;
            }
        }
        
        /// <summary>
        /// Uses only releases and the transaction stored by the latest CheckTicket call; the other
        /// arguments are not read.
        /// </summary>
        public void Notify(int transactionId, int releases, int errorCode, bool bDependent)
        {
            // Nothing is sent without a loaded configuration, without a pending chip-mode check,
            // or in barcode mode.
            if (!ccConfigFileLoaded || LastTransaction == null || ccGuestCardConfig.ccGuestCardSetting.CapCornBarcode == true)
            {
                return;
            }
            var transaction = LastTransaction;
            if (releases > 0)
            {
                // The stored transaction is changed in place to flag 0 and posted again as the
                // final check.
                transaction.ticketCheck.flag = 0;
                var ccTrans = GetXmlForCapServerFromTransaction(transaction);
                var ccResult = ExternalCommunication.PostDataToServer(appSettingsServerUrl, ccTrans, ccGuestCardConfig.ccGuestCardSetting.Timeout);

                // If the resend gets no answer, the released transaction goes to the emergency
                // list instead.
                if (ccResult == null || ccResult.result == -9999)
                {
                    WriteTransactionToEmergencyList(transaction);
                }
                else
                {
                    if (keepAliveTimer != null && keepAliveTimer.Enabled)
                    {
                        keepAliveTimer.Stop();
                        keepAliveTimer.Start();
                    }
                }
            }
        }

        #endregion
    }
}
