using System;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Abstraction for an action that has a name and may be executed.
    /// </summary>
    public interface IAction
    {
        /// <summary>
        /// The name for this action.
        /// </summary>
        String Name
        {
            // The interface sets no rule for a null or duplicate Name, so callers comparing
            // against ActionNames should handle both.
            get;
        }

        /// <summary>
        /// Execute the action.
        /// </summary>
        /// <param name="arg">Argument for the action.</param>
        /// <returns>True if the action completed successfully, false otherwise.</returns>
        bool Execute(Object arg);
    }
}
