/*
 * Runs a nested startup coroutine by hand, keeping yielded IEnumerators on a stack so inner steps
 * run inline while other yielded values pass out to the caller. A deadline check comes before each
 * step. A timeout, an exception or early disposal is reported once to failed, after the remaining
 * enumerators are disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace EngineerUnionBuilderPlaytest
{
    internal static class StartupGuard
    {
        internal static IEnumerator Run(
            Func<IEnumerator> create,
            Func<bool> expired,
            Action<Exception> failed)
        {
            var stack = new Stack<IEnumerator>();
            Exception failure = null;
            // The factory call is guarded too, so a throwing create is reported through failed
            // instead of escaping.
            try { stack.Push(create()); } catch (Exception exception) { failure = exception; }

            try
            {
                while (failure == null && stack.Count > 0)
                {
                    bool advanced = false;
                    object yielded = null;
                    try
                    {
                        if (expired())
                            throw new TimeoutException("Union Builder startup deadline exceeded.");
                        IEnumerator current = stack.Peek();
                        advanced = current.MoveNext();
                        if (advanced)
                            yielded = current.Current;
                        else
                        {
                            stack.Pop();
                            (current as IDisposable)?.Dispose();
                        }
                    }
                    catch (Exception exception) { failure = exception; }
                    // yield return cannot sit inside a try that has a catch, so the step's outcome
                    // is captured there and acted on here.
                    if (failure != null) break;
                    if (advanced)
                    {
                        if (yielded is IEnumerator nested) stack.Push(nested);
                        else yield return yielded;
                    }
                }
            }
            finally
            {
                // Enumerators left on the stack with no recorded failure mean the caller disposed
                // this iterator early.
                if (stack.Count > 0 && failure == null)
                    failure = new OperationCanceledException("Union Builder startup iterator was cancelled.");
                while (stack.Count > 0)
                {
                    try { (stack.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception exception)
                    {
                        if (failure == null) failure = exception;
                    }
                }
                if (failure != null)
                {
                    // Exceptions from the callback are swallowed so they cannot escape the finally
                    // block.
                    try { failed(failure); }
                    catch { }
                }
            }
        }
    }
}
