/*
 * One-way WPF converter that maps a TaskExecuteOperationStatus to a localized display string from
 * Strings. Object targets get the value untouched, and any other non-string target throws.
 */
using System;

using System.Globalization;
using System.Windows;
using System.Windows.Data;

using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Resources;


namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Converters
{
	[ValueConversion(typeof(TaskExecuteOperationStatus), typeof(string))]
	public class TaskStatusNameConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Object targets get the raw value back without any conversion.
			if (targetType == typeof(object))
			{
				return value;
			}

			if (targetType != typeof(string))
			{
				throw new InvalidOperationException("The target must be a string");
			}

			// The enum's ToString text is the fallback, so any status not listed below shows its
			// name; a null value throws here.
			string displayValue = value.ToString();

			switch ((TaskExecuteOperationStatus)value) 
			{
				case TaskExecuteOperationStatus.TaskStarted :
					displayValue = Strings.UITaskOperationStartedText;
					break;
				case TaskExecuteOperationStatus.TaskCompleted :
					displayValue = Strings.UITaskOperationCompletedText;
					break;
				case TaskExecuteOperationStatus.TaskCancelled :
					displayValue = Strings.UITaskOperationCancelledText;
					break;	
				case TaskExecuteOperationStatus.TaskError :
					displayValue = Strings.UITaskOperationErrorText;
					break;
				case TaskExecuteOperationStatus.TaskErrorInstanceAlreadyRunning :
					displayValue = Strings.UITaskOperationErrorInstanceAlreadyRunningText;
					break;
			}

			return displayValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
