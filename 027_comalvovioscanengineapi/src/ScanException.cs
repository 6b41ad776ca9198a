/// \file ScanException.cs
/// \brief Definition of the ScanException class 

namespace com.alvovio.scanengine.api
{
	/// \brief A ScanException is thrown to indicate unexpected exceptions in SMS for Servers processing.
	/// \ingroup API_CSharp
	public class ScanException : System.Exception
	{
		/// \brief See System.Exception documentation
		internal ScanException()
		{    
		}

		/// \brief See System.Exception documentation
		internal ScanException( string message )
			: base( message )
		{   
		}

		/// \brief See System.Exception documentation
		internal ScanException( string message, System.Exception inner )
			: base( message, inner )
		{   
		}
	}
}
