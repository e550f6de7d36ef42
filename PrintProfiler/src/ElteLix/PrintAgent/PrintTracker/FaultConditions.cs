using System;
using System.Collections.Generic;
using System.Globalization;
using ElteLix.Library;
using ElteLix.PrintAgent.PrintTracker.Resources;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// This class provides static helper "convenience" methods for managing
    /// fault conditions.
    /// </summary>
    internal static class FaultConditions
    {
        /// <summary>
        /// Run the fault tests.
        /// </summary>
        /// <param name="tests">Collection of tests to run.</param>
        /// <param name="errorMessage">Fault messages to log and/or send.</param>
        /// <returns>True if at least one fault is detected, false otherwise.</returns>
        public static bool Check(ICollection<IFaultTest> tests, out string errorMessage)
        {
            // An empty collection is allowed and yields no fault with a null message.
            if (tests == null)
            {
                throw new ArgumentNullException("tests");
            }

            Log.ReportDebug(10, "[FaultConditions.Check] Running {0} tests.", tests.Count);

            bool faulted = false;
            errorMessage = null;

            // Tests run in collection order and stop at the first fault, so only that test's
            // message is returned.
            foreach (IFaultTest test in tests)
            {
                try
                {
                    // Each test clears the message, so a passing test leaves errorMessage null.
                    faulted = test.IsFaulted(out errorMessage);
                }
                catch (Exception e)
                {
                    Log.ReportError("[FaultConditions.Check] An error occurred while running the test '{0}': {1}", test.TestName, e.Message);
                    Log.ReportException(e);
                    // A test that throws counts as a fault, so checking does not continue past a
                    // broken test.
                    errorMessage = string.Format(CultureInfo.CurrentCulture, SR.ErrorRunningFaultTest, test.TestName, e.Message);
                    faulted = true;
                }

                if (faulted)
                {
                    break;
                }
            }

            return faulted;
        }
    }
}
