using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AuroraDeviceCommon.Utils
{
    /// <summary>
    /// Spin-wait periodic timer. It runs OnTimeout on a pool thread every UpdateRateUS microseconds
    /// and reports through Updater every FeedbackPerMS milliseconds when IsUseFeedbackCallback is
    /// set.
    /// </summary>
    public class MicroTimer
    {
        public ExternalCode OnTimeout;

        // Lambda Expression 를 사용한 generic 멀티스레드/멀티프로세스를 위해 IProgrsss 에 대한 내부와 외부 호출을 연결함
        public IProgress<int> Updater
        {
            get; set;
        }
        #region Property
        public long UpdateRateUS
        {
            get
            {
                return updateRateUS;
            }
            set
            {
                updateRateUS = value;
                // update a new updating rate contect the cpu clock tick to loop HW timer 
                cpuTicksPerCycle = value * Stopwatch.Frequency / 1000000;
            }
        }
        public int FeedbackPerMS
        {
            get
            {
                return feedbackPerMS;
            }
            set
            {
                feedbackPerMS = value;
                // Example: 100 ms at 10 MHz gives 1,000,000 ticks. The product is computed as a
                // long.
                cpuTicksPerfeedbackCycle = value * Stopwatch.Frequency / 1000;

            }
        }
        public double ActualUpdateRateMS
        {
            get; private set;
        }
        public bool IsRunning
        {
            get {return sw.IsRunning;             }
        }

        protected Aurora.Api.Logger Log = new Aurora.Api.Logger("MicroTimer");
        public TimeSpan TotalRunningTime { get { return sw.Elapsed; } }

        #endregion
        public void Stop()
        {
            if (stopTimer != null)
                stopTimer.Cancel();
        }
        /// <summary>
        /// Does nothing while already running or when OnTimeout is null. Being async void, callers
        /// cannot await it, so exceptions from Timing are only logged here.
        /// </summary>
        public async void Start()
        {
            // Action lambda : 잡음 제거를 목적으로 Action multi threaded(or process)이면서 
            // feedback 을 2개 이상 설정한 이유
            // 내부(realtime thread) : (A)all execution codes in OnTimeout
            //                         (B)printing messages by call backs
            // 외부(non realtime thread) : updating in UI
            if (stopTimer == null && this.OnTimeout != null)
            {
                
                stopTimer = new CancellationTokenSource();
                try
                {
                    // Timing returns only after the stopwatch stops, so stopTimer is disposed only
                    // after the loop ends.
                    await Task.Run(() => Timing(Updater, stopTimer.Token));
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    Log.E(ex.ToString());
                }
                stopTimer.Dispose();
                stopTimer = null;
            }
        }
        public bool IsUseFeedbackCallback = false;

        void Timing(IProgress<int> progress
                    , CancellationToken cancelTimimg)
        {
            Log.I("Timer is started");
            ActualUpdateRateMS = 0;

            int feedbackCount = 0; //feedback per ms 피드백 카운트를 증가 시킨다 

            //assign hig prioirty to ISR..
            Log.I(string.Format("Update thread priority: {0}", Thread.CurrentThread.Priority));
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            Log.I(string.Format("Update thread priority: {0}", Thread.CurrentThread.Priority));

            Log.I(string.Format("timer interval: {0} [ms]", UpdateRateUS * 0.001));
            Log.I(string.Format("feedback interval: {0} [ms]", FeedbackPerMS));
            Log.I(string.Format("timer freq.: {0} [Hz]", Stopwatch.Frequency));

            sw.Start();
            long compensationTicks =
                            sw.ElapsedTicks + cpuTicksPerCycle;
            long cpuTickUpdated = compensationTicks;
            long elapsedTicks = sw.ElapsedTicks;
            long subTmpTick = cpuTickUpdated;

            while (sw.IsRunning)
            {
                OnTimeout();  //on Timeout implies algorithm processing code... 
                #region Call Feed Back
                if (IsUseFeedbackCallback == true
                        && (++feedbackCount
                        >= (cpuTicksPerfeedbackCycle / cpuTicksPerCycle)))
                {
                    if (progress != null)
                        progress.Report(feedbackCount);

                    feedbackCount = 0;// reinitialize                    
                }
                #endregion
                elapsedTicks = sw.ElapsedTicks;

                // The next deadline always works out to the previous deadline plus one period. An
                // overrun therefore shortens the following wait, and the average period does not
                // drift.
                long procTime = elapsedTicks - subTmpTick;
                compensationTicks = cpuTicksPerCycle - procTime;
                cpuTickUpdated = compensationTicks + elapsedTicks;

                while ((cpuTickUpdated - sw.ElapsedTicks) > 0)
                {
                    // Yielding keeps sub-millisecond resolution that a real sleep would lose,
                    // while still letting ready threads run.
                    Thread.Sleep(0);
                }

                // Converts ticks to µs and then to ms.
                ActualUpdateRateMS = (sw.ElapsedTicks - subTmpTick)*0.001/ticksPerUS;

                subTmpTick = cpuTickUpdated;

                // Restat System Timer by count overflow safety..            
                if (sw.ElapsedTicks > protectorElaspedTicksOverflow)
                {
                    subTmpTick = elapsedTicks = 0;
                    sw.Restart();
                }

                // Cancellation is checked once per cycle, so Stop takes effect only after the
                // current OnTimeout returns.
                if (cancelTimimg.IsCancellationRequested)
                {
                    sw.Stop();
                }
            }
            Log.I("Timer is terminated");
        }

        private Stopwatch sw = new Stopwatch();
        private long updateRateUS = 10000; // default = 10 ms : microsecond syncronizer timer freq.
        private long cpuTicksPerCycle = Stopwatch.Frequency / 100;  // cpu count : 10ms            
        private int feedbackPerMS = 100;  // update rate[feedback] in feedbackPerMS
        private long cpuTicksPerfeedbackCycle = Stopwatch.Frequency / 10;  // 0.1sec
        private long cpuTicksPer10MS = Stopwatch.Frequency / 100;  // cpu count : 10ms  
        private long cpuTicksPer1MS = Stopwatch.Frequency / 1000;  // cpu count : 1ms  

        private long ticksPerUS = Stopwatch.Frequency / 1000000;  // cpu count : 1us  

        private long protectorElaspedTicksOverflow = long.MaxValue - 60 * Stopwatch.Frequency;

        CancellationTokenSource stopTimer;

        public delegate void ExternalCode();
    }
}
