using System;
using System.Collections.Generic;

namespace MIROLIX.Flux.Runtime
{
    /// <summary>
    /// Holds the loaded worker instance, its settings and its schedule for one thread of a worker.
    /// </summary>
    public class Process : IDisposable
    {
        /// <summary>
        /// Internal variable for define a scheduling for a process activity
        /// </summary>
        private Schedule scheduleProcess;

        /// <summary>
        /// Settings defined for a work process
        /// </summary>
        public Dictionary<string, object> Settings { get; set; }

        /// <summary>
        /// Indicate if the worker process has been loaded
        /// </summary>
        public bool IsLoaded { get; set; }

        /// <summary>
        /// Save the instance of Worker assembly configured
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// Attribute than indicate state of process (working or waiting)
        /// </summary>
        public Boolean Executing { get; set; }

        /// <summary>
        /// Attribute that indicate id of thread depend number of process declared for activity of worker
        /// </summary>
        public int ThreadNumber { get; set; }

        /// <summary>
        /// Property for return the process activity scheduling
        /// </summary>
        public Schedule Schedule { get { return this.scheduleProcess; } set { this.scheduleProcess = value; } }

        /// <summary>
        /// Method for passing parameters (Settings) to Scheduling instance
        /// </summary>
        /// <param name="settings">Object Settings with scheduling parameters</param>
        /// <returns>Instance of Scheduling object</returns>
        public static Schedule GetSchedule(Dictionary<string, object> settings)
        {
            Schedule.FrequencyType frequencyType = settings["ScheduleFrequencyType"] != null && settings["ScheduleFrequencyType"].ToString() != "" ? ((Schedule.FrequencyType)Enum.Parse(typeof(Schedule.FrequencyType), settings["ScheduleFrequencyType"].ToString(), true)) : Schedule.FrequencyType.Daily;
            int every = settings["ScheduleEvery"] != null && settings["ScheduleEvery"].ToString() != "" ? int.Parse(settings["ScheduleEvery"].ToString()) : 1;
            int specificDay = settings["ScheduleSpecificDay"] != null && settings["ScheduleSpecificDay"].ToString() != "" ? int.Parse(settings["ScheduleSpecificDay"].ToString()) : 0;
            TimeSpan onceAt = settings["ScheduleFrequencyOnceAt"] != null && settings["ScheduleFrequencyOnceAt"].ToString() != "" ? TimeSpan.Parse(settings["ScheduleFrequencyOnceAt"].ToString()) : TimeSpan.MinValue;
            int everyMinutesEveryXMinutes = settings["ScheduleFrequencyEvery"] != null && settings["ScheduleFrequencyEvery"].ToString() != "" ? int.Parse(settings["ScheduleFrequencyEvery"].ToString()) : 5;
            Schedule.DailyFrequencyType dailyFrequencyType = settings["ScheduleFrequencyDailyType"] != null && settings["ScheduleFrequencyDailyType"].ToString() != "" ? ((Schedule.DailyFrequencyType)Enum.Parse(typeof(Schedule.DailyFrequencyType), settings["ScheduleFrequencyDailyType"].ToString(), true)) : Schedule.DailyFrequencyType.Minutes;

            // Any explicit OnceAt time overrides the configured daily frequency type.
            if (TimeSpan.Compare(onceAt, TimeSpan.MinValue) > 0) dailyFrequencyType = Schedule.DailyFrequencyType.OnceAt;
            // Second-based schedules are held to at least 3 seconds. For example, a frequency
            // every 1 second becomes every 3.
            if (dailyFrequencyType == Schedule.DailyFrequencyType.Seconds && everyMinutesEveryXMinutes < 3) everyMinutesEveryXMinutes = 3;

            // The unbounded defaults (MinValue and MaxValue) leave the time window and the date
            // range open when they are not configured.
            TimeSpan startTime = settings["ScheduleFrequencyStartingAt"] != null && settings["ScheduleFrequencyStartingAt"].ToString() != "" ? TimeSpan.Parse(settings["ScheduleFrequencyStartingAt"].ToString()) : TimeSpan.MinValue;
            TimeSpan endTime = settings["ScheduleFrequencyEndingAt"] != null && settings["ScheduleFrequencyEndingAt"].ToString() != "" ? TimeSpan.Parse(settings["ScheduleFrequencyEndingAt"].ToString()) : TimeSpan.MaxValue;
            DateTime startDateTime = settings["ScheduleStartDate"] != null && settings["ScheduleStartDate"].ToString() != "" ? DateTime.Parse(settings["ScheduleStartDate"].ToString()) : DateTime.MinValue;
            DateTime endDateTime = settings["ScheduleEndDate"] != null && settings["ScheduleEndDate"].ToString() != "" ? DateTime.Parse(settings["ScheduleEndDate"].ToString()) : DateTime.MaxValue;

            // IdThread has no fallback, so a null value throws here.
            return new Schedule(settings["IdThread"].ToString(), frequencyType, every, specificDay, dailyFrequencyType, onceAt, everyMinutesEveryXMinutes, startTime, endTime, startDateTime, endDateTime);
        }

        #region IDisposable Support
        private bool disposedValue = false; // Para detectar llamadas redundantes

        /// <summary>
        /// Only clears the state. The held Instance is not disposed, only dereferenced, and repeat
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                this.Instance = null;
                this.IsLoaded = false;
                this.Executing = false;

                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
