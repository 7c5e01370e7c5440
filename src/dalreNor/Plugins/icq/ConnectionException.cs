/*
 * Exception that only carries a message, for reporting a failed connection; it adds nothing to the
 * base class.
 */
using System;

namespace dalreNor.Plugins.icq
{
	//-------------------------------------------------------------------------
	// ConnectionException - исключение, выбрасываемое при ошибке подключения
	//-------------------------------------------------------------------------
	public class ConnectionException:System.ApplicationException
	{
		public ConnectionException(string message)
		:base(message)
		{
		}
	}
}
