/*
 * Checks that a callback registered twice under one token runs once per notification and stops
 * after Unregister: 2 rather than 4 (run twice) or 7 (not removed) proves both.
 */
using BTRUpdater.MVVM;
using Xunit;

namespace MonoTests
{
    public class MediatorTests
    {
        [Fact]
        public void Mediator_NotifiesEachRegisteredCallbackOnce_AndNotAfterUnregister()
        {
            int calls = 0;
            System.Action<object> callback = o => calls += (int)o;
            Mediator.Register("token", callback);
            Mediator.Register("token", callback);
            Mediator.NotifyColleagues("token", 2);
            Mediator.Unregister("token", callback);
            Mediator.NotifyColleagues("token", 5);
            Assert.Equal(2, calls);
        }
    }
}
