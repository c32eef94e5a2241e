/*
 * Carries a user name, domain, password, AdminORName and a requested operation (cancel, start, or
 * fetch a ready result), and converts to and from an ExpandoObject so FromExpando can rebuild what
 * ToExpando produced.
 */
using System.Dynamic;

namespace DalriMex.Core.Messages
{
	public class PushNotificationRequestMessage : MessageBase
	{
		public string Username { get; set; }
		public string Domain { get; set; }
		public string Password { get; set; }
		public string AdminORName { get; set; }

		public enum CallReason
		{
			Cancel = 0,
			Start = 1,
			GetResultIfReady = 2
		}

		public CallReason Operation { get; set; }

		/// <summary>
		/// Reading a member that the expando lacks fails at runtime.
		/// </summary>
		public PushNotificationRequestMessage(dynamic expandoVersion)
		{
			FromExpando(expandoVersion);
		}

		public PushNotificationRequestMessage()
		{
		}

		public override void FromExpando(dynamic expandoVersion)
		{
			Username = (string)expandoVersion.Username;
			Domain = (string)expandoVersion.Domain;
			Password = (string)expandoVersion.Password;
			AdminORName = (string)expandoVersion.AdminORName;
			Operation = (CallReason)expandoVersion.Operation;
		}

		public override dynamic ToExpando()
		{
			dynamic expandoVersion = new ExpandoObject();

			expandoVersion.Username = Username;
			expandoVersion.Domain = Domain;
			expandoVersion.Password = Password;
			expandoVersion.AdminORName = AdminORName;
			// Stored as a byte, which FromExpando casts back to CallReason.
			expandoVersion.Operation = (byte)this.Operation;

			return expandoVersion;
		}
	}

}
