using System;
using System.Collections.Generic;

namespace Carbon.Core.Pooling
{
    /// <summary>
    /// An object that a pool resets before it hands it out again.
    /// </summary>
    public interface IReusable
    {
        void ResetObject();
    }

    /// <summary>
    /// Keeps released objects for reuse, building new ones when none is free.
    /// </summary>
    public class ObjectPool<T>
    {
        private readonly Stack<T> mFree = new Stack<T>();
        private readonly Func<T> mBuilder;
        private readonly Action<T> mReset;

        public ObjectPool(Func<T> builder) : this(0, builder) { }

        public ObjectPool(int initialSize, Func<T> builder, Action<T> reset = null)
        {
            mBuilder = builder;
            mReset = reset;
            for (int i = 0; i < initialSize; ++i)
                mFree.Push(builder());
        }

        public T Checkout() => mFree.Count > 0 ? mFree.Pop() : mBuilder();

        public void Release(T item)
        {
            mReset?.Invoke(item);
            mFree.Push(item);
        }
    }
}
