using System;
using System.Timers;
using System.Threading;

namespace MIROLIX.Flux.Runtime
{
    /// <summary>
    /// Fires OnSchedule from a System.Threading.Timer when the current date, time of day, weekday
    /// or day of month and the computed next date (_nextd) all match the configuration.
    /// </summary>
    public class Schedule
    {
        /// <summary>
        /// Flag indicating whether the scheduler activation is enabled or not
        /// </summary>
        private bool _enabled = false;
        /// <summary>
        /// Execution interval of the query in milliseconds.
        /// The interval value is one day for daily execution in predefined time slots (OnceAt), 
        /// for this value of the EndDate property must be the same as the StartDate
        /// </summary>
        private long _interval = 0;
        /// <summary>
        /// To indicate if a query is running
        /// </summary>
        private bool _executing = false;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Only the calendar date is compared; Timer_Elapsed fires just when DateTime.Today equals
        /// it.
        /// </summary>
        private DateTime _nextd; //al invocar a Restart() este valor se vuelve a calcula para indicar cual es el proximo dia de ejecucion 
        private bool _reinterval;
        private int _nextinterval;
        /// <summary>
        /// Period indicator: daily, weekly or monthly
        /// </summary>
        private FrequencyType _mafreq;
        /// <summary>
        /// Execution interval expressed in days, weeks or months
        /// </summary>
        private int _maevery;
        /// <summary>
        /// Day of the week in which the query activation is executed, only applies if the period indicator (DailyMAFrequency) is in weekly mode 
        /// for the rest of the periods the value will be 0.
        /// </summary>
        private int _daynumber;
        /// <summary>
        /// Query delay indicator once a day: once, hours, minutes o seconds.
        /// </summary>
        private DailyFrequencyType _mifreq;
        /// <summary>
        /// Specific time here the query will be executed under DailyMIFrequency = DailyFrequencyType.OnceAt 
        /// </summary>
        private TimeSpan _onceat;
        /// <summary>
        /// Execution period expressed in hours, minutes or seconds in case DailyMIFrequency = DailyFrequencyType.Hours
        /// </summary>
        private int _mievery;
        /// <summary>
        /// Initial intraday time, in DailyMIFrequency hours before this time the query will not be executed
        /// </summary>
        private TimeSpan _startat;
        /// <summary>
        /// Final intraday time, in DailyMIFrequency hours after this time the query will not be executed
        /// </summary>
        private TimeSpan _endat;
        /// <summary>
        /// Initial date from which the query will be executed
        /// </summary>
        private DateTime _stdate;
        /// <summary>
        /// Final date from which the query will not be executed
        /// </summary>
        private DateTime _enddate;
        /// <summary>
        /// Unique identifier of the query
        /// </summary>
        private int _index;
        private string _schedulerId;
        private TimerCallback _timercallback;

        #region Attributes
        public string Id { get { return _schedulerId; } set { _schedulerId = value; } }

        public FrequencyType Frequency { get { return _mafreq; } set { _mafreq = value; } }


        public int Every { get { return _maevery; } set { _maevery = value; } }


        public int DayNumber { get { return _daynumber; } set { _daynumber = value; } }


        public DailyFrequencyType DailyFrequency { get { return _mifreq; } set { _mifreq = value; } }


        public TimeSpan OnceAt { get { return _onceat; } set { _onceat = value; } }


        public int DailyEvery { get { return _mievery; } set { _mievery = value; } }


        public TimeSpan StartingAt { get { return _startat; } set { _startat = value; } }


        public TimeSpan EndingAt { get { return _endat; } set { _endat = value; } }


        public DateTime StartDate { get { return _stdate; } set { _stdate = value; } }


        public DateTime EndDate { get { return _enddate; } set { _enddate = value; } }


        public int Index { get { return _index; } set { _index = value; } }

        /// <summary>
        /// Setting the interval while enabled reschedules the timer at once with the same due time
        /// and period.
        /// </summary>
        public long Interval
        {
            get
            {
                return _interval;
            }
            set
            {
                _interval = value;
                if (!_enabled)
                    return;
                _timer.Change(_interval, _interval);
            }
        }

        /// <summary>
        /// Setting this alone does not start or stop the timer; use Start and Stop.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        public bool Executing { get { return _executing; } }
        #endregion

        #region Events
        public event ElapsedEventHandler OnSchedule;
        #endregion

        #region Constructors
        public Schedule(string schedulerId, FrequencyType Frequency, int Every, int SpecificDay, DailyFrequencyType DailyFrequency, TimeSpan OnceAt, int DailyEvery, TimeSpan StartingAt, TimeSpan EndingAt, DateTime StartDate, DateTime EndDate)
        {
            _schedulerId = schedulerId;
            _enabled = false;
            _executing = false;
            _mafreq = Frequency;
            _maevery = Every;
            _mifreq = DailyFrequency;
            _onceat = OnceAt;
            _mievery = DailyEvery;
            _daynumber = SpecificDay;
            _startat = StartingAt;
            _endat = EndingAt;
            _stdate = StartDate;
            _enddate = EndDate;

            _timercallback = new TimerCallback(Timer_Elapsed);
            // Created stopped; Restart sets the interval but the timer runs only after Start.
            _timer = new System.Threading.Timer(_timercallback, null, Timeout.Infinite, Timeout.Infinite);

            Restart();
        }
        #endregion

        #region public Methods
        public void Stop()
        {            
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _enabled = false;
        }
        public void Start()
        {
            // The next run is counted from now, not from when the schedule was made or last stopped.
            if (!_enabled) Restart();
            _timer.Change(_interval, _interval);
            _enabled = true;
        }


        /// <summary>
        /// Recomputes the next run date and interval from now; a running schedule is stopped and
        /// started again so the new interval takes effect.
        /// </summary>
        public void Restart()
        {
            bool enabled = this.Enabled;
            if (this.Enabled) Stop();
            switch (_mafreq)
            {
                case FrequencyType.Daily:
                    _nextd = DateTime.Today;
                    break;
                case FrequencyType.Weekly:
                    // DayNumber uses GetDayNumber numbering, 1 for Sunday to 7 for Saturday;
                    // values outside 1..7 fall back to today.
                    if (_daynumber > 0 & _daynumber < 8)
                    {
                        // Example: today Friday (6) and DayNumber 2 gives 7 - 6 + 2 = 3 days
                        // ahead, the next Monday.
                        int _currentday = GetDayNumber(System.DateTime.Today);
                        if (_daynumber > _currentday)
                            _nextd = System.DateTime.Today.AddDays(_daynumber - _currentday);
                        else if (_daynumber < _currentday)
                        {
                            // days to next week + day
                            _nextd = System.DateTime.Today.AddDays(7 - _currentday).AddDays(_daynumber);
                        }
                        else
                            _nextd = DateTime.Today;
                    }
                    else
                        _nextd = DateTime.Today;
                    break;
                case FrequencyType.Monthly:
                    if (_daynumber > 0 & _daynumber < 32)
                    {
                        if (_daynumber > System.DateTime.Today.Day)
                            _nextd = System.DateTime.Today.AddDays(_daynumber - System.DateTime.Today.Day);
                        else if (_daynumber < System.DateTime.Today.Day)
                        {
                            // For a day already past this month, the last day of the month plus
                            // DayNumber lands on that day of next month; example: DayNumber 5 on
                            // 20 March gives 31 March + 5 = 5 April.
                            int _ultimodiamescurrent = DateTime.DaysInMonth(System.DateTime.Today.Year, System.DateTime.Today.Month);
                            DateTime _ultimofechames = new DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, _ultimodiamescurrent);

                            _nextd = _ultimofechames.AddDays(_daynumber);
                        }
                        else
                            _nextd = DateTime.Today;
                        // A day that the month lacks (30 in February, 31 in April) spills into
                        // the month after, which has it: the run is on that day of that month.
                        if (_nextd.Day != _daynumber) _nextd = new DateTime(_nextd.Year, _nextd.Month, _daynumber);
                    }
                    else
                        _nextd = DateTime.Today;
                    break;
            }
            switch (_mifreq)
            {
                case DailyFrequencyType.OnceAt:
                    // The first due time runs up to OnceAt, today if still ahead, else tomorrow;
                    // example: OnceAt 08:00 at 22:00 waits 8 h + 2 h = 10 h.
                    if (TimeSpan.Compare(_onceat, DateTime.Now.TimeOfDay) > 0)
                        this.Interval = (long)(_onceat.Subtract(DateTime.Now.TimeOfDay).TotalMilliseconds);
                    else
                        this.Interval = (long)(_onceat.TotalMilliseconds + (new TimeSpan(24, 0, 0) - DateTime.Now.TimeOfDay).TotalMilliseconds);
                    // After the first firing Timer_Elapsed switches the period to 24 hours
                    // (86,400,000 ms).
                    _nextinterval = 1000 * 60 * 60 * 24;
                    _reinterval = true;
                    break;
                case DailyFrequencyType.Hours:
                    // The multiplication is in int, so a large DailyEvery overflows before the
                    // widening to long; 1000*60*60 ms is one hour.
                    this.Interval = 1000 * 60 * 60 * _mievery;
                    _reinterval = false;
                    break;
                case DailyFrequencyType.Minutes:
                    this.Interval = 1000 * 60 * _mievery;
                    _reinterval = false;
                    break;
                case DailyFrequencyType.Seconds:
                    this.Interval = 1000 * _mievery;
                    _reinterval = false;
                    break;
            }

            if (enabled) Start();
        }
        #endregion
        #region Private methods
        /// <summary>
        /// evento del timmers para ejecutar las consultas
        /// </summary>
        /// <param name="state"></param>
        private void Timer_Elapsed(Object state)
        {
          
            // Advances _nextd first so that a date already passed moves forward by Every days,
            // weeks or months before the match test below.
            SetNextDate();
            if (_reinterval)
            {
                // Applied once, turning the first OnceAt delay into a daily period.
                Interval = _nextinterval;
                _reinterval = false;
            }

            // Non-short-circuit & and | evaluate every term; each test uses the current clock, so
            // a firing near midnight may compare different days.
            if (!(
                    DateTime.Compare(DateTime.Now, _stdate) >= 0 & DateTime.Compare(DateTime.Now, _enddate) <= 0
                    & TimeSpan.Compare(DateTime.Now.TimeOfDay, _startat) >= 0 & TimeSpan.Compare(DateTime.Now.TimeOfDay, _endat) <= 0
                    & (_mafreq == FrequencyType.Weekly & GetDayNumber(System.DateTime.Now) == _daynumber |
                        _mafreq == FrequencyType.Monthly & System.DateTime.Now.Day == _daynumber | _mafreq == FrequencyType.Daily)
                     & DateTime.Compare(DateTime.Today, _nextd) == 0
                )
               )
                return;

            // Skips a tick that arrives while a previous OnSchedule call is still running; the
            // flag is a plain bool, not a lock.
            if (_executing) return;
            try
            {
                _executing = true;
                // fire main event: every time
                OnSchedule(this, null);
            }
            catch
            {
            }
            finally
            {
                _executing = false;
                
            }
        } // timer

        /// <summary>
        /// Obtener el numero de dias
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        private int GetDayNumber(DateTime date)
        {
            // Maps DayOfWeek to 1 for Sunday up to 7 for Saturday, the numbering DayNumber uses.
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return 1;
                case DayOfWeek.Monday:
                    return 2;
                case DayOfWeek.Tuesday:
                    return 3;
                case DayOfWeek.Wednesday:
                    return 4;
                case DayOfWeek.Thursday:
                    return 5;
                case DayOfWeek.Friday:
                    return 6;
                case DayOfWeek.Saturday:
                    return 7;
                default:
                    return 1;
            }
        }

        private void SetNextDate()
        {
            // Only a date already in the past is advanced, and by a single step per call; an Every
            // of 0 leaves it unchanged.
            if (!(System.DateTime.Compare(_nextd, System.DateTime.Today) < 0)) return;
            switch (_mafreq)
            {
                case FrequencyType.Daily:
                    _nextd = _nextd.AddDays(_maevery);
                    break;
                case FrequencyType.Weekly:
                    _nextd = _nextd.AddDays(_maevery * 7);
                    break;
                case FrequencyType.Monthly:
                    _nextd = _nextd.AddMonths(_maevery);
                    // AddMonths stops at a shorter month's last day; DayNumber comes back where the month has it.
                    if (_nextd.Day < _daynumber && _daynumber <= DateTime.DaysInMonth(_nextd.Year, _nextd.Month)) _nextd = new DateTime(_nextd.Year, _nextd.Month, _daynumber);
                    break;
            }
        }
        #endregion
        #region Enums
        /// <summary>
        /// Periods in which the query can be programmed
        /// </summary>
        public enum FrequencyType
        {
            /// <summary>
            /// Daily execution: once only per day
            /// </summary>
            Daily,
            /// <summary>
            /// Weekly execution
            /// </summary>
            Weekly,
            /// <summary>
            /// Monthly execution
            /// </summary>
            Monthly
        }
        /// <summary>
        /// Periods in which the query can be programmed within the same day defined by the DailyMAFrequency attribute or period indicator.
        /// </summary>
        public enum DailyFrequencyType
        {
            /// <summary>
            /// Execution once
            /// </summary>
            OnceAt,
            /// <summary>
            /// ExeCution every certain hours programmed in the DailyMIInterval attribute
            /// </summary>
            Hours,
            /// <summary>
            /// ExeCution every certain minutes programmed in the DailyMIInterval attribute
            /// </summary>
            Minutes,
            /// <summary>
            /// ExeCution every certain seconds programmed in the DailyMIInterval attribute
            /// </summary>
            Seconds
        }
        #endregion
    }
}
