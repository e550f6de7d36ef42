/*
 * Lifetime token bound to an object through a weak reference: it stays current until that object
 * is collected, and Renew does nothing.
 */
using System;

namespace ElteLix.Library.Collections
{
    public class InstanceLifetimeToken : IObjectLifetimeToken
    {
        private readonly WeakReference instance;

        public InstanceLifetimeToken(object instance)
        {
            this.instance = new WeakReference(instance);
        }

        public bool IsCurrent => this.instance.IsAlive && this.instance.Target != null;

        public void Renew()
        {
        }
    }
}
