using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using MovieMaker.Bll.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// A single background worker runs QueueAction on the newest item; enqueuing discards any item
    /// still waiting.
    /// </summary>
    public class TaskQueueManager<T>
    {
        private readonly Queue<T> taskQueue = null;
        private readonly ManualResetEvent continueExecute = null;
        public Func<T, string> QueueAction;

        public event FuncCompletedHandler QueueCompleted;

        private ILog m_logger = null;

        public bool IsCompleted
        {
            get { return taskQueue.Count == 0; }
        }

        public TaskQueueManager(ILog in_logger)
        {
            m_logger = in_logger;

            taskQueue = new Queue<T>();

            continueExecute = new ManualResetEvent(false);

            // LongRunning gives the worker its own thread, since it blocks for the lifetime of the
            // object.
            Task.Factory.StartNew(() => { StartQueue(); }, TaskCreationOptions.LongRunning);
        }

        //此方法会产生死循环
        private void StartQueue()
        {
            try
            {
                while (continueExecute.WaitOne())
                {
                    //从队列取出一项
                    var outItem = default(T);
                    lock (taskQueue)
                    {
                        outItem = taskQueue.Dequeue();
                        if (IsCompleted)
                        {
                            // The Reset happens under the same lock as the Set in EnqueueQueue, so
                            // the signal for a new item is never lost.
                            continueExecute.Reset();
                        }
                    }

                    //执行该项
                    try
                    {
                        // Runs outside the lock so that EnqueueQueue is not blocked during the
                        // action.
                        var currentFilePath = QueueAction?.Invoke(outItem);  //阻塞执行
                        bool isCompleted;
                        lock (taskQueue)
                        {
                            isCompleted = IsCompleted;
                        }
                        // QueueCompleted fires only when no newer item arrived meanwhile, so
                        // results of superseded items are not reported.
                        if (isCompleted)
                        {
                            QueueCompleted?.Invoke(this, new FuncCompletedEventArgs(currentFilePath));
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.Log(LogType.WARN, $"TaskQueueManager action failed! {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Log(LogType.WARN, $"TaskQueueManager failed! {ex}");
            }

        }

        public void EnqueueQueue(T queueItem)
        {
            lock (taskQueue)
            {
                var isCompleted = IsCompleted;
                taskQueue.Clear();
                taskQueue.Enqueue(queueItem);

                //如果是在isCompleted 为true时放入的一条，则改为继续执行
                if (isCompleted)
                {
                    continueExecute.Set();
                }
            }

        }

    }

    public class FuncCompletedEventArgs : EventArgs
    {
        public string Result { get; }
        public FuncCompletedEventArgs(string result)
        {
            Result = result;
        }
    }
}
