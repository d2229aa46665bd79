/*
 * Point storage for returns: reads a balance, inserts a deduction flow whose returned id and
 * serial number InsertReturnDeductPointRecord takes, and updates card points.
 */
namespace ELROLIN.Common.Web.Services.ReturnOrderPoint
{
    public interface IReturnOrderPointStore
    {
        int GetPointBalance(long userId);
        
        (long flowId, string flowSerialNo) InsertReturnDeductPointFlow(long userId, int num, int balanceAfter, string returnSerialNo, long returnOrderId);

        void InsertReturnDeductPointRecord(long userId, int num, long flowId, string flowSerialNo, string content);

        void UpdateMemberCardPoint(long userId, int point);
    }
}
