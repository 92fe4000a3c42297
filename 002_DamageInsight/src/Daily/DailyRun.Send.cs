using DamageInsight.History;
using DamageInsight.Lang;
using DamageInsight.SaveSlots;
using Platforms;
using Services;

namespace DamageInsight.Daily
{
    public static partial class DailyRun
    {
        /// <summary>Sends the try to its board under the given name (the name is kept for
        /// next time).</summary>
        public static void Send(DailyTry t, string name)
        {
            // The name is stored before queueing, so it is offered next time even if sending fails
            // later.
            DailyService.State.Name = name;
            DailyService.QueueFinish(t, name);
        }

        /// <summary>Ends a daily run without sending it.</summary>
        public static void Skip(DailyTry t)
        {
            // Rank -2 is also what an abandoned run gets; a skipped try is finished and is never
            // sent.
            t.State = "finished";
            t.Rank = -2;
            DailyService.SaveState();
        }
    }
}
