namespace Syslog {
	/// <summary>
	/// The facilities that are available.
	/// </summary>
	public enum Facility
	{
		/// <summary>
		/// Kernel messages
		/// </summary>
		Kernel = 0,
		/// <summary>
		/// User-level messages
		/// </summary>
		User = 1,
		/// <summary>
		/// Mail system
		/// </summary>
		Mail = 2,
		/// <summary>
		/// Service daemons
		/// </summary>
		Daemon = 3,
		/// <summary>
		/// Security/Autherization messages (Note 1)
		/// </summary>
		Auth = 4,
		/// <summary>
		/// Messages generated internally by Syslog
		/// </summary>
		Syslog = 5,
		/// <summary>
		/// Network news subsystem
		/// </summary>
		News = 7,
		//Pendiente
		PENDIENTE = 8,
		//Error in transaction
		ErrTran = 9

	}

}
