/*
 * Runs work in parallel sections opened by BeginParallelSection and closed by EndParallelSection.
 * Thread-safe tasks go into a shared queue that worker threads and the closing thread drain. Tasks
 * that must run on the thread that built the pool are held by a collector and run while the
 * section closes. Closing alternates between running those held tasks and running queued pool
 * tasks itself, until no task is pending and nothing new was scheduled in the meantime. Outside a
 * section, collector tasks run at once on the caller, and with UseMultithreading off, thread-safe
 * tasks also run inline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CustomThreadPool
{
    /// <summary>
    /// Unit of work with a display name; Action receives the parameter that was queued with it.
    /// </summary>
    public abstract class ITask
    {
        public abstract string Name
        {
            get;
        }

        public abstract void Action(System.Object param);
    }

    /// <summary>
    /// Task variant that may be run on any thread, including pool workers.
    /// </summary>
    public abstract class IThreadSafeTask : ITask
    {
        [NoUnity]
        public abstract override string Name
        {
            get;
        }

        [NoUnity]
        public abstract override void Action(System.Object param);
    }

    /// <summary>
    /// Queues tasks for the thread that constructed it, which is the thread that created the pool.
    /// Tasks are only queued between BeginCollection and ProcessTasks.
    /// </summary>
    class ThreadTasksCollector
    {
        Thread mNativeThread;
        int mNativeManagedThreadId;

        bool mActiveState;
        object mLocker = new object();

        Queue<ITask> mTasks = new Queue<ITask>();
        Queue<object> mParams = new Queue<object>();
        
        public ThreadTasksCollector()
        {
            // Remembers the constructing thread; the later thread checks and IsMainThread compare
            // against its managed id.
            mNativeThread = Thread.CurrentThread;
            mNativeManagedThreadId = mNativeThread.ManagedThreadId;
        }

        public bool IsMainThread { get { return mNativeManagedThreadId == Thread.CurrentThread.ManagedThreadId; } }

        /// <summary>
        /// Opens the collection window. It does so only when called from the owning thread, and it
        /// expects both queues to be empty. Calls from other threads return false and leave the
        /// collector inactive.
        /// </summary>
        public bool BeginCollection()
        {
            DBG.Diagnostics.Assert(Thread.CurrentThread.ManagedThreadId == mNativeThread.ManagedThreadId);
            
            if (Thread.CurrentThread.ManagedThreadId == mNativeThread.ManagedThreadId)
            {
                lock (mLocker)
                {
                    DBG.Diagnostics.Assert(!mActiveState);

                    DBG.Diagnostics.Assert(mTasks.Count == 0);
                    DBG.Diagnostics.Assert(mParams.Count == 0);

                    mActiveState = true;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the task was queued. While no collection is open, the task runs
        /// immediately on whatever thread called this, and the method returns false. A null task
        /// does nothing.
        /// </summary>
        public bool AddTask(ITask task, object param)
        {
            bool result = false;
            
            if (task != null)
            {
                lock (mLocker)
                {
                    if (mActiveState)
                    {
                        mTasks.Enqueue(task);
                        mParams.Enqueue(param);

                        result = true;
                    }
                }

                // Runs outside the lock, so a task may itself call AddTask without deadlocking.
                if (!result)
                {
                    task.Action(param);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Drains queued tasks on the owning thread until the pool is idle, then closes the
        /// collection window. Tasks run here may schedule more pool work, for example through
        /// TaskWrapper, so completion is judged by the scheduled count as well as the idle flag.
        /// </summary>
        public bool ProcessTasks(CustomThreadPool waitFor)
        {
            DBG.Diagnostics.Assert(Thread.CurrentThread.ManagedThreadId == mNativeThread.ManagedThreadId);
            
            if (Thread.CurrentThread.ManagedThreadId == mNativeThread.ManagedThreadId)
            {
                DBG.Diagnostics.Assert(waitFor != null);
                if (waitFor != null)
                {
                    DBG.Diagnostics.Assert(mActiveState == true);

                    bool bFinished = false;
                    int beginTasks = 0;

                    while (true)
                    {
                        // Snapshot of the scheduled count before draining, to detect tasks added
                        // by the tasks that run below.
                        int startTasksToWait = 0;
                        waitFor.IsFinished(out startTasksToWait);

                        while (true)
                        {
                            ITask task = null;
                            object param = null;

                            lock (mLocker)
                            {
                                if (mTasks.Count > 0)
                                {
                                    task = mTasks.Dequeue();
                                    param = mParams.Dequeue();
                                }
                            }

                            if (task == null) break;
                            
                            beginTasks++;
                            task.Action(param);
                        }
                        
                        int endTasksToWait = 0;
                        bFinished = waitFor.IsFinished(out endTasksToWait);
                        
                        // Stops only when nothing is in flight and the scheduled count is
                        // unchanged. For example, if the count was 3 before the drain and the
                        // drained tasks scheduled 2 more, the count is 5 and the loop continues.
                        if (bFinished && endTasksToWait == startTasksToWait)
                        {
                            break;
                        }

                        // Helps the pool by running one queued thread-safe task here. With no
                        // workers, this is the only place that drains the pool queue during a
                        // section.
                        waitFor.DoProcessOneTask(null);
                    }

                    // After this, AddTask on the collector runs tasks inline again.
                    mActiveState = false;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Lets a thread-safe task be scheduled onto the pool only after it passes through the owning
    /// thread's queue. Running the wrapper simply forwards the real task and its parameter to the
    /// pool.
    /// </summary>
    class TaskWrapper : ITask
    {
        CustomThreadPool threadPool;
        IThreadSafeTask task;
        
        public TaskWrapper(CustomThreadPool threadPool, IThreadSafeTask task)
        {
            this.threadPool = threadPool;
            this.task = task;
        }
        
        public override string Name
        {
            get
            {
                return task.Name;
            }
        }
        
        public override void Action(object param)
        {
            threadPool.AddTask(task, param);
        }
    }

    private object mLocker = new object();
    private Queue<IThreadSafeTask> mActions = new Queue<IThreadSafeTask>();
    private Queue<object> mParams = new Queue<object>();

    private static CustomThreadPool _Instance = null;

    private int mPoolSize;

    private Thread[] mWorkers;
    private EventWaitHandle[] mWorkerWaitHandles;
    private Stopwatch[] mTimers;

    /// <summary>
    /// Tasks enqueued but not yet finished. It is changed with Interlocked and read under mLocker
    /// by IsFinished.
    /// </summary>
    private int mTaskInProgress;
    /// <summary>
    /// Tasks scheduled in the current parallel section, reset by BeginParallelSection and guarded
    /// by mLocker.
    /// </summary>
    private int mScheduledTasks;
    private bool mInParallelSection;

    private ThreadTasksCollector mUnityThreadTaskCollector;

    public CustomThreadPool(bool useMultithreading)
    {
        UseMultithreading = useMultithreading;

        // With a size of 0, the loops below create no workers, so queued pool tasks are run only
        // by DoProcessOneTask callers.
        mPoolSize = 0;

        mWorkers = new Thread[mPoolSize];
        mWorkerWaitHandles = new EventWaitHandle[mPoolSize];
        mTimers = new Stopwatch[mPoolSize];

        KeyValuePair<Thread, object[]>[] tmp = new KeyValuePair<Thread, object[]>[mPoolSize];
        
        for (int i = 0; i < mPoolSize; ++i)
        {
            mWorkerWaitHandles[i] = new EventWaitHandle(false, EventResetMode.AutoReset);
            
            mWorkers[i] = new Thread(DoWork);
            mWorkers[i].IsBackground = true;
            mWorkers[i].Priority = ThreadPriority.BelowNormal;
            
            mTimers[i] = new Stopwatch();

            // Each worker receives the pool, its own wake-up event and its own timer as one object
            // array, which DoWork unpacks.
            tmp[i] = new KeyValuePair<Thread, object[]>(mWorkers[i],
                new object[3] { this, mWorkerWaitHandles[i], mTimers[i], });
        }
        
        for (int i = 0 ; i < mPoolSize ; ++i)
        {
            tmp[i].Key.Start(tmp[i].Value);
        }
        
        // Created on the constructing thread, which fixes which thread counts as the main thread.
        mUnityThreadTaskCollector = new ThreadTasksCollector();
    }

    public static CustomThreadPool Instance
    {
        get
        {
            if (_Instance == null)
            {
                // The lazily created shared instance has multithreading off, so its AddTask runs
                // tasks inline until UseMultithreading is set.
                _Instance = new CustomThreadPool(false);
            }

            return _Instance;
        }
    }

    /// <summary>
    /// Shuts down workers and drops the shared instance, so the next Instance access builds a new
    /// one.
    /// </summary>
    public static void Unload()
    {
        if (_Instance != null)
        {
            _Instance.DoUnload();
            _Instance = null;
        }
    }

    public static bool IsMainThread
    {
        get
        {
            return Instance.mUnityThreadTaskCollector.IsMainThread;
        }
    }

    /// <summary>
    /// Compiled in only in editor builds; it asserts that no parallel section is open on the shared
    /// instance.
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    public static void CheckForInactivity()
    {
        DBG.Diagnostics.Assert(_Instance == null || !_Instance.mInParallelSection, "ThreadUnsafe method invoked during parallel execution");
    }

    public bool UseMultithreading { get; set; }
    public int ThreadsNumber { get { return mPoolSize; } }

    /// <summary>
    /// DoUnload sets the pool size to 0, so running it again from the finalizer after Unload loops
    /// over nothing.
    /// </summary>
    ~CustomThreadPool()
    {
        DoUnload();
    }

    void DoUnload()
    {
        for (int i = 0; i < mPoolSize; i++)
        {
            mWorkers[i].Abort();
            mWorkerWaitHandles[i].Close();
        }

        mPoolSize = 0;
    }

    public void BeginParallelSection()
    {
        DBG.Diagnostics.Assert(!mInParallelSection);
        
        // Restarts the per-section scheduled count that EndParallelSection uses to detect newly
        // added tasks.
        mScheduledTasks = 0;
        mInParallelSection = true;
        
        mUnityThreadTaskCollector.BeginCollection();
    }

    public void EndParallelSection()
    {
        bool bLocked = true;
        // Blocks until all Unity-thread tasks and pool tasks of this section have run.
        mUnityThreadTaskCollector.ProcessTasks(this);
        
        DBG.Diagnostics.Assert(mInParallelSection == bLocked);
        mInParallelSection = false;
        
        // Runs only after the section flag is cleared.
        DeferredWorkCollector.Run();
    }

    /// <summary>
    /// Copies each worker's accumulated milliseconds when the array length equals the pool size,
    /// then resets every timer in either case.
    /// </summary>
    public void PickTimes(double[] outTimes)
    {
        if (outTimes != null && outTimes.Length == mPoolSize)
            for (int i = 0; i < mPoolSize; ++i)
                outTimes[i] = mTimers[i].Elapsed.TotalMilliseconds;
        for (int i = 0; i < mPoolSize; ++i)
            mTimers[i].Reset();
    }

    public bool AddTask(IThreadSafeTask task, System.Object param)
    {
        bool result = false;
        
        if (task != null)
        {
            if (UseMultithreading)
            {
                // Counted before the task becomes visible in the queue, so IsFinished cannot
                // report idle while the task is waiting.
                Interlocked.Increment(ref mTaskInProgress);

                lock (mLocker)
                {
                    mScheduledTasks++;

                    mActions.Enqueue(task);
                    mParams.Enqueue(param);

                    // Signals the first worker whose event is not currently set, so that one
                    // sleeping worker wakes up.
                    for (int i = 0; i < mPoolSize; ++i)
                    {
                        if (!mWorkerWaitHandles[i].WaitOne(0))
                        {
                            mWorkerWaitHandles[i].Set();
                            break;
                        }
                    }
                }
            }
            else
            {
                // Without multithreading, the task runs synchronously on the caller and still
                // returns true.
                task.Action(param);
            }
            
            result = true;
        }
        
        return result;
    }

    public bool AddAfterUnityTasks(IThreadSafeTask task, System.Object param)
    {
        bool result = false;
        
        if (task != null)
        {
            // The wrapped task reaches the pool only when the collector runs the wrapper; if no
            // collection is open, that happens immediately.
            result = AddUnityTask(new TaskWrapper(this, task), param);
        }
        
        return result;
    }

    [SwearNoUnity]
    public bool AddUnityTask(ITask task, System.Object param)
    {
        return mUnityThreadTaskCollector.AddTask(task, param);
    }

    /// <summary>
    /// Returns whether no task is in flight, and reports the section's scheduled count. Both values
    /// are read under the same lock so they are consistent with each other.
    /// </summary>
    public bool IsFinished(out int outScheduledTasks)
    {
        lock (mLocker)
        {
            outScheduledTasks = mScheduledTasks;
            return mTaskInProgress == 0;
        }
    }

    public bool ProcessOneTask(Stopwatch timer)
    {
        return DoProcessOneTask(timer);
    }

    /// <summary>
    /// Runs at most one queued pool task on the calling thread, timing it if a stopwatch is given.
    /// It returns false when the queue is empty.
    /// </summary>
    bool DoProcessOneTask(Stopwatch timer)
    {
        IThreadSafeTask task = null;
        object param = null;

        lock (mLocker)
        {
            if (mActions.Count > 0)
            {
                task = mActions.Dequeue();
                param = mParams.Dequeue();
            }
        }

        if (task != null)
        {
            if (timer != null)
                timer.Start();
            try
            {
                task.Action(param);
                if (timer != null)
                    timer.Stop();
            }
            catch (Exception e)
            {
                if (timer != null)
                    timer.Stop();
                // Exceptions are logged rather than rethrown, so one failing task does not stop a
                // worker or the draining loop.
                Log.wtf(e);
            }

            // Decremented even when the task threw, otherwise IsFinished would never report idle
            // again.
            Interlocked.Decrement(ref mTaskInProgress);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Worker loop: it sleeps on its own event, then drains the shared queue.
    /// </summary>
    static void DoWork(System.Object inParam)
    {
        object[] args = inParam as object[];
        CustomThreadPool pool = args[0] as CustomThreadPool;
        EventWaitHandle evt = args[1] as EventWaitHandle;
        Stopwatch timer = args[2] as Stopwatch;

        while (true)
        {
            lock (pool.mLocker)
            {
                // The event is cleared only when the queue is empty under the lock, so a task
                // added concurrently is not lost.
                if (pool.mActions.Count == 0)
                {
                    evt.Reset();
                }
            }

            evt.WaitOne();

            while (pool.DoProcessOneTask(timer)) ;
        }
    }
}
