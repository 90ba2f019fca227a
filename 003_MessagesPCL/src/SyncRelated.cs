using System.Linq;

namespace MessagesPCL
{
    public class SyncRelated
    {
        /// <summary>
        /// Chooses which pair of timeout and delay constants applies.
        /// </summary>
        public enum SyncPriority { Background, Foreground, BackgroundHalfLife}
        /// <summary>
        /// In the background the client waits only 5 seconds for sync replies before treating the
        /// message stream as complete.
        /// </summary>
        public const int BACKGROUND_POPMSG_TIMEOUT_IN_SEC = 5;              //     client will wait N seconds for a message to show up in response to r=sync, then assume all messages have been returned
        /// <summary>
        /// In the background, Android reads are delayed by 60 seconds to avoid colliding with push
        /// delivery.
        /// </summary>
        public const int BACKGROUND_POPMSG_DELAY_IN_SEC = 60;               //     read messages delayed a bit more on android in background to prevent collisions with fGm FCM


        /// <summary>
        /// In the foreground the client waits 90 seconds for sync replies, much longer than in the
        /// background.
        /// </summary>
        public const int FOREGROUND_POPMSG_TIMEOUT_IN_SEC = 90;          //     client will wait N seconds for a message to show up in response to r=sync, then assume all messages have been returned
        /// <summary>
        /// A 1-second delay coalesces bursts of callbacks into one read.
        /// </summary>
        public const int FOREGROUND_POPMSG_DELAY_IN_SEC = 1;            //     read messages delayed a few before readMessages is called in Android when in foreground, so as not to have picots spurt out from zillions of identical
                                                                        //     processMessageCallback methods firing all at once.  Bad UI experience. Killing bandwith, cpu and battery
    }
}
