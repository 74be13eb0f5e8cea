/*
 * Passes each property change through every active audit logger before raising the change itself.
 * Intercept finds the named property by reflection and reads its AuditLogging attribute, which is
 * null when the property or attribute is absent. It hands that to each logger that enables logging
 * for the target, then invokes the notification action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ApexZDriver.v200.Concretes;

// ReSharper disable once CheckNamespace
namespace ApexZDriver.v200
{
    public static class PropertyChangedNotificationInterceptor
    {
        /// <summary>
        /// This is a shared static list; adding or removing loggers while Intercept enumerates it
        /// throws InvalidOperationException.
        /// </summary>
        public static List<AuditLogger> ActiveAuditLoggers { get; set; } = new List<AuditLogger>();

        public static void Intercept(object target, Action onPropertyChangedAction, string propertyName, object before, object after)
        {
            var property = target.GetType().GetRuntimeProperty(propertyName);
            var attribute = property?.GetCustomAttribute<AuditLogging>();

            foreach (var activeAuditLogger in ActiveAuditLoggers.Where(activeAuditLogger => activeAuditLogger.IsLoggingEnabledOnChild(target)))
            {
                activeAuditLogger.LogPropertyChanged(target, propertyName, before, after, attribute);
            }

            onPropertyChangedAction?.Invoke();
        }
    }
}
