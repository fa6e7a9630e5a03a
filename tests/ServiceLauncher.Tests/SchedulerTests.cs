/*
 * Checks the Scheduler's due-time bookkeeping by asking DueCollections about chosen times rather
 * than waiting. A new scheduler has all six collection types due at once. After CollectionFinished
 * a type is due again only once its interval in minutes has passed.
 */
using System;
using System.Threading;
using SelbeRia;
using Xunit;

namespace ServiceLauncher.Tests
{
    public class SchedulerTests
    {
        [Fact]
        public void EveryCollectionIsDueAtOnceAndThenOneIntervalAfterItFinished()
        {
            Scheduler scheduler = new Scheduler(new AutoResetEvent(false), false);
            Assert.Equal(6, scheduler.DueCollections(DateTime.Now).Count);

            // An interval of "5" minutes: the type is not due at +4 but is due at +6.
            scheduler.SetCollectionInterval(Scheduler.CollectionType.Autoruns, "5");
            scheduler.CollectionFinished(Scheduler.CollectionType.Autoruns);

            Assert.DoesNotContain(Scheduler.CollectionType.Autoruns, scheduler.DueCollections(DateTime.Now.AddMinutes(4)));
            Assert.Contains(Scheduler.CollectionType.Autoruns, scheduler.DueCollections(DateTime.Now.AddMinutes(6)));
        }

        [Fact]
        public void IntervalTextThatIsNotAPositiveNumberIsIgnored()
        {
            Scheduler scheduler = new Scheduler(new AutoResetEvent(false), false);
            // Each text that is not a positive whole number leaves the interval unchanged. The
            // checks below show Thor keeps its starting interval, which falls between 59 and 61
            // minutes.
            foreach (string text in new[] { null, "hourly", "0", "-5", "1.5" })
            {
                scheduler.SetCollectionInterval(Scheduler.CollectionType.Thor, text);
            }
            scheduler.CollectionFinished(Scheduler.CollectionType.Thor);

            Assert.DoesNotContain(Scheduler.CollectionType.Thor, scheduler.DueCollections(DateTime.Now.AddMinutes(59)));
            Assert.Contains(Scheduler.CollectionType.Thor, scheduler.DueCollections(DateTime.Now.AddMinutes(61)));
        }
    }
}
