// Stand-in for Unity's player loop: one main thread that runs each frame's awaited continuations and coroutine steps.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly FrameContext context = new FrameContext();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void RunFrame()
        {
            EnterMainThread();
            context.Drain();
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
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

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            coroutines.RemoveAll(coroutine => coroutine.owner == owner);
        }

        private static void Step(Coroutine coroutine)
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

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public abstract class AsyncOperation
    {
        public abstract bool isDone { get; }
    }
}
