using System;

namespace ICSharpCode.SharpZipLib
{
    /// <summary>
    /// SharpZipBaseException is the base exception class for SharpZipLib.
    /// All library exceptions are derived from this.
    /// </summary>
    /// <remarks>NOTE: Not all exceptions thrown will be derived from this class.
    /// A variety of other exceptions are possible for example <see cref="ArgumentNullException"></see></remarks>
    public class SharpZipBaseException : ApplicationException
	{
		/// <summary>
		/// Initializes a new instance of the SharpZipBaseException class.
		/// </summary>
        public SharpZipBaseException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the SharpZipBaseException class witha specified error message.
		/// </summary>
		/// <param name="msg">The message describing the error.</param>
        public SharpZipBaseException(string msg) : base(msg)
		  {
		  }

		/// <summary>
		/// Initialise a new instance of SharpZipBaseException.
		/// </summary>
		/// <param name="message">A message describing the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception. If not null then
		/// the current exception is raised in the catch block of the inner exception.</param>
		public SharpZipBaseException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
