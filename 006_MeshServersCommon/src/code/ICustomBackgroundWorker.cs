/*
 * A worker that processes items for a request and raises OnProcessingComplete with an
 * OperationResult. Initialize supplies a worker id, an item count, a per-item function of two
 * objects, and a function for completed items.
 */
using System;
using System.Threading.Tasks;

namespace MeshServersCommon.code
{
    public delegate void ProcessingCompleteHandler(OperationResult result);

    public interface ICustomBackgroundWorker
    {
        event ProcessingCompleteHandler OnProcessingComplete;
        Task<OperationResult> ProcessItem(string requestId, object item);
        void Initialize(Guid workerId, int itemCount, Func<object, object, OperationResult> processItemActivity, Func<object, OperationResult> processCompletedItemsActivity);
        void SetRequestDetails(string requestId, object details);
        DateTime GetCreationDate();
    }
}
