/*
 * Records an undo and redo history of changes to an object graph. ResetLogger or SetLoggingTarget
 * walks the target's reference-typed properties by reflection, records each reachable object's
 * owner and subscribes to every observable collection found. LogPropertyChanged is called from
 * outside and LogCollectionChanged through those subscriptions; both turn changes into
 * AuditLogEntry items, skip configured names and merge repeats. A whole-state snapshot from the
 * supplied function is captured on a background task after more than a second without entries and
 * attached as DataSnapshotBefore to the next entry. GetPreviousDataSnapshot, GetNextDataSnapshot
 * and TruncateAtCurrentLogIndex move through those snapshots by way of CurrentLogIndex, and a new
 * change after stepping back discards the undone entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ApexZDriver.v200.Concretes
{
    /// <summary>
    /// Raises PropertyChanged for IsUndoAvailable and IsRedoAvailable so that bound views refresh
    /// when the log or the position changes.
    /// </summary>
    public class AuditLogger : INotifyPropertyChanged 
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Ordered oldest first. ResetLogger and TruncateAtCurrentLogIndex replace it rather than
        /// clear it, so a handler attached to an earlier instance no longer sees changes.
        /// </summary>
        public ObservableCollection<AuditLogEntry> AuditLogEntries;
        /// <summary>
        /// Holds an entry, not a number: the entry whose DataSnapshotBefore is the state reached by
        /// stepping back. Null means the position is at the latest state.
        /// </summary>
        public AuditLogEntry CurrentLogIndex;
        /// <summary>
        /// Pending snapshot for the DataSnapshotBefore of the next entry. It is set to null once
        /// used, so later entries in the same burst carry null and undo steps pass over them.
        /// </summary>
        private object CurrentDataSnapshot;
        /// <summary>
        /// The live state captured when first stepping back from the latest position, so that
        /// GetNextDataSnapshot can offer a way back to it. It is null at the latest state.
        /// </summary>
        private object LastDataSnapshot;
        /// <summary>
        /// Used both as the quiet period before a capture and as the polling interval of the
        /// capture task.
        /// </summary>
        private readonly TimeSpan timeBetweenSnapshots = TimeSpan.FromSeconds(1);
        private Func<object> getDataSnapshotFunc;
        /// <summary>
        /// Maps each subscribed collection to the name of the property it was read from;
        /// LogCollectionChanged uses that name for its entries.
        /// </summary>
        private Dictionary<object, string> collectionObjectToPropertyName;
        /// <summary>
        /// Maps each discovered object to its owner, with null for the top-level target.
        /// Collections are keys too, mapped to the object holding them. It also acts as the visited
        /// set that stops recursion on cycles.
        /// </summary>
        private Dictionary<object, object> childObjectsToParent;
        /// <summary>
        /// The object last passed as the target. It counts as instrument-concrete whatever its
        /// type.
        /// </summary>
        private object topLevelParent;
        /// <summary>
        /// Set while a capture task runs, so at most one is scheduled at a time.
        /// </summary>
        private bool isCurrentlyTakingSnapshot;
        /// <summary>
        /// A change is not logged when its before or after value has exactly one of these types;
        /// subclasses do not match.
        /// </summary>
        private readonly HashSet<Type> propertyTypesToIgnore = new HashSet<Type>
        {
            typeof(Permission),
            typeof(PermissionEx)
        };
        /// <summary>
        /// Changes to these property names, compared case-insensitively, are never logged. The new
        /// value's children are still hooked.
        /// </summary>
        private readonly HashSet<string> propertyNamesToIgnore = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AvailableLocations",
            "CertificationValidToolTip",
            "CertChannelWarning",
            "salt"
        };
        /// <summary>
        /// For these names, an int change that drops by exactly one, such as 5 to 4, is not logged.
        /// </summary>
        private readonly HashSet<string> propertyNamesToIgnoreDueToDeletion = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "locationNumber"
        };
        /// <summary>
        /// Collection property names that are never logged. The set is empty as declared, and
        /// nothing here adds to it.
        /// </summary>
        private readonly HashSet<string> propertyCollectionNamesToIgnore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For these collections, a single-item Replace of an int by that int minus one, such as 3
        /// by 2, is not logged.
        /// </summary>
        private readonly HashSet<string> propertyCollectionNamesToIgnoreDueToDeletion = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Locations"
        };
        /// <summary>
        /// These names are replaced whole before GetUserFriendlyName strips the ApexZ and ViewModel
        /// parts.
        /// </summary>
        private readonly Dictionary<string, string> systemNamesToUserFriendlyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ApexZViewModel", "Instrument" }
        };
        /// <summary>
        /// Full type names, compared case-insensitively, that count as instrument-concrete in
        /// addition to the ApexZDriver namespace prefix.
        /// </summary>
        private readonly HashSet<string> typesToAllow;

        /// <summary>
        /// Uses read-only mode, so reading this property never captures a snapshot or moves
        /// CurrentLogIndex.
        /// </summary>
        public bool IsUndoAvailable => GetPreviousDataSnapshot(true) != null;
        /// <summary>
        /// Also true when the only step left is the way back to LastDataSnapshot.
        /// </summary>
        public bool IsRedoAvailable => GetNextDataSnapshot() != null;
        
        /// <summary>
        /// With no extra types, only the top-level target and ApexZDriver types count as
        /// instrument-concrete.
        /// </summary>
        public AuditLogger(object target, Func<object> getDataSnapshotFunc)
        {
            typesToAllow = new HashSet<string>();
            ResetLogger(target, getDataSnapshotFunc);
        }

        /// <summary>
        /// typesToLog must not be null, because Select is called on it directly.
        /// </summary>
        public AuditLogger(object target, Func<object> getDataSnapshotFunc, IEnumerable<Type> typesToLog)
        {
            typesToAllow = new HashSet<string>(typesToLog.Select(t => t.FullName), StringComparer.OrdinalIgnoreCase);
            ResetLogger(target, getDataSnapshotFunc);
        }

        /// <summary>
        /// Clears out all log entries and resets the logger to use the given target and data snapshot function.
        /// </summary>
        /// <param name="target">An object that will have all properties checked for change. A value of null will prevent change monitoring from logging.</param>
        /// <param name="getDataSnapshotFunc">When called from the base class implementation of IRevertibleChangeTracking.IsChanged, this function will be called to provide data snapshots to store.
        /// NOTE: This function must be assigned before changes will be monitored! Changes to assignment will occur, though only the most recent function will be used to create data snapshots.
        /// </param>
        public void ResetLogger(object target, Func<object> getDataSnapshotFunc)
        {
            AuditLogEntries = new ObservableCollection<AuditLogEntry>();
            CurrentLogIndex = null;
            LastDataSnapshot = null;
            // Hooks the new graph before the first snapshot is taken.
            SetLoggingTarget(target, getDataSnapshotFunc);
            // The initial state becomes the DataSnapshotBefore of the first logged entry, which
            // GetPreviousDataSnapshot treats as the oldest undo point. The function is invoked
            // directly, so it must not be null.
            CurrentDataSnapshot = getDataSnapshotFunc();
            // Replaces the interceptor's list, leaving this logger as its only active one.
            PropertyChangedNotificationInterceptor.ActiveAuditLoggers = new List<AuditLogger> { this };
            // From here on, every add to or removal from the log re-raises both availability
            // notifications.
            AuditLogEntries.CollectionChanged += AuditLogEntriesOnCollectionChanged;
            OnPropertyChanged();
        }

        private void AuditLogEntriesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged();
        }

        /// <summary>
        /// A call with no arguments binds to this overload rather than to the CallerMemberName one,
        /// because it needs no optional parameter.
        /// </summary>
        public void OnPropertyChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUndoAvailable)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRedoAvailable)));
        }

        /// <summary>
        /// Returns true if logging has been set up on the given object.
        /// </summary>
        /// <param name="child">An object that would have had logging set up on it, if it was something other than null or a primitive value.</param>
        /// <returns>True if the given object is known to be logged, false otherwise.</returns>
        public bool IsLoggingEnabledOnChild(object child)
        {
            // Keys are only the objects reached by EnableLoggingOnChildren, including new values
            // hooked by LogPropertyChanged.
            return childObjectsToParent.ContainsKey(child);
        }

        /// <summary>
        /// Sets which object will have all of its properties hooked into for logging. The given object and all of its property values will be considered. If setting for the first time, use of ResetLogger is preferred.
        /// </summary>
        /// <param name="target">An object that will have all properties checked for change. A value of null will prevent change monitoring from logging.</param>
        /// <param name="getDataSnapshotFunc">When called from the base class implementation of IRevertibleChangeTracking.IsChanged, this function will be called to provide data snapshots to store.
        /// NOTE: This function must be assigned before changes will be monitored! Changes to assignment will occur, though only the most recent function will be used to create data snapshots.
        /// </param>
        public void SetLoggingTarget(object target, Func<object> getDataSnapshotFunc)
        {
            this.getDataSnapshotFunc = getDataSnapshotFunc;
            // Fresh maps forget earlier objects. A collection still subscribed from a previous
            // target is therefore unsubscribed by LogCollectionChanged on its next change.
            collectionObjectToPropertyName = new Dictionary<object, string>();
            childObjectsToParent = new Dictionary<object, object>();
            if (target != null)
            {
                EnableLoggingOnChildren(target, null);
            }
        }
        /// <summary>
        /// Walks the graph depth first, records the owner of each object and subscribes to each
        /// observable collection. A null parent marks the child as the top-level target.
        /// </summary>
        private void EnableLoggingOnChildren(object child, object parent)
        {
            if (parent == null)
            {
                topLevelParent = child;
            }
            // An object already seen is not walked again, which also ends cycles. An
            // instrument-concrete parent can take ownership when it sits nearer the top, or when
            // the current owner is not instrument-concrete.
            if (childObjectsToParent.ContainsKey(child))
            {
                if (IsObjectInstrumentConcrete(parent))
                {
                    // Depth counts links up to and including the null owner. With top T, A under T
                    // and B under A, the depth of B is 3. T as a parent gives a requested depth of
                    // 2, so when B is also found directly under T, B moves to T.
                    var currentHierarchyDepth = GetParentHierarchyDepth(child);
                    var requestedHierarchyDepth = GetParentHierarchyDepth(parent, 1);
                    if (requestedHierarchyDepth < currentHierarchyDepth || childObjectsToParent[child] != null && !IsObjectInstrumentConcrete(childObjectsToParent[child]))
                    {
                        childObjectsToParent[child] = parent;
                    }
                }
                return;
            }

            childObjectsToParent[child] = parent;
            // Follows only non-indexed, reference-typed properties other than string and object.
            // An AuditLogging attribute with DisableChangeLoggingOnChildren on a property stops
            // the walk at that property.
            foreach (var property in child.GetType().GetRuntimeProperties().Where(property => property.GetIndexParameters().Length == 0
                                                    && property.PropertyType != typeof(string)
                                                    && property.PropertyType != typeof(object)
                                                    && !property.PropertyType.GetTypeInfo().IsPrimitive
                                                    && !property.PropertyType.GetTypeInfo().IsValueType
                                                    && property.GetCustomAttribute<AuditLogging>()?.DisableChangeLoggingOnChildren != true).ToList())
            {
                var propertyValue = property.GetValue(child);
                if (propertyValue == null)
                {
                    continue;
                }
                if (propertyValue is INotifyCollectionChanged notifyCollectionChangedProperty)
                {
                    collectionObjectToPropertyName[notifyCollectionChangedProperty] = property.Name;
                    // Unsubscribing first keeps a collection from being subscribed twice when it
                    // is reached again.
                    notifyCollectionChangedProperty.CollectionChanged -= LogCollectionChanged;
                    notifyCollectionChangedProperty.CollectionChanged += LogCollectionChanged;
                }

                // Items are recorded as owned by the object holding the collection, not by the
                // collection itself.
                if (propertyValue is IEnumerable enumerableProperty)
                {
                    foreach (var collectionItem in enumerableProperty.Cast<object>().Where(collectionItem => collectionItem != null).ToList())
                    {
                        EnableLoggingOnChildren(collectionItem, child);
                    }
                }

                // The collection is also recorded, mapped to the same owner, and
                // LogCollectionChanged reads that owner as its change target.
                EnableLoggingOnChildren(propertyValue, child);
            }
        }

        /// <summary>
        /// Adds one per step up the owner links, counting the step to a null owner. It stops at 10,
        /// so a cycle in the map cannot recurse forever.
        /// </summary>
        private int GetParentHierarchyDepth(object child, int currentDepth = 0)
        {
            if (child == null || !childObjectsToParent.ContainsKey(child) || currentDepth >= 10)
            {
                return currentDepth;
            }

            return GetParentHierarchyDepth(childObjectsToParent[child], ++currentDepth);
        }

        /// <summary>
        /// Returns the newest entry before CurrentLogIndex that carries a snapshot, which is the
        /// undo target. It does not move CurrentLogIndex except in the match case below. It returns
        /// null when the current snapshot, compared by reference, is already the oldest; with an
        /// empty log and no position both are null, so the result is null.
        /// </summary>
        public AuditLogEntry GetPreviousDataSnapshot(bool isReadOnly = false)
        {
            var currentSnapshot = CurrentLogIndex?.DataSnapshotBefore;
            var firstDataSnapshot = AuditLogEntries?.FirstOrDefault(auditLogEntry => auditLogEntry.DataSnapshotBefore != null)?.DataSnapshotBefore;
            if (currentSnapshot == firstDataSnapshot)
            {
                return null;
            }

            // When the call is not read-only and this is the first step back from the latest
            // position, the live state is captured so that redo can return to it.
            var mostCurrentState = AuditLogEntries?.LastOrDefault();
            if (!isReadOnly)
            {
                if (CurrentLogIndex == null || CurrentLogIndex == mostCurrentState)
                {
                    if (LastDataSnapshot == null)
                    {
                        var lastState = getDataSnapshotFunc();
                        // If the live state matches the last entry's before-snapshot, that entry
                        // becomes the position, so the result is the entry before it.
                        if (mostCurrentState?.DataSnapshotBefore != null && DeepEquals(mostCurrentState.DataSnapshotBefore, lastState))
                        {
                            // The latest snapshot is such that they
                            // can be considered the same, meaning the current value equals the last log entry
                            CurrentLogIndex = mostCurrentState;
                            LastDataSnapshot = null;
                        }
                        else
                        {
                            // The function is called a second time here. Redo returns to this
                            // capture, not to lastState.
                            LastDataSnapshot = getDataSnapshotFunc();
                        }
                    }
                }
            }

            // When CurrentLogIndex is null, TakeWhile keeps every entry, so the result is the
            // newest entry that has a snapshot.
            return AuditLogEntries?.TakeWhile(auditLogEntry => auditLogEntry != CurrentLogIndex).LastOrDefault(auditLogEntry => auditLogEntry.DataSnapshotBefore != null);
        }

        /// <summary>
        /// Returns the first entry after CurrentLogIndex that carries a snapshot. When
        /// CurrentLogIndex is null, SkipWhile skips the whole log, so only the fallback can return
        /// anything.
        /// </summary>
        public AuditLogEntry GetNextDataSnapshot()
        {
            AuditLogEntry auditLogEntry = AuditLogEntries?.SkipWhile(_ => _ != CurrentLogIndex).FirstOrDefault(_ => _ != CurrentLogIndex && _.DataSnapshotBefore != null);
            if (auditLogEntry == null && LastDataSnapshot != null)
            {
                // The fallback is a new entry that is not added to the log; it wraps
                // LastDataSnapshot as the way back to the state before undo began. It is withheld
                // when the position already holds that snapshot.
                if (CurrentLogIndex?.DataSnapshotBefore != LastDataSnapshot)
                {
                    auditLogEntry = new AuditLogEntry { DataSnapshotBefore = LastDataSnapshot };
                }
            }

            return auditLogEntry;
        }

        /// <summary>
        /// Removes any log entries after the current data snapshot and clears the last data snapshot.
        /// </summary>
        public void TruncateAtCurrentLogIndex()
        {
            // Only acts after a step back, that is, when CurrentLogIndex is set.
            if (AuditLogEntries.Any() && CurrentLogIndex != null)
            {
                var currentSnapshot = CurrentLogIndex?.DataSnapshotBefore;
                var latestSnapshot = LastDataSnapshot ?? AuditLogEntries.LastOrDefault()?.DataSnapshotBefore;
                // When the position already holds the latest snapshot, nothing is dropped.
                // Otherwise the kept entries end just before CurrentLogIndex, because the change
                // in that entry was undone.
                if (currentSnapshot != latestSnapshot)
                {
                    // Moves the handler to the new collection. The replacement raises no
                    // CollectionChanged of its own.
                    AuditLogEntries.CollectionChanged -= AuditLogEntriesOnCollectionChanged;
                    AuditLogEntries = new ObservableCollection<AuditLogEntry>(AuditLogEntries.TakeWhile(auditLogEntry => auditLogEntry != CurrentLogIndex));
                    AuditLogEntries.CollectionChanged += AuditLogEntriesOnCollectionChanged;
                }

                // The state stepped back to becomes the before-snapshot of the next entry, so
                // undoing that entry returns here.
                CurrentDataSnapshot = CurrentLogIndex?.DataSnapshotBefore;
                CurrentLogIndex = null;
                LastDataSnapshot = null;
            }
        }

        /// <summary>
        /// Before and after may be any values. Children of the new value are hooked even when the
        /// change itself is not logged, so later edits inside that value are still seen.
        /// </summary>
        public void LogPropertyChanged(object target, string propertyName, object before, object after, AuditLogging auditLoggingAttribute)
        {
            // Equals catches the same reference and plain value equality. DeepEquals below also
            // catches values with equal JSON.
            if (AuditLogEntries == null || Equals(before, after))
            {
                return;
            }

            // Only computed here. The child hooking and snapshot scheduling below still run for
            // ignored changes.
            var shouldIgnoreChange =
                    propertyTypesToIgnore.Contains(before?.GetType()) ||
                    propertyTypesToIgnore.Contains(after?.GetType()) ||
                    propertyNamesToIgnore.Contains(propertyName) ||
                    (propertyNamesToIgnoreDueToDeletion.Contains(propertyName) && before is int beforeValue &&
                        after is int afterValue
                     && beforeValue - 1 == afterValue) ||
                    !IsObjectInstrumentConcrete(target) ||
                    DeepEquals(before, after);
            // Unsubscribes the old collection and subscribes the new one under this property name,
            // so collection events report the property that now holds them.
            if (auditLoggingAttribute?.DisableChangeLoggingOnChildren != true)
            {
                if (after != null)
                {
                    EnableLoggingOnChildren(after, target);
                }

                if (before is INotifyCollectionChanged notifyCollectionChangedBefore)
                {
                    notifyCollectionChangedBefore.CollectionChanged -= LogCollectionChanged;
                    collectionObjectToPropertyName.Remove(before);
                }

                if (after is INotifyCollectionChanged notifyCollectionChangedAfter)
                {
                    collectionObjectToPropertyName[notifyCollectionChangedAfter] = propertyName;
                    notifyCollectionChangedAfter.CollectionChanged -= LogCollectionChanged;
                    notifyCollectionChangedAfter.CollectionChanged += LogCollectionChanged;
                }
            }

            // Only entry creation is skipped; children were already hooked above.
            if (auditLoggingAttribute?.DisableChangeLogging == true)
            {
                return;
            }
            
            // Schedules at most one background capture, and only once 1 s has passed since the
            // newest entry. The task checks every 1 s, up to 10 times, and captures once 1 s has
            // passed since the newest entry, so a burst of edits shares one before-snapshot. On an
            // empty log the lifted comparison with null is false and nothing is captured.
            if (IsTimeForNewSnapshot())
            {
                isCurrentlyTakingSnapshot = true;
                Task.Run(() =>
                {
                    var waitCount = 0;
                    while (waitCount++ < 10)
                    {
                        Task.Delay(timeBetweenSnapshots).Wait();
                        if (DateTime.UtcNow > AuditLogEntries?.LastOrDefault()?.CreatedOn + timeBetweenSnapshots)
                        {
                            CurrentDataSnapshot = getDataSnapshotFunc();
                            break;
                        }
                    }

                    isCurrentlyTakingSnapshot = false;
                });
            }

            if (shouldIgnoreChange)
            {
                return;
            }

            // Must come before the add, so the new entry follows the kept history and takes the
            // stepped-back state as its snapshot.
            TruncateAtCurrentLogIndex();

            var lastAuditLogEntry = AuditLogEntries.LastOrDefault();
            // When OmitChangedValues is set, both values are stored as null and the merge below is
            // skipped, so every such change gets its own entry.
            var auditLogEntry = new AuditLogEntry
            {
                Identifier = GetIdentifier(new AuditLogPropertyChange() { Target = target, PropertyName = propertyName, Before = before }),
                Parent = childObjectsToParent[target],
                Object = target,
                PropertyName = GetUserFriendlyName(propertyName),
                Before = auditLoggingAttribute?.OmitChangedValues == true ? null : before,
                After = auditLoggingAttribute?.OmitChangedValues == true ? null : after,
                IsCollectionModified = false,
                CreatedOn = DateTime.UtcNow,
                DataSnapshotBefore = CurrentDataSnapshot
            };
            // Edits to one property of one object within 5 minutes fold into the last entry; names
            // are compared in friendly form. Example: Name A to B, then B to C, gives one entry A
            // to C. A later C to A matches the stored Before, so the entry is removed and its
            // snapshot becomes the pending one again.
            if (lastAuditLogEntry != null
             && lastAuditLogEntry.Parent == auditLogEntry.Parent
             && lastAuditLogEntry.Object == auditLogEntry.Object
             && lastAuditLogEntry.PropertyName == auditLogEntry.PropertyName
             && (auditLogEntry.CreatedOn - lastAuditLogEntry.CreatedOn) < TimeSpan.FromMinutes(5))
            {
                if (auditLoggingAttribute?.OmitChangedValues != true)
                {
                    if (DeepEquals(lastAuditLogEntry.Before, auditLogEntry.After))
                    {
                        AuditLogEntries.Remove(lastAuditLogEntry);
                        if (lastAuditLogEntry.DataSnapshotBefore != null)
                        {
                            CurrentDataSnapshot = lastAuditLogEntry.DataSnapshotBefore;
                        }
                    }
                    else
                    {
                        lastAuditLogEntry.After = auditLogEntry.After;
                    }

                    return;
                }
            }

            AuditLogEntries.Add(auditLogEntry);
            // Marks the snapshot as used.
            CurrentDataSnapshot = null;
        }

        /// <summary>
        /// Handles events from every subscribed collection. The sender is the collection, and the
        /// object that owns it is the target of the entry.
        /// </summary>
        private void LogCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (AuditLogEntries == null)
            {
                return;
            }

            // A collection missing from the owner map belongs to an earlier target, so its
            // subscription is dropped and the event is ignored.
            if (!childObjectsToParent.ContainsKey(sender))
            {
                if (sender is INotifyCollectionChanged notifyCollectionChanged)
                {
                    notifyCollectionChanged.CollectionChanged -= LogCollectionChanged;
                    return;
                }
            }

            var target = childObjectsToParent[sender];
            var collectionItemIdentifier = GetIdentifier(new AuditLogPropertyChange { Target = target });
            // Falls back to the collection's ToString when no property name was recorded.
            var propertyName = collectionObjectToPropertyName.ContainsKey(sender) ? collectionObjectToPropertyName[sender] : sender.ToString();
            var shouldIgnoreChange = 
                propertyCollectionNamesToIgnore.Contains(propertyName)
                || (propertyCollectionNamesToIgnoreDueToDeletion.Contains(propertyName)
                    && e.Action == NotifyCollectionChangedAction.Replace
                    && e.OldItems?.Count == 1
                    && e.NewItems?.Count == 1
                    && e.OldItems[0] is int oldIntItem
                    && e.NewItems[0] is int newIntItem
                    && oldIntItem - 1 == newIntItem);
            // For owners that are not instrument-concrete, this replaces the result above rather
            // than combining with it. Only a single-item add or a single-item remove is logged,
            // and only when the owner is top-level or its type is named LocationsViewModel.
            if (!IsObjectInstrumentConcrete(target))
            {
                shouldIgnoreChange =
                    !((e.OldItems == null && e.NewItems != null || e.OldItems != null && e.NewItems == null)
                    && (e.OldItems ?? e.NewItems).Count == 1
                    && (childObjectsToParent[target] == null || target.GetType().Name == "LocationsViewModel"));
            }

            // Uses the same one-second capture scheduling as LogPropertyChanged, and runs even
            // when the change is ignored below.
            if (IsTimeForNewSnapshot())
            {
                isCurrentlyTakingSnapshot = true;
                Task.Run(() =>
                {
                    var waitCount = 0;
                    while (waitCount++ < 10)
                    {
                        Task.Delay(timeBetweenSnapshots).Wait();
                        if (DateTime.UtcNow > AuditLogEntries?.LastOrDefault()?.CreatedOn + timeBetweenSnapshots)
                        {
                            CurrentDataSnapshot = getDataSnapshotFunc();
                            break;
                        }
                    }

                    isCurrentlyTakingSnapshot = false;
                });
            }

            if (shouldIgnoreChange)
            {
                return;
            }

            // Runs before the no-op check below, so an identical replacement still drops the redo
            // branch.
            TruncateAtCurrentLogIndex();

            // A replacement at the same index whose items all match pairwise, by DeepEquals,
            // changes nothing and is not logged.
            if (e.OldItems?.Count > 0 && e.NewItems?.Count > 0 && e.OldItems.Count == e.NewItems.Count && e.OldStartingIndex == e.NewStartingIndex && !e.OldItems.Cast<object>().Where((oldItem, index) => !DeepEquals(oldItem, e.NewItems[index])).Any())
            {
                return;
            }

            var lastAuditLogEntry = AuditLogEntries.LastOrDefault();
            propertyName = GetUserFriendlyName(propertyName);

            // A single-item replace at one index becomes one entry that holds both items and both
            // indexes.
            if (e.OldItems?.Count == 1 && e.NewItems?.Count == 1 && e.OldStartingIndex == e.NewStartingIndex)
            {
                AuditLogEntries.Add(new AuditLogEntry
                {
                    Identifier = collectionItemIdentifier,
                    Parent = childObjectsToParent[target],
                    Object = target,
                    PropertyName = propertyName,
                    Before = e.OldItems[0],
                    After = e.NewItems[0],
                    IsCollectionModified = true,
                    CollectionIndexBefore = e.OldStartingIndex,
                    CollectionIndexAfter = e.NewStartingIndex,
                    CreatedOn = DateTime.UtcNow,
                    DataSnapshotBefore = CurrentDataSnapshot
                });
            }
            else if (lastAuditLogEntry != null
                                     && lastAuditLogEntry.Parent == childObjectsToParent[target]
                                     && lastAuditLogEntry.Object == target
                                     && lastAuditLogEntry.PropertyName == propertyName
                                     && e.OldItems == null
                                     && e.NewItems?.Count == 1
                                     && lastAuditLogEntry.Before != null
                                     && lastAuditLogEntry.After == null
                                     && e.NewStartingIndex == lastAuditLogEntry.CollectionIndexBefore)
            {
                // A single insert at the index of the last entry's removal, for the same owner and
                // property, turns that removal into a replacement. Remove at 2 followed by Insert
                // at 2 leaves one entry holding both items.
                lastAuditLogEntry.After = e.NewItems[0];
            }
            else
            {
                // Each removed item, then each added item, gets its own entry. The pending
                // snapshot is cleared after each, so only the first entry carries it and one undo
                // step covers the whole batch.
                if (e.OldItems != null)
                {
                    foreach (var oldItem in e.OldItems)
                    {
                        AuditLogEntries.Add(new AuditLogEntry
                        {
                            Identifier = collectionItemIdentifier,
                            Parent = childObjectsToParent[target],
                            Object = target,
                            PropertyName = propertyName,
                            Before = oldItem,
                            After = null,
                            IsCollectionModified = true,
                            CollectionIndexBefore = e.OldStartingIndex,
                            CollectionIndexAfter = e.NewStartingIndex,
                            CreatedOn = DateTime.UtcNow,
                            DataSnapshotBefore = CurrentDataSnapshot
                        });
                        CurrentDataSnapshot = null;
                    }
                }

                if (e.NewItems != null)
                {
                    foreach (var newItem in e.NewItems)
                    {
                        AuditLogEntries.Add(new AuditLogEntry
                        {
                            Identifier = collectionItemIdentifier,
                            Parent = childObjectsToParent[target],
                            Object = target,
                            PropertyName = propertyName,
                            Before = null,
                            After = newItem,
                            IsCollectionModified = true,
                            CollectionIndexBefore = e.OldStartingIndex,
                            CollectionIndexAfter = e.NewStartingIndex,
                            CreatedOn = DateTime.UtcNow,
                            DataSnapshotBefore = CurrentDataSnapshot
                        });
                        CurrentDataSnapshot = null;
                    }
                }

                // A Reset, as raised by ObservableCollection.Clear, carries no item lists, so it
                // adds one entry with neither value.
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    AuditLogEntries.Add(new AuditLogEntry
                    {
                        Identifier = collectionItemIdentifier,
                        Parent = childObjectsToParent[target],
                        Object = target,
                        PropertyName = propertyName,
                        Before = null,
                        After = null,
                        IsCollectionModified = true,
                        CollectionIndexBefore = e.OldStartingIndex,
                        CollectionIndexAfter = e.NewStartingIndex,
                        CreatedOn = DateTime.UtcNow,
                        DataSnapshotBefore = CurrentDataSnapshot
                    });
                }
            }

            // Marks the pending snapshot as used on every path, including the merge and Reset
            // paths.
            CurrentDataSnapshot = null;
        }

        /// <summary>
        /// Two values are equal when Equals says so, or when both are non-null and serialize to the
        /// same JSON text. Values of different types with the same JSON, such as int 1 and long 1,
        /// count as equal. A JsonSerializationException counts as unequal; other exceptions
        /// propagate.
        /// </summary>
        private static bool DeepEquals(object object1, object object2)
        {
            if (Equals(object1, object2))
            {
                return true;
            }

            if (object1 != null && object2 != null)
            {
                try
                {
                    return JsonConvert.SerializeObject(object1) == JsonConvert.SerializeObject(object2);
                }
                catch (JsonSerializationException)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// The top-level target always qualifies. Any other object qualifies when its full type
        /// name starts with ApexZDriver. or is listed in typesToAllow.
        /// </summary>
        private bool IsObjectInstrumentConcrete(object target)
        {
            if (target == topLevelParent)
            {
                return true;
            }
            var typeName = target.GetType().FullName;
            return typeName.StartsWith("ApexZDriver.") 
                || typesToAllow.Contains(typeName);
        }

        /// <summary>
        /// Decides whether to start a capture task: no task may be running, and either the log is
        /// empty or more than one second has passed since the newest entry.
        /// </summary>
        private bool IsTimeForNewSnapshot()
        {
            return !isCurrentlyTakingSnapshot
                && (AuditLogEntries == null || !AuditLogEntries.Any() || DateTime.UtcNow > AuditLogEntries.Last().CreatedOn + timeBetweenSnapshots);
        }

        /// <summary>
        /// Joins the target's friendly type name and its identifying value. When the target has an
        /// owner but no identifying value, the owner's name and identifier come first. Example: a
        /// ChannelViewModel without one, owned by an ApexZViewModel whose Name is X, gives
        /// Instrument X Channel; an ApexZViewModel named X with no owner gives Instrument X.
        /// </summary>
        private string GetIdentifier(AuditLogPropertyChange propertyChange)
        {
            var parentOfOriginalChange = new AuditLogPropertyChange { Target = childObjectsToParent[propertyChange.Target]};
            var propertyValue = GetIdentifyingPropertyValue(propertyChange);
            var name = WrapString(parentOfOriginalChange.Target == null || propertyValue != null
                ? null
                : (GetUserFriendlyName(parentOfOriginalChange.Target?.GetType().Name) + WrapString(GetIdentifyingPropertyValue(parentOfOriginalChange))).Trim());
            name = (name
                    + GetUserFriendlyName(propertyChange.Target.GetType().Name) + WrapString(propertyValue)).Trim();
            return name;
        }

        private static string WrapString(string value)
        {
            // Padding keeps joined parts apart, and the callers' Trim removes the outer spaces.
            // Null stays null, so it adds nothing when joined.
            return value == null ? null : $" {value} ";
        }

        /// <summary>
        /// Example: ApexZViewModel maps to Instrument, and locationNumber becomes LocationNumber,
        /// then Location Number. ApexZ and ViewModel are removed wherever they occur in the name.
        /// </summary>
        private string GetUserFriendlyName(string name)
        {
            if (name == null)
            {
                return null;
            }

            if (systemNamesToUserFriendlyNames.ContainsKey(name))
            {
                name = systemNamesToUserFriendlyNames[name];
            }
            name = name.Replace("ApexZ", string.Empty).Replace("ViewModel", string.Empty);
            if (name.Length > 0)
            {
                name = $"{char.ToUpper(name[0])}{name.Substring(1)}";
            }
            return SplitCamelCase(name);
        }

        public static string SplitCamelCase(string value)
        {
            // The first pass splits an uppercase run from a following capitalized word, turning
            // HTTPServer into HTTP Server. The second splits a lowercase letter from any following
            // non-lowercase character, turning Item2 into Item 2.
            return Regex.Replace(Regex.Replace(value, @"(\P{Ll})(\P{Ll}\p{Ll})", "$1 $2"), @"(\p{Ll})(\P{Ll})", "$1 $2");
        }

        /// <summary>
        /// Returns the first value retrieved from the given Target's properties via a check of these properties, in this order:
        /// PresetName, RecipeName, CertificationName, Username, Name, Id.
        /// </summary>
        /// <param name="propertyChange">The object to retrieve one of six properties from (PresetName, RecipeName, CertificationName, Username, Name, or Id) from.</param>
        /// <returns>The value of the first property found in an object that exists and is a non-null and non-empty string.</returns>
        public static string GetIdentifyingPropertyValue(AuditLogPropertyChange propertyChange)
        {
            if (propertyChange?.Target == null)
            {
                return null;
            }

            var properties = propertyChange.Target.GetType().GetRuntimeProperties().ToList();
            // Picks the first listed name that exists as a property, matched case-insensitively,
            // and uses its value even when that value is null or empty, without trying the later
            // names.
            var identifyingProperty = new[] { "PresetName", "RecipeName", "CertificationName", "Username", "Name", "Id" }.Select(identifyingPropertyName => properties.FirstOrDefault(property => property.Name.Equals(identifyingPropertyName, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(property => property != null);
            // When the change is to the identifying property itself, the old value is used, so the
            // label names the object as it was before the change.
            if (identifyingProperty != null
             && identifyingProperty.Name.Equals(propertyChange.PropertyName, StringComparison.OrdinalIgnoreCase))
            {
                return propertyChange.Before?.ToString();
            }
            return identifyingProperty?.GetValue(propertyChange.Target)?.ToString();
        }

        /// <summary>
        /// The property name defaults to the name of the calling member.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Passes the notification to PropertyChangedNotificationInterceptor as an action, together
        /// with the old and new values, instead of raising it directly.
        /// </summary>
        protected void OnPropertyChanged(string propertyName, object before, object after)
        {
            Action onPropertyChanged = () => this.OnPropertyChanged(propertyName);
            PropertyChangedNotificationInterceptor.Intercept(this, onPropertyChanged, propertyName, before, after);
        }
    }

    /// <summary>
    /// DisableChangeLogging stops entries for a property but still hooks its children.
    /// DisableChangeLoggingOnChildren stops both the walk into the value and the collection
    /// subscription. OmitChangedValues keeps the entries but drops their values, and also turns off
    /// merging.
    /// </summary>
    public class AuditLogging : Attribute
    {
        public bool DisableChangeLogging { get; set; }
        public bool DisableChangeLoggingOnChildren { get; set; }
        public bool OmitChangedValues { get; set; }
    }
    /// <summary>
    /// Carries the inputs for GetIdentifier and GetIdentifyingPropertyValue. Before is read only
    /// when PropertyName names the identifying property.
    /// </summary>
    public class AuditLogPropertyChange
    {
        public object Target { get; set; }
        public string PropertyName { get; set; }
        public object Before { get; set; }
    }
}
