/*
 * Token that is always current, so its entries stay until they are removed or cleared.
 */
namespace ElteLix.Library.Collections
{
	public class PerpetualLifetimeToken : IObjectLifetimeToken
	{
		public bool IsCurrent => true;

		public virtual void Renew()
		{
		}
	}
}
