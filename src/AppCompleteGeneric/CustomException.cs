/*
 * A plain data-contract class that carries an error's type, message and description, serialized in
 * that order; both constructors set only the message, and the parameterless one sets "Unknown
 * error".
 */
using System.Runtime.Serialization;


namespace AppCompleteGeneric
{
	[DataContract]
	public class CustomException
	{
		private string errorType;
		private string errorMessage;
		private string errorDescription;

		public CustomException()
		{
			ErrorMessage = "Unknown error";
		}

		public CustomException(string message)
		{
			ErrorMessage = message;
		}

		[DataMember(Order = 0)]
		public string ErrorType
		{
			get { return errorType; }
			set { errorType = value; }
		}

		[DataMember(Order = 1)]
		public string ErrorMessage
		{
			get { return errorMessage; }
			set { errorMessage = value; }
		}

		[DataMember(Order = 2)]
		public string ErrorDescription
		{
			get { return errorDescription; }
			set { errorDescription = value; }
		}
	}
}
