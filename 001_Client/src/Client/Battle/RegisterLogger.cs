/*
 * Installs the log consumers chosen in GameConfig on the shared Log and remembers each one it
 * adds. init sets Log's severity and stack-ignore levels, then adds a Unity console consumer and a
 * syslog consumer when each is enabled. reinit removes exactly the remembered consumers before
 * running init with the new config.
 */
using System.Collections.Generic;

using Client;

using Common.LogConsumers;
using UnityEngine;

namespace Client.Battle
{
    public static class RegisterLogger
    {
        /// <summary>
        /// Consumers from an earlier init stay registered in Log until reinit removes them through
        /// this list.
        /// </summary>
        private static readonly List<Log.ILogConsumer> _logConsumers = new List<Log.ILogConsumer>();

        public static void init(GameConfig config)
        {
            Log.LogFor = config.UnityLogSeverity;
            Log.IgnoreStackFor = config.UnityLogIgnoreStackFor;

            if(config.UnityLogEnabled.Get())
            {
                var consumer = new UnityLogConsumer();
                _logConsumers.Add(consumer);
                Log.AddConsumer(consumer, true);
                Log.i("UNITYLOG ON");
            }

            // This runs whether or not either consumer is enabled, so Unity's own stack traces are
            // always off after init.
            Application.stackTraceLogType = StackTraceLogType.None;
            
            if(config.SysLogEnabled.Get())
            {
                var consumer = new SyslogConsumer(config.SyslogIP.Get(), config.SyslogPort.Get());
                _logConsumers.Add(consumer);
                Log.AddConsumer(consumer, true);
                Log.i("SYSLOG ON");
            }
        }

        public static void reinit(GameConfig config)
        {
            foreach (var r in _logConsumers)
            {
                Log.RemoveConsumer(r);
            }
            // The list is cleared before init adds to it again, so it never holds consumers that
            // have already been removed.
            _logConsumers.Clear();

            init(config);
        }
    }
}
