using System;
using System.Runtime.InteropServices;

namespace Belledex 
{
    public class Error
    {
        public int Code { get; private set; }

        /// <summary>
        /// The error domain for all errors regarding the camera.
        /// </summary>
        internal const string CameraErrorDomain = "com.belledex.unity.camera";

        /// <summary>
        /// The error domain for all errors regarding plugins.
        /// </summary>
        internal const string PluginErrorDomain = "com.belledex.unity.plugin";

        public string Domain { get; private set; }

        public string Message { get; private set; }

        public Error UnderlyingError { get; private set; }

        /// <summary>
        /// Turns a native array of errorCount BridgeError structs into a linked chain. Element 0
        /// fills this object, and each later element becomes the UnderlyingError of the one before
        /// it. If errorCount is 0, every field keeps its default and Code is 0.
        /// </summary>
        internal Error(int errorCount, IntPtr errorData)
        {
            Error currentError = this;
            // marshal the underlying errors to BridgeError structs
            for (int i = 0; i < errorCount; i++)
            {
                // Each element's address is the base plus i times the struct size. With a size of
                // 24 bytes, element 2 starts 48 bytes in.
                var bridgeError =
                    (BridgeError) Marshal.PtrToStructure(new IntPtr(errorData.ToInt64() + i * (Marshal.SizeOf(typeof (BridgeError)))), typeof (BridgeError));

                currentError.Code = bridgeError.Code;
                currentError.Domain = bridgeError.Domain;
                currentError.Message = bridgeError.Message;
                // add underlying error if there is one, otherwise set underlying error to null
                if (i != errorCount - 1)
                {
                    Error underlyingError = new Error();
                    currentError.UnderlyingError = underlyingError;
                    currentError = underlyingError;
                }
                else
                {
                    currentError.UnderlyingError = null;
                }
            }
        }

        public Error(int errorCode, string errorDomain, string errorMessage)
        {
            Code = errorCode;
            Domain = errorDomain;
            Message = errorMessage;
            UnderlyingError = null;
        }

        /// <summary>
        /// Used only as an empty link in the chain, to be filled in on the next loop pass.
        /// </summary>
        private Error()
        {
            Code = 0;
            Domain = null;
            Message = null;
            UnderlyingError = null;
        }
    }
}
