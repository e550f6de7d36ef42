using System;
using System.Collections.Concurrent;
using System.Linq;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// Finds the handler that executes a task action, by the action's Type: a handler registered
    /// under that name (the program registers its own), otherwise the
    /// ITaskActionExecutionHandler class of that (assembly-qualified) type name.
    /// </summary>
    public static class TaskActionExecutionFactory
    {
        private static readonly ConcurrentDictionary<string, Func<ITaskActionExecutionHandler>> factories =
            new ConcurrentDictionary<string, Func<ITaskActionExecutionHandler>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers the handler factory for a task action type; a later registration replaces an
        /// earlier one.
        /// </summary>
        public static void Register(string taskActionType, Func<ITaskActionExecutionHandler> factory)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("taskActionType", taskActionType);
            ArgumentValidator.ValidateArgumentNotNull("factory", factory);
            factories[taskActionType] = factory;
        }

        /// <summary>
        /// The handler of a task action type; throws InvalidOperationException for a type that is
        /// neither registered nor a handler class.
        /// </summary>
        public static ITaskActionExecutionHandler Handler(string taskActionType)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("taskActionType", taskActionType);
            Func<ITaskActionExecutionHandler> factory;
            if (factories.TryGetValue(taskActionType, out factory))
                return factory();

            var type = Type.GetType(taskActionType, false)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(taskActionType, false)).FirstOrDefault(t => t != null);
            if (type == null || !typeof(ITaskActionExecutionHandler).IsAssignableFrom(type))
                throw new InvalidOperationException(string.Format("No task action handler for type '{0}'", taskActionType));
            return (ITaskActionExecutionHandler)Activator.CreateInstance(type);
        }
    }
}
