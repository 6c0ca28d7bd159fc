/*
 * Extension methods that run a callback for each element of a sequence. The asynchronous variants
 * await each callback before moving to the next element, so callbacks never overlap. Every method
 * returns without calling the callback when the sequence is null. An exception from a callback
 * propagates and stops the iteration.
 */
namespace Norvilin.Robobase.Component.Ext
{
    public static class IEnumerableExt
    {
        public static void Each<T>(this System.Collections.Generic.IEnumerable<T> enumerable,
            System.Action<T> action)
        {
            if (enumerable == null) return;
            foreach (var e in enumerable)
            {
                action(e);
            }
        }

        public static void Each(this System.Collections.IEnumerable enumerable,
            System.Action<object> action)
        {
            if (enumerable == null) return;
            foreach (var e in enumerable)
            {
                action(e);
            }
        }

        /// <summary>
        /// Elements for which e is T is false are skipped. This includes null elements and elements
        /// of other types.
        /// </summary>
        public static void Each<T>(this System.Collections.IEnumerable enumerable,
            System.Action<T> action)
        {
            if (enumerable == null) return;

            foreach (var e in enumerable)
            {
                if (e is T value)
                {
                    action(value);
                }
            }
        }

        public static async System.Threading.Tasks.Task EachAsync<T>(this System.Collections.Generic.IEnumerable<T> enumerable,
            System.Func<T, System.Threading.Tasks.Task> action)
        {
            if (enumerable == null) return;
            foreach (var e in enumerable)
            {
                await action(e);
            }
        }

        public static async System.Threading.Tasks.Task EachAsync<T>(this System.Collections.Generic.IEnumerable<T> enumerable,
            System.Func<T, Counter, System.Threading.Tasks.Task> action)
        {
            if (enumerable == null) return;
            // Next is called before each callback, so the counter has already been advanced once
            // when the first element is handled.
            var i = Counter.Create(int.MaxValue);
            foreach (var e in enumerable)
            {
                i.Next();
                await action(e, i);
            }
        }

        public static async System.Threading.Tasks.Task EachAsync(this System.Collections.IEnumerable enumerable,
            System.Func<object, System.Threading.Tasks.Task> action)
        {
            if(enumerable == null) return;
            foreach (var e in enumerable)
            {
                await action(e);
            }
        }

        /// <summary>
        /// Same type filtering as the synchronous overload: null elements and elements of other
        /// types never reach the callback.
        /// </summary>
        public static async System.Threading.Tasks.Task EachAsync<T>(this System.Collections.IEnumerable enumerable,
            System.Func<T, System.Threading.Tasks.Task> action)
        {
            if(enumerable == null) return;

            foreach (var e in enumerable)
            {
                if (e is T value)
                {
                    await action(value);
                }
            }
        }
    }
}
