/*
 * Loads settings from a fixed XML config file, then keeps a per-checkpoint trace log and an XML
 * "emergency list" of transactions that a server has not yet accepted. The constructor loads the
 * config and, only if it is valid, starts two timers: one replays the emergency list to the server
 * and one posts keep-alives. The static Setup must run before the timer work, keep-alive posts and
 * emergency-list replay do anything, because they check setupRun and ccConfigFileLoaded. All state
 * is held in static fields shared across timer threads, and LockEmergencyFile guards every read
 * and rewrite of the emergency file. Outgoing objects are serialized and wrapped in a SOAP
 * envelope before they are posted.
 */
using System;
using System.IO;
using System.Timers;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using ValteLix.DataClasses.CapCorn;

namespace ValteLix
{
    public class Base
    {
        /// <summary>
        /// Trace writer for the current day's log. Trace replaces it when the date changes. The
        /// locals named sw in other methods shadow this field and are not it.
        /// </summary>
        public static StreamWriter sw;
        /// <summary>
        /// Set by Setup. It stays null until Setup has run.
        /// </summary>
        public static string ccEmergencyListFilePath;
        public Transaction LastTransaction;
        /// <summary>
        /// ServerUrl with a "cccard" path segment appended. Every keep-alive and backlog post goes
        /// here.
        /// </summary>
        public static string appSettingsServerUrl;
        private static System.Timers.Timer emergencyTimer;
        public static System.Timers.Timer keepAliveTimer;
        /// <summary>
        /// Date of the file sw writes to. Trace compares it with today to decide when to roll over.
        /// </summary>
        public static DateTime traceFileDate;
        /// <summary>
        /// Opened lazily by WriteInOverallErrorLog and then kept open for later calls.
        /// </summary>
        public static StreamWriter swErrors = null;
        /// <summary>
        /// This default instance is replaced only when the config file deserializes.
        /// </summary>
        public static Configuration ccGuestCardConfig = new Configuration();
        /// <summary>
        /// Guards every read-modify-write of the emergency list file across timer threads and
        /// callers.
        /// </summary>
        public static readonly object LockEmergencyFile = new object();
        public static bool setupRun = false;
        public static bool traceOk = false;
        public static int globalCheckpointId = 0;
        public static bool ccConfigFileLoaded = false;

        /// <summary>
        /// The config is loaded here, so Setup picks the configured log folder only if this
        /// constructor has already run.
        /// </summary>
        public Base()
        {
            // If the config is missing or invalid, neither timer is created and the emergency list
            // is never replayed.
            LoadAndCheckConfigFile();
            if (!ccConfigFileLoaded)
                return;

            // Timer for checking the emergency list for stuck/missed transactions...
            emergencyTimer = new System.Timers.Timer();
            // The setting is in minutes and is converted to milliseconds, so the default of 60
            // gives 3,600,000 ms. System.Timers.Timer repeats by default.
            emergencyTimer.Interval = ccGuestCardConfig.ccGuestCardSetting.EmergencyTransactionsIntervall * 60 * 1000;
            // Elapsed fires on a pool thread, and the handler starts a separate thread for the
            // actual work.
            emergencyTimer.Elapsed += OnCheckEmergencyList;
            emergencyTimer.Start();

            //  keep alive timer
            keepAliveTimer = new System.Timers.Timer();
            // The default of 15 minutes gives 900,000 ms.
            keepAliveTimer.Interval = ccGuestCardConfig.ccGuestCardSetting.KeepAlive * 60 * 1000; 
            keepAliveTimer.Elapsed += OnSendKeepAlive;
            keepAliveTimer.Start();
        }

        /// <summary>
        /// Each problem is appended to errorMsg, and the file counts as loaded only when no message
        /// was added. A missing or unreadable file returns early without touching
        /// ccConfigFileLoaded.
        /// </summary>
        public static void LoadAndCheckConfigFile()
        {
            string cfgFile = @"c:\skidata\bin\CcGuestCardSetting.cfg";
            string errorMsg = "";
            string serializedConfig = "";

            if (File.Exists(cfgFile))
            {
                try
                {
                    serializedConfig = File.ReadAllText(cfgFile);
                }
                catch (Exception ex)
                {
                    errorMsg += ("EXCEPTION reading CcGuestCardSetting.cfg File=" + ex.Message);
                    WriteInOverallErrorLog(errorMsg);
                    return;
                }
            }
            else
            {
                errorMsg += ("Error - CONFIG FILE NOT FOUND: " + cfgFile + " - Make sure there is a valid CcGuestCardSetting.cfg file in the \"c:\\skidata\\bin\\\" directory.");
                WriteInOverallErrorLog(errorMsg);
                return;
            }

            try
            {
                // A deserialization failure, or any exception in the checks below, lands in the
                // outer catch and adds its message.
                ccGuestCardConfig = (Configuration)XmlSerialization.DeserializeXmlTo(serializedConfig, typeof(Configuration));

                appSettingsServerUrl = ccGuestCardConfig.ccGuestCardSetting.ServerUrl;
                if (string.IsNullOrWhiteSpace(ccGuestCardConfig.ccGuestCardSetting.ServerUrl))
                    errorMsg += "ServerUrl in CcGuestCardSetting.cfg file not found!";

                if (appSettingsServerUrl.EndsWith("/"))
                    appSettingsServerUrl += "cccard";
                else
                    appSettingsServerUrl += "/cccard";

                if (string.IsNullOrWhiteSpace(ccGuestCardConfig.ccGuestCardSetting.LogDirectory))
                    errorMsg += "LogDirectory in CcGuestCardSetting.cfg file not found or empty!";

                // The existence check runs only for a non-empty value, so an empty LogDirectory
                // produces one message, not two.
                if (!string.IsNullOrWhiteSpace(ccGuestCardConfig.ccGuestCardSetting.LogDirectory) && !Directory.Exists(ccGuestCardConfig.ccGuestCardSetting.LogDirectory))
                    errorMsg += "LogDirectory path in CcGuestCardSetting.cfg (=\"" + ccGuestCardConfig.ccGuestCardSetting.LogDirectory + "\") can not be found on your hard disk!";

                // Keep-alive and backlog posts use Timeout * 2, so the default of 1000 gives them 2000.
                if (ccGuestCardConfig.ccGuestCardSetting.Timeout <= 0)
                    ccGuestCardConfig.ccGuestCardSetting.Timeout = 1000;

                try
                {
                    // This has its own try, so KeepAlive falls back to 15 minutes instead of
                    // failing the whole load.
                    if (ccGuestCardConfig.ccGuestCardSetting.KeepAlive <= 0)
                        ccGuestCardConfig.ccGuestCardSetting.KeepAlive = 15; // default
                }
                catch (Exception)
                {
                    ccGuestCardConfig.ccGuestCardSetting.KeepAlive = 15;
                }

                // ProcessEmergencyList compares this value with a transaction's age in minutes, so
                // the default of 259200 keeps entries for 180 days.
                if (ccGuestCardConfig.ccGuestCardSetting.OfflineTransactionsValidity <= 0)
                    ccGuestCardConfig.ccGuestCardSetting.OfflineTransactionsValidity = 259200;

                // The interval is in minutes and feeds the emergency timer in the constructor.
                if (ccGuestCardConfig.ccGuestCardSetting.EmergencyTransactionsIntervall <= 0)
                    ccGuestCardConfig.ccGuestCardSetting.EmergencyTransactionsIntervall = 60; // default
            }
            catch (Exception ex)
            {
                errorMsg += "ERROR loading \"c:\\skidata\\bin\\CcGuestCardSetting.cfg file. Check file structure. Exception = " + ex.Message;
            }

            // Any message, including a missing log directory, leaves the flag false. That disables
            // the timers, keep-alives and emergency processing.
            if (string.IsNullOrWhiteSpace(errorMsg))
                ccConfigFileLoaded = true;
            else
            {
                ccConfigFileLoaded = false;
                WriteInOverallErrorLog(errorMsg);
            }
        }


        /// <summary>
        /// Writes timestamped lines to an error log in the fixed bin folder and swallows every
        /// exception, so logging never breaks its caller. The file name gets its date when the
        /// writer is first opened and does not roll over afterwards.
        /// </summary>
        public static void WriteInOverallErrorLog(string log)
        {
            try
            {
                if (swErrors == null)
                {
                    Random rnd = new Random();
                    // Next(1, 9999) yields 1 to 9998, formatted to four digits, so 42 becomes
                    // "0042". This makes parallel processes unlikely to share a file.
                    int rndNumber = rnd.Next(1, 9999);

                    swErrors = new StreamWriter(@"c:\skidata\bin\CcGuestCardError_" + rndNumber.ToString("0000") + "_" + DateTime.Today.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".log", true);
                    swErrors.AutoFlush = true;
                }

                swErrors.WriteLine(DateTime.Now.ToString("o") + ": " + log + "\r\n");
            }
            catch (Exception)
            { }
        }


        // setup function...
        public static void Setup(int checkpointId)
        {
            // Kept for the daily trace file name and for the keep-alive ids.
            globalCheckpointId = checkpointId;

            string traceFolder = @"c:\skidata\trace\";

            // Without a loaded config the trace and emergency files fall back to the fixed trace
            // folder.
            if (ccConfigFileLoaded)
                traceFolder = ccGuestCardConfig.ccGuestCardSetting.LogDirectory;

            // Both file names are appended directly to the folder, so it needs a trailing
            // backslash.
            if (!traceFolder.EndsWith("\\"))
                traceFolder += "\\";

            // Checkpoint 7 gives "CcGuestCardCheckEngine_7_yyyyMMdd.log" in append mode. A failure
            // to open it is not caught here and propagates to the caller.
            sw = new StreamWriter(traceFolder + "CcGuestCardCheckEngine_" + checkpointId + "_" + DateTime.Today.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".log", true);
            sw.AutoFlush = true;
            // Trace stays silent until this is set.
            traceOk = true;
            traceFileDate = DateTime.Today;

            if (!ccConfigFileLoaded)
                Trace("+++++++++ WARNING: Setup running, but no config file found. GuestCardCheckEngine not working! CapCorn LOG files located in c:\\skidata\\trace\\ folder.");

            // file: ccEmergencyList - create empty file, if not already exists

            ccEmergencyListFilePath = traceFolder + "CcEmergencyList_" + checkpointId + ".xml";

            // An existing list is left untouched, so transactions pending from an earlier run
            // survive a restart.
            try
            {
                if (!File.Exists(ccEmergencyListFilePath))
                {
                    // An empty TransactionList is written so later reads always find valid XML to
                    // deserialize.
                    string serializedTransactionList = XmlSerialization.SerializeObjectToXML(new TransactionList());

                    lock (LockEmergencyFile)
                    {
                        using (StreamWriter sw = File.CreateText(ccEmergencyListFilePath))
                        {
                            sw.Write(serializedTransactionList);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace("EXCEPTION creating  ccEmergencyList-File - Exception=" + ex.Message);
                // Returning before setupRun is set leaves keep-alives and emergency processing
                // disabled.
                return;
            }

            setupRun = true;

            // This first keep-alive runs synchronously on the caller's thread, so Setup can block
            // for two posts plus the five-second retry pause.
            if (ccConfigFileLoaded)
            {
                // send keepAlive when check engine starts...
                SendKeepAlive();

                Trace("Setup function run successfully...");
            }
        }
        
        
        /// <summary>
        /// Appends a timestamped line to the daily trace file and swallows all exceptions. When the
        /// date has passed traceFileDate, it first closes the old writer and opens a new one named
        /// for today.
        /// </summary>
        public static void Trace(string output)
        {
            if (!traceOk)
                return;

            try
            {
                // For example, a writer opened yesterday triggers a switch on the first Trace call
                // after midnight.
                if (traceFileDate < DateTime.Today)
                {
                    string logDir = @"c:\skidata\trace\";

                    if (ccConfigFileLoaded)
                        logDir = ccGuestCardConfig.ccGuestCardSetting.LogDirectory;

                    if (!logDir.EndsWith("\\"))
                        logDir += "\\";

                    sw?.Dispose();
                    sw = new StreamWriter(logDir + "CcGuestCardCheckEngine_" + globalCheckpointId + "_" + DateTime.Today.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".log", true);
                    sw.AutoFlush = true;
                    traceFileDate = DateTime.Today;
                }

                sw.WriteLine(DateTime.Now.ToString("o") + ": " + output);
            }
            catch (Exception)
            { }
        }


        /// <summary>
        /// Appends a transaction to the emergency list file by reading, deserializing, adding and
        /// rewriting the whole file. The method has no await, so its work runs synchronously, and
        /// read or parse errors fault the returned task.
        /// </summary>
        public static async Task WriteTransactionToEmergencyList(Transaction transaction)
        {
            // When setup or config is incomplete, the write still goes ahead if the file path is
            // set and the file exists.
            if (!setupRun || !ccConfigFileLoaded)
            {
                if (string.IsNullOrWhiteSpace(ccEmergencyListFilePath) || !File.Exists(ccEmergencyListFilePath))
                {
                    Trace("xxxxxxxxxxx ERROR writing transaction to emergency list \"" + ccEmergencyListFilePath + "\" xxxxxxxxxxx");
                    return;
                }
            }

            // The whole read-add-rewrite is held under one lock so two concurrent writers cannot
            // each drop the other's entry.
            lock (LockEmergencyFile)
            {
                string serializedTransactionList = "";

                using (StreamReader sr = new StreamReader(ccEmergencyListFilePath))
                {
                    serializedTransactionList = sr.ReadToEnd();
                }

                TransactionList deSerializedTransactionList = (TransactionList)XmlSerialization.DeserializeXmlTo(serializedTransactionList, typeof(TransactionList));
                // No duplicate check is made, so adding the same transaction twice stores it
                // twice.
                deSerializedTransactionList.transactions.Add(transaction);

                using (StreamWriter sw = new StreamWriter(ccEmergencyListFilePath))
                {
                    sw.Write(XmlSerialization.SerializeObjectToXML(deSerializedTransactionList));
                }
            }

            // log message...
            Trace("Transaction " + transaction.transactionId + ", imag=" + transaction.ticketCheck.imageOrBarCode + ", cktm=" + transaction.ticketCheck.cktm + ", ccid=" + transaction.ticketCheck.ccid + ", pinc=" + transaction.ticketCheck.pincode + ", cpid=" + transaction.ticketCheck.checkpointId + "  successfully written to emergency-list.");
        }


        /// <summary>
        /// Removes every stored entry whose eight ticketCheck fields all equal the given
        /// transaction's. transactionId is not compared, and all duplicates go at once. Read, parse
        /// and write errors propagate to the caller.
        /// </summary>
        public static void RemoveTransactionFromEmergencyList(Transaction transaction)
        {
            if (!setupRun || !ccConfigFileLoaded)
            {
                if (string.IsNullOrWhiteSpace(ccEmergencyListFilePath) || !File.Exists(ccEmergencyListFilePath))
                {
                    Trace("xxxxxxxxxxx ERROR deleting transaction from emergency list \"" + ccEmergencyListFilePath + "\" xxxxxxxxxxx");
                    return;
                }
            }

            lock (LockEmergencyFile)
            {
                string serializedTransactionList = "";

                using (StreamReader sr = new StreamReader(ccEmergencyListFilePath))
                {
                    serializedTransactionList = sr.ReadToEnd();
                }

                TransactionList deSerializedTransactionList = (TransactionList)XmlSerialization.DeserializeXmlTo(serializedTransactionList, typeof(TransactionList));
                // An entry is kept if any one field differs. Flag is one of them, so a caller must
                // pass the flag value the entry was stored with.
                deSerializedTransactionList.transactions = deSerializedTransactionList.transactions.Where(x => x.ticketCheck.imageOrBarCode != transaction.ticketCheck.imageOrBarCode || x.ticketCheck.ccid != transaction.ticketCheck.ccid || x.ticketCheck.pincode != transaction.ticketCheck.pincode ||
                                                                                                               x.ticketCheck.checkpointId != transaction.ticketCheck.checkpointId || x.ticketCheck.chipId != transaction.ticketCheck.chipId || x.ticketCheck.deviceType != transaction.ticketCheck.deviceType ||
                                                                                                               x.ticketCheck.flag != transaction.ticketCheck.flag || x.ticketCheck.cktm != transaction.ticketCheck.cktm).ToList();

                using (StreamWriter sw = new StreamWriter(ccEmergencyListFilePath))
                {
                    sw.Write(XmlSerialization.SerializeObjectToXML(deSerializedTransactionList));
                }
            }

            // log message...
            Trace("Transaction " + transaction.transactionId + ", imag=" + transaction.ticketCheck.imageOrBarCode + ", cktm=" + transaction.ticketCheck.cktm + ", ccid=" + transaction.ticketCheck.ccid + ", pinc=" + transaction.ticketCheck.pincode + ", cpid=" + transaction.ticketCheck.checkpointId + "  successfully removed from emergency-list.");
        }


        /// <summary>
        /// Each tick starts a new thread, so the timer thread is not held for the length of a
        /// replay pass.
        /// </summary>
        private static void OnCheckEmergencyList(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            Thread t = new Thread(ProcessEmergencyList);
            t.Start();
        }

        private static void OnSendKeepAlive(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            Thread t = new Thread(SendKeepAlive);
            t.Start();
        }

        /// <summary>
        /// Builds a keep-alive request and posts it to the server, retrying once after five seconds
        /// on failure. The result is not used further.
        /// </summary>
        private static void SendKeepAlive()
        {
            if (!setupRun || !ccConfigFileLoaded)
                return;

            Reader transfer = new Reader();

            KeepAlive keepAlive = new KeepAlive();

            // Anything but true, including false, takes the single-partner branch with the
            // configured ccid and pincode.
            if (!(ccGuestCardConfig.ccGuestCardSetting.SeveralPartners == true))
            {
                keepAlive.ccid = ccGuestCardConfig.ccGuestCardSetting.ccid;
                keepAlive.pincode = ccGuestCardConfig.ccGuestCardSetting.pinc;
            }
            else
            {
                keepAlive.ccid = globalCheckpointId; // if SeveralPartners, then every partner has his own ccId, which is the globalCheckpointId...
                keepAlive.pincode = 0;
            }

            keepAlive.checkpointId = globalCheckpointId;
            keepAlive.deviceType = 3;

            transfer.keepAlive = keepAlive;

            string serializedTransferToCapServer = GetXmlForCapServerFromKeepAlive(transfer);
            // The timeout is doubled, so the default Timeout of 1000 gives 2000.
            KeepAliveResult cardCheckResultFromServer = ExternalCommunication.PostKeepAliveToServer(appSettingsServerUrl, serializedTransferToCapServer, ccGuestCardConfig.ccGuestCardSetting.Timeout * 2);

            // A null result or -9999 counts as a transmission failure. The retry's result is not
            // checked again.
            if (cardCheckResultFromServer == null || cardCheckResultFromServer.result == -9999)
            {
                // transmition error, try again...
                Thread.Sleep(5000);
                cardCheckResultFromServer = ExternalCommunication.PostKeepAliveToServer(appSettingsServerUrl, serializedTransferToCapServer, ccGuestCardConfig.ccGuestCardSetting.Timeout * 2);
            }
        }


        /// <summary>
        /// This function is called every x minutes from the emergency timer. 
        /// The emergency-list-file with old transactions is read. 
        /// The file is deserialized and the transactions are send to the capCorn server. 
        /// If answer from server=OK  - The transaction is removed from the list and then the file is saved again.
        /// </summary>
        private static void ProcessEmergencyList()
        {
            // Replays each stored transaction to the server and removes it once the server
            // answers. Entries older than OfflineTransactionsValidity minutes are dropped without
            // being sent.
            if (!setupRun || !ccConfigFileLoaded)
                return;

            string serializedContentEmergencyList = "";

            try
            {
                // Only the file read is locked. The loop works on this snapshot while each removal
                // takes the lock again and rewrites the file.
                lock (LockEmergencyFile)
                {
                    using (StreamReader sr = new StreamReader(ccEmergencyListFilePath))
                    {
                        serializedContentEmergencyList = sr.ReadToEnd();
                    }
                }

                TransactionList deSerializedEmergencyList = (TransactionList)XmlSerialization.DeserializeXmlTo(serializedContentEmergencyList, typeof(TransactionList));

                try
                {
                    foreach (Transaction trans in deSerializedEmergencyList.transactions)
                    {
                        // An entry 200000 minutes old stays under the default 259200 and is sent.
                        // Convert.ToDateTime parses cktm with the current culture, and a value it
                        // cannot parse throws into the inner catch, which ends the pass.
                        if ((DateTime.Now - Convert.ToDateTime(trans.ticketCheck.cktm)).TotalMinutes > ccGuestCardConfig.ccGuestCardSetting.OfflineTransactionsValidity)
                        {
                            // An expired entry is removed with its stored flag, which the removal
                            // match requires.
                            RemoveTransactionFromEmergencyList(trans);
                            Thread.Sleep(50);
                        }
                        else
                        {
                            // Flag 3 is sent to the server, and the flag is set back to 0 before
                            // removal because removal matches on flag.
                            trans.ticketCheck.flag = 3;

                            string serializedTransferToCapServer = GetXmlForCapServerFromTransaction(trans);

                            ccCheckResult cardCheckResultFromServer = ExternalCommunication.PostDataToServer(appSettingsServerUrl, serializedTransferToCapServer, ccGuestCardConfig.ccGuestCardSetting.Timeout * 2);   // send transaction to capcorn server...

                            // On failure the entry stays in the file and is tried again on the
                            // next tick.
                            if (cardCheckResultFromServer != null && cardCheckResultFromServer.result != -9999) // capCorn server data transmition was OK
                            {
                                trans.ticketCheck.flag = 0;
                                RemoveTransactionFromEmergencyList(trans);

                                // Important - if emergency list is running, then tell KeepAlive timer, that another data package was send. 
                                // With this change the timer is again 0 and the next keepAlive is send from scratch...
                                if (keepAliveTimer != null && keepAliveTimer.Enabled)
                                {
                                    // Stopping and restarting restarts the keep-alive countdown,
                                    // since a successful post has just reached the server.
                                    keepAliveTimer.Stop();
                                    keepAliveTimer.Start();
                                }
                            }

                            // Pauses between posts so a long backlog is sent at a limited rate.
                            Thread.Sleep(500);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace("xxxxxxxxxxxxx EXCEPTION ProcessEmergencyList: " + ex.Message + " xxxxxxxxxxxxx");
                }
            }
            catch (Exception ex)
            {
                Trace("xxxxxxxxxxxxx EXCEPTION reading emergency list: " + ex.Message + " xxxxxxxxxxxxx");
            }
        }


        /// <summary>
        /// Serializes the transaction and swaps its utf-8 declaration for a windows-1252 one. It
        /// then wraps the body in soap:Envelope and soap:Body tags for posting to the server.
        /// </summary>
        public static string GetXmlForCapServerFromTransaction(Transaction transaction)
        {
            string serializedTransaction = XmlSerialization.SerializeObjectToXML(transaction);

            // Replace only matches the exact declaration string, and the matched text is turned
            // into a single space.
            serializedTransaction = serializedTransaction.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", " ");
            serializedTransaction = serializedTransaction.Insert(0, @"<?xml version=""1.0"" encoding=""windows-1252"" standalone=""yes"" ?><soap:Envelope><soap:Body>");
            serializedTransaction = serializedTransaction + @"</soap:Body></soap:Envelope>";

            return serializedTransaction;
        }
        
        /// <summary>
        /// Does the same wrapping as GetXmlForCapServerFromTransaction, but for a Reader that
        /// carries a keep-alive.
        /// </summary>
        public static string GetXmlForCapServerFromKeepAlive(Reader reader)
        {
            string serializedTransaction = XmlSerialization.SerializeObjectToXML(reader);

            serializedTransaction = serializedTransaction.Replace(@"<?xml version=""1.0"" encoding=""utf-8""?>", " ");
            serializedTransaction = serializedTransaction.Insert(0, @"<?xml version=""1.0"" encoding=""windows-1252"" standalone=""yes"" ?><soap:Envelope><soap:Body>");
            serializedTransaction = serializedTransaction + @"</soap:Body></soap:Envelope>";

            return serializedTransaction;
        }
    }
}
