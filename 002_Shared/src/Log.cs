/*
 * Write drops messages below LogFor, snapshots the consumer list under the lock, then formats the
 * message and hands it to each consumer outside the lock. A consumer can therefore add or remove
 * consumers while it is being written to. The Shared.Log subclass exposes the same static members
 * under another name.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The game's log: messages go to the registered consumers (Unity console, syslog, battle
/// monitor); with none registered nothing is written. LogFor is the lowest severity passed on;
/// messages at or below IgnoreStackFor carry no stack trace.
/// </summary>
public class Log
{
    /// <summary>
    /// Order matters: Write compares severities with &lt; and &gt;, so none is the lowest and wtf
    /// the highest.
    /// </summary>
    public enum Severity
    {
        none,
        verbose,
        debug,
        info,
        warning,
        error,
        wtf,
    }

    public interface ILogConsumer
    {
        void Write(Severity severity, string message, string stackTrace);
    }

    static readonly List<ILogConsumer> sConsumers = new List<ILogConsumer>();

    /// <summary>
    /// With none every severity passes; with warning, the v, d and i calls are dropped.
    /// </summary>
    public static Severity LogFor = Severity.none;
    /// <summary>
    /// With none every message gets a stack trace, since every severity passed to Write ranks above
    /// none.
    /// </summary>
    public static Severity IgnoreStackFor = Severity.none;

    public static bool IsActive { get { lock (sConsumers) { return sConsumers.Count > 0; } } }

    public static void AddConsumer(ILogConsumer consumer, bool permanent)
    {
        lock (sConsumers)
        {
            // A consumer that is already registered is not added again, so it never receives a
            // message twice.
            if (!sConsumers.Contains(consumer))
                sConsumers.Add(consumer);
        }
    }

    public static void RemoveConsumer(ILogConsumer consumer)
    {
        lock (sConsumers)
        {
            sConsumers.Remove(consumer);
        }
    }

    public static void v(string format, params object[] args) { Write(Severity.verbose, format, args); }
    public static void d(string format, params object[] args) { Write(Severity.debug, format, args); }
    public static void i(string format, params object[] args) { Write(Severity.info, format, args); }
    public static void w(string format, params object[] args) { Write(Severity.warning, format, args); }
    public static void e(string format, params object[] args) { Write(Severity.error, format, args); }

    public static void wtf(Exception ex) { Write(Severity.wtf, "{0}", new object[] { ex }); }
    public static void wtf(string message, Exception ex) { Write(Severity.wtf, "{0}: {1}", new object[] { message, ex }); }

    static void Write(Severity severity, string format, object[] args)
    {
        if (severity < LogFor)
            return;
        ILogConsumer[] consumers;
        lock (sConsumers)
        {
            if (sConsumers.Count == 0)
                return;
            // Only this copy is iterated, so list changes during delivery take effect from the
            // next message.
            consumers = sConsumers.ToArray();
        }
        // With no args the format text is passed as is, so a plain message containing braces does
        // not go through string.Format.
        string message = args == null || args.Length == 0 ? format : string.Format(format, args);
        string stackTrace = severity > IgnoreStackFor ? Environment.StackTrace : null;
        foreach (var consumer in consumers)
            consumer.Write(severity, message, stackTrace);
    }
}

namespace Shared
{
    /// <summary>
    /// The same log under the name the Shared files use.
    /// </summary>
    public class Log : global::Log
    {
    }
}
