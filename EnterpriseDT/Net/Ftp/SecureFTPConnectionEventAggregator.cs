namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// EventAggregator for SecureFTPConnection: also passes on the clones' security events, so a
	/// pooled clone's server is validated by the handlers of the main connection.
	/// </summary>
	internal class SecureFTPConnectionEventAggregator : EventAggregator
	{
		private static string[] secureConnectionEvents;

		internal SecureFTPConnectionEventAggregator(ExFTPConnection master) : base(master)
		{
		}

		protected override string[] EventNames
		{
			get
			{
				if (secureConnectionEvents == null)
				{
					string[] names = base.EventNames;
					string[] all = new string[names.Length + 3];
					names.CopyTo(all, 0);
					all[names.Length] = "SecuringConnection";
					all[names.Length + 1] = "SecuredConnection";
					all[names.Length + 2] = "ValidatingServer";
					secureConnectionEvents = all;
				}
				return secureConnectionEvents;
			}
		}
	}
}
