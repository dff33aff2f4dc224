/*
 * Exception carrying an optional mailbox error detail alongside the standard message and inner
 * exception.
 */
using System;

namespace ESIGenerator
{
    public class EtherCATmbxException : Exception
    {
        public EtherCATmbxException() : base() { }

        public EtherCATmbxException(string message) : base(message) { }

        public EtherCATmbxException(string message, Exception e) : base(message, e) { }

        /// <summary>
        /// No constructor sets this, so it holds the enum's default until a caller assigns it.
        /// </summary>
        public MbxErrorDetailEnum mbxErrorDetail
        {
            get;
            set;
        }
    }
}
