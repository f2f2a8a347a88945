/*
 * Reports that kernel evidence was lost, with a reason code.
 */
namespace LanteLin.Service.Drivers
{
    public interface IKernelEvidenceLossReporter
    {
        void ReportLoss(DriverReasonCode reason);
    }
}
