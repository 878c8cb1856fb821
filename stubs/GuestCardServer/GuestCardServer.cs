// Stand-in for the guest-card server: answers the engine's ccTicketCheck and ccKeepAlive posts on
// <url>cccard from a guest-card data file (card serial or barcode;first day;last day;guest name).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using ValteLix.DataClasses.CapCorn;

namespace ValteLix.GuestCardServer
{
    public class GuestCardServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string cardFile;
        private readonly TextWriter log;

        public GuestCardServer(string url, string cardFile, TextWriter log)
        {
            this.cardFile = cardFile;
            this.log = log;
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new GuestCardServer(args[0], args[1], Console.Out))
            {
                Console.WriteLine("Gästekarten-Server läuft auf " + args[0] + "cccard");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // listener closed
                }

                string request;
                using (StreamReader sr = new StreamReader(context.Request.InputStream, Encoding.GetEncoding(1252)))
                {
                    request = sr.ReadToEnd();
                }

                // The engine reads the reply as windows-1252 and looks for the result tags literally.
                byte[] reply = Encoding.GetEncoding(1252).GetBytes(@"<?xml version=""1.0"" encoding=""windows-1252"" standalone=""yes"" ?><soap:Envelope><soap:Body>" + Answer(request) + "</soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml";
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        private string Answer(string request)
        {
            if (request.Contains("<reader"))
            {
                KeepAlive keepAlive = ((Reader)Deserialize(request, "reader", typeof(Reader))).keepAlive;
                log.WriteLine("keep-alive: ccid=" + keepAlive.ccid + " pinc=" + keepAlive.pincode + " cpid=" + keepAlive.checkpointId);
                return "<ccKeepAliveResult><rslt>0</rslt></ccKeepAliveResult>";
            }

            TicketCheck check = ((Transaction)Deserialize(request, "transact", typeof(Transaction))).ticketCheck;
            DateTime day = DateTime.Parse(check.cktm, CultureInfo.InvariantCulture).Date;
            string[] card = File.ReadAllLines(cardFile).Select(x => x.Split(';')).FirstOrDefault(x => x.Length == 4 && x[0] == check.imageOrBarCode);

            int result = 0;
            string line1 = "Willkommen!";
            string line2 = card?[3];
            if (card == null)
            {
                result = -1;
                line1 = "Unbekannte Karte";
                line2 = "Keine Gästekarte";
            }
            else if (day < DateTime.Parse(card[1], CultureInfo.InvariantCulture) || day > DateTime.Parse(card[2], CultureInfo.InvariantCulture))
            {
                result = -2;
                line1 = "Karte ungültig";
                line2 = "gültig " + card[1] + " bis " + card[2];
            }

            log.WriteLine("ticket: ccid=" + check.ccid + " pinc=" + check.pincode + " cpid=" + check.checkpointId + " imag=" + check.imageOrBarCode + " chid=" + check.chipId + " flag=" + check.flag + " cktm=" + check.cktm + " -> rslt=" + result + " " + line1 + " / " + line2);
            return "<ccCheckResult><rslt>" + result + "</rslt><tdat>" + check.cktm + "</tdat><dsp1>" + SecurityElement.Escape(line1) + "</dsp1><dsp2>" + SecurityElement.Escape(line2) + "</dsp2></ccCheckResult>";
        }

        private static object Deserialize(string request, string tag, Type type)
        {
            int start = request.IndexOf("<" + tag);
            int end = request.IndexOf("</" + tag + ">") + tag.Length + 3;
            return XmlSerialization.DeserializeXmlTo(request.Substring(start, end - start), type);
        }
    }
}
