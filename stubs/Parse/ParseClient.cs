// Stand-in for the Parse SDK and server: ParseClient (takes the configuration and ignores it; the
// server runs in this process on the data folder, see LocalServer) and ParseException.
using System;

namespace Parse
{
	public class ParseClient
	{
		public class Configuration
		{
			public string ApplicationId { get; set; }
			public string WindowsKey { get; set; }
			public string Server { get; set; }
		}

		public static void Initialize(Configuration configuration)
		{
		}
	}

	public class ParseException : Exception
	{
		public enum ErrorCode
		{
			ObjectNotFound = 101,
			UsernameMissing = 200,
			PasswordMissing = 201,
			UsernameTaken = 202,
			EmailTaken = 203,
			EmailMissing = 204,
			EmailNotFound = 205,
			InvalidSessionToken = 209
		}

		public ParseException(ErrorCode code, string message) : base(message)
		{
			Code = code;
		}

		public ErrorCode Code { get; }
	}
}
