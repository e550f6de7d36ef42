using System;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common
{
    /// <summary>
    /// Health of the agent as reported to the server; the display name is what the server and the monitor show.
    /// </summary>
    public enum AgentState
    {
        [DisplayName("Healthy")]
        Healthy,

        [DisplayName("Warning")]
        Warning,

        [DisplayName("Error")]
        Error,

        [DisplayName("Service Stopping")]
        ServiceStopping,
    }

    /// <summary>
    /// The display text of an enum value (read with <see cref="Utility.GetAttributeValue{TAttribute, TValue}"/>).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DisplayNameAttribute : Attribute
    {
        public DisplayNameAttribute(string value)
        {
            this.Value = value;
        }

        public string Value { get; }
    }
}
