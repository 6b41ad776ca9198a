namespace WcfWebService
{
	using System;
	using System.Data.Linq.Mapping;

	/// <summary>
	/// The LINQ-to-SQL entity of the user table xaf_User (the designer output of DataClassesUser.dbml), with the
	/// columns the user library's schema (GladDBSchemaMgr) gives it. UserGuid identifies a user everywhere; the
	/// table's own UserId counter is left to the database.
	/// </summary>
	[Table(Name = "xaf_User")]
	public class xaf_User
	{
		[Column(IsPrimaryKey = true, CanBeNull = false)]
		public Guid UserGuid { get; set; }

		[Column(CanBeNull = false)]
		public string Email { get; set; }

		[Column(CanBeNull = false)]
		public string EmailLowerCase { get; set; }

		[Column(CanBeNull = false)]
		public string Password { get; set; }

		[Column]
		public string FirstName { get; set; }

		[Column]
		public string LastName { get; set; }

		[Column]
		public Guid DomainId { get; set; }

		[Column]
		public bool IsAdmin { get; set; }

		[Column]
		public bool IsRootAdmin { get; set; }

		[Column]
		public bool IsSubDomain { get; set; }

		[Column]
		public bool IsActivated { get; set; }

		[Column]
		public bool IsDeleted { get; set; }

		[Column]
		public string AssignedServer { get; set; }

		[Column]
		public DateTime Created { get; set; }

		[Column]
		public DateTime LastVisit { get; set; }

		[Column]
		public string Description { get; set; }
	}
}
