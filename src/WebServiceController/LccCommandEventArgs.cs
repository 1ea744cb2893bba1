/*
 * Carries a reply either as text or as raw bytes; each constructor fills only its own property and
 * leaves the other null.
 */
using System;

namespace WebServiceController
{
    public class LccCommandEventArgs : EventArgs
    {
        public string result { get; set; }
        public byte[] resultByte { get; set; }

        public LccCommandEventArgs(string result)
        {
            this.result = result;
        }

        public LccCommandEventArgs(byte[] result)
        {
            resultByte = result;
        }
    }
}
