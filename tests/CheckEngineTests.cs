using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using SkiData.Common.checkresult;
using ValteLix.DataClasses.CapCorn;
using ValteLix.GateHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValteLix.Tests
{
    // Each test runs the engine as the gate software does, in a working folder of its own, against
    // the guest-card server stand-in on a free port of 127.0.0.1.
    public class CheckEngineTests : IDisposable
    {
        /// <summary>
        /// Fixed path the engine reads its settings from, shared by every test and rewritten by
        /// each Engine call.
        /// </summary>
        private const string CfgFile = @"c:\skidata\bin\CcGuestCardSetting.cfg";
        private readonly string oldDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// Filled from the server's listener thread, which is why the constructor wraps it in
        /// TextWriter.Synchronized.
        /// </summary>
        private readonly StringWriter received = new StringWriter();
        private readonly GuestCardServer.GuestCardServer server;
        private readonly string settings;
        /// <summary>
        /// Mask 1 and company 5 match MaskNumber and the selling-company filter used below. Its
        /// validity ends today, and the card file lists it, so the online check can find it.
        /// </summary>
        private readonly string validBarcode = Barcode(1, 5, DateTime.Today);

        public CheckEngineTests()
        {
            // A fresh temp folder as the current directory keeps one test's card file and error
            // files away from the next; Dispose restores the old directory.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // LogDirectory in settings points here, and the engine writes its trace and emergency
            // lists into it.
            Directory.CreateDirectory(@"c:\skidata\trace\");
            File.WriteAllLines("guestcards.txt", new[] { "1234567890;2000-01-01;2099-12-31;Maria Huber", validBarcode + ";2000-01-01;2099-12-31;Anna Berger" });

            // Binding port 0 lets the system pick a free port. The listener is stopped again so
            // that the guest-card server can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            server = new GuestCardServer.GuestCardServer(url, Path.GetFullPath("guestcards.txt"), TextWriter.Synchronized(received));
            // Timeout 3000 is in milliseconds, as the keep-alive check in the first test shows for
            // the unit handling. MaskNumber 1 and BarcodePrefix 1 match Barcode(1, …) and its
            // leading "1".
            settings = "<CapcornId>100</CapcornId><CapcornPinCode>1234</CapcornPinCode><ServerUrl>" + url + @"</ServerUrl><LogDirectory>c:\skidata\trace\</LogDirectory><Timeout>3000</Timeout><MaskNumber>1</MaskNumber><BarcodePrefix>1</BarcodePrefix>";

            // Clearing these statics makes the next engine load its settings and run setup again
            // rather than reuse a previous test's state.
            Base.setupRun = false;
            Base.traceOk = false;
            Base.swErrors = null;
            Base.ccConfigFileLoaded = false;
        }

        public void Dispose()
        {
            server.Dispose();
            // Both timers are static and would otherwise fire into later tests. The emergency
            // timer is private, so reflection fetches it.
            Base.keepAliveTimer?.Dispose();
            ((System.Timers.Timer)typeof(Base).GetField("emergencyTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))?.Dispose();
            Environment.CurrentDirectory = oldDirectory;
        }

        private static CcGuestCardCheckEngine2 Engine(string setting)
        {
            // The engine has loaded this file by the time its constructor returns, as
            // Start_ValuesBelowOneGetDefaults checks right after Engine.
            File.WriteAllText(CfgFile, "<configuration><ccGuestCardSetting>" + setting + "</ccGuestCardSetting></configuration>");
            return new CcGuestCardCheckEngine2();
        }

        // Layout that CheckTicket decodes: prefix digit, then 19 digits of a 64-bit value with the
        // mask number in bits 1-2, the selling company in bits 3-8 and the validity day in bits 31-43.
        private static string Barcode(int mask, int company, DateTime validUntil)
        {
            // Days count from January 1 of the current twenty-year block: the year is divided by
            // 20 and multiplied by 20 in integer math, so every year of a block shares one start.
            long day = (long)(validUntil - new DateTime(DateTime.Today.Year / 20 * 20, 1, 1)).TotalDays;
            // D19 pads to 19 digits, so a barcode is always 20 characters. Mask 1, company 5 and
            // day 0 give 2305843009213693952 + 180143985094819840 = 2485986994308513792. With a
            // mask up to 3 the value stays positive.
            return "1" + ((long)mask << 61 | (long)company << 55 | day << 20).ToString("D19");
        }

        /// <summary>
        /// Transaction and checkpoint default to 1. Backlog reads the list for checkpoint 1.
        /// </summary>
        private static ITicketCheckResult Check(CcGuestCardCheckEngine2 engine, DataCarrier dataCarrier, int transactionId = 1, int checkpointId = 1)
        {
            return engine.CheckTicket(dataCarrier, new Checkpoint { Id = checkpointId }, DateTime.Now, transactionId);
        }

        private static List<Transaction> Backlog()
        {
            // The file name ends in the checkpoint id, as the test with checkpoint 2 shows.
            return ((TransactionList)XmlSerialization.DeserializeXmlTo(File.ReadAllText(@"c:\skidata\trace\CcEmergencyList_1.xml"), typeof(TransactionList))).transactions;
        }

        /// <summary>
        /// Action carries the first display line and ExtAction the second.
        /// </summary>
        private static void AssertShown(ITicketCheckResult result, int expected, LightSignal light, string line1, string line2)
        {
            Assert.Equal(expected, result.Result);
            Assert.Equal(light, result.Action.Signal);
            Assert.Equal(line1, result.Action.Text);
            Assert.Equal(line2, result.ExtAction.Text);
        }

        [Fact]
        public void Start_ValuesBelowOneGetDefaults()
        {
            // Timeout 0 and KeepAlive -1 are below one, so both take defaults of 1000 and 15. The
            // two settings left out take 259200 and 60. A keep-alive of 15 then becomes a timer
            // interval of 15 × 60 × 1000 = 900000 ms.
            Engine(settings.Replace("3000", "0") + "<KeepAlive>-1</KeepAlive>");

            CcGuestCardSetting loaded = Base.ccGuestCardConfig.ccGuestCardSetting;
            Assert.True(Base.ccConfigFileLoaded);
            Assert.Equal(new[] { 1000, 15, 259200, 60 }, new[] { loaded.Timeout, loaded.KeepAlive, loaded.OfflineTransactionsValidity, loaded.EmergencyTransactionsIntervall });
            Assert.Equal(15 * 60 * 1000, Base.keepAliveTimer.Interval);
        }

        [Fact]
        public void Start_MissingFileOrServerUrl_LogsErrorAndAnswersKonfigPruefen()
        {
            // Null stands for no settings file at all. The second case renames the ServerUrl tag
            // so that the value is missing.
            foreach (string setting in new[] { null, settings.Replace("<ServerUrl>", "<Server>").Replace("</ServerUrl>", "</Server>") })
            {
                // Clearing the error writer and deleting earlier error files lets each pass find
                // exactly one error file with Single.
                Base.swErrors = null;
                File.Delete(CfgFile);
                Array.ForEach(Directory.GetFiles(".", "*CcGuestCardError_*"), File.Delete);
                CcGuestCardCheckEngine2 engine = setting == null ? new CcGuestCardCheckEngine2() : Engine(setting);

                AssertShown(Check(engine, new DataCarrier("1234567890")), 0, LightSignal.Red, "CapCorn Error   Konfig prüfen!", "Fehler CapCorn Plugin Konfiguration! Konfig prüfen!");
                Assert.Contains(setting == null ? "CONFIG FILE NOT FOUND" : "ServerUrl", File.ReadAllText(Directory.GetFiles(".", "*CcGuestCardError_*").Single()));
            }
        }

        [Fact]
        public void Setup_FirstCheckWritesTraceAndEmptyBacklog_KeepsExistingBacklog_SendsKeepAlive()
        {
            CcGuestCardCheckEngine2 engine = Engine(settings);
            File.WriteAllText(@"c:\skidata\trace\CcEmergencyList_2.xml", "vorhanden");

            // The first check runs setup for checkpoint 1. Clearing setupRun forces setup again
            // for checkpoint 2, which must leave the existing list for that checkpoint untouched.
            Check(engine, null);
            Base.setupRun = false;
            Check(engine, null, 2, 2);

            Assert.True(File.Exists(@"c:\skidata\trace\CcGuestCardCheckEngine_1_" + DateTime.Today.ToString("yyyyMMdd") + ".log"));
            Assert.Empty(Backlog());
            Assert.Equal("vorhanden", File.ReadAllText(@"c:\skidata\trace\CcEmergencyList_2.xml"));
            // Setup sends a keep-alive carrying the ccid and pin code from settings.
            Assert.Contains("keep-alive: ccid=100 pinc=1234 cpid=1", received.ToString());
        }

        [Fact]
        public void ChipCheck_ShowsServerAnswer_FiltersCarriers_LetsThroughWhenServerIsDown()
        {
            CcGuestCardCheckEngine2 engine = Engine(settings + "<SellingCompanyIds><SellingCompany id=\"5\" /></SellingCompanyIds><CashComputerIds><CashComputer id=\"7\" /></CashComputerIds>");

            // Chip 12, company 5 and cash computer 7 pass every filter. The server's result 0 is
            // shown as 1 with a blue light and a second line built from its two lines, and the
            // ticket goes out with flag 2.
            AssertShown(Check(engine, new DataCarrier("1234567890", 12, 5, 7)), 1, LightSignal.Blue, "Willkommen!", "Willkommen! Maria Huber");
            Assert.Contains("imag=1234567890 chid=12 flag=2", received.ToString());
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
            // With two permissions, passing in either order shows that one matching permission is
            // enough.
            foreach (int[] companies in new[] { new[] { 6, 5 }, new[] { 5, 6 } })
            {
                DataCarrier twoPermissions = new DataCarrier("1234567890", 12, companies[0], 7);
                twoPermissions.PermissionList.Add(new Permission { SellingCompanyId = companies[1], CashComputerId = 7 });
                AssertShown(Check(engine, twoPermissions), 1, LightSignal.Blue, "Willkommen!", "Willkommen! Maria Huber");
            }
            DataCarrier noPermission = new DataCarrier("1234567890");
            noPermission.PermissionList.Clear();
            AssertShown(Check(engine, noPermission), 0, LightSignal.Red, "Nicht erlaubt!", " ");
            AssertShown(Check(engine, new DataCarrier("999", 12, 5, 7)), -1, LightSignal.Red, "Unbekannte Karte", "Unbekannte Karte Keine Gästekarte");
            // Chip 11, company 6 and cash computer 8 each miss one filter and are refused with 0.
            foreach (DataCarrier other in new[] { new DataCarrier("1234567890", 11, 5, 7), new DataCarrier("1234567890", 12, 6, 7), new DataCarrier("1234567890", 12, 5, 8) })
                AssertShown(Check(engine, other), 0, LightSignal.Red, "Keine Gästekarte", "Keine Gästekarte ");
            AssertShown(Check(engine, null), 0, LightSignal.Red, "DataCarrier  ist leer!", "DataCarrier  ist leer!");

            // With the server gone, the chip is let through with 1 after the timeout and a
            // no-answer text.
            server.Dispose();
            AssertShown(Check(engine, new DataCarrier("1234567890", 12, 5, 7)), 1, LightSignal.Blue, "Kein Ergebnis vom Gästekartensystem!", "Kein Ergebnis vom Gästekartensystem! ");
        }

        [Fact]
        public void Notify_ReleaseSendsFlag0_OrWritesBacklogWhenServerIsDown()
        {
            CcGuestCardCheckEngine2 engine = Engine(settings);
            Check(engine, new DataCarrier("1234567890"));

            // Zero releases sends nothing. One release resends the checked ticket with flag 0.
            // When the server is down, that ticket goes to the emergency list.
            engine.Notify(1, 0, 0, false);
            Assert.DoesNotContain("flag=0", received.ToString());
            engine.Notify(1, 1, 0, false);
            Assert.Contains("imag=1234567890 chid=12 flag=0", received.ToString());

            server.Dispose();
            engine.Notify(1, 1, 0, false);
            Assert.Equal("1234567890", Backlog().Single().ticketCheck.imageOrBarCode);
        }

        [Fact]
        public void BarcodeOnline_SendsChid13_RefusesForeignBarcodes()
        {
            CcGuestCardCheckEngine2 engine = Engine(settings + "<CapCornBarcode>true</CapCornBarcode><SellingCompanyIds><SellingCompany id=\"5\" /></SellingCompanyIds>");

            // With the barcode option on, a barcode goes to the server with chip id 13 and flag 0,
            // and the first line is padded to 16 characters.
            AssertShown(Check(engine, new DataCarrier(validBarcode)), 1, LightSignal.Blue, "Willkommen!     ", "CapCorn Ticket: Anna Berger");
            Assert.Contains("imag=" + validBarcode + " chid=13 flag=0", received.ToString());
            // A barcode for tomorrow decodes fine but is not in the card file, so the server's -1
            // comes through.
            AssertShown(Check(engine, new DataCarrier(Barcode(1, 5, DateTime.Today.AddDays(1)))), -1, LightSignal.Red, "Unbekannte KarteKeine Gästekarte", "Unbekannte Karte Keine Gästekarte");
            // Wrong prefix, no prefix (19 characters), mask 2, company 6 and non-digits are each
            // refused locally with 0.
            foreach (string foreign in new[] { "2" + validBarcode.Substring(1), validBarcode.Substring(1), Barcode(2, 5, DateTime.Today), Barcode(1, 6, DateTime.Today), "1ABCDEFGHIJKLMNOPQRS" })
                AssertShown(Check(engine, new DataCarrier(foreign)), 0, LightSignal.Red, "Keine Gästekarte", "Keine Gästekarte");
        }

        [Fact]
        public void BarcodeOffline_ValidDayLetsThroughIntoBacklog_PastDayIsRefused()
        {
            CcGuestCardCheckEngine2 engine = Engine(settings + "<CapCornBarcode>true</CapCornBarcode>");
            // Setup runs while the server is up. Only the checks after Dispose are offline.
            Check(engine, null);
            server.Dispose();

            // Offline, the validity day decoded from the barcode decides the result. Today passes
            // with 1, and the check is queued in the backlog.
            AssertShown(Check(engine, new DataCarrier(validBarcode)), 1, LightSignal.Blue, "KARTE GÜLTIG    ", "NOTBETRIEB! Karte gültig bis " + DateTime.Today.ToString("dd.MM.yy"));
            string yesterday = DateTime.Today.AddDays(-1).ToString("dd.MM.yy");
            // A day already past is refused with -1 and is not queued, so Backlog holds only the
            // valid barcode.
            AssertShown(Check(engine, new DataCarrier(Barcode(1, 5, DateTime.Today.AddDays(-1)))), -1, LightSignal.Red, "VERFALLEN       AM " + yesterday, "NOTBETRIEB! Verfallen am " + yesterday);
            Assert.Equal(validBarcode, Backlog().Single().ticketCheck.imageOrBarCode);
        }

        [Fact]
        public void Backlog_ResendsWithFlag3_DropsExpiredEntries()
        {
            // An interval of 1 and a validity of 60 make this test expect the entry ten minutes
            // old to be resent and the one two hours old to be dropped.
            Check(Engine(settings + "<EmergencyTransactionsIntervall>1</EmergencyTransactionsIntervall><OfflineTransactionsValidity>60</OfflineTransactionsValidity>"), null);
            foreach (string[] entry in new[] { new[] { "1234567890", DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss") }, new[] { "5555", DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss") } })
                Base.WriteTransactionToEmergencyList(new Transaction { ticketCheck = new TicketCheck { ccid = 100, pincode = 1234, checkpointId = 1, imageOrBarCode = entry[0], chipId = 12, deviceType = 3, cktm = entry[1], cktmSpecified = true } });

            // Polls once a second for up to 90 seconds until the timer has emptied the list.
            for (int i = 0; i < 90 && Backlog().Any(); i++)
                Thread.Sleep(1000);

            Assert.Empty(Backlog());
            Assert.Contains("imag=1234567890 chid=12 flag=3", received.ToString());
            Assert.DoesNotContain("imag=5555", received.ToString());
            // Running ProcessEmergencyList with the list file deleted must not throw, or Invoke
            // would fail the test.
            File.Delete(@"c:\skidata\trace\CcEmergencyList_1.xml");
            typeof(Base).GetMethod("ProcessEmergencyList", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void KeepAlive_SeveralPartnersSendsCheckpointAsCcid()
        {
            // With SeveralPartners on, the keep-alive sends checkpoint 7 as ccid and pin code 0.
            Check(Engine(settings + "<SeveralPartners>true</SeveralPartners>"), null, 1, 7);

            Assert.Contains("keep-alive: ccid=7 pinc=0 cpid=7", received.ToString());
        }
    }
}
