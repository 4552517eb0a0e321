/*
 * Runs a bounded producer pipeline: Start launches a long-running coordinator that, per argument,
 * waits for a semaphore slot or cancellation, then starts a worker whose non-null result goes into
 * a bounded blocking queue. Consumers take results with PopAtQueue until the coordinator, once
 * every started worker has ended, marks the queue complete. The shared token source stops
 * launching, adding and taking. In serial debug mode nothing runs in the background and the caller
 * drives ExecuteTaskForSerialDebugMode instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RebroLinkBimRv
{
    /// <summary>
    /// 並行タスクキューエンジン
    /// TaskArg:キュー生成タスクに渡すタスク引数の型
    /// GenerateItem:キュー生成タスクで生成されるアイテムの型
    /// </summary>
    /// <typeparam name="TaskArg"></typeparam>
    /// <typeparam name="GenerateItem"></typeparam>
    public class ParallelTaskQueueEngine<TaskArg, GenerateItem> : IDisposable
    {
        /// <summary>
        /// Producer signature: turns one argument plus the extra tag given to Start into an item,
        /// or null to contribute nothing.
        /// </summary>
        public delegate GenerateItem CreateQueueFunc(TaskArg taskArg, object exTag);


        /// <summary>
        /// Counts free worker slots; the coordinator takes one before each launch and the worker
        /// gives it back when done.
        /// </summary>
        Semaphore taskSemaphore = null;
        BlockingCollection<GenerateItem> generatedQueue = null;
        CancellationTokenSource cancelTokenSource = null;
        /// <summary>
        /// Null until Start runs in parallel mode; Cancel, IsCompleted and WaitComplete treat null
        /// as not started.
        /// </summary>
        Task mainTask = null;

        // デバッグ用
        bool isSerialDebugMode = false;
        IList<TaskArg> taskArgsForSerialDebugMode = null;
        CreateQueueFunc createQueueFuncForSerialDebugMode = null;
        object exTagForSerialDebugMode = null;
        int taskArgIndexForSerialDebugMode = 0;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="maxThreadCount">最大並列スレッド数</param>
        /// <param name="maxQueueCount">最大キュー数</param>
        /// <param name="cancelTokenSource">キャンセルトークン</param>
        public ParallelTaskQueueEngine(int maxThreadCount, int maxQueueCount, CancellationTokenSource cancelTokenSource)
            : this(maxThreadCount, maxQueueCount, cancelTokenSource, false)
        { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="maxThreadCount">最大並列スレッド数</param>
        /// <param name="maxQueueCount">最大キュー数</param>
        /// <param name="cancelTokenSource">キャンセルトークン</param>
        /// <param name="isSerialDebugMode">シリアル処理デバッグモード</param>
        public ParallelTaskQueueEngine(int maxThreadCount, int maxQueueCount, CancellationTokenSource cancelTokenSource 
            , bool isSerialDebugMode)
        {
            // Initial count equals the maximum, so all maxThreadCount slots start free; the
            // Semaphore constructor throws unless the maximum is at least 1.
            taskSemaphore = new Semaphore(maxThreadCount, maxThreadCount);
            // ConcurrentQueue keeps insertion order; a capacity below 1 makes the constructor
            // throw, and at capacity Add blocks until a consumer takes an item.
            generatedQueue = new BlockingCollection<GenerateItem>(new ConcurrentQueue<GenerateItem>(), maxQueueCount);
            this.cancelTokenSource = cancelTokenSource;
            this.isSerialDebugMode = isSerialDebugMode;
        }


        // 任意タスクによる処理
        private void RunMethod()
        { }

        /// <summary>
        /// 複数キュー生成タスクをまとめて管理管理するタスク
        /// タスク処理に必要な数だけ並列タスクを動かして、終了とともにkick
        /// </summary>
        /// <param name="param"></param>
        private void CreateQueuesTask(object param)
        {
            var tagParam = (Tuple<CreateQueueFunc, IList<TaskArg>, object>)param;
            var tasks = new List<Task>();
            try
            {
                // スレッド数だけ並行でキュー生成
                // 最大スレッド数とキャンセル用のハンドルを待つ
                var waitHandles = new WaitHandle[2];
                // Order matters: WaitAny reports the lowest signaled index, so a free slot wins
                // over a pending cancellation, and index 1 means no slot was taken and none is
                // owed back.
                waitHandles[0] = this.taskSemaphore;
                waitHandles[1] = this.cancelTokenSource.Token.WaitHandle;

                var createQueueFunc = tagParam.Item1;
                // Example with maxThreadCount 2 and five arguments: the first two launches pass at
                // once, the third waits until a worker's finally releases a slot.
                foreach (var arg in tagParam.Item2)
                {
                    // 処理中断をチェック
                    if(WaitHandle.WaitAny(waitHandles) == 1)
                    {
                        // Skips the remaining arguments; the finally below still waits for the
                        // tasks already started.
                        throw new OperationCanceledException();
                    }

                    // Made without the token: a task cancelled before it ran would make Start and
                    // WaitAll throw. Once it runs, its Add gives up on the token.
                    var task = new Task(CreateQueueTask,
                        new Tuple<CreateQueueFunc, TaskArg, object>(createQueueFunc, arg, tagParam.Item3));
                    tasks.Add(task);
                    task.Start();
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Every started task must finish before CompleteAdding, because Add after
                // CompleteAdding throws. Completing also lets Take return once the queue drains,
                // even after cancellation. A generator's exception is dropped like a null item,
                // so CompleteAdding still runs.
                try { Task.WaitAll(tasks.ToArray()); }
                catch (AggregateException) { }
                // From here an empty queue makes Take throw instead of blocking, which PopAtQueue
                // turns into a false return.
                generatedQueue.CompleteAdding();
            }

        }

        /// <summary>
        /// キューを作成するタスク
        /// </summary>
        /// <param name="param"></param>
        private void CreateQueueTask(object param)
        {
            try
            {
                var tagParam = (Tuple<CreateQueueFunc, TaskArg, object>)param;
                // If the producer throws, the task faults but the finally still returns the slot,
                // so the coordinator is not left waiting for it.
                var generateItem = tagParam.Item1(tagParam.Item2, tagParam.Item3);
                // Null results are dropped; for a value-type item this comparison is always true.
                if (generateItem != null)
                {
                    // キューに追加.
                    generatedQueue.Add(generateItem, cancelTokenSource.Token);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Gives back the slot the coordinator took in WaitAny for this task, one release
                // per launched worker.
                taskSemaphore.Release();
            }

        }

        /// <summary>
        /// エンジン実行開始
        /// </summary>
        /// <param name="createQueueFunc">キューを作成する関数</param>
        /// <param name="taskArgs">キュー作成タスクに渡すタスク引数のリスト</param>
        /// <param name="exTag">キュー作成タスクに渡す追加のタグ情報</param>
        /// <returns>成否</returns>
        public bool Start(CreateQueueFunc createQueueFunc, IList<TaskArg> taskArgs, object exTag)
        {
            if(isSerialDebugMode)
            {
                // デバッグ用処理
                taskArgsForSerialDebugMode = taskArgs;
                createQueueFuncForSerialDebugMode = createQueueFunc;
                exTagForSerialDebugMode = exTag;
            }
            else
            {
                // LongRunning suits a coordinator that stays blocked in WaitAny and WaitAll; with
                // the token, an already cancelled source leaves the task cancelled so Start
                // throws.
                var task = new Task(CreateQueuesTask,
                    new Tuple<CreateQueueFunc, IList<TaskArg>, object>(createQueueFunc, taskArgs, exTag),
                    cancelTokenSource.Token, TaskCreationOptions.LongRunning);
                this.mainTask = task;
                task.Start();
            }
            return true;
        }

        /// <summary>
        /// エンジン処理キャンセル
        /// </summary>
        /// <returns></returns>
        public bool Cancel()
        {
            if (this.isSerialDebugMode)
            {
                // デバッグ用処理
                return true;
            }
            // エンジン未作成、または、動いていない
            if (this.mainTask == null)
                return false;

            // キャンセルを実行し、処理終了まで待つ
            this.cancelTokenSource.Cancel();
            // Blocks until the coordinator has waited for every worker; a worker blocked in Add
            // wakes on the token, but one still inside the producer finishes it first.
            WaitComplete();
            
            return true;
        }

        /// <summary>
        /// 処理が全て終了しているか判定
        /// </summary>
        /// <returns></returns>
        public bool IsCompleted()
        {
            // Serial mode always reports done; otherwise the queue counts as completed only after
            // CompleteAdding and once every item has been taken, so unpopped items keep this
            // false.
            if (this.isSerialDebugMode)
            {
                // デバッグ用処理
                return true;
            }
            // エンジン未作成、または、動いていない
            if (this.mainTask == null)
                return false;
            // 動いてなければ処理完了している
            return this.generatedQueue.IsCompleted;
        }

        /// <summary>
        /// 処理が全て終了するまで待つ
        /// </summary>
        /// <returns></returns>
        public void WaitComplete()
        {
            // Before Start mainTask is null, making this a no-op; Wait rethrows as
            // AggregateException if the coordinator faulted or was cancelled before running.
            if (!this.isSerialDebugMode)
            {
                // 並行実行なら処理終了を待つ
                this.mainTask?.Wait();
            }
        }

        /// <summary>
        /// キューにアイテムが追加されるのを待ち、取り出し
        /// </summary>
        /// <param name="generateItem"></param>
        /// <param name="isSetCancel">キャンセルされた場合はtrueを設定します</param>
        /// <returns>成功失敗</returns>
        public bool PopAtQueue(ref GenerateItem generateItem, ref bool isSetCancel)
        {
            bool ret = false;
            try
            {
                // Blocks until an item arrives, the token fires or the queue is completed and
                // empty; the last case throws InvalidOperationException, swallowed below, giving
                // false with isSetCancel untouched as the normal end signal.
                generateItem = generatedQueue.Take(cancelTokenSource.Token);

                // An item taken as cancellation arrives is still written to generateItem, but the
                // call reports cancellation instead of success.
                if (cancelTokenSource.IsCancellationRequested)
                {
                    isSetCancel = true;
                }
                else
                {
                    ret = true;
                }
            }
            catch (OperationCanceledException)
            {
                // The flag is only ever set, never cleared, so the caller must reset it before
                // each call.
                isSetCancel = true;
            }
            catch(Exception) { }

            return ret;
        }

        /// <summary>
        /// デバッグ用:
        /// ワーカースレッドを作る代わりにタスクを順番に実行するためのメソッド
        /// </summary>
        /// <returns>一周したらfalseを返す</returns>
        public bool ExecuteTaskForSerialDebugMode()
        {
            if (!this.isSerialDebugMode)
                return true;

            if(taskArgsForSerialDebugMode.Count <= this.taskArgIndexForSerialDebugMode)
                return false;

            // Runs on the caller's thread; Add below has no token and blocks once maxQueueCount
            // items are waiting, so the caller must pop between calls.
            var generateItem = createQueueFuncForSerialDebugMode(
                taskArgsForSerialDebugMode[this.taskArgIndexForSerialDebugMode], exTagForSerialDebugMode);
            if (generateItem != null)
            {
                // キューに追加.
                generatedQueue.Add(generateItem);
            }


            this.taskArgIndexForSerialDebugMode++;
            // False both at the end of the list and for a null item: with arguments a, b, c where
            // b yields null, the calls return true, false, true, then false.
            return generateItem != null;
        }

        /// <summary>
        /// Disposes only the semaphore and queue, not the passed-in token source or the coordinator
        /// task; since workers release the semaphore and add to the queue, call this only after
        /// WaitComplete or Cancel has returned.
        /// </summary>
        protected virtual void Dispose(bool explicitCalled)
        {
            if (explicitCalled)
            {
                taskSemaphore.Dispose();
                generatedQueue.Dispose();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);

            // finalizerを起動する必要はなし
            GC.SuppressFinalize(this);
        }
    }
}
