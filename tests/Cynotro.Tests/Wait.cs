using System;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cynotro.Tests
{
    static class Wait
    {
        /// <summary>
        /// Waits for a condition (or, with allowTimeout, for the time to pass), pumping Windows Forms messages while it waits.
        /// </summary>
        public static void Until(Func<bool> condition, int milliseconds = 5000, bool allowTimeout = false)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (allowTimeout && DateTime.Now >= end) return;
                Assert.True(DateTime.Now < end, "timed out");
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
