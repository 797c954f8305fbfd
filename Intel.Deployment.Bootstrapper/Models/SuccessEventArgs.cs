/*
 * Carries a completion result code, with Success derived from its sign.
 */
namespace Intel.Deployment.Bootstrapper.Models
{
    using System;

    public class SuccessEventArgs : EventArgs
    {
        public static readonly SuccessEventArgs Empty = new SuccessEventArgs(0);

        public bool Success { get; set; }
        public int ErrorCode { get; set; }

        public SuccessEventArgs(int errorCode)
        {
            this.ErrorCode = errorCode;
            this.Success = Succeeded(errorCode);
        }

        public static bool Succeeded(int errorCode)
        {
            // Zero and positive codes succeed; e.g. 0 and 1 succeed, -1 fails.
            return errorCode >= 0;
        }
    }
}
