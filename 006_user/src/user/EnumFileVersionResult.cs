/*
 * Carries a list of FileVersionNode entries on top of the Result base, with no JSON or XML parsing
 * of its own.
 */
using System.Collections.Generic;

namespace user
{
	[global::System.Runtime.Serialization.DataContractAttribute(Namespace="")]
	public class EnumFileVersionResult: Result
	{
		private List<FileVersionNode> _vers;

		public EnumFileVersionResult() : base ()
		{
		}

		[global::System.Runtime.Serialization.DataMemberAttribute(Order=0)]
		public List<FileVersionNode> VersionList
		{
			get {return _vers;}
			set {_vers = value;}
		}

	}
}
