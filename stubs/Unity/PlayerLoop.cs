// Stand-in for Unity's player loop: the main thread runs each frame's awaited continuations and coroutine steps.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly FrameContext context = new FrameContext();
        private static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();

        public static void RunFrame()
        {
            EnterMainThread();
            context.Drain();
            foreach (var coroutine in coroutines.ToArray())
            {
                // Only a pending AsyncOperation holds a coroutine back here, and the owner's state
                // is never checked; Unity also runs a yielded IEnumerator as a nested coroutine
                // and stops coroutines when their object is deactivated or destroyed.
                if (coroutines.Contains(coroutine) && !(coroutine.routine.Current is AsyncOperation operation && !operation.isDone))
                {
                    Step(coroutine);
                }
            }
        }

        internal static void EnterMainThread()
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            coroutines.Add((owner, routine));
            Step((owner, routine));
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            coroutines.RemoveAll(coroutine => coroutine.owner == owner);
        }

        private static void Step((MonoBehaviour owner, IEnumerator routine) coroutine)
        {
            if (!coroutine.routine.MoveNext())
            {
                coroutines.Remove(coroutine);
            }
        }

        private class FrameContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                queue.Enqueue((callback, state));
            }

            public void Drain()
            {
                for (int count = queue.Count; count > 0 && queue.TryDequeue(out var work); count -= 1)
                {
                    work.Item1(work.Item2);
                }
            }
        }
    }

    public abstract class AsyncOperation
    {
        public abstract bool isDone { get; }
    }
}
