// Part of the Visual Studio stand-in: the IDE's task scheduler service and the IVsTask objects
// that the SDK's AsyncPackage and ThreadHelper use, over .NET tasks.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace VisualStudio.StandIn
{
    internal static class Tasks
    {
        private static TaskScheduler uiScheduler;

        private static TaskScheduler Scheduler(uint context)
        {
            return context == (uint)VsTaskRunContext.BackgroundThread || context == (uint)VsTaskRunContext.BackgroundThreadLowIOPriority
                ? TaskScheduler.Default : uiScheduler;
        }

        public static object SchedulerService(JoinableTaskContext context, TaskScheduler uiTaskScheduler)
        {
            uiScheduler = uiTaskScheduler;
            var service = Fake.Of<IVsTaskSchedulerService>(out var fake, typeof(IVsTaskSchedulerService2));
            fake.On("GetAsyncTaskContext", a => context)
                .On("GetTaskScheduler", a => Scheduler((uint)a[0]))
                .On("CreateTaskCompletionSource", a => CompletionSource(null))
                .On("CreateTaskCompletionSourceEx", a => CompletionSource(a[1]));
            return service;
        }

        public static IVsTaskCompletionSource CompletionSource(object asyncState)
        {
            var source = new TaskCompletionSource<object>();
            var task = Of(source.Task, asyncState);
            return Fake.Of<IVsTaskCompletionSource>(
                ("get_Task", a => task),
                ("SetResult", a => source.TrySetResult(a[0])),
                ("SetCanceled", a => source.TrySetCanceled()),
                ("SetFaulted", a => source.TrySetException(new System.Runtime.InteropServices.COMException("Task faulted", (int)a[0]))),
                ("AddDependentTask", a => null));
        }

        public static IVsTask Completed(object result)
        {
            return Of(Task.FromResult(result), null);
        }

        /// <summary>
        /// An IVsTask over a .NET task, with the joinable-task and event members the SDK asks for.
        /// </summary>
        public static IVsTask Of(Task<object> task, object asyncState)
        {
            var vsTask = Fake.Of<IVsTask>(out var fake, typeof(IVsTaskJoinableTask), typeof(IVsTaskEvents));
            JoinableTask joinable = null;
            string description = null;
            // Cancel and AbortIfCanceled do nothing in this stub, and CancellationToken is always
            // None, unlike Visual Studio's IVsTask, whose Cancel cancels the task.
            fake.On("get_IsCompleted", a => task.IsCompleted)
                .On("get_IsFaulted", a => task.IsFaulted)
                .On("get_IsCanceled", a => task.IsCanceled)
                .On("get_AsyncState", a => asyncState)
                .On("get_Description", a => description)
                .On("set_Description", a => description = (string)a[0])
                .On("GetResult", a => task.GetAwaiter().GetResult())
                .On("AbortIfCanceled", a => null)
                .On("Cancel", a => null)
                .On("Wait", a => { task.Wait(); return null; })
                .On("WaitEx", a => task.Wait((int)a[0]))
                .On("ContinueWith", a => ContinueWith(vsTask, task, (uint)a[0], (IVsTaskBody)a[1], null))
                .On("ContinueWithEx", a => ContinueWith(vsTask, task, (uint)a[0], (IVsTaskBody)a[2], a[3]))
                .On("AssociateJoinableTask", a => joinable = (JoinableTask)a[0])
                .On("get_JoinableTask", a => joinable)
                .On("get_CancellationToken", a => CancellationToken.None);
            return vsTask;
        }

        private static IVsTask ContinueWith(IVsTask vsTask, Task<object> task, uint context, IVsTaskBody body, object asyncState)
        {
            // The continuation options argument of ContinueWithEx is ignored in this stub, which
            // always continues with TaskContinuationOptions.None, unlike Visual Studio, which
            // applies those options.
            return Of(task.ContinueWith(_ =>
            {
                body.DoWork(vsTask, 1, new[] { vsTask }, out object result);
                return result;
            }, CancellationToken.None, TaskContinuationOptions.None, Scheduler(context)), asyncState);
        }
    }
}
