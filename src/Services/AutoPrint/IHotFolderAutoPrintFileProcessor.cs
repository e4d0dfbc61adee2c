/*
 * Contract for asynchronously processing one hot-folder auto-print file request, cancellable by
 * token, and returning its result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalveTro.Services.AutoPrint
{
    public interface IHotFolderAutoPrintFileProcessor
    {
        Task<HotFolderAutoPrintFileProcessResult> ProcessAsync(HotFolderAutoPrintFileProcessRequest request, CancellationToken cancellationToken);
    }
}
