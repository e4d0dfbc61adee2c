/*
 * Contract for asynchronously processing one auto-print order request, cancellable by token, and
 * returning a result object.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalveTro.Services.AutoPrint
{
    public interface IAutoPrintOrderProcessor
    {
        Task<AutoPrintOrderProcessResult> ProcessAsync(AutoPrintOrderProcessRequest request, CancellationToken cancellationToken);
    }
}
