namespace ElteLix.Library.Collections
{
    /// <summary> A typed weak reference with the IsAlive/Target form of System.WeakReference. </summary>
    public class WeakReference<T> where T : class
    {
        private readonly System.WeakReference reference;

        public WeakReference(T target)
        {
            reference = new System.WeakReference(target);
        }

        public bool IsAlive
        {
            get { return reference.IsAlive; }
        }

        public T Target
        {
            get { return (T)reference.Target; }
        }
    }
}
