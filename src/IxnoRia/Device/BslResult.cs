/*
 * Immutable outcome of one BSL exchange: Ok always pairs success with BslMessage.Success, while
 * Failed carries the controller's status or NoAnswer.
 */
namespace IxnoRia.Device
{
    /// <summary>A reply from the USB BSL: a message status and, for data responses, payload bytes.</summary>
    internal sealed class BslResult
    {
        public bool Succeeded { get; private set; }
        public BslMessage Message { get; private set; }
        /// <summary>
        /// Null for status replies, fast writes and failures; otherwise holds the bytes after the
        /// response-type byte of a data reply.
        /// </summary>
        public byte[] Data { get; private set; }

        private BslResult(bool succeeded, BslMessage message, byte[] data)
        {
            Succeeded = succeeded;
            Message = message;
            Data = data;
        }

        public static BslResult Ok(byte[] data)
        {
            return new BslResult(true, BslMessage.Success, data);
        }

        public static BslResult Failed(BslMessage message, byte[] data)
        {
            return new BslResult(false, message, data);
        }
    }
}
