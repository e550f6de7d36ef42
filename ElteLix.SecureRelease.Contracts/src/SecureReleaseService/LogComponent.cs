using System;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    /// <summary>
    /// Helper class that implicitly converts to string, 
    /// to facilitate simpler Resolve specifications.
    /// </summary>
    [Serializable]
    public class LogComponent
    {
        public LogComponent(String componentName)
        {
            this.ComponentName = componentName;
        }

        /// <summary>
        /// The component name.
        /// </summary>
        public String ComponentName { get; private set; }

        /// <summary>
        /// Returns the component name.
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            return ComponentName;
        }

        // http://msdn.microsoft.com/en-au/library/94bbkhat.aspx

        /// <summary>
        /// Implicitly converts the component to a string.
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public static implicit operator String(LogComponent component)
        {
            // Lets a component be passed where a string is expected. The result is ComponentName,
            // which cannot change after construction.
            return component.ToString();
        }

    }
}
