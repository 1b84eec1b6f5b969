/*
 * Moves inspection results from WebSocket handlers to the database on one background task. Notify
 * enqueues a ClientInfo only while the notifier is enabled and the main window has started
 * checking. The consumer task polls the queue, resolves the address, writes the record through
 * DBHelper, records the address in MessageHandle's saved and received sets, and refreshes the
 * count on the main window. _processingCount, updated under the same lock as the queue, lets
 * callers wait either for an empty queue or for the last write to finish. Close stops the loop and
 * waits for the task to finish.
 */
using SoftwareInspect.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace SoftwareInspect
{
    public class Notifier : IDisposable
    {
        private volatile bool _enabled;
        private ManualResetEvent _exited;
        private ConcurrentQueue<ClientInfo> _queue;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _processingTask;
        /// <summary>
        /// Counts items taken off the queue but not yet finished; it is only read or changed under
        /// _stateLock.
        /// </summary>
        private int _processingCount;
        private readonly object _stateLock = new object();

        public Notifier()
        {
            _enabled = true;
            _exited = new ManualResetEvent(false);
            _queue = new ConcurrentQueue<ClientInfo>();
            _cancellationTokenSource = new CancellationTokenSource();
            // The task is started whatever the token says, so a Close right after construction
            // still finds it run to its end.
            _processingTask = Task.Factory.StartNew(() => ProcessQueue(_cancellationTokenSource.Token));
        }

        public int Count
        {
            get
            {
                lock (_stateLock)
                {
                    return _queue.Count;
                }
            }
        }

        private void ProcessQueue(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                ClientInfo message;
                bool hasMessage;

                // Dequeueing and incrementing happen under one lock, so IsIdle never sees an empty
                // queue with a zero count while an item sits between the two steps.
                lock (_stateLock)
                {
                    hasMessage = _queue.TryDequeue(out message);
                    if (hasMessage)
                    {
                        _processingCount++;
                    }
                }

                if (hasMessage)
                {
                    try
                    {
                        string mac = message.Mac;
                        // A single 17-character address comes back unchanged, so resolving again
                        // after handleResult has no further effect.
                        message.Mac = MessageHandle.GetMatchedPersonMac(mac);
                        using (var db = new DBHelper(CfgHelper.DbPath(), true)) // 创建特定文件路径的数据库连接
                        {
                            db.writeSoftwareOneInfo(message);
                            MessageHandle.AddSavedDBMac(message.Mac);
                            lock (MessageHandle.recvMacList)
                                MessageHandle.recvMacList.Add(message.Mac);
                            MainWindow.UpdateCount();
                        }

                        if (mac.IndexOf(message.Mac) < 0)
                        {
                            LogHelper.WriteLog("MAC地址: " + message.Mac + ",与上传的《计算机使用情况表》不符!");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteLog("InspectMessage错误: "+ex.Message);
                    }
                    finally
                    {
                        lock (_stateLock)
                        {
                            _processingCount--;
                        }
                    }
                }
                else
                {
                    // Polls every 50 ms when idle; cancellation is only checked between items, so
                    // Close waits for an in-flight write to finish.
                    Thread.Sleep(50);
                }
            }

            _exited.Set();
        }

        public void Notify(ClientInfo message)
        {
            if (_enabled && MainWindow.getMainWindow()._startCheck)
            {
                lock (_stateLock)
                {
                    _queue.Enqueue(message);
                }
            }
        }

        /// <summary>
        /// Returns once the queue is empty, even while the last dequeued item is still being
        /// written; WaitForIdle also waits for that write.
        /// </summary>
        public bool WaitForQueueEmpty(TimeSpan timeout)
        {
            DateTime startTime = DateTime.Now;
            while (!IsQueueEmpty())
            {
                if (DateTime.Now - startTime > timeout)
                {
                    return false; // 超时
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public bool WaitForIdle(TimeSpan timeout)
        {
            DateTime startTime = DateTime.Now;
            while (!IsIdle())
            {
                if (DateTime.Now - startTime > timeout)
                {
                    return false; // 超时
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Pending items are discarded without being written; an item the consumer has already
        /// taken still finishes.
        /// </summary>
        public void Clear()
        {
            lock (_stateLock)
            {
                ClientInfo message;
                while (_queue.TryDequeue(out message))
                {
                    // 清空队列
                }
            }
        }

        private bool IsQueueEmpty()
        {
            lock (_stateLock)
            {
                return _queue.Count == 0;
            }
        }

        private bool IsIdle()
        {
            lock (_stateLock)
            {
                return _queue.Count == 0 && _processingCount == 0;
            }
        }

        public void Close()
        {
            // A second Close, such as Dispose after Close, finds the event already closed.
            if (!_enabled)
                return;
            // Disabling comes first so that Notify stops enqueueing before the loop is cancelled;
            // items still queued are left unprocessed.
            _enabled = false;
            _cancellationTokenSource.Cancel();
            _processingTask.Wait();
            _exited.WaitOne();
            _exited.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
