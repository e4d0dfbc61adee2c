/*
 * Contract for asynchronously processing one Templified auto-print order request, cancellable by
 * token, and returning its result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalveTro.Services.AutoPrint
{
    public interface ITemplifiedAutoPrintOrderProcessor
    {
        Task<TemplifiedAutoPrintOrderProcessResult> ProcessAsync(TemplifiedAutoPrintOrderProcessRequest request, CancellationToken cancellationToken);
    }
}
