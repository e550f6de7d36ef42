/*
 * Token with a sliding expiry: each Renew sets the inherited expiry to UtcNow plus the span given
 * at construction.
 */
using System;

namespace ElteLix.Library.Collections
{
	public class RenewableLifetimeToken : AbsoluteLifetimeToken
	{
		private readonly TimeSpan renewableTimeSpan;

		public RenewableLifetimeToken(TimeSpan renewableTimeSpan)
			: base(renewableTimeSpan)
		{
			this.renewableTimeSpan = renewableTimeSpan;
		}

		public override void Renew()
		{
			this.absoluteTimeValue = DateTime.UtcNow + this.renewableTimeSpan;
		}
	}
}
