using System;

namespace ElraDor
{
    /// <summary>
    /// An error with a stable exit code. Thrown only from the HEADLESS path — the GUI
    /// reports errors in its own window.
    /// </summary>
    public sealed class SetupException : Exception
    {
        /// <summary>
        /// Set once in the constructor; this is the stable exit code the summary describes.
        /// </summary>
        public int Code { get; }
        public SetupException(int code, string message, Exception? inner = null)
            : base(message, inner) => Code = code;
    }
}
