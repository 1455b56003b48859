/*
 * Holds one process-wide IScheduleHelper in a static field; GetScheduleHelper returns whatever
 * SetScheduleHelper last stored, or null before any call.
 */
namespace NUtility
{
    public class ScheduleHelperFactory
    {
        static IScheduleHelper singleton = null;
        private ScheduleHelperFactory()
        {
        }

        public static IScheduleHelper GetScheduleHelper()
        {
            return singleton;
        }

        public static void SetScheduleHelper(IScheduleHelper scheduleHelper)
        {
            singleton = scheduleHelper;
        }
    }
}
