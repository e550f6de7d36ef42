/*
 * Marker for classes only; it declares no members of its own.
 */
using System;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TaskActionConfigurationAttribute : Attribute
    {        
    }
}
