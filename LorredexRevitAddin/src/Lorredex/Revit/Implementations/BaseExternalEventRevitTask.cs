/*
 * Turns work that must run in Revit's API context into an awaitable call. ExecuteAsync queues the
 * input with a TaskCompletionSource and raises the external event. When Revit later calls the
 * handler's Execute on its own thread, the queue is drained, ExecuteLogic runs for each input in
 * order, and each result or exception completes its caller's task. Subclasses supply only
 * ExecuteLogic and a name.
 */
using Autodesk.Revit.UI;
using Lorredex.Revit.Models;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Lorredex.Revit.Implementations
{
    public abstract class BaseExternalEventRevitTask<Tin, Tout> : IRevitTask
    {
        private readonly ExternalEventHandler externalEventHandler;
        private readonly ExternalEvent externalEvent;

        public BaseExternalEventRevitTask(string name)
        {
            // One handler and one external event per task object, created once here; every call
            // reuses them.
            externalEventHandler = new ExternalEventHandler(name, this);
            externalEvent = ExternalEvent.Create(externalEventHandler);
        }

        public Type InputType => typeof(Tin);

        public Type OutputType => typeof(Tout);

        public abstract Tout ExecuteLogic(UIApplication uiApp, Tin input);

        /// <summary>
        /// data must be a Tin, or null when Tin is a reference type; otherwise the cast throws
        /// before anything is queued. The returned task stays pending until Revit runs the handler.
        /// </summary>
        public async Task<object> ExecuteAsync(object data)
        {
            var completionSource = new TaskCompletionSource<object>();
            externalEventHandler.AddTask((Tin)data, completionSource);
            externalEvent.Raise();
            return await completionSource.Task;
        }

        private class ExternalEventHandler : IExternalEventHandler
        {
            private readonly string name;
            private readonly BaseExternalEventRevitTask<Tin, Tout> task;
            /// <summary>
            /// A concurrent queue, since callers enqueue from any thread while Execute dequeues on
            /// Revit's thread.
            /// </summary>
            private readonly ConcurrentQueue<ExternalEventHandlerTask> tasks = new ConcurrentQueue<ExternalEventHandlerTask>();

            public ExternalEventHandler(string name, BaseExternalEventRevitTask<Tin, Tout> task)
            {
                this.name = name;
                this.task = task;
            }

            public void Execute(UIApplication app)
            {
                // Several raises made before Revit reaches the handler are served in one pass,
                // because each run empties the whole queue.
                while (tasks.TryDequeue(out ExternalEventHandlerTask pending))
                {
                    try
                    {
                        Tout result = task.ExecuteLogic(app, pending.Input);
                        pending.TaskCompletionSource.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        // The caller's task fails with the error, and the queue goes on.
                        pending.TaskCompletionSource.SetException(ex);
                    }
                }
            }

            public string GetName()
            {
                return name;
            }

            public void AddTask(Tin input, TaskCompletionSource<object> taskCompletionSource)
            {
                tasks.Enqueue(new ExternalEventHandlerTask(input, taskCompletionSource));
            }

            internal class ExternalEventHandlerTask
            {
                public Tin Input { get; private set; }

                public TaskCompletionSource<object> TaskCompletionSource { get; private set; }

                public ExternalEventHandlerTask(Tin input, TaskCompletionSource<object> taskCompletionSource)
                {
                    Input = input;
                    TaskCompletionSource = taskCompletionSource;
                }
            }
        }
    }
}
