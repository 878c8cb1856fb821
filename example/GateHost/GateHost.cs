// Stand-in for the gate software: creates the check engine as the gate software does, calls
// CheckTicket for each ticket read from standard input and Notify when the turnstile turned.
using System;
using System.Collections.Generic;
using SkiData.Common.checkresult;
using SkiData.Common.datatypes;
using SkiData.Ski.Access;

namespace ValteLix.GateHost
{
    public class Checkpoint : ICheckpoint
    {
        public int Id { get; set; }
    }

    public class Permission : IPermissionInfo
    {
        public int SellingCompanyId { get; set; }
        public int CashComputerId { get; set; }

        /// <summary>
        /// Ignores which property is asked for and always returns CashComputerId, so the cash
        /// computer id is the only layer value this host can supply.
        /// </summary>
        public int LayerProperty(LayerProperty property)
        {
            return CashComputerId;
        }
    }

    public class DataCarrier : IDataCarrier3
    {
        private readonly string serialNumber;
        private readonly int chipId;

        /// <summary>
        /// Exposed as a mutable list so that callers can add or clear permissions after
        /// construction; Permissions returns this same list.
        /// </summary>
        public List<IPermissionInfo> PermissionList { get; } = new List<IPermissionInfo>();

        /// <summary>
        /// Without further arguments the carrier has chip id 12 and exactly one permission with
        /// selling company 0 and cash computer 0.
        /// </summary>
        public DataCarrier(string serialNumber, int chipId = 12, int sellingCompanyId = 0, int cashComputerId = 0)
        {
            this.serialNumber = serialNumber;
            this.chipId = chipId;
            PermissionList.Add(new Permission { SellingCompanyId = sellingCompanyId, CashComputerId = cashComputerId });
        }

        public IEnumerable<IPermissionInfo> Permissions()
        {
            return PermissionList;
        }

        public int GetChipId()
        {
            return chipId;
        }

        public string GetDCSerialNumber()
        {
            return serialNumber;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            CcGuestCardCheckEngine2 engine = new CcGuestCardCheckEngine2();
            // The checkpoint id comes from the first command-line argument, which must be present
            // and numeric.
            Checkpoint checkpoint = new Checkpoint { Id = Convert.ToInt32(args[0]) };
            int transactionId = 0;

            Console.WriteLine("Kartennummer oder Barcode [Chip-ID [Verkaufsstelle [Kassenrechner]]] je Zeile, leere Zeile = kein Datenträger:");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Incremented before each check, so the first ticket gets id 1 and Notify below
                // reports the release under the same id as its check.
                transactionId++;
                // A line such as "1234567890 12 5 7" gives serial 1234567890, chip 12, selling
                // company 5 and cash computer 7. Missing fields default to 12, 0 and 0. A blank
                // line passes a null carrier. A non-numeric field makes Convert throw.
                string[] read = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int Number(int index, int missing) => read.Length > index ? Convert.ToInt32(read[index]) : missing;
                DataCarrier dataCarrier = read.Length == 0 ? null : new DataCarrier(read[0], Number(1, 12), Number(2, 0), Number(3, 0));

                ITicketCheckResult result = engine.CheckTicket(dataCarrier, checkpoint, DateTime.Now, transactionId);
                Console.WriteLine("Ergebnis " + result.Result + ", " + result.Action.Signal + ": \"" + result.Action.Text + "\" / \"" + result.ExtAction.Text + "\"");

                // A result above zero counts as a passage, so one release with error code 0 is
                // reported. Other results report nothing.
                if (result.Result > 0)
                    engine.Notify(transactionId, 1, 0, false);
            }
        }
    }
}
