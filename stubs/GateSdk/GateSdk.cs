// Stand-in for the gate software's plug-in SDK, which no registry serves: only the types and
// members that the check engine uses, so that it compiles and a host can create and call it.
using System;
using System.Collections.Generic;

namespace SkiData.Ski.Access
{
    public enum LayerProperty
    {
        CashComputerId
    }

    public interface ICheckpoint
    {
        int Id { get; }
    }

    public interface IPermissionInfo
    {
        int SellingCompanyId { get; }

        int LayerProperty(LayerProperty property);
    }
}

namespace SkiData.Common.datatypes
{
    public interface IDataCarrier3
    {
        IEnumerable<SkiData.Ski.Access.IPermissionInfo> Permissions();

        int GetChipId();

        string GetDCSerialNumber();
    }
}

namespace SkiData.Common.checkresult
{
    public enum LightSignal
    {
        Red,
        Blue
    }

    public class Action
    {
        public string Text { get; private set; }
        public LightSignal Signal { get; private set; }

        public Action(string text, LightSignal signal)
        {
            Text = text;
            Signal = signal;
        }
    }

    public interface ITicketCheckResult
    {
        int TransactionId { get; }
        int Result { get; }
        Action Action { get; }
        Action ExtAction { get; }
    }

    public class TicketCheckResult : ITicketCheckResult
    {
        public int TransactionId { get; private set; }
        public int Result { get; private set; }
        public Action Action { get; private set; }
        public Action ExtAction { get; private set; }

        public TicketCheckResult(int transactionId, int result, Action action, Action extAction)
        {
            TransactionId = transactionId;
            Result = result;
            Action = action;
            ExtAction = extAction;
        }
    }
}

namespace SkiData.Common.CheckEngine
{
    public interface ICheck2
    {
        SkiData.Common.checkresult.ITicketCheckResult CheckTicket(SkiData.Common.datatypes.IDataCarrier3 dataCarrier, SkiData.Ski.Access.ICheckpoint checkpoint, DateTime readingTime, int transactionId);

        void Notify(int transactionId, int releases, int errorCode, bool bDependent);
    }
}
