/*
 * Holds a helper call's outcome: success flag, payload and error text.
 */
namespace Crypto.Lib {
    public class OperationResult
    {        
        public bool Success;
        public object Result;
        public string Message;
    }
}
