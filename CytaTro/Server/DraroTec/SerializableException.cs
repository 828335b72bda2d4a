using System;

namespace CytaTro.Server.DraroTec
{
	/// <summary>
	/// The XML-serialisable record of an exception (Exception itself cannot be serialised) that
	/// responses carry as their error info.
	/// </summary>
	public class SerializableException
	{
		public SerializableException()
		{
		}

		public SerializableException(Exception exception)
		{
			ExceptionType = exception.GetType().FullName;
			Message = exception.Message;
			StackTrace = exception.StackTrace;
			if (exception.InnerException != null)
			{
				InnerException = new SerializableException(exception.InnerException);
			}
		}

		public string ExceptionType { get; set; }

		public string Message { get; set; }

		public string StackTrace { get; set; }

		public SerializableException InnerException { get; set; }

		public override string ToString()
		{
			return $"{ExceptionType}: {Message}";
		}
	}
}
