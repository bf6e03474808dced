// Stand-in for the product's active object library (Ixvera.IFace.AO and its implementation in
// Ixvera.Proglibs.AO): each object runs its scheduled actions one at a time, in order, on a
// background thread of its own.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.AO
{
    public interface IActiveObject
    {
        void Schedule(Action action);

        /// <summary>
        /// True only on the object's own thread.
        /// </summary>
        bool IsScheduled { get; }

        Inner<T> CreateInner<T>(T value);
    }

    /// <summary>
    /// A value that belongs to an active object.
    /// </summary>
    public class Inner<T>
    {
        public Inner(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    public static class ActiveObjectFactory
    {
        public static IActiveObject CreateActiveObject()
        {
            return new Ixvera.Proglibs.AO.ActiveObject();
        }
    }
}

namespace Ixvera.Proglibs.AO
{
    using Ixvera.IFace.AO;

    public class ActiveObject : IActiveObject
    {
        private readonly BlockingCollection<Action> mActions = new BlockingCollection<Action>();
        private readonly Thread mThread;

        public ActiveObject()
        {
            mThread = new Thread(Run) { IsBackground = true, Name = "ActiveObject" };
            mThread.Start();
        }

        public bool IsScheduled
        {
            get { return Thread.CurrentThread == mThread; }
        }

        public void Schedule(Action action)
        {
            mActions.Add(action);
        }

        public Inner<T> CreateInner<T>(T value)
        {
            return new Inner<T>(value);
        }

        private void Run()
        {
            foreach (Action action in mActions.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Dus.Dus.Trace1("Exception in scheduled action: " + ex.ToString());
                }
            }
        }
    }
}
